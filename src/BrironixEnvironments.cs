/*
 * Builds the list of detected environments once and caches it. The static constructor wraps
 * GetData in a thread-safe Lazy and hooks environment-detection exceptions into telemetry, and the
 * first read of All triggers the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brironix.ERPAnalyser.Core;
using Brironix.CloudFactory.EnvironmentDetection;

namespace Brironix.ERPAnalyser.Detection
{
    public static class BrironixEnvironments
    {
        static BrironixEnvironments()
        {
            // A Lazy created with isThreadSafe true runs GetData at most once. Because it caches a
            // thrown exception, an empty detection makes every later read of All rethrow the same
            // error.
            LazyData = new Lazy<IList<BrironixEnvironment>>(GetData,true);

            EnvironmentDetectionEvents.ExceptionHandled += TelemetryService.TrackHandledException;
        }

        public static IList<BrironixEnvironment> All { get { return LazyData.Value; } }
        static Lazy<IList<BrironixEnvironment>> LazyData { get; }

        static IList<BrironixEnvironment> GetData()
        {
            var preE10 = from installation in OpenEdgeInfo.GetOpenEdgeInstallations()
                         from server in installation.AppServers
                         select new BrironixEnvironment(new PreE10Environment(installation, server));

            IEnumerable<BrironixEnvironment> e10;
            // E10 environments are included only when the setting is on; otherwise an empty array
            // keeps the concatenation uniform.
            if (EnvironmentSettings.ShowE10Environments)
            {
                e10 = from environment in E10Environments.All
                      select new BrironixEnvironment(environment);
            }
            else
            {
                e10 = new BrironixEnvironment[] { };
            }

            var result = preE10.Concat(e10).ToList();
            if (result.Count == 0)
                throw new Exception(
                    "No environments were detected. Please ensure you are running the Analyser on your " +
                    "Brironix/Vantage application server.");

            return result;
        }
    }
}
