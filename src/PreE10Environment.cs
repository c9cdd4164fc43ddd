/*
 * Presents one OpenEdge install plus one of its AppServers as an IPreE10Environment. Install facts
 * come from OpenEdgeInfo, AppServer facts from AppServerInfo, and database facts from server info
 * fetched through AppServerInfo.GetServerInfo on first use and then cached. DBType and
 * ConnectionString depend on that cached info.
 */
using System;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Detection.ServerInfo;

namespace Brironix.ERPAnalyser.Detection
{
    class PreE10Environment : IPreE10Environment
    {
        OpenEdgeInfo OpenEdgeInfo { get; }
        AppServerInfo AppServerInfo { get; }
        BrironixServerInfo _brironixServerInfo;
        BrironixServerInfo BrironixServerInfo
        {
            get
            {
                // The fetch runs on the first access of any member that needs it, and the result
                // is reused afterwards; a null result is fetched again on the next access.
                if(_brironixServerInfo == null)
                {
                    _brironixServerInfo = this.AppServerInfo.GetServerInfo();
                }
                return _brironixServerInfo;
            }
        }

        public PreE10Environment(OpenEdgeInfo openEdgeInfo, AppServerInfo appServerInfo)
        {
            this.OpenEdgeInfo = openEdgeInfo;
            this.AppServerInfo = appServerInfo; 
        }

        public string EnvironmentName => this.AppServerInfo.Name;

        public string SearchName => this.AppServerInfo.SearchName;

        public AppServerDBType DBType
        {
            get
            {
                // Any type other than exactly "Progress" (case-sensitive) is treated as SQL
                // Server, and a non-Unicode one is reported as unsupported.
                if (!this.BrironixServerInfo.AppServerDBType.Equals("Progress"))
                {
                    if (!this.BrironixServerInfo.IsUnicode)
                        return AppServerDBType.SQLSERVER_UNSUPPORTED;

                    return AppServerDBType.SQLSERVER;
                }
                else
                    return AppServerDBType.PROGRESS;
            }
        }

        public string ConnectionString
        {
            get
            {
                // Progress environments have no SQL connection string, so access throws; both SQL
                // Server types get one.
                if(this.DBType == AppServerDBType.PROGRESS)
                    throw new Exception(string.Format("Cannot build Connection String as Environment {0} is running Progress.", this.EnvironmentName));

                // Initial Catalog keeps only the text before the first ';' of SQLDatabaseName, so
                // ErpDb;x gives ErpDb. User ID and password are used only when integrated security
                // is off.
                return
                    string.Format("Data Source={0};", this.BrironixServerInfo.SQLHostName) +
                    string.Format("Initial Catalog={0};", this.BrironixServerInfo.SQLDatabaseName.Split(new char[] { ';' })[0]) +
                    string.Format("Timeout={0};", 600) + // 10 Mins
                    (this.BrironixServerInfo.SQLIntegratedSecurity ? "Integrated Security=True" :
                    string.Format("UID={0};PWD={1}", this.BrironixServerInfo.SQLUserID, this.BrironixServerInfo.SQLPassword));
            }
        }


        public string OpenEdgeInstallPath => this.OpenEdgeInfo.InstallPath;


        public string OpenEdgeDBPath => this.BrironixServerInfo.OpenEdgeDBPath;


        public string ProPFPath => this.AppServerInfo.ParamFileName;


        public string ProPath => this.AppServerInfo.ProPath;


        public string ProgRootDir => this.BrironixServerInfo.ProgRootDir;

        public string OpenEdgeVersion => this.OpenEdgeInfo.Version;

        public bool OpenEdgeIs64Bit => this.OpenEdgeInfo.Is64Bit;


        public int DBLevel => this.BrironixServerInfo.DBLevel;

        public string DBPatchLevel => this.BrironixServerInfo.DBPatchLevel;


        public string DSN => this.BrironixServerInfo.DSN;
    }
}
