/*
 * Tests how each AppServer found in a registered install yields its server info, and how ODBC data
 * sources are read from the registry. Each test builds a fresh Sandbox that writes install
 * folders, registry keys and param files, and may start a local SQL Server process. It then looks
 * the AppServer up by name through the install scan and checks the parsed fields or the exact
 * error text. The tests share the registry, the DLC variable and the client setting, which is why
 * they run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Brironix.ERPAnalyser.Core;
using Xunit;

namespace Brironix.ERPAnalyser.Detection.Tests
{
    public class ServerInfoTests
    {
        static AppServerInfo FindAppServer(string name)
        {
            // Single throws when no AppServer or more than one AppServer across all installs has
            // the name, so each test registers every AppServer name only once.
            return OpenEdgeInfo.GetOpenEdgeInstallations().SelectMany(install => install.AppServers).Single(appServer => appServer.Name == name);
        }

        [Fact]
        public void GetServerInfoRunsServerInfoThroughTheClientForAProgressDatabase()
        {
            using (var sandbox = new Sandbox())
            {
                // The first param-file line ends in a '#' remark, and the expected OpenEdgeDBPath
                // leaves it out; the -H and -S line must not change the result either.
                string paramFile = sandbox.WriteFile("vantage.pf", "-db /data/mfgsys -ld mfgsys  # the application database", "-H localhost -S 9401");
                sandbox.AddInstall("11.7", Sandbox.AppServer("Vantage803", "/apps/vantage,/apps/custom", paramFile), "_progres");

                var serverInfo = FindAppServer("Vantage803").GetServerInfo();

                Assert.Equal("Progress", serverInfo.AppServerDBType);
                Assert.Equal("/data/mfgsys", serverInfo.OpenEdgeDBPath);
                Assert.Equal("/apps/vantage,/apps/custom", serverInfo.oProPath);
                // The expected DBLevel, 803000, pairs with the digits 803 in the AppServer name.
                Assert.Equal(803000, serverInfo.DBLevel);
                // When the named client exists in bin, the client setting the Sandbox chose stays
                // unchanged.
                Assert.Equal("_progres", Settings.Current.ProgressClient);
            }
        }

        [Fact]
        public void GetServerInfoRetriesWithProwin32AndNamesTheClientWhenNoneRuns()
        {
            using (var sandbox = new Sandbox())
            {
                string paramFile = sandbox.WriteFile("vantage.pf", "-db /data/mfgsys");
                // This install only has prowin32 in bin, so server info must come from that
                // client, and the setting is left pointing at it.
                sandbox.AddInstall("11.7", Sandbox.AppServer("Vantage905", "/apps", paramFile), "prowin32");

                Assert.Equal(905000, FindAppServer("Vantage905").GetServerInfo().DBLevel);
                Assert.Equal("prowin32", Settings.Current.ProgressClient);

                // The setting is reset, and a second install with no clients is pinned through
                // SpecifiedInstallPath. The expected error then names prowin32.exe under that
                // install and an exit code of NotStarted, because no executable exists there.
                Settings.Current.ProgressClient = "_progres";
                string dlc = sandbox.AddInstall("11.6", Sandbox.AppServer("Pilot", "/apps", paramFile));
                OpenEdgeInfo.SpecifiedInstallPath = dlc;
                var error = Assert.Throws<Exception>(() => FindAppServer("Pilot").GetServerInfo());

                Assert.StartsWith("Could not retrieve Brironix/Vantage environment info.", error.Message);
                Assert.Contains(String.Format("Application: {0}", Path.Combine(dlc, "bin", "prowin32.exe")), error.Message);
                Assert.Contains("Exit Code: NotStarted", error.Message);
                Assert.EndsWith(String.Format("Parameter File: {0}", paramFile), error.Message);
            }
        }

        [Fact]
        public void GetServerInfoReadsTheODBCDataSourceAndItsOverridesForASqlServerDatabase()
        {
            using (var sandbox = new Sandbox())
            {
                // The catalog gives the MfgSys database an nvarchar column and Legacy a varchar
                // one; the IsUnicode assertions below follow from that difference.
                string server = sandbox.StartSqlServer("MfgSys Company Name nvarchar", "Legacy Company Name varchar");
                sandbox.AddDSN("MfgSys", server, "MfgSys");
                sandbox.AddDSN("Legacy", server, "Legacy");
                // The Vantage param file lists a path database with -1 before the MSS one, and the
                // result must still be SQL. Admin passes -U without -P.
                sandbox.AddInstall("11.7",
                    Sandbox.AppServer("Vantage", "/apps", sandbox.WriteFile("vantage.pf", "-db /data/mfgsyssh -1", "-db MfgSys -dt MSS -ld mfgsys -U analyser -P secret")) +
                    Sandbox.AppServer("Legacy", "/apps", sandbox.WriteFile("legacy.pf", "-db Legacy -dt MSS -U analyser -P secret")) +
                    Sandbox.AppServer("Admin", "/apps", sandbox.WriteFile("admin.pf", "-db MfgSys -dt MSS -U sa")),
                    "_progres");

                var serverInfo = FindAppServer("Vantage").GetServerInfo();

                Assert.Equal("SQL", serverInfo.AppServerDBType);
                // The DSN is built as name;UID=user;PWD=password from the -db, -U and -P values.
                Assert.Equal("MfgSys;UID=analyser;PWD=secret", serverInfo.DSN);
                Assert.Equal(server, serverInfo.SQLHostName);
                Assert.Equal("MfgSys", serverInfo.SQLDatabaseName);
                Assert.Equal("analyser", serverInfo.SQLUserID);
                Assert.Equal("secret", serverInfo.SQLPassword);
                Assert.False(serverInfo.SQLIntegratedSecurity);
                Assert.True(serverInfo.IsUnicode);

                Assert.False(FindAppServer("Legacy").GetServerInfo().IsUnicode);

                var admin = FindAppServer("Admin").GetServerInfo();
                Assert.Equal("sa", admin.SQLUserID);
                Assert.False(admin.SQLIntegratedSecurity);
                // A user without a password still counts as SQL authentication, not integrated
                // security.
                Assert.True(admin.IsUnicode);
            }
        }

        [Fact]
        public void GetServerInfoReadsTheODBCSectionOfAFileDSN()
        {
            using (var sandbox = new Sandbox())
            {
                string server = sandbox.StartSqlServer("MfgSys Company Name nvarchar");
                // An [Other] section with its own UID comes before [ODBC]. The expected user,
                // analyser, shows that only keys from the [ODBC] section are taken.
                string fileDSN = sandbox.WriteFile("mfgsys.dsn", "[Other]", "UID=other", "[ODBC]", "DRIVER=SQL Server", "SERVER=" + server, "DATABASE=MfgSys", "UID=analyser", "PWD=secret");
                // The -db value is quoted, so the FILEDSN= prefix and the path stay one argument.
                sandbox.AddInstall("11.7", Sandbox.AppServer("Vantage", "/apps", sandbox.WriteFile("vantage.pf", String.Format("-db \"FILEDSN={0}\" -dt MSS", fileDSN))), "_progres");

                var serverInfo = FindAppServer("Vantage").GetServerInfo();

                Assert.Equal(fileDSN, serverInfo.FileDSN);
                Assert.Equal(server, serverInfo.SQLHostName);
                Assert.Equal("MfgSys", serverInfo.SQLDatabaseName);
                Assert.Equal("analyser", serverInfo.SQLUserID);
                Assert.Equal("secret", serverInfo.SQLPassword);
                Assert.True(serverInfo.IsUnicode);
            }
        }

        [Fact]
        public void GetServerInfoFailsOnADSNWithoutUserAndOnADatabaseTheServerLacks()
        {
            using (var sandbox = new Sandbox())
            {
                string server = sandbox.StartSqlServer("MfgSys Company Name nvarchar");
                sandbox.AddDSN("MfgSys", server, "MfgSys");
                sandbox.AddDSN("Archive", server, "Archive");
                sandbox.AddInstall("11.7",
                    Sandbox.AppServer("NoUser", "/apps", sandbox.WriteFile("nouser.pf", "-db MfgSys -dt MSS -P secret")) +
                    Sandbox.AppServer("Archive", "/apps", sandbox.WriteFile("archive.pf", "-db Archive -dt MSS -U sa -P secret")),
                    "_progres");

                var noUser = Assert.Throws<Exception>(() => FindAppServer("NoUser").GetServerInfo());
                // A DSN that has -P but no -U cannot be parsed, and the message repeats the DSN
                // exactly as it was built.
                Assert.Equal("Could not parse DSN MfgSys;PWD=secret for Environment NoUser correctly.", noUser.Message);

                var archive = Assert.Throws<Exception>(() => FindAppServer("Archive").GetServerInfo());
                Assert.Equal(String.Format("Unable to Execute SQL Script on {0} Database Archive using SQL Authentication user \"sa\".", server), archive.Message);
                // The DSN points at a database absent from the server's catalog. The wrapper
                // message names the server, the database and the user, and the SqlException is
                // kept as InnerException.
                Assert.Equal(4060, ((System.Data.SqlClient.SqlException)archive.InnerException).Number);
            }
        }

        [Fact]
        public void ODBCRegistryReaderReadsTheDSNAndFailsOnAMissingOne()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.AddDSN("MfgSys", @"sql01\erp", "MfgSys");
                sandbox.AddDSN("NoServer", null, "MfgSys");

                var reader = new ODBCRegistryReader("MfgSys", true);
                Assert.Equal(@"sql01\erp", reader.ServerName);
                // HostName drops everything from the backslash on, so the named-instance part
                // sql01\erp reduces to sql01.
                Assert.Equal("sql01", reader.HostName);
                Assert.Equal("MfgSys", reader.DatabaseName);

                // Both a missing DSN and a DSN without a Server value surface as
                // NullReferenceException with a descriptive message, not as a lookup result.
                var missing = Assert.Throws<NullReferenceException>(() => new ODBCRegistryReader("Missing", false));
                Assert.StartsWith("DSN Missing was not found in ODBC registry values.", missing.Message);
                var noServer = Assert.Throws<NullReferenceException>(() => new ODBCRegistryReader("NoServer", false));
                Assert.Equal("Could not read ODBC Server Name for DSN NoServer.", noServer.Message);
            }
        }
    }
}
