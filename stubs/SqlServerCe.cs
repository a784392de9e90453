// 替身（stand-in）：代替 SQL Server Compact 4.0 的 System.Data.SqlServerCe（Windows 原生引擎，这里无法加载）。
// .sdf 文件就是 SQLite 数据库文件，语句交给 Microsoft.Data.Sqlite 执行；只改写 SQLite 没有的 SqlCe 语法，
// 读出的值按列的声明类型还原成 SqlCe 的类型。TransactionScope 中第一个打开的连接参与其事务，其后打开的连接各自提交。
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Transactions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// SqlCe数据库连接：打开连接字符串中Data Source指定的已有文件，不使用连接池；
    /// TransactionScope中第一个打开的连接参与其事务，关闭推迟到事务提交或回滚之后
    /// </summary>
    public class SqlCeConnection : SqliteConnection, IEnlistmentNotification
    {
        private static System.Transactions.Transaction s_enlistedTransaction;
        private string m_connectionString;
        private SqliteTransaction m_transaction;
        private bool m_closePending;

        public SqlCeConnection(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// SqlCe连接字符串（原样返回）
        /// </summary>
        public override string ConnectionString
        {
            get { return m_connectionString; }
            set
            {
                m_connectionString = value;
                var sqlCeBuilder = new DbConnectionStringBuilder { ConnectionString = value };
                var sqliteBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = (string)sqlCeBuilder["Data Source"],
                    Mode = SqliteOpenMode.ReadWrite,
                    Pooling = false
                };
                base.ConnectionString = sqliteBuilder.ToString();
            }
        }

        /// <summary>
        /// 打开连接，并注册SqlServer的CHARINDEX和LEN函数
        /// </summary>
        public override void Open()
        {
            base.Open();
            CreateFunction("CHARINDEX", (string find, string search) =>
                find == null || search == null ? (int?)null : search.IndexOf(find, StringComparison.Ordinal) + 1);
            CreateFunction("LEN", (string text) => text == null ? (int?)null : text.TrimEnd(' ').Length);
            System.Transactions.Transaction ambientTransaction = System.Transactions.Transaction.Current;
            if (ambientTransaction != null && ambientTransaction != s_enlistedTransaction)
            {
                s_enlistedTransaction = ambientTransaction;
                m_transaction = BeginTransaction();
                ambientTransaction.EnlistVolatile(this, EnlistmentOptions.None);
            }
        }

        public override SqliteCommand CreateCommand()
        {
            return new SqlCeCommand { Connection = this, Transaction = m_transaction };
        }

        public override void Close()
        {
            m_closePending = m_transaction != null;
            if (!m_closePending)
            {
                base.Close();
            }
        }

        #region IEnlistmentNotification

        void IEnlistmentNotification.Prepare(PreparingEnlistment preparingEnlistment)
        {
            preparingEnlistment.Prepared();
        }

        void IEnlistmentNotification.Commit(Enlistment enlistment)
        {
            m_transaction.Commit();
            EndTransaction(enlistment);
        }

        void IEnlistmentNotification.Rollback(Enlistment enlistment)
        {
            m_transaction.Rollback();
            EndTransaction(enlistment);
        }

        void IEnlistmentNotification.InDoubt(Enlistment enlistment)
        {
            EndTransaction(enlistment);
        }

        private void EndTransaction(Enlistment enlistment)
        {
            s_enlistedTransaction = null;
            m_transaction = null;
            if (m_closePending)
            {
                Close();
            }
            enlistment.Done();
        }

        #endregion
    }

    /// <summary>
    /// SqlCe数据库引擎
    /// </summary>
    public class SqlCeEngine : IDisposable
    {
        private readonly string m_connectionString;

        public SqlCeEngine(string connectionString)
        {
            m_connectionString = connectionString;
        }

        /// <summary>
        /// 压缩数据库文件（就地压缩）
        /// </summary>
        public void Compact(string destConnectionString)
        {
            // destConnectionString is ignored and the file given to the constructor is always
            // compacted in place with VACUUM. SQL Server Compact uses a non-empty destination
            // connection string as the location for the compacted copy and compacts in place only
            // when it is null.
            using (IDbConnection connection = new SqlCeConnection(m_connectionString))
            {
                connection.Open();
                IDbCommand command = connection.CreateCommand();
                command.CommandText = "VACUUM";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 释放引擎：每次压缩各自打开并关闭连接，没有其他要释放的资源
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// SqlCe命令：把SqlCe语法改写为SQLite语法，读出的值按SqlCe的类型返回
    /// </summary>
    internal class SqlCeCommand : SqliteCommand
    {
        private static readonly Regex s_literal = new Regex("('(?:[^']|'')*')");
        private static readonly Regex s_top = new Regex(@"\bTOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex s_noLock = new Regex(@"\bWITH\s*\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex s_deleteWithoutFrom = new Regex(@"^\s*DELETE\s+(?!FROM\b)", RegexOptions.IgnoreCase);
        private static readonly Regex s_addPrimaryKey = new Regex(@"ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+PRIMARY\s+KEY\s*(\([^)]*\))", RegexOptions.IgnoreCase);

        public override string CommandText
        {
            get { return base.CommandText; }
            set { base.CommandText = value == null ? null : Translate(value); }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(ExecuteReader(behavior));
        }

        /// <summary>
        /// 改写字符串常量以外的SqlCe语法：TOP(n)、WITH(NOLOCK)、省略FROM的DELETE、ADD CONSTRAINT PRIMARY KEY；
        /// 字符串常量'True'/'False'按bit写入为1/0，GUID常量统一为小写（uniqueidentifier比较不分大小写）
        /// </summary>
        private static string Translate(string sql)
        {
            string[] parts = s_literal.Split(sql);
            string limit = null;
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 1)
                {
                    parts[i] = TranslateLiteral(parts[i]);
                    continue;
                }
                // Every TOP(n) outside string literals is removed, and only the last number found
                // becomes one LIMIT at the end of the whole statement. A TOP inside a subquery
                // therefore limits the outer query here, unlike SQL Server Compact, where it
                // limits the subquery.
                Match top = s_top.Match(parts[i]);
                if (top.Success)
                {
                    limit = top.Groups[1].Value;
                    parts[i] = s_top.Replace(parts[i], "", 1);
                }
                parts[i] = s_noLock.Replace(parts[i], "");
                parts[i] = s_addPrimaryKey.Replace(parts[i], "CREATE UNIQUE INDEX $2 ON $1 $3");
                if (i == 0)
                {
                    parts[i] = s_deleteWithoutFrom.Replace(parts[i], "DELETE FROM ");
                }
            }

            string translated = string.Concat(parts);
            if (limit != null)
            {
                translated = translated.TrimEnd().TrimEnd(';') + " LIMIT " + limit;
            }
            return translated;
        }

        private static string TranslateLiteral(string literal)
        {
            string text = literal.Substring(1, literal.Length - 2);
            if (text == bool.TrueString || text == bool.FalseString)
            {
                return text == bool.TrueString ? "1" : "0";
            }
            Guid guid;
            return Guid.TryParseExact(text, "D", out guid) ? "'" + guid + "'" : literal;
        }
    }

    /// <summary>
    /// 按列的声明类型（uniqueidentifier、int、bigint、bit、nvarchar、ntext）返回SqlCe类型的值的读取器
    /// </summary>
    internal class SqlCeDataReader : DbDataReader
    {
        private readonly DbDataReader m_reader;

        public SqlCeDataReader(DbDataReader reader)
        {
            m_reader = reader;
        }

        #region Typed Values

        public override object GetValue(int ordinal)
        {
            object value = m_reader.GetValue(ordinal);
            Type type = GetSqlCeType(ordinal);
            if (value is DBNull || type == null)
            {
                return value;
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse((string)value);
            }
            if (type == typeof(int) && value is long && ((long)value < int.MinValue || (long)value > int.MaxValue))
            {
                return value;
            }
            return Convert.ChangeType(value, type);
        }

        public override Type GetFieldType(int ordinal)
        {
            return GetSqlCeType(ordinal) ?? m_reader.GetFieldType(ordinal);
        }

        /// <summary>
        /// 声明类型对应的SqlCe类型；没有声明类型的整数表达式（如COUNT(*)）为int
        /// </summary>
        private Type GetSqlCeType(int ordinal)
        {
            string typeName = m_reader.GetDataTypeName(ordinal).ToLowerInvariant();
            int bracketIndex = typeName.IndexOf('(');
            switch (bracketIndex < 0 ? typeName : typeName.Substring(0, bracketIndex).Trim())
            {
                case "uniqueidentifier":
                    return typeof(Guid);
                case "int":
                case "integer":
                    return typeof(int);
                case "bigint":
                    return typeof(long);
                case "bit":
                    return typeof(bool);
                case "nvarchar":
                case "nchar":
                case "ntext":
                    return typeof(string);
                default:
                    return null;
            }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override bool GetBoolean(int ordinal)
        {
            return (bool)GetValue(ordinal);
        }

        public override Guid GetGuid(int ordinal)
        {
            return (Guid)GetValue(ordinal);
        }

        public override int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal));
        }

        public override long GetInt64(int ordinal)
        {
            return Convert.ToInt64(GetValue(ordinal));
        }

        public override string GetString(int ordinal)
        {
            return (string)GetValue(ordinal);
        }

        #endregion

        #region Delegated Members

        public override int Depth
        {
            get { return m_reader.Depth; }
        }

        public override int FieldCount
        {
            get { return m_reader.FieldCount; }
        }

        public override bool HasRows
        {
            get { return m_reader.HasRows; }
        }

        public override bool IsClosed
        {
            get { return m_reader.IsClosed; }
        }

        public override int RecordsAffected
        {
            get { return m_reader.RecordsAffected; }
        }

        public override byte GetByte(int ordinal)
        {
            return m_reader.GetByte(ordinal);
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return m_reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override char GetChar(int ordinal)
        {
            return m_reader.GetChar(ordinal);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return m_reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override string GetDataTypeName(int ordinal)
        {
            return m_reader.GetDataTypeName(ordinal);
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return m_reader.GetDateTime(ordinal);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return m_reader.GetDecimal(ordinal);
        }

        public override double GetDouble(int ordinal)
        {
            return m_reader.GetDouble(ordinal);
        }

        public override float GetFloat(int ordinal)
        {
            return m_reader.GetFloat(ordinal);
        }

        public override short GetInt16(int ordinal)
        {
            return m_reader.GetInt16(ordinal);
        }

        public override string GetName(int ordinal)
        {
            return m_reader.GetName(ordinal);
        }

        public override int GetOrdinal(string name)
        {
            return m_reader.GetOrdinal(name);
        }

        public override bool IsDBNull(int ordinal)
        {
            return m_reader.IsDBNull(ordinal);
        }

        public override bool NextResult()
        {
            return m_reader.NextResult();
        }

        public override bool Read()
        {
            return m_reader.Read();
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }

        public override void Close()
        {
            m_reader.Close();
        }

        #endregion
    }
}
