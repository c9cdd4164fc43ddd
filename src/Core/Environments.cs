using System;
using System.Diagnostics;
using Brironix.CloudFactory.EnvironmentDetection;

namespace Brironix.ERPAnalyser.Core
{
    public static class EnvironmentSettings
    {
        /// <summary>
        /// Whether E10 environments are listed beside the OpenEdge AppServers. Off by default.
        /// </summary>
        public static bool ShowE10Environments { get; set; }
    }

    public enum AppServerDBType
    {
        PROGRESS,
        SQLSERVER,
        SQLSERVER_UNSUPPORTED
    }

    /// <summary>
    /// An environment of one AppServer of one OpenEdge install.
    /// </summary>
    public interface IPreE10Environment
    {
        string EnvironmentName { get; }
        string SearchName { get; }
        AppServerDBType DBType { get; }
        string ConnectionString { get; }
        string OpenEdgeInstallPath { get; }
        string OpenEdgeDBPath { get; }
        string ProPFPath { get; }
        string ProPath { get; }
        string ProgRootDir { get; }
        string OpenEdgeVersion { get; }
        bool OpenEdgeIs64Bit { get; }
        int DBLevel { get; }
        string DBPatchLevel { get; }
        string DSN { get; }
    }

    /// <summary>
    /// A detected environment: it wraps either an OpenEdge AppServer's environment or an E10 one.
    /// </summary>
    public class BrironixEnvironment
    {
        public BrironixEnvironment(IPreE10Environment preE10Environment)
        {
            PreE10Environment = preE10Environment;
        }

        public BrironixEnvironment(E10Environment e10Environment)
        {
            E10Environment = e10Environment;
        }

        public IPreE10Environment PreE10Environment { get; }

        public E10Environment E10Environment { get; }
    }

    /// <summary>
    /// The telemetry service is not part of this library; handled exceptions go to the trace listeners.
    /// </summary>
    public static class TelemetryService
    {
        public static void TrackHandledException(Exception exception)
        {
            Trace.TraceError("Handled exception: {0}", exception);
        }
    }
}
