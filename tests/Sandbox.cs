using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Detection;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brironix.ERPAnalyser.Detection.Tests
{
    /// <summary>
    /// An application server laid out for one test: a temp folder, the OpenEdge and ODBC registry keys
    /// (cleared first), and the processes it starts, stopped when it is disposed.
    /// </summary>
    class Sandbox : IDisposable
    {
        readonly List<Process> processes = new List<Process>();

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "erpanalyser-" + Guid.NewGuid().ToString("N"));

        public Sandbox()
        {
            Directory.CreateDirectory(Folder);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PSC", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ODBC", false);
            OpenEdgeInfo.SpecifiedInstallPath = null;
            Settings.Current.ProgressClient = "_progres";
        }

        /// <summary>
        /// Registers an install of the version, with its ubroker.properties and the client stand-in
        /// under the given names in its bin folder, and makes it the DLC.
        /// </summary>
        public string AddInstall(string version, string ubroker, params string[] clients)
        {
            string dlc = Path.Combine(Folder, version);
            Directory.CreateDirectory(Path.Combine(dlc, "bin"));
            if (ubroker != null)
            {
                WriteFile(Path.Combine(version, "properties", "ubroker.properties"), ubroker);
            }
            foreach (string client in clients)
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenEdgeClient.exe"), Path.Combine(dlc, "bin", client + ".exe"));
            }
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PSC\Progress\" + version))
            {
                key.SetValue("installpath", dlc);
            }
            Environment.SetEnvironmentVariable("DLC", dlc);
            return dlc;
        }

        public static string AppServer(string name, string proPath, string paramFile)
        {
            return String.Format("[UBroker.AS.{0}]\nPROPATH={1}\nsrvrStartupParam=-p web/objects/web-disp.p -pf {2}\n", name, proPath, paramFile);
        }

        public string WriteFile(string name, params string[] lines)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }

        public void AddDSN(string name, string server, string database)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ODBC\ODBC.INI\" + name))
            {
                if (server != null)
                {
                    key.SetValue("Server", server);
                }
                key.SetValue("Database", database);
            }
        }

        /// <summary>
        /// Starts a running AppServer agent: a copy of /bin/sh named _proapsv, with -logname, -pf unless
        /// the param file is null, and then a quoted -logfile.
        /// </summary>
        public void StartAgent(string logName, string paramFile)
        {
            string agent = Path.Combine(Folder, "_proapsv");
            if (!File.Exists(agent))
            {
                File.Copy("/bin/sh", agent);
            }
            Start(agent, String.Format("-c \"sleep 60; :\" -logname {0}{1} -logfile \"{2}\"", logName,
                paramFile == null ? "" : String.Format(" -pf \"{0}\"", paramFile), Path.Combine(Folder, logName + " server.log")));
        }

        /// <summary>
        /// Starts the SQL Server stand-in on a free loopback port with the catalog's lines; returns
        /// the server as a DSN names it.
        /// </summary>
        public string StartSqlServer(params string[] catalog)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe"),
                String.Format("{0} \"{1}\"", port, WriteFile("catalog.txt", catalog)));
            server.StandardOutput.ReadLine();
            return String.Format("localhost,{0}", port);
        }

        Process Start(string fileName, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            processes.ForEach(process => process.Kill());
            Directory.Delete(Folder, true);
        }
    }
}
