// 替身（stand-in）：代替厂商类库 Evtania.Soft.DataModel 和 Evtania.Service.Agents（同步服务器的客户端）。
// 同步服务器由本机的服务器数据库文件代替：配置 appSettings 的 SyncServer 指向它（相对程序目录），
// 语句经 SqlCeConnection 替身执行，所以与客户端同样的SQL和类型。只有程序调用到的成员。
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;

namespace Evtania.Soft.DataModel
{
    /// <summary>
    /// 连接字符串帮助器
    /// </summary>
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// 指定目录下ElrerioCE.sdf的SqlCe连接字符串
        /// </summary>
        public static string GetElrerioCEConnectString(string directory, int maxDatabaseSize)
        {
            return string.Format("Data Source={0};Max Database Size={1}", Path.Combine(directory, "ElrerioCE.sdf"), maxDatabaseSize);
        }
    }

    /// <summary>
    /// Changes表实体
    /// </summary>
    public class ChangeEntity
    {
        public Guid PKChange { get; set; }
        public string TableName { get; set; }
        public Guid PKObject { get; set; }
        public int ObjectID { get; set; }
        public int OperateType { get; set; }
        public int Version { get; set; }
        public bool HasFile { get; set; }
        public int ScopeType { get; set; }
        public int SyncType { get; set; }
        public long SyncTime { get; set; }
        public int Status { get; set; }
        public Guid? PKUser { get; set; }
        public Guid? PKCompany { get; set; }
        public Guid? PKCity { get; set; }
        public bool IsBatch { get; set; }
        public string BatchParameter { get; set; }
    }
}

namespace Evtania.Service.Agents
{
    /// <summary>
    /// 设置服务代理
    /// </summary>
    public class SettingServiceAgent
    {
        /// <summary>
        /// 城市的同步服务器和VIP房源服务器地址："syncServer,vipHouseServer"；替身中两者都是配置的SyncServer
        /// </summary>
        public string GetSyncANDVIPHouseServerByPKCity(string pkCity)
        {
            string syncServer = ConfigurationManager.AppSettings["SyncServer"];
            return string.Format("{0},{0}", syncServer);
        }
    }

    /// <summary>
    /// 同步服务代理
    /// </summary>
    public class SyncServiceAgent : IDisposable
    {
        private readonly string m_syncServer;

        public SyncServiceAgent(string syncServer)
        {
            m_syncServer = syncServer;
        }

        /// <summary>
        /// 在服务器数据库上执行查询，结果为带架构的DataTable XML
        /// </summary>
        public string GetServerDataWithSql(string sql, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new UnauthorizedAccessException("同步服务拒绝了没有密钥的请求！");
            }

            using (IDbConnection connection = OpenServerDatabase(m_syncServer))
            {
                IDbCommand command = connection.CreateCommand();
                command.CommandText = sql;
                var table = new DataTable("Result");
                using (IDataReader reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                    }
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }

                var writer = new StringWriter();
                table.WriteXml(writer, XmlWriteMode.WriteSchema);
                return writer.ToString();
            }
        }

        /// <summary>
        /// 打开同步服务器地址指向的服务器数据库
        /// </summary>
        internal static IDbConnection OpenServerDatabase(string syncServer)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, syncServer);
            IDbConnection connection = new SqlCeConnection("Data Source=" + file);
            connection.Open();
            return connection;
        }

        public void Dispose()
        {
        }
    }
}
