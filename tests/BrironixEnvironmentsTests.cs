/*
 * Builds a sandbox with one SQL Server catalog, a DSN named MfgSys for that server and an OpenEdge
 * 11.7 install with two AppServers. One AppServer is on a Progress database and the other is on
 * SQL Server through -dt MSS. The test then checks each environment that BrironixEnvironments.All
 * reports against its param file and DSN.
 */
using System;
using System.Linq;
using Brironix.ERPAnalyser.Core;
using Xunit;

namespace Brironix.ERPAnalyser.Detection.Tests
{
    public class BrironixEnvironmentsTests
    {
        // BrironixEnvironments.All is computed once per process: this is the only test that reads it.
        [Fact]
        public void AllHandsOutAnEnvironmentPerAppServerWithItsServerInfo()
        {
            using (var sandbox = new Sandbox())
            {
                // One catalog line with database MfgSys, table Company, column Name and type
                // nvarchar, so a login to MfgSys succeeds.
                string server = sandbox.StartSqlServer("MfgSys Company Name nvarchar");
                sandbox.AddDSN("MfgSys", server, "MfgSys");
                string progressParamFile = sandbox.WriteFile("progress.pf", "-db /data/mfgsys");
                string dlc = sandbox.AddInstall("11.7",
                    Sandbox.AppServer("Vantage803", "/apps/vantage", progressParamFile) +
                    Sandbox.AppServer("VantageSQL", "/apps/vantage", sandbox.WriteFile("sql.pf", "-db MfgSys -dt MSS -U analyser -P secret")),
                    "_progres");

                // ToDictionary throws on a repeated name, so two environments that share a name
                // fail the test.
                var environments = BrironixEnvironments.All.Select(environment => environment.PreE10Environment).ToDictionary(environment => environment.EnvironmentName);

                Assert.Equal(new[] { "Vantage803", "VantageSQL" }, environments.Keys.OrderBy(name => name));
                var progress = environments["Vantage803"];
                Assert.Equal(AppServerDBType.PROGRESS, progress.DBType);
                Assert.Equal("Cannot build Connection String as Environment Vantage803 is running Progress.",
                    Assert.Throws<Exception>(() => progress.ConnectionString).Message);
                Assert.Equal("/apps/vantage", progress.ProPath);
                Assert.Equal(progressParamFile, progress.ProPFPath);
                Assert.Equal("11.7", progress.OpenEdgeVersion);
                Assert.Equal(dlc, progress.OpenEdgeInstallPath);
                Assert.Equal("/data/mfgsys", progress.OpenEdgeDBPath);
                Assert.Equal(803000, progress.DBLevel);

                var sql = environments["VantageSQL"];
                Assert.Equal(AppServerDBType.SQLSERVER, sql.DBType);
                Assert.Equal(String.Format("Data Source={0};Initial Catalog=MfgSys;Timeout=600;UID=analyser;PWD=secret", server), sql.ConnectionString);
                // Traced through the param file: the -db name MfgSys, then ;UID= and ;PWD= with
                // the -U and -P values of sql.pf.
                Assert.Equal("MfgSys;UID=analyser;PWD=secret", sql.DSN);
            }
        }
    }
}
