// Stand-in for the OpenEdge client (_progres.exe and prowin32.exe in <DLC>\bin): the OpenEdge runtime
// is a host program these machines lack. It runs no ABL. Started as the batch client is
// (-b -p <procedure> -param <parameter> -pf <param file> -basekey INI -ininame <INI file>), it answers
// for scripts\ServerInfo.p by writing into its working directory the ServerInfo.xml that the script
// would write, computed from the databases in the -pf file and the PROPATH in the INI file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace OpenEdgeClient
{
    static class Program
    {
        static int Main(string[] args)
        {
            Func<string, string> option = name =>
            {
                int index = Array.IndexOf(args, name);
                return index > -1 && index + 1 < args.Length ? args[index + 1] : null;
            };

            string procedure = option("-p");
            if (procedure == null || !File.Exists(procedure))
            {
                Console.WriteLine("** \"{0}\" was not found. (293)", procedure);
                return 1;
            }
            if (!procedure.EndsWith("ServerInfo.p", StringComparison.InvariantCultureIgnoreCase))
            {
                Console.WriteLine("This stand-in client runs no ABL; it answers only for ServerInfo.p.");
                return 1;
            }

            try
            {
                var row = new XElement("t-ServerInfoRow",
                    new XElement("oProPath", ReadProPath(option("-ininame"))),
                    new XElement("AppServerDBType", "Progress"));
                foreach (var database in ReadDatabases(option("-pf")))
                {
                    string name = database.ContainsKey("-db") ? database["-db"] : "";
                    if (database.ContainsKey("-dt") && database["-dt"].Equals("MSS", StringComparison.InvariantCultureIgnoreCase))
                    {
                        row.SetElementValue("AppServerDBType", "SQL");
                        if (name.StartsWith("FILEDSN=", StringComparison.InvariantCultureIgnoreCase))
                        {
                            row.SetElementValue("FileDSN", name.Substring(8));
                        }
                        else
                        {
                            row.SetElementValue("DSN", name
                                + (database.ContainsKey("-U") ? ";UID=" + database["-U"] : "")
                                + (database.ContainsKey("-P") ? ";PWD=" + database["-P"] : ""));
                        }
                    }
                    else if (row.Element("OpenEdgeDBPath") == null)
                    {
                        row.Add(new XElement("OpenEdgeDBPath", name));
                    }
                }
                new XDocument(new XElement("t-ServerInfo", row)).Save("ServerInfo.xml");
                return 0;
            }
            catch (IOException ex)
            {
                Console.WriteLine("** {0}", ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The PROPATH of the INI file's Startup section.
        /// </summary>
        static string ReadProPath(string iniFile)
        {
            bool startup = false;
            foreach (string line in File.ReadAllLines(iniFile).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                {
                    startup = line.Equals("[Startup]", StringComparison.InvariantCultureIgnoreCase);
                }
                else if (startup && line.StartsWith("PROPATH=", StringComparison.InvariantCultureIgnoreCase))
                {
                    return line.Substring(8);
                }
            }
            return "";
        }

        /// <summary>
        /// The parameters of each database in the param file; each -db starts a database. A '#' starts
        /// a comment, and a double-quoted value may hold spaces.
        /// </summary>
        static List<Dictionary<string, string>> ReadDatabases(string paramFile)
        {
            var databases = new List<Dictionary<string, string>>();
            var tokens = File.ReadAllLines(paramFile)
                .SelectMany(line => Regex.Matches(line.Split('#')[0], "\"([^\"]*)\"|(\\S+)").Cast<Match>())
                .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
                .ToArray();
            for (int i = 0; i < tokens.Length; i++)
            {
                if (tokens[i] == "-db")
                {
                    databases.Add(new Dictionary<string, string>());
                }
                if (tokens[i].StartsWith("-") && databases.Any() && i + 1 < tokens.Length && !tokens[i + 1].StartsWith("-"))
                {
                    databases.Last()[tokens[i]] = tokens[++i];
                }
            }
            return databases;
        }
    }
}
