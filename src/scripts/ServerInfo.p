/* ServerInfo.p: writes what this AppServer's session tells of itself and of its database to
   ServerInfo.xml in the working directory, read back by AppServerInfo.GetServerInfo.
   AppServerDBType is "SQL" when an MSS DataServer database is connected, else "Progress". */

DEFINE TEMP-TABLE t-ServerInfo NO-UNDO
    FIELD oProPath            AS CHARACTER
    FIELD AppServerProVersion AS CHARACTER
    FIELD AppServerDBType     AS CHARACTER
    FIELD OpenEdgeDBPath      AS CHARACTER
    FIELD DSN                 AS CHARACTER
    FIELD FileDSN             AS CHARACTER.

DEFINE VARIABLE iDB       AS INTEGER   NO-UNDO.
DEFINE VARIABLE iParam    AS INTEGER   NO-UNDO.
DEFINE VARIABLE cParam    AS CHARACTER NO-UNDO.
DEFINE VARIABLE cDB       AS CHARACTER NO-UNDO.
DEFINE VARIABLE cUser     AS CHARACTER NO-UNDO.
DEFINE VARIABLE cPassword AS CHARACTER NO-UNDO.

CREATE t-ServerInfo.
ASSIGN t-ServerInfo.oProPath            = PROPATH
       t-ServerInfo.AppServerProVersion = PROVERSION
       t-ServerInfo.AppServerDBType     = "Progress".

DO iDB = 1 TO NUM-DBS:
    IF DBTYPE(iDB) = "MSS" THEN
    DO:
        /* DBPARAM lists the connection parameters, e.g. "-db MfgSys,-dt MSS,-U sa,-P pwd". */
        ASSIGN cDB = "" cUser = "" cPassword = "".
        DO iParam = 1 TO NUM-ENTRIES(DBPARAM(iDB)):
            cParam = TRIM(ENTRY(iParam, DBPARAM(iDB))).
            IF cParam BEGINS "-db " THEN cDB = TRIM(SUBSTRING(cParam, 5)).
            ELSE IF cParam BEGINS "-U " THEN cUser = TRIM(SUBSTRING(cParam, 4)).
            ELSE IF cParam BEGINS "-P " THEN cPassword = TRIM(SUBSTRING(cParam, 4)).
        END.
        t-ServerInfo.AppServerDBType = "SQL".
        IF cDB BEGINS "FILEDSN=" THEN
            t-ServerInfo.FileDSN = SUBSTRING(cDB, 9).
        ELSE
            t-ServerInfo.DSN = cDB
                + (IF cUser <> "" THEN ";UID=" + cUser ELSE "")
                + (IF cPassword <> "" THEN ";PWD=" + cPassword ELSE "").
    END.
    ELSE IF t-ServerInfo.OpenEdgeDBPath = "" THEN
        t-ServerInfo.OpenEdgeDBPath = PDBNAME(iDB).
END.

TEMP-TABLE t-ServerInfo:WRITE-XML("file", "ServerInfo.xml", TRUE).
