/*
 * Thin wrappers over Dapper for running SQL against whatever database DatabaseHelper selected.
 * Methods without a connection parameter create, open and dispose their own connection per call.
 * Overloads taking an IDbConnection open it only if needed and leave it open, so the caller keeps
 * ownership. Every Dapper command built by CreateCommand gets
 * DatabaseHelper.CommandTimeoutSeconds, which DatabaseHelper.Initialize sets. ExecuteSqls,
 * ExecuteAction and ExecuteScalarBySql catch exceptions and report failure through their return
 * value, while the others let exceptions reach the caller.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;
using System.Reflection;
namespace Elrerio.Soft.Tools.DataOptimizer
{
    internal static class DatabaseOperations
    {
        private static IDbConnection CreateDbConnection()
        {
            return DatabaseHelper.CreateDbConnection();
        }

        private static CommandDefinition CreateCommand(string sql)
        {
            // Attaches the timeout from DatabaseHelper; before Initialize runs it is the default
            // 0.
            return new CommandDefinition(sql, commandTimeout: DatabaseHelper.CommandTimeoutSeconds);
        }
        /// <summary>
        /// 直接执行标量
        /// </summary>
        public static T ExecuteScalar<T>(string sql)
        {
            using (var db = CreateDbConnection())
            {
                db.Open();

                return db.ExecuteScalar<T>(CreateCommand(sql));
            }
        }
        /// <summary>
        /// 直接执行标量
        /// </summary>
        /// <typeparam name="T">返回的对象类</typeparam>
        /// <param name="sql">执行的sql</param>
        /// <returns></returns>
        public static List<T> ExecuteScalarBySql<T>(string sql) where  T:new()
        {
             using (var db = CreateDbConnection())
            {
                db.Open();
                IDataReader reader=db.ExecuteReader(sql);//参数集(可选，默认为null)，事务(可选，默认为null)，超时时间秒(可选，默认为null)，命令类型(可选，默认为CommandType.Text)
                List<T> list=new List<T>();//返回的定义集合
                // If mapping throws, for example on duplicate column names, the reader is disposed
                // and the still-empty list is returned, because list is reassigned only after
                // ConvertDataReader finishes.
                try
                {
                    if (reader == null) { return list; }
                    Dictionary<string, int> columnNameAndIndexMap = GetColumnNameAndIndexMap(reader);
                    list = ConvertDataReader<T>(reader, columnNameAndIndexMap);
                    
                    reader.Dispose();
                    return list; }
                catch (Exception)
                {
                    reader.Dispose();
                    return list;
                }
            }
        }

        /// <summary>
        /// Maps each result column name to its ordinal; Dictionary.Add throws on a repeated column
        /// name.
        /// </summary>
        private static Dictionary<string, int> GetColumnNameAndIndexMap(IDataReader dataReader)
        {
            Dictionary<string, int> columnNameAndIndexMap = new Dictionary<string, int>();
            for (int columnIndex = 0; columnIndex < dataReader.FieldCount; ++columnIndex)
            {
                columnNameAndIndexMap.Add(dataReader.GetName(columnIndex), columnIndex);
            }

            return columnNameAndIndexMap;
        }

        /// <summary>
        /// Reads every remaining row into a new T, copying each column into every public property
        /// whose name matches it ignoring case; columns with no matching property are skipped. A
        /// column PKUSER fills a property PKUser with the raw reader value, so the property type
        /// must accept that value.
        /// </summary>
        private static List<T> ConvertDataReader<T>(IDataReader dataReader, Dictionary<string, int> columnNameAndIndexMap) where T : new()
        {
            List<T> recordGroup = new List<T>();

            while (dataReader.Read())
            {
                T record = new T();//实例化类

                foreach (string columnName in columnNameAndIndexMap.Keys)
                {
                    PropertyInfo[] pros = record.GetType().GetProperties();//得到所有属性
                    foreach (var pro in pros)
                    {
                        if (columnName.ToLower() == pro.Name.ToLower())
                        {
                            pro.SetValue(record, dataReader[columnNameAndIndexMap[columnName]], null);//设置为列索引对应的值
                        }
                    }
                }

                recordGroup.Add(record);
            }

            return recordGroup;
        }
        public static T ExecuteScalar<T>(IDbConnection connection, string sql)
        {
            // Opens a caller's connection only if it is not already open and never closes it.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            return connection.ExecuteScalar<T>(CreateCommand(sql));
        }

        /// <summary>
        /// 直接执行Sql
        /// </summary>
        public static int ExecuteSql(string sql)
        {
            using (var db = CreateDbConnection())
            {
                db.Open();

                // Returns the affected row count reported by Dapper's Execute.
                return db.Execute(CreateCommand(sql));
            }
        }

        public static int ExecuteSql(IDbConnection connection, string sql)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            return connection.Execute(CreateCommand(sql));
        }

        /// <summary>
        /// 带事务直接执行批量Sql语句
        /// </summary>
        /// <returns>True：操作成功；False：操作失败</returns>
        public static bool ExecuteSqls(IEnumerable<string> sqls)
        {
            try
            {
                // The connection is opened inside the scope, and Complete is reached only after
                // every statement succeeds; if any statement throws, the scope is disposed without
                // Complete, the work is rolled back and false is returned.
                using (TransactionScope transactionScope = new TransactionScope())
                {
                    using (var db = CreateDbConnection())
                    {
                        db.Open();
                        foreach (string sql in sqls)
                        {
                            db.Execute(CreateCommand(sql));
                        }
                        transactionScope.Complete();
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 执行数据库操作，隐藏创建连接的细节
        /// </summary>
        /// <param name="action">数据库操作行为</param>
        /// <returns>True：操作成功；False：操作失败</returns>
        public static bool ExecuteAction(Action<IDbConnection> action)
        {
            // Any exception, whether from opening the connection or from the action, is swallowed
            // and reported as false.
            try
            {
                using (var db = CreateDbConnection())
                {
                    db.Open();

                    action.Invoke(db);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 执行Sql并将结果返回为指定类型（Dapper使用的ORM方式）
        /// </summary>
        public static IEnumerable<T> Query<T>(string sql)
        {
            using (var db = CreateDbConnection())
            {
                db.Open();

                return db.Query<T>(CreateCommand(sql));
            }
        }

        public static IEnumerable<T> Query<T>(IDbConnection connection, string sql)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            return connection.Query<T>(CreateCommand(sql));
        }

        /// <summary>
        /// 执行Sql并将结果返回为指定类型，如果没有返回值，则直接返回默认(值类型默认为null)。（Dapper使用的ORM方式）
        /// </summary>
        public static T QueryFirstOrDefault<T>(string sql)
        {
            using (var db = CreateDbConnection())
            {
                db.Open();

                // Returns default(T) when the query yields no rows; extra rows are ignored.
                return db.QueryFirstOrDefault<T>(CreateCommand(sql));
            }
        }

        public static T QueryFirstOrDefault<T>(IDbConnection connection, string sql)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            return connection.QueryFirstOrDefault<T>(CreateCommand(sql));
        }

    }
}
