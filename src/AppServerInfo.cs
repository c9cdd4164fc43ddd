/*
 * Describes one OpenEdge AppServer and gathers its environment details. GetServerInfo picks a
 * parameter file through ParamFileName and runs the ServerInfo.p script with it. ParseFile then
 * deserializes the ServerInfo.xml that the script writes into BackupDataDirectory. A zero database
 * level is filled in from the server name. For SQL-backed servers the connection details come from
 * a registry DSN (through ODBCRegistryReader) or a file DSN, and are checked by running a SQL
 * script that also sets IsUnicode. Failures surface as exceptions carrying the client path, exit
 * code, error message and parameter file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Brironix.ERPAnalyser.Core;
using Microsoft.Win32;

namespace Brironix.ERPAnalyser.Detection
{
    public class AppServerInfo
    {

        public string Name { get; set; }
        public string SearchName { get; set; }
        public string ProPath { get; set; }
        public string StartupParamFile { get; set; }
        public string CurrentlyRunningParamFile { get; set; }
        /// <summary>
        /// Ranks the two candidate paths and takes the top one: files that exist come first, then
        /// non-empty ones, then those whose leading backslashes do not number exactly one, and last
        /// the currently running file over the startup file. For example, a missing running file
        /// C:\a.pf and an existing startup file C:\b.pf yield C:\b.pf, while if both exist the
        /// running file wins. Nulls become empty strings so both pass through the same keys, and a
        /// non-empty path that does not exist can still be returned.
        /// </summary>
        public string ParamFileName {
            get {
                var paramFile = new []
                                    {
                                        CurrentlyRunningParamFile ?? "",
                                        StartupParamFile ?? ""
                                    }.OrderByDescending(File.Exists)
                                    .ThenByDescending(file => file != "")
                                    .ThenByDescending(
                                        file => file.TakeWhile(@char => @char == '\\').Count() != 1
                                        ).ThenByDescending(
                                            file => file == CurrentlyRunningParamFile).First();
                if (paramFile == "") {
                    // Reached only when both paths are null or empty, since any non-empty path
                    // outranks an empty one.
                    throw new Exception("Param file has not been set.");
                }
                return paramFile;
            }
        }
        public bool Is64Bit { get; set; }
        public Dictionary<string, string> Properties { get; set; }

        public AppServerInfo()
        {
            // Starts with an empty dictionary so callers can add entries without a null check.
            Properties = new Dictionary<string, string>();
        }

        public ServerInfo.BrironixServerInfo GetServerInfo()
        {
            // The script writes its output here. The old copy is removed first so that a file left
            // from an earlier run cannot pass the existence checks below as fresh output.
            string serverInfoFile = Path.Combine(Settings.Current.BackupDataDirectory, "ServerInfo.xml");

            // Delete file if there
            if (File.Exists(serverInfoFile))
                File.Delete(serverInfoFile);

            // Create Client File
            Core.ProgressHelper.CreateINIFile(ProPath);

            string errorMessage;

            // Run Server
            Core.ProgressHelper.OpenEdgeExitCode exitCode = Core.ProgressHelper.RunOpenEdge(
                    Path.Combine(Settings.Current.BackupDirectory, @"scripts\ServerInfo.p"), 
                    String.Empty, out errorMessage,
                    ParamFileName);

            
            // Check for Errors. This will retry with prowin32 if the _progres client fails.
            if (Core.ProgressHelper.IsError(exitCode) || !File.Exists(serverInfoFile)) {

                // The retry changes the shared Settings.Current client for the rest of the process
                // and recurses once. On the second pass the client is prowin32, so this branch is
                // not taken again and the later checks report the failure.
                if (Settings.Current.ProgressClient == "_progres") {

                    Settings.Current.ProgressClient = "prowin32";
                    return GetServerInfo();
                }
                
            }
                    
            // Check for Errors
            if (Core.ProgressHelper.IsError(exitCode))
            {
                throw new Exception("Could not retrieve Brironix/Vantage environment info.\r\n"
                    + String.Format("Application: {0}\r\n", Settings.Current.ProWinPath)
                    + String.Format("Exit Code: {0}\r\n", exitCode)
                    + String.Format("Error Message: {0}\r\n", errorMessage)
                    + String.Format("Parameter File: {0}", ParamFileName));
            }

            

            Detection.ServerInfo.BrironixServerInfo serverInfo = null;
            if (File.Exists(serverInfoFile))
            {
                serverInfo = ParseFile(serverInfoFile);
            }
            else
            {
                throw new Exception(String.Format("{0} not found.\r\n", serverInfoFile)
                    + String.Format("Application: {0}\r\n", Settings.Current.ProWinPath)
                    + String.Format("Exit Code: {0}\r\n", exitCode)
                    + String.Format("Error Message: {0}\r\n", errorMessage)
                    + String.Format("Parameter File: {0}", ParamFileName));
            }

            // A level of zero means the script supplied none, so the name suffix is used instead;
            // zero stays if no suffix matches.
            if (serverInfo.DBLevel == 0)
            {
                // Try to set this: 800, 803, 90[4,5]000
                serverInfo.DBLevel = FallbackDBLevelFor(Name);
            }

            // Only SQL-backed servers need connection details; other database types return the
            // parsed info as it is.
            if (serverInfo.AppServerDBType.Equals("SQL", StringComparison.InvariantCultureIgnoreCase))
            {
                // VALIDATE SQL INFO
                // -----------------
                if (String.IsNullOrEmpty(serverInfo.DSN) && String.IsNullOrEmpty(serverInfo.FileDSN))
                {
                    throw new Exception(String.Format("Could not read DSN from Environment {0}.", Name));
                }

                string dataSource = String.Empty;

                // A registry DSN takes priority when both DSN and FileDSN are set.
                if (!String.IsNullOrEmpty(serverInfo.DSN))
                {
                    // DSN
                    var dsnArray = serverInfo.DSN.Split(new [] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    // The first non-empty segment is the DSN name, looked up in the registry view
                    // matching the server's bitness. The reader throws if the DSN or its Server
                    // value is missing.
                    var reader = new ODBCRegistryReader(dsnArray[0].Trim(), Is64Bit);

                    serverInfo.SQLHostName = reader.ServerName;
                    // Anything after a ';' in the registry database value is dropped.
                    serverInfo.SQLDatabaseName = reader.DatabaseName.Split(';')[0];
                    // Integrated security is assumed unless a PWD or PASSWORD substring appears
                    // anywhere in the DSN string, in any case; a UID override below turns it off
                    // again.
                    serverInfo.SQLIntegratedSecurity = 
                        (serverInfo.DSN.IndexOf("PWD", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                            serverInfo.DSN.IndexOf("PASSWORD", StringComparison.InvariantCultureIgnoreCase) == -1);

                    // The overrides are read whenever a segment follows the name, so a DSN with a
                    // single override after the name uses it.
                    if (dsnArray.Length > 1)
                    {
                        for (int i = 1; i < dsnArray.Length; i++)
                        {
                            // Only the first '=' separates the key, so a value may contain '='; keys
                            // with an empty value are skipped.
                            var keyValue = dsnArray[i].Split(new [] { "=" }, 2, StringSplitOptions.RemoveEmptyEntries);

                            if (keyValue.Length == 2)
                            {
                                // Keys are matched case-insensitively, but values keep their
                                // spacing. For example MyDsn;UID=sa;PWD=x;SERVER=SQL02 gives user
                                // sa, password x and host SQL02, and that host replaces the
                                // registry server name.
                                switch (keyValue[0].Trim().ToLower())
                                {
                                    case "uid":
                                    case "userid":
                                        serverInfo.SQLUserID = keyValue[1];
                                        serverInfo.SQLIntegratedSecurity = false;
                                        break;
                                    case "pwd":
                                    case "password":
                                        serverInfo.SQLPassword = keyValue[1];
                                        break;
                                    case "server":
                                        serverInfo.SQLHostName = keyValue[1];
                                        break;
                                }
                            }
                        }
                    }

                    // Without integrated security a user ID is required, so a DSN with a password
                    // but no UID fails here.
                    if (!serverInfo.SQLIntegratedSecurity && String.IsNullOrEmpty(serverInfo.SQLUserID))
                    {
                        throw new Exception(String.Format(
                        "Could not parse DSN {0} for Environment {1} correctly.",
                            serverInfo.DSN, Name));
                    }
                }
                else
                {
                    // File DSN
                    if (!File.Exists(serverInfo.FileDSN))
                    {
                        throw new FileNotFoundException(String.Format(
                          "File DSN \"{0}\" used in PF File not found.",
                              serverInfo.FileDSN));
                    }

                    var fileDSNLines = File.ReadAllLines(serverInfo.FileDSN);

                    var odbcSection = false;
                    foreach (var fileDSNLine in fileDSNLines)
                    {
                        // The flag is set only after a line has been examined, so the [ODBC]
                        // header itself is never parsed as a key. It is also never cleared, so
                        // every line after the header is parsed, including lines in later
                        // sections.
                        if (odbcSection)
                        {
                            // Only the first '=' separates the key, so values may contain '='.
                            var keyValue = fileDSNLine.Split(new [] { '=' }, 2);
                            if (keyValue.Length > 1)
                            {
                                switch (keyValue[0].Trim().ToUpper())
                                {
                                    case "SERVER":
                                        serverInfo.SQLHostName = keyValue[1];
                                        break;
                                    case "DATABASE":
                                        serverInfo.SQLDatabaseName = keyValue[1];
                                        break;
                                    case "TRUSTED_CONNECTION":
                                        // Only the value Yes, in any case, enables Windows
                                        // authentication; any other value disables it. The value
                                        // is compared untrimmed, so surrounding spaces make it
                                        // false.
                                        serverInfo.SQLIntegratedSecurity = keyValue[1].Equals("Yes",
                                            StringComparison.InvariantCultureIgnoreCase);
                                        break;
                                    case "UID":
                                    case "USERID":
                                        serverInfo.SQLUserID = keyValue[1];
                                        break;
                                    case "PWD":
                                    case "PASSWORD":
                                        serverInfo.SQLPassword = keyValue[1];
                                        break;
                                }
                            }
                        }

                        // Is this the right section?
                        if (fileDSNLine.Trim().Equals("[ODBC]", StringComparison.InvariantCultureIgnoreCase))
                        {
                            odbcSection = true;
                        }
                    }

                    // The same rule applies as for a registry DSN: SQL authentication needs a user
                    // ID.
                    if (!serverInfo.SQLIntegratedSecurity && String.IsNullOrEmpty(serverInfo.SQLUserID))
                    {
                        throw new Exception(String.Format(
                          "Could not parse File DSN {0} for Environment {1} correctly.",
                              serverInfo.FileDSN, Name));
                    }
                }


                // For host SQL01 and database ERP with integrated security this builds Data
                // Source=SQL01;Initial Catalog=ERP;Timeout=20;Integrated Security=True; otherwise
                // the credentials follow as UID and PWD.
                dataSource = String.Format("Data Source={0};Initial Catalog={1};Timeout=20;",
                  serverInfo.SQLHostName, serverInfo.SQLDatabaseName);

                if (serverInfo.SQLIntegratedSecurity)
                {
                    dataSource += "Integrated Security=True";
                }
                else
                {
                    dataSource += String.Format("UID={0};PWD={1}", serverInfo.SQLUserID, serverInfo.SQLPassword);
                }


                try
                {
                    // Running the IsUnicode script both proves that the connection works and sets
                    // IsUnicode from whether its text output mentions nvarchar.
                    serverInfo.IsUnicode = Core.Utils.ExecuteSQLScript(dataSource, "IsUnicode").IndexOf("nvarchar") > -1;
                }
                catch (Exception ex)
                {
                    // The wrapper message names the authentication mode that was used and keeps
                    // the original exception as the inner exception.
                    var error = serverInfo.SQLIntegratedSecurity ?
                        "Windows Authentication - Please ensure user has access to SQL Database" :
                            String.Format("SQL Authentication user \"{0}\"", serverInfo.SQLUserID);

                    throw new Exception(String.Format(
                        "Unable to Execute SQL Script on {0} Database {1} using {2}.",
                            serverInfo.SQLHostName,
                            serverInfo.SQLDatabaseName,
                            error), ex);
                }
            }

            return serverInfo;
        }

        /// <summary>
        /// Maps a name suffix to a database level: 905 gives 905000, 904 gives 904000, 803 gives
        /// 803000 and 80 gives 800000, so Live905 yields 905000 and Test80 yields 800000. Any other
        /// name gives 0, and the name must not be null.
        /// </summary>
        private int FallbackDBLevelFor(string environmentName)
        {
            if (environmentName.EndsWith("905"))
            {
                return 905000;
            }
            if (environmentName.EndsWith("904"))
            {
                return 904000;
            }

            if (environmentName.EndsWith("803"))
            {
                return 803000;
            }

            if (environmentName.EndsWith("80"))
            {
                return 800000;
            }

            return 0;
        }

        /// <summary>
        /// Deserializes the tServerInfo root written by the script and returns its row; a missing
        /// root or row throws.
        /// </summary>
        static Detection.ServerInfo.BrironixServerInfo ParseFile(string fileName)
        {
        	Detection.ServerInfo.tServerInfo info = null;
            var serializer = new XmlSerializer(typeof(Detection.ServerInfo.tServerInfo));
            using (TextReader textReader = new StreamReader(fileName))
            {
                info = (Detection.ServerInfo.tServerInfo)serializer.Deserialize(textReader);
                textReader.Close();
            }

            if (info != null && info.tServerInfoRow != null)
            {
                return info.tServerInfoRow;
            }

            throw new Exception("Error reading Server Info.");
        }
    }
}
