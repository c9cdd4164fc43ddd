using Brironix.ERPAnalyser.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Brironix.ERPAnalyser.Detection
{
    /// <summary>
    /// Describes an OpenEdge Install Configuration
    /// </summary>
    public class OpenEdgeInfo
    {
        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE. Each subkey name under it is treated as a version string,
        /// and the subkey counts as an install only if it holds an installpath value.
        /// </summary>
        private const string ProgressRegistryPath = "SOFTWARE\\PSC\\Progress";

        /// <summary>
        /// Return the AppServerInfo Array of this OpenEdge Install Configuration
        /// </summary>
        public AppServerInfo[] AppServers { get; private set; } = new AppServerInfo[0];

        /// <summary>
        /// Private, so instances come only from the static discovery methods, which fill the
        /// private setters.
        /// </summary>
        private OpenEdgeInfo() { }

        /// <summary>
        /// Returns if the OpenEdge configuration is running a 64 bit install.
        /// </summary>
        public bool Is64Bit { get; private set; }

        /// <summary>
        /// Returns the Install Path OpenEdge is located in.
        /// </summary>
        public string InstallPath { get; private set; }

        /// <summary>
        /// Retuns the OpenEdge version such as 10.2B.
        /// </summary>
        public string Version { get; private set; }

        /// <summary>
        /// Collects the installs in one registry view. A version subkey becomes an entry only if it
        /// has an installpath value whose directory exists, and the entry is flagged 64-bit when
        /// the view is Registry64. Versions are visited in descending string order, so 11.7 comes
        /// before 10.2B. The result is an empty list when the Progress key is absent.
        /// </summary>
        private static List<OpenEdgeInfo> GetOpenEdgeByRegistryKey(RegistryView view)
        {
            // Default is refused because the 64-bit flag below is derived only from the view that
            // was passed in.
            if (view == RegistryView.Default)
            {
                throw new Exception("Registry View Default is not supported. Please specify 32 or 64 Bit.");
            }

            var installs = new List<OpenEdgeInfo>();
            var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            var regSubKey = regKey.OpenSubKey(ProgressRegistryPath);
            if (regSubKey != null)
            {
                foreach (string vr in regSubKey.GetSubKeyNames().OrderByDescending(r => r))
                {
                    // Opened by its full path from the base key; this reaches the same version
                    // subkey that the enumeration listed.
                    RegistryKey rkVersion = regKey.OpenSubKey(string.Format("{0}\\{1}", ProgressRegistryPath, vr));
                    if (rkVersion != null)
                    {
                        // Subkeys with no installpath value, matched case-insensitively, are
                        // skipped without error.
                        if (rkVersion.GetValueNames().Any(r => r.Equals("installpath", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            string installPath = rkVersion.GetValue("installpath").ToString();
                            // Registry entries whose directory no longer exists are dropped, so
                            // every collected install path existed at detection time.
                            if (Directory.Exists(installPath))
                            {
                                installs.Add(new OpenEdgeInfo()
                                {
                                    Is64Bit = view == RegistryView.Registry64,
                                    InstallPath = installPath,
                                    Version = vr
                                });
                            }
                        }
                    }
                }
            }

            return installs;
        }

        /// <summary>
        /// The Environment Variable DLC Specification. This is the User setting of DLC.
        /// Depending on the installed OpenEdge in the Register, this path may not be used.
        /// This is handled in GetOpenEdgeInstallations().
        /// </summary>
        public static String SpecifiedInstallPath { get; set; }

        /// <summary>
        /// Returns each detected install with its AppServers, or at most one install when
        /// SpecifiedInstallPath is set. It throws when the specified path is not found. Unless
        /// ShowE10Environments is set, it also throws when no install or no AppServer is found;
        /// with that setting on, an empty array can be returned.
        /// </summary>
        public static OpenEdgeInfo[] GetOpenEdgeInstallations()
        {
            // Maps each running _proapsv process to the tokens that follow -logname and -pf in its
            // command line, after skipping the first token (the program). Processes without a
            // -logname value are dropped, and Distinct compares the anonymous pairs by value. For
            // example, _proapsv -logname Live -pf "C:\cfg\live.pf" gives LogName Live and PFFile
            // C:\cfg\live.pf.
            var paramFileMappings = Process.GetProcesses()
                    .Where(p => p.ProcessName.Equals("_proapsv", StringComparison.InvariantCultureIgnoreCase))
                    .Select(p => ParseCommandLine(Core.Utils.GetCommandLine(p)).Skip(1))
                    .Select(args => new
                    {
                        LogName = args.SkipWhile(arg => !arg.Equals("-logname", StringComparison.InvariantCultureIgnoreCase)).Skip(1).FirstOrDefault(),
                        PFFile = args.SkipWhile(arg => !arg.Equals("-pf", StringComparison.InvariantCultureIgnoreCase)).Skip(1).FirstOrDefault()
                    })
                    .Where(c => !string.IsNullOrEmpty(c.LogName))
                    .Distinct()
                    .ToArray();

            var openEdge = new List<OpenEdgeInfo>();

            // The 32-bit view is always read, so on a 32-bit OS it is the only source.
            openEdge.AddRange(GetOpenEdgeByRegistryKey(RegistryView.Registry32));

            // Finds 64-bit OpenEdge installations under 64-Bit Environments.
            if (Environment.Is64BitOperatingSystem)
            {
                openEdge.AddRange(GetOpenEdgeByRegistryKey(RegistryView.Registry64));
            }

            // After this step the list is sorted by uppercase install path, and for each path only
            // the 64-bit, highest-version entry is kept.
            openEdge = DistinctByInstallPath(openEdge).ToList(); // Removes identical OE Installation Entries - an issue when 32 and 64 bit exist.

            // The match is an exact string comparison that ignores case, so C:\Progress\OpenEdge
            // matches c:\progress\openedge but not C:\Progress\OpenEdge\ with a trailing
            // backslash.
            if (SpecifiedInstallPath != null)
            {
                //The DLC Install Path is Specified. Try to find in registry by (this order):       
                //  1) Progress 64-Bit Install where InstallPath == DLC and Version is greatest.   
                //  2) Progress 32-Bit Install where InstallPath == DLC and Version is greatest.

                openEdge = openEdge
                    .Where(it => it.InstallPath.Equals(SpecifiedInstallPath, StringComparison.InvariantCultureIgnoreCase))
                    .Take(1) // take only 1 (the first).
                    .ToList();

                // An unmatched specified path is an error even when other installs were found.
                if (openEdge.Count == 0)
                {
                    throw new Exception(
                        string.Format("Couldn't find OpenEdge installation with path \"{0}\" in the registry. ", SpecifiedInstallPath) +
                        "Please ensure the specified path is correct.");
                }
            }

            // Loop through and add AppServer Properties found in Ubroker.
            foreach (var installation in openEdge)
            {
                //Read the OpenEdge UBroker Settings for Each Install to find the AppServers Internal Name.
                string ubrokerFile = Path.Combine(installation.InstallPath, "properties", "ubroker.properties");
                // An install without this file keeps its empty AppServers array instead of
                // failing.
                if (File.Exists(ubrokerFile))
                {
                    var brokerLines = File.ReadAllLines(ubrokerFile);
                    var appServers = new List<AppServerInfo>();

                    // Holds the AppServer whose section is being read. While it is null, key lines
                    // are ignored until the next accepted section header.
                    AppServerInfo appServer = null;
                    foreach (string line in brokerLines)
                    {
                        string properLine = line.Trim();
                        if (properLine.StartsWith("[UBroker.AS."))
                        {
                            // Headers look like [UBroker.AS.Name]; Substring(12, Length - 13)
                            // drops the 12-character prefix and the closing bracket. For example,
                            // [UBroker.AS.Live] has length 17 and gives Live.
                            string appServerName = properLine.Substring(12, properLine.Length - 13);
                            // Sections whose names end with TaskAgent, ProcessServer or PP, or
                            // contain broker, icfrepos or InSiteManifest (all compared
                            // case-insensitively), are not AppServers, and their keys are skipped.
                            if (!appServerName.EndsWith("TaskAgent", StringComparison.InvariantCultureIgnoreCase) &&
                                !appServerName.EndsWith("ProcessServer", StringComparison.InvariantCultureIgnoreCase) &&
                                !appServerName.EndsWith("PP", StringComparison.InvariantCultureIgnoreCase) &&
                                appServerName.IndexOf("broker", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                                appServerName.IndexOf("icfrepos", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                                appServerName.IndexOf("InSiteManifest", StringComparison.InvariantCultureIgnoreCase) == -1)

                            {
                                appServer = new AppServerInfo()
                                {
                                    Name = appServerName,
                                    Is64Bit = installation.Is64Bit,
                                };

                                // Matches a running process whose -logname equals the section
                                // name, ignoring case; if several processes match, the first one
                                // is used.
                                var cfgRow = paramFileMappings.FirstOrDefault(a => a.LogName.Equals(appServerName, StringComparison.InvariantCultureIgnoreCase));
                                if (cfgRow != null)
                                {
                                    appServer.CurrentlyRunningParamFile = cfgRow.PFFile;
                                }
                                appServers.Add(appServer);
                            }
                            else
                            {
                                appServer = null;
                            }
                        }
                        else if (properLine.StartsWith("["))
                        {
                            // Any other section header ends the current AppServer, so the keys
                            // that follow are not attributed to it.
                            appServer = null;
                        }

                        if (appServer != null)
                        {
                            // n.b. indexOf is important in case the value contains '='
                            int index = properLine.IndexOf('=');
                            // Splits at the first '=' only: srvrStartupParam=-pf a=b gives the key
                            // srvrStartupParam and the value -pf a=b. Lines without '=', such as
                            // the header or blank lines, add nothing, and spaces around '=' are
                            // kept.
                            if (index > -1)
                            {
                                string propKey = properLine.Substring(0, index);
                                string propValue = properLine.Substring(index + 1);

                                // Every pair is kept in Properties, including the ones also copied
                                // to typed properties below.
                                appServer.Properties.Add(propKey, propValue);

                                // Transpose specific ones to properties
                                switch (propKey.ToLower())
                                {
                                    case "environment":
                                        // ignored
                                        break;
                                    case "propath":
                                        appServer.ProPath = propValue;
                                        break;
                                    case "srvrstartupparam":
                                        // Keeps only the file after -pf, or null when there is
                                        // none. For example, -p start.p -pf "C:\a b\x.pf" gives
                                        // C:\a b\x.pf.
                                        appServer.StartupParamFile = GetStartupParamFile(propValue);
                                        break;
                                    default:
                                        // ignored
                                        break;
                                }
                            }
                        }
                    }
                    // Assigned once per install, after the whole file has been read.
                    installation.AppServers = appServers.ToArray();
                }
            }

            // When ShowE10Environments is set these checks are skipped, so an empty result or one
            // with no AppServers is returned instead of throwing.
            if (!EnvironmentSettings.ShowE10Environments)
            { 
                if (openEdge.Count == 0)
                {
                    throw new KeyNotFoundException("Unable to find any valid OpenEdge install paths in the registry. " +
                        "Please ensure you are running the Analyser on your Brironix/Vantage application server.");
                }

                // Throws only when no install at all has an AppServer.
                if (openEdge.Any(oe => oe.AppServers.Any()) == false)
                {
                    string roots = string.Join(", ", openEdge.Select(oe => oe.InstallPath));
                    throw new Exception(string.Format("Unable to find AppServer configurations from OpenEdge Path(s): {0}", roots));
                }
            }

            // Names from all installs are compared in uppercase, so Live in 11.7 and LIVE in 10.2B
            // count as duplicates.
            var appServerDupeNames = openEdge.SelectMany(o => o.AppServers.Select(a => a.Name.ToUpper())) // Get all AppServer Names (update to upper)
                                          .GroupBy(a => a) // Group the AppServer Names
                                          .Where(g => g.Count() > 1) // Where Count is > 1 (IE Duplicate)
                                          .Select(a => a.Key) // Select the AppServer Name
                                          .ToArray();

            foreach (var installation in openEdge)
            {
                foreach (var appServer in installation.AppServers)
                {
                    if (appServerDupeNames.Any(a => a.Equals(appServer.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // A duplicated name is prefixed with its install's version to keep search
                        // names apart, for example 11.7-Live and 10.2B-Live; a unique name is used
                        // as it is.
                        appServer.SearchName = string.Format("{0}-{1}", installation.Version, appServer.Name);
                    }
                    else
                    {
                        appServer.SearchName = appServer.Name;
                    }
                }
            }

            return openEdge.ToArray();
        }

        /// <summary>
        /// Internal Function, removes duplicate installs where the Install Path is the same, or 64 bit found on 32 bit box (See EBS-4073)
        /// </summary>
        private static IEnumerable<OpenEdgeInfo> DistinctByInstallPath(IEnumerable<OpenEdgeInfo> installations)
        {
            // Sorts by uppercase path, then puts 64-bit before 32-bit, then orders by descending
            // version, and yields the first entry of each path. For example, C:\DLC found as both
            // 32-bit and 64-bit 10.2B yields only the 64-bit entry.
            string prevInstallPath = null;
            foreach (OpenEdgeInfo install in installations
                                             .OrderBy(it => it.InstallPath.ToUpperInvariant())
                                             .ThenByDescending(it => it.Is64Bit)
                                             .ThenByDescending(it => it.Version))
            {
                // On the first item prevInstallPath is null, so the comparison is against null and
                // the item is yielded. Paths that differ only in case count as the same install.
                if (install.InstallPath.ToUpperInvariant() != prevInstallPath?.ToUpperInvariant())
                {
                    yield return install;
                    prevInstallPath = install.InstallPath;
                }
            }
        }

        /// <summary>
        /// Returns the token after the first -pf in the srvrStartupParam value, or null when -pf is
        /// absent or is the last token.
        /// </summary>
        private static string GetStartupParamFile(String srvrStartupParam)
        {
            return ParseCommandLine(srvrStartupParam)
                .SkipWhile(arg => !arg.Equals("-pf", StringComparison.InvariantCultureIgnoreCase))
                .Skip(1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Tokenizes a command line lazily. Runs of whitespace separate tokens, and a double-quoted
        /// run becomes one token without its quotes, so a  "b c" d yields a, b c and d. Quotes
        /// inside an unquoted token are kept, and there is no escape handling.
        /// </summary>
        private static IEnumerable<String> ParseCommandLine(String args)
        {
            var i = 0;
            while (i < args.Length)
            {
                //whitespace
                if (Char.IsWhiteSpace(args[i]))
                {
                    var _chars = args.Skip(i).TakeWhile(Char.IsWhiteSpace).ToArray();
                    i += _chars.Length;
                    continue;
                }

                //quoted parameter
                if (args[i] == '"')
                {
                    var _chars = args.Skip(i + 1).TakeWhile(@char => @char != '"').ToArray();
                    yield return new String(_chars);
                    // Adding 2 steps over the opening and closing quotes. With no closing quote
                    // the token runs to the end, the index passes the length, and the loop stops.
                    i += _chars.Length + 2;
                    continue;
                }

                //unquoted parameter
                {
                    var _chars = args.Skip(i).TakeWhile(@char => !Char.IsWhiteSpace(@char)).ToArray();
                    yield return new String(_chars);
                    i += _chars.Length;
                    continue;
                }
            }
        }

        /// <summary>
        /// Single-install variant: it uses one registry view and the first version subkey that has
        /// an installpath, and it throws rather than returning empty results.
        /// </summary>
        [Obsolete("Detect is deprecated, please use GetOpenEdgeInstallations instead.")]
        public static OpenEdgeInfo Detect()
        {
            var installation = new OpenEdgeInfo()
            {
                Is64Bit = false,
                InstallPath = string.Empty,
                Version = string.Empty
            };

            // Parses the arguments by text search rather than with ParseCommandLine. LogName is
            // the first word after " -logname " (10 characters), and PFFile is the quoted text
            // after " -pf " (5 characters), or its first word when unquoted. For example, ...
            // -logname Live -pf x.pf gives Live and x.pf.
            var paramFileMappings = Process.GetProcesses()
                .Where(p => p.ProcessName.Equals("_proapsv", StringComparison.InvariantCultureIgnoreCase))
                .Select(p => Core.Utils.GetCommandLine(p))
                .Select(c => new
                {
                    LogName = c.IndexOf(" -logname ") > -1 ?
                        c.Substring(c.IndexOf(" -logname ") + 10).Trim().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[0] : string.Empty,
                    PFFile = c.IndexOf(" -pf ") > -1 ?
                        c.Substring(c.IndexOf(" -pf ") + 5).Trim() : string.Empty
                })
                .Where(c => !string.IsNullOrEmpty(c.LogName))
                .Select(c => new
                {
                    LogName = c.LogName,
                    PFFile = c.PFFile.StartsWith("\"") ? c.PFFile.Substring(1, c.PFFile.IndexOf("\"", 1) - 1) : c.PFFile.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                })
                .Distinct()
                .ToArray();

            RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            RegistryKey rkProgress = regKey.OpenSubKey(ProgressRegistryPath);

            // Switches to the 64-bit view, and marks the result 64-bit, only on a 64-bit OS when
            // the 32-bit Progress key is missing.
            if (Environment.Is64BitOperatingSystem)
            {
                if (rkProgress == null)
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    rkProgress = regKey.OpenSubKey(ProgressRegistryPath);
                    installation.Is64Bit = true;
                }
            }

            if (rkProgress == null)
            {
                throw new KeyNotFoundException("Unable to find OpenEdge install path from registry.");
            }

            // Takes the highest-sorting version that has an installpath. If none has one,
            // InstallPath stays empty and the directory check below throws.
            foreach (string vr in rkProgress.GetSubKeyNames().OrderByDescending(r => r))
            {
                RegistryKey rkVersion = regKey.OpenSubKey(string.Format("{0}\\{1}", ProgressRegistryPath, vr));
                if (rkVersion != null)
                {
                    if (rkVersion.GetValueNames().Any(r => r.Equals("installpath", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        installation.Version = vr;
                        installation.InstallPath = rkVersion.GetValue("installpath").ToString();
                        break;
                    }
                }
            }

            if (!Directory.Exists(installation.InstallPath))
            {
                throw new DirectoryNotFoundException(string.Format("OpenEdge Install Path set but directory: \"{0}\" does not exist.", installation.InstallPath));
            }

            string propFile = Path.Combine(installation.InstallPath, "properties", "ubroker.properties");

            if (!File.Exists(propFile))
            {
                throw new FileNotFoundException(string.Format("Broker Properties \"{0}\" not found.", propFile));
            }

            var lines = File.ReadAllLines(propFile);

            var appServers = new List<AppServerInfo>();

            AppServerInfo appServer = null;
            foreach (string line in lines)
            {
                string properLine = line.Trim();
                if (properLine.StartsWith("[UBroker.AS."))
                {
                    string appServerName = properLine.Substring(12, properLine.Length - 13);
                    // Same name filter as in GetOpenEdgeInstallations, but without the
                    // InSiteManifest exclusion.
                    if (!appServerName.EndsWith("TaskAgent", StringComparison.InvariantCultureIgnoreCase) &&
                        !appServerName.EndsWith("ProcessServer", StringComparison.InvariantCultureIgnoreCase) &&
                        !appServerName.EndsWith("PP", StringComparison.InvariantCultureIgnoreCase) &&
                        appServerName.IndexOf("broker", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                        appServerName.IndexOf("icfrepos", StringComparison.InvariantCultureIgnoreCase) == -1)

                    {
                        appServer = new AppServerInfo()
                        {
                            Name = appServerName
                        };

                        var cfgRow = paramFileMappings.FirstOrDefault(a => a.LogName.Equals(appServerName, StringComparison.InvariantCultureIgnoreCase));
                        if (cfgRow != null)
                        {
                            appServer.CurrentlyRunningParamFile = cfgRow.PFFile;
                        }
                        appServers.Add(appServer);
                    }
                    else
                    {
                        appServer = null;
                    }
                }
                else if (properLine.StartsWith("["))
                {
                    appServer = null;
                }

                if (appServer != null)
                {
                    // n.b. indexOf is important in case the value contains '='
                    int index = properLine.IndexOf('=');
                    if (index > -1)
                    {
                        string propKey = properLine.Substring(0, index);
                        string propValue = properLine.Substring(index + 1);

                        appServer.Properties.Add(propKey, propValue);

                        // Transpose specific ones to properties
                        switch (propKey.ToLower())
                        {
                            case "environment":
                                // ignored
                                break;
                            case "propath":
                                appServer.ProPath = propValue;
                                break;
                            case "srvrstartupparam":
                                // Stores the raw srvrStartupParam value, not just the -pf file
                                // taken in GetOpenEdgeInstallations.
                                appServer.StartupParamFile = propValue;
                                break;
                            default:
                                // ignored
                                break;
                        }
                    }
                }
            }

            installation.AppServers = appServers.ToArray();

            return installation;
        }
    }
}
