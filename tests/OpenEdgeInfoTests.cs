/*
 * Checks how OpenEdgeInfo lists the installs and AppServers built in a Sandbox, and how
 * AppServerInfo chooses its param file. GetOpenEdgeInstallations is run across two installs and
 * then against SpecifiedInstallPath. It is then made to fail in three ways. Detect is checked on a
 * single install that has running agents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Brironix.ERPAnalyser.Detection.Tests
{
    public class OpenEdgeInfoTests
    {
        [Fact]
        public void GetOpenEdgeInstallationsFindsAppServersOfEachInstallAndTheRunningAgents()
        {
            using (var sandbox = new Sandbox())
            {
                // The space in the name checks that a running agent's param file path with
                // whitespace comes back whole.
                string runningParamFile = sandbox.WriteFile("pilot agent.pf");
                string newer = sandbox.AddInstall("11.7",
                    Sandbox.AppServer("Prod", "/apps/prod", "/apps/prod.pf") +
                    Sandbox.AppServer("ProdTaskAgent", "/apps/prod", "/apps/task.pf") +
                    Sandbox.AppServer("Pilot", "/apps/pilot", "/apps/pilot.pf"));
                sandbox.AddInstall("10.2", Sandbox.AppServer("prod", "/apps/old", "/apps/old.pf") + "[UBroker.WS.web]\nPROPATH=/web\n");
                sandbox.StartAgent("Pilot", runningParamFile);

                var installs = OpenEdgeInfo.GetOpenEdgeInstallations();

                var appServers = installs.SelectMany(install => install.AppServers).ToDictionary(appServer => appServer.SearchName);
                // The two Prod AppServers are expected to carry their install's version as a
                // prefix, while Pilot keeps its name. Neither ProdTaskAgent nor the UBroker.WS.web
                // section is expected.
                Assert.Equal(new[] { "10.2-prod", "11.7-Prod", "Pilot" }, appServers.Keys.OrderBy(name => name));
                Assert.Equal("/apps/prod.pf", appServers["11.7-Prod"].StartupParamFile);
                Assert.Equal("/apps/old", appServers["10.2-prod"].ProPath);
                Assert.Equal(runningParamFile, appServers["Pilot"].CurrentlyRunningParamFile);
                Assert.Null(appServers["11.7-Prod"].CurrentlyRunningParamFile);

                OpenEdgeInfo.SpecifiedInstallPath = newer;
                // With SpecifiedInstallPath set, only that install comes back, and its search
                // names have no version prefix.
                var specified = OpenEdgeInfo.GetOpenEdgeInstallations().Single();
                Assert.Equal("11.7", specified.Version);
                // The sequence comparison also checks order: Prod comes before Pilot, as they were
                // configured.
                Assert.Equal(new[] { "Prod", "Pilot" }, specified.AppServers.Select(appServer => appServer.SearchName));
            }
        }

        [Fact]
        public void GetOpenEdgeInstallationsFailsWhenNothingIsFound()
        {
            using (var sandbox = new Sandbox())
            {
                // This writes to the machine's HKLM registry, and the 11.7 entry points at a
                // folder that does not exist.
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PSC\Progress\11.7"))
                {
                    key.SetValue("installpath", Path.Combine(sandbox.Folder, "gone"));
                }
                var noInstall = Assert.Throws<KeyNotFoundException>(() => OpenEdgeInfo.GetOpenEdgeInstallations());
                Assert.StartsWith("Unable to find any valid OpenEdge install paths", noInstall.Message);

                // An install with no AppServer configuration gives a plain Exception, and its
                // message names only that install's path.
                string dlc = sandbox.AddInstall("11.6", null);
                // xUnit's Assert.Throws passes only for exactly that type, not for a subclass such
                // as KeyNotFoundException.
                var noAppServer = Assert.Throws<Exception>(() => OpenEdgeInfo.GetOpenEdgeInstallations());
                Assert.Equal(String.Format("Unable to find AppServer configurations from OpenEdge Path(s): {0}", dlc), noAppServer.Message);

                OpenEdgeInfo.SpecifiedInstallPath = Path.Combine(sandbox.Folder, "other");
                var notRegistered = Assert.Throws<Exception>(() => OpenEdgeInfo.GetOpenEdgeInstallations());
                Assert.StartsWith(String.Format("Couldn't find OpenEdge installation with path \"{0}\"", OpenEdgeInfo.SpecifiedInstallPath), notRegistered.Message);
            }
        }

#pragma warning disable 618
        [Fact]
        public void DetectFindsTheInstallAndItsAppServers()
        {
            using (var sandbox = new Sandbox())
            {
                Assert.Throws<KeyNotFoundException>(() => OpenEdgeInfo.Detect());

                string dlc = sandbox.AddInstall("10.2", Sandbox.AppServer("Prod", "/apps/prod", "/apps/prod.pf") + Sandbox.AppServer("ProdProcessServer", "/x", "/x.pf"));
                sandbox.StartAgent("Prod", "/apps/running.pf");
                // An agent with no configuration and no param file is not expected to add an
                // AppServer.
                sandbox.StartAgent("Test", null);

                var install = OpenEdgeInfo.Detect();

                Assert.False(install.Is64Bit);
                Assert.Equal("10.2", install.Version);
                Assert.Equal(dlc, install.InstallPath);
                var appServer = install.AppServers.Single();
                Assert.Equal("Prod", appServer.Name);
                // At 754, GetOpenEdgeInstallations gives the bare .pf path, but Detect is expected
                // to keep the whole startup parameter string.
                Assert.Equal("-p web/objects/web-disp.p -pf /apps/prod.pf", appServer.StartupParamFile);
                Assert.Equal("/apps/running.pf", appServer.CurrentlyRunningParamFile);
            }
        }
#pragma warning restore 618

        [Fact]
        public void ParamFileNamePrefersTheFileThatExistsThenTheRunningOne()
        {
            using (var sandbox = new Sandbox())
            {
                string existing = sandbox.WriteFile("startup.pf");

                // One case a line: the startup file when it exists, then the running file even if
                // it is missing, then the missing startup file, then an error when neither is set.
                Assert.Equal(existing, new AppServerInfo { StartupParamFile = existing, CurrentlyRunningParamFile = "/gone/running.pf" }.ParamFileName);
                Assert.Equal("/gone/running.pf", new AppServerInfo { StartupParamFile = "/gone/startup.pf", CurrentlyRunningParamFile = "/gone/running.pf" }.ParamFileName);
                Assert.Equal("/gone/startup.pf", new AppServerInfo { StartupParamFile = "/gone/startup.pf" }.ParamFileName);
                var unset = Assert.Throws<Exception>(() => new AppServerInfo().ParamFileName);
                Assert.Equal("Param file has not been set.", unset.Message);
            }
        }
    }
}
