using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace Brironix.ERPAnalyser.Core
{
    public static class Utils
    {
        /// <summary>
        /// The process's whole command line. Where /proc holds it (Mono, which has no WMI) the
        /// arguments are joined with those holding whitespace in double quotes.
        /// </summary>
        public static string GetCommandLine(Process process)
        {
            string procFile = String.Format("/proc/{0}/cmdline", process.Id);
            if (!File.Exists(procFile))
            {
                return GetCommandLineFromWMI(process);
            }

            return String.Join(" ", File.ReadAllText(procFile)
                .Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(arg => arg.Any(Char.IsWhiteSpace) ? String.Format("\"{0}\"", arg) : arg));
        }

        private static string GetCommandLineFromWMI(Process process)
        {
            using (var wmiProcess = new ManagementObject(String.Format("Win32_Process.Handle='{0}'", process.Id)))
            {
                return wmiProcess["CommandLine"]?.ToString() ?? String.Empty;
            }
        }

        /// <summary>
        /// Runs scripts\[scriptName].sql from BackupDirectory and returns the values it read, one row
        /// a line with the values tab-separated.
        /// </summary>
        public static string ExecuteSQLScript(string connectionString, string scriptName)
        {
            string script = File.ReadAllText(Path.Combine(Settings.Current.BackupDirectory, "scripts", scriptName + ".sql"));
            var rows = new List<string>();
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(script, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        while (reader.Read())
                        {
                            rows.Add(String.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                        }
                    }
                    while (reader.NextResult());
                }
            }

            return String.Join(Environment.NewLine, rows);
        }
    }
}
