-- The data type of the Company table's Name column: nvarchar in a Unicode database.
SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Company' AND COLUMN_NAME = 'Name'
