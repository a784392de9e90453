/*
 * Decides once per process which database the optimizer talks to and hands out new connections of
 * that kind. CreateDbConnection tries three sources in order. First is an app setting that forces
 * the DataCenter connection string. Next is a Settings\datacenter.config file naming candidate
 * servers whose shared key file can be read and decoded. Last is the local SqlCe connection
 * string, and the winner's type and string are kept in s_connectionCache. Initialize uses one such
 * connection to set IsDataCenter, CurrentConnectionString and CommandTimeoutSeconds, which the
 * other database code reads, so it must run before them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Utilities;

namespace Elrerio.Soft.Tools.DataOptimizer
{
    /// <summary>
    /// 数据库帮助器
    /// </summary>
    internal class DatabaseHelper
    {
        #region Private Fields

        /// <summary>
        /// Local SqlCe connection string built from the application folder; used only when neither
        /// data center path applies.
        /// </summary>
        private static readonly string SqlCeConnectionString = Evtania.Soft.DataModel.ConnectionStringHelper.GetElrerioCEConnectString(AppDomain.CurrentDomain.BaseDirectory, 1024);
        /// <summary>
        /// Format string: {0} is the chosen server name and {1} the password read from that
        /// server's shared key file.
        /// </summary>
        private static readonly string SqlConnectionString = @"server={0};user id=sa;pwd={1};database=Elrerio_DataCenter";
        /// <summary>
        /// UNC path format; {0} is a candidate server name from datacenter.config, giving the key
        /// file that must exist on that server's share.
        /// </summary>
        private static readonly string DataCenterConfigFile = @"\\{0}\fooww\fkey.config";
        /// <summary>
        /// Zero timeout, which SqlClient treats as waiting without limit.
        /// </summary>
        private const int NoTimeout = 0;

        #endregion

        #region Public Properties

        /// <summary>
        /// 服务器端SqlServer数据库操作命令的默认超时间（单位：秒）
        /// </summary>
        /// <remarks>SqlCe命令的默认超时间没有提供参数就没有超时间设置。提供该参数是为了让程序支持时刻切换到SqlServer数据库</remarks>
        public static int CommandTimeoutSeconds { get; private set; }

        /// <summary>
        /// 判断是否使用数据中心
        /// </summary>
        public static bool IsDataCenter { get; private set; }

        /// <summary>
        /// 当前数据库连接字符串
        /// </summary>
        /// <remarks>连接数据库有些默认会使用本地路径的数据库文件FoowwCE.sdf，但数据中心开启后会优先使用数据中心</remarks>
        public static string CurrentConnectionString { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Holds the first connection choice. Once HasConnection is true, every later
        /// CreateDbConnection reuses it and skips the setting and file checks, so later changes to
        /// them are not seen by this process.
        /// </summary>
        private static ConnectionCache s_connectionCache = new ConnectionCache { HasConnection = false };
        private class ConnectionCache
        {
            public bool HasConnection { get; set; }
            public Type ConnectionType { get; set; }
            public string ConnectionString { get; set; }
        }

        /// <summary>
        /// 创建数据库连接
        /// </summary>
        /// <returns>数据库连接</returns>
        public static IDbConnection CreateDbConnection()
        {
            // Cached path: builds a new, unopened connection of the cached type through its
            // constructor that takes a connection string.
            if (s_connectionCache.HasConnection)
                return Activator.CreateInstance(s_connectionCache.ConnectionType, s_connectionCache.ConnectionString) as IDbConnection;

            string connectionString = "";
            // An explicit AlwaysConnectDataCenter setting wins over datacenter.config.
            if (AlwaysConnectDataCenter(ref connectionString))
            {
                CacheConnection(typeof(SqlConnection), connectionString);
                return new SqlConnection(connectionString);
            }

            string dataCenterName = "", dataCenterPassword = "";
            if (IsDataCenterEnabled(ref dataCenterName, ref dataCenterPassword))
            {
                connectionString = string.Format(SqlConnectionString, dataCenterName, dataCenterPassword);
                CacheConnection(typeof(SqlConnection), connectionString);
                return new SqlConnection(connectionString);
            }
            // Fallback when no data center is configured or none of the listed servers passes the
            // key file checks.
            CacheConnection(typeof(SqlCeConnection), SqlCeConnectionString);
            return new SqlCeConnection(SqlCeConnectionString);
        }

        /// <summary>
        /// 根据key集合创建SqlIn查询参数
        /// </summary>
        /// <returns>('key1','key2',...)</returns>
        public static string GetSqlInOptions(IEnumerable<Guid> keys)
        {
            // Each Guid is wrapped in single quotes and joined with commas, without parentheses,
            // so the caller supplies them; two keys give 'k1','k2' and no keys give an empty
            // string.
            var options = keys.Select(item => string.Format("'{0}'", item));
            return string.Join(",", options);
        }

        /// <summary>
        /// 从数据中心获取数据
        /// </summary>
        public static DataTable GetDataFromServer(OptimizationContext context, string sql)
        {
            // Runs the SQL on the sync server named in the context rather than through
            // CreateDbConnection; the agent is disposed when the call returns.
            using (var client = new Evtania.Service.Agents.SyncServiceAgent(context.SyncServer))
            {
                // The service key combines the context user with the current tick count.
                string key = ServiceUtil.GetServiceKey(context.PKUser, 0,
                    DateTime.Now.Ticks);
                var resultXml = client.GetServerDataWithSql(sql, key);
                // The XML result from the service is turned into a DataTable by ServiceUtil.
                return ServiceUtil.GetDataTableFromUnifiedServiceResult(resultXml);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 初始化客户端数据库操作必需的一些信息
        /// </summary>
        public static void Initialize()
        {
            Logger.Instance.WriteMessage("正在初始化数据库信息...");

            // The connection is never opened here; it only reveals which kind CreateDbConnection
            // picked, and this first call also fills the cache.
            IDbConnection connection = CreateDbConnection();
            IsDataCenter = connection is SqlConnection;
            CurrentConnectionString = connection.ConnectionString;

            if (IsDataCenter)
            {
                SetSqlServerCommandTimeout();
            }
            else
            {
                SetSqlCeCommandTimeout();
            }

            string mode = IsDataCenter ? "数据中心SqlServer" : "客户端SqlCe";
            Logger.Instance.WriteMessage(string.Format("准备修复{0}数据库...", mode));
        }

        /// <summary>
        /// 设置SqlServer命令的超时间
        /// </summary>
        private static void SetSqlServerCommandTimeout()
        {
            // If the setting is missing or empty, CommandTimeoutSeconds keeps its current value; a
            // non-numeric value such as "abc" sets it to NoTimeout and is logged.
            string commandTimeout = ConfigurationManager.AppSettings["CommandTimeoutSeconds"];
            if (!string.IsNullOrEmpty(commandTimeout))
            {
                int commandTimeoutValue;
                if (int.TryParse(commandTimeout, out commandTimeoutValue))
                {
                    CommandTimeoutSeconds = commandTimeoutValue;
                    return;
                }

                CommandTimeoutSeconds = NoTimeout;
                Logger.Instance.WriteMessage(string.Format("读取配置文件中的CommandTimeoutSeconds失败！该配置值为：{0}", commandTimeout));
            }
        }

        /// <summary>
        /// 设置SqlCe命令的超时间
        /// </summary>
        private static void SetSqlCeCommandTimeout()
        {
            CommandTimeoutSeconds = NoTimeout;
        }


        /// <summary>
        /// 是否配置连接数据中心
        /// </summary>
        private static bool AlwaysConnectDataCenter(ref string connectionString)
        {
            // Returns true only when the setting parses as true and a non-empty DataCenter
            // connection string exists; "false", "yes" or a missing DataCenter entry all return
            // false and leave connectionString untouched.
            string connectDatacenter = ConfigurationManager.AppSettings["AlwaysConnectDataCenter"];
            if (!string.IsNullOrEmpty(connectDatacenter))
            {
                bool isConnect;
                if (!bool.TryParse(connectDatacenter, out isConnect) || !isConnect)
                {
                    return false;
                }

                var dataCenter = ConfigurationManager.ConnectionStrings["DataCenter"];
                if (dataCenter != null && !string.IsNullOrEmpty(dataCenter.ConnectionString))
                {
                    connectionString = dataCenter.ConnectionString;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 判断是否开启数据中心
        /// </summary>
        private static bool IsDataCenterEnabled(ref string dataCenterName, ref string dataCenterPassword)
        {
            string dataCenterFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "datacenter.config");
            if (!File.Exists(dataCenterFile))
            {
                return false;
            }

            // Only the first '|'-separated group is parsed; later groups are ignored.
            string[] companyDataCenters = File.ReadAllText(dataCenterFile).Split('|');
            int companyCount = companyDataCenters.Count();
            if (companyCount == 0)
            {
                return false;
            }

            return ParseDataCenterSetting(companyDataCenters.First(), ref dataCenterName, ref dataCenterPassword);
        }

        /// <summary>
        /// 解析数据中心设置
        /// </summary>
        private static bool ParseDataCenterSetting(string companyDataCenterGroup, ref string dataCenterName, ref string dataCenterPassword)
        {
            // Expected group shape: at least three comma-separated parts. The first is not read,
            // the second must be the number 1, and each remaining part is a server name, so
            // "x,1,srvA,srvB" tries srvA then srvB.
            string[] companyDataCenters = companyDataCenterGroup.Split(',');
            const int minDataCenterCount = 3;
            if (companyDataCenters.Length < minDataCenterCount)
            {
                return false;
            }

            // Convert.ToInt32 throws on a non-numeric second part, and that exception escapes
            // CreateDbConnection.
            if (Convert.ToInt32(companyDataCenters[1].Trim()) != 1)
            {
                return false;
            }

            List<string> dataCenters = new List<string>();
            dataCenters.AddRange(companyDataCenters.Skip(2));
            // The first server whose key file exists and passes CheckDataCenterSettings is chosen;
            // later ones are not tried.
            foreach (string dataCenter in dataCenters)
            {
                string sharedKeyFile = string.Format(DataCenterConfigFile, dataCenter);
                if (File.Exists(sharedKeyFile))
                {
                    string password = "";
                    if (CheckDataCenterSettings(sharedKeyFile, ref password))
                    {
                        dataCenterName = dataCenter;
                        dataCenterPassword = password;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 判断数据中心是否可以连接
        /// </summary>
        /// <param name="sharedKeyFile">指定在数据中心上的配置文件</param>
        /// <param name="password">数据中心的密码</param>
        /// <returns>true：数据中心可以连接，false：数据中心不能连接</returns>
        private static bool CheckDataCenterSettings(string sharedKeyFile, ref string password)
        {
            // The file content is decoded by Utilities.Encrypt and must split on '|' into exactly
            // two parts; only the first, the password, is used and it must be non-empty.
            string[] datacenterSettings = Utilities.Encrypt.DecodeString(File.ReadAllText(sharedKeyFile)).Split('|');
            const int settingItemsCount = 2;
            if (datacenterSettings.Length != settingItemsCount)
            {
                password = "";
                return false;
            }

            password = datacenterSettings[0];
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 缓存数据库连接信息
        /// </summary>
        private  static void CacheConnection(Type connectionType, string connectionString)
        {
            // Called from the first CreateDbConnection that reaches a decision; later calls return
            // through the cached path before reaching here.
            s_connectionCache.HasConnection = true;
            s_connectionCache.ConnectionType = connectionType;
            s_connectionCache.ConnectionString = connectionString;
        }

        #endregion

    }
}
