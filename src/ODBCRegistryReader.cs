/*
 * Reads one ODBC data source's connection values from the local machine registry, searching both
 * the 64-bit and the 32-bit registry views.
 */
using System.Linq;
using Microsoft.Win32;

namespace Brironix.ERPAnalyser.Detection
{
    public class ODBCRegistryReader
    {
        public string DatabaseName { get; private set; }
        public string Description { get; private set; }
        public string ServerName { get; private set; }
        public string HostName { get; private set; }

        public ODBCRegistryReader(string dsnName, bool prefer64Bit)
        {
            var hklm64Reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var hklm32Reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            // Both views are searched in the preferred order, and only views that contain the DSN
            // key are kept. The first kept key with a non-empty Server value supplies all the
            // values, so a view that has the key but no server is passed over.
            var subkeys = (from baseKey in prefer64Bit ? new[] {hklm64Reg, hklm32Reg} : new[] {hklm32Reg, hklm64Reg}
                let subKey = baseKey.OpenSubKey(string.Format(@"SOFTWARE\ODBC\ODBC.INI\{0}", dsnName))
                where subKey != null
                select subKey).ToList();

            var source = subkeys.FirstOrDefault(subKey => !string.IsNullOrEmpty(subKey.GetValue("Server")?.ToString()));

            if (!subkeys.Any())
            {
                throw new System.NullReferenceException(string.Format("DSN {0} was not found in ODBC registry values. Please ensure ODBC is setup correctly.", dsnName));
            }

            if (source == null)
            {
                throw new System.NullReferenceException(string.Format("Could not read ODBC Server Name for DSN {0}.", dsnName));
            }

            // A missing Database value falls back to the DSN name itself, and missing Description
            // or Server values become empty.
            DatabaseName = source.GetValue("Database")?.ToString() ?? dsnName;
            Description = source.GetValue("Description")?.ToString() ?? "";
            ServerName = source.GetValue("Server")?.ToString() ?? "";
            // The host is the server name up to its first backslash, so SQL01\INST gives SQL01.
            HostName = ServerName.Split('\\')[0];

        }
    }
}
