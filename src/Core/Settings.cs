using System;
using System.IO;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// The Analyser's settings: where its scripts and data live and which OpenEdge client runs them.
    /// </summary>
    public class Settings
    {
        public static Settings Current { get; } = new Settings();

        private Settings() { }

        /// <summary>
        /// The application's folder, which holds the scripts folder.
        /// </summary>
        public string BackupDirectory { get; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The working folder of the OpenEdge client, where it leaves its output.
        /// </summary>
        public string BackupDataDirectory => Path.Combine(BackupDirectory, "data");

        /// <summary>
        /// The OpenEdge client executable's name: _progres, or prowin32 once _progres has failed.
        /// </summary>
        public string ProgressClient { get; set; } = "_progres";

        /// <summary>
        /// The OpenEdge client in the bin folder of the DLC environment variable's install.
        /// </summary>
        public string ProWinPath => Path.Combine(Environment.GetEnvironmentVariable("DLC") ?? String.Empty, "bin", ProgressClient + ".exe");
    }
}
