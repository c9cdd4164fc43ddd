/*
 * Prints each environment from BrironixEnvironments.All and returns 0, or prints the message of
 * any exception that escapes, including one thrown while the environments are enumerated, and
 * returns 1. The first two lines of Print are outside its own try, so a failure there ends the
 * whole listing. A failure reading the param file or database details is printed for that one
 * environment, and the loop goes on.
 */
using System;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Detection;

namespace Brironix.ERPAnalyser.Example
{
    /// <summary>
    /// Lists the environments detected on this application server, with their database details.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            try
            {
                foreach (var environment in BrironixEnvironments.All)
                {
                    Print(environment.PreE10Environment);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        static void Print(IPreE10Environment environment)
        {
            Console.WriteLine("{0} (search name {1})", environment.EnvironmentName, environment.SearchName);
            Console.WriteLine("  OpenEdge {0} at {1}", environment.OpenEdgeVersion, environment.OpenEdgeInstallPath);
            try
            {
                Console.WriteLine("  Param file: {0}", environment.ProPFPath);
                Console.WriteLine("  Database: {0}, level {1}", environment.DBType, environment.DBLevel);
                // The tests expect ConnectionString to throw for an environment on a Progress
                // database, so it is read only for the others.
                if (environment.DBType != AppServerDBType.PROGRESS)
                {
                    Console.WriteLine("  Connection string: {0}", environment.ConnectionString);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("  Server info could not be read: {0}", ex.Message);
            }
        }
    }
}
