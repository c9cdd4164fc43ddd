using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// Runs ABL procedures through the OpenEdge client in batch mode.
    /// </summary>
    public static class ProgressHelper
    {
        /// <summary>
        /// The client's exit code: 0 is success, as the OpenEdge client returns.
        /// </summary>
        public enum OpenEdgeExitCode
        {
            NotStarted = -1,
            Success = 0
        }

        private static string INIFile => Path.Combine(Settings.Current.BackupDataDirectory, "ERPAnalyser.ini");

        /// <summary>
        /// Writes the client's INI file, whose Startup section gives the AppServer's PROPATH.
        /// </summary>
        public static void CreateINIFile(string proPath)
        {
            Directory.CreateDirectory(Settings.Current.BackupDataDirectory);
            File.WriteAllLines(INIFile, new[] { "[Startup]", String.Format("PROPATH={0}", proPath) });
        }

        /// <summary>
        /// Runs the procedure in a batch client started with the param file and the INI file, in
        /// BackupDataDirectory. What the client printed, or why it could not start, is the error message.
        /// </summary>
        public static OpenEdgeExitCode RunOpenEdge(string procedure, string parameter, out string errorMessage, string paramFile)
        {
            var startInfo = new ProcessStartInfo(Settings.Current.ProWinPath,
                String.Format("-b -p \"{0}\" -param \"{1}\" -pf \"{2}\" -basekey INI -ininame \"{3}\"", procedure, parameter, paramFile, INIFile))
            {
                WorkingDirectory = Settings.Current.BackupDataDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    var standardError = process.StandardError.ReadToEndAsync();
                    errorMessage = process.StandardOutput.ReadToEnd() + standardError.Result;
                    process.WaitForExit();
                    return (OpenEdgeExitCode)process.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                errorMessage = ex.Message;
                return OpenEdgeExitCode.NotStarted;
            }
        }

        public static bool IsError(OpenEdgeExitCode exitCode)
        {
            return exitCode != OpenEdgeExitCode.Success;
        }
    }
}
