/*
 * Builds SQLite database files from stubs/schema.sql, runs SQL on them and reads rows back as
 * strings for assertions. Id makes readable fixed GUIDs, and the named ids, the PublicCommunities
 * insert script, Change and Context share them, so rows and the optimization context point at the
 * same city, company and user. Run applies an optimization through NeedOptimize first and then
 * Optimize. The assembly attribute runs tests one at a time, since they share temp folders, the
 * test output folder and started processes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elrerio.Soft.Tools.DataOptimizer.Tests
{
    /// <summary>
    /// 测试数据：用stubs的表结构建库、写行、读行
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// Kind digit 1 marks cities, 2 companies, 3 users, 4 districts, 5 blocks and 6
        /// communities; the number tells rows of one kind apart.
        /// </summary>
        public static readonly string City = Id('1', 1);
        public static readonly string Company = Id('2', 1);
        public static readonly string User = Id('3', 1);
        public static readonly string District1 = Id('4', 1);
        public static readonly string District2 = Id('4', 2);
        public static readonly string Block1 = Id('5', 1);
        public static readonly string Block2 = Id('5', 2);
        public static readonly string Community1 = Id('6', 1);
        public static readonly string Community2 = Id('6', 2);
        public static readonly string QitaCommunity = Id('6', 9);

        /// <summary>
        /// 城市的公共区域、板块、小区：东城区/东直门/阳光花园、其他，西城区/西单/西单北里
        /// </summary>
        public static readonly string PublicCommunities = string.Format(@"
            INSERT INTO Districts VALUES ('{0}', 1, '{7}', '东城区', 1, NULL);
            INSERT INTO Districts VALUES ('{1}', 2, '{7}', '西城区', 1, NULL);
            INSERT INTO Blocks VALUES ('{2}', 1, '{0}', '东直门', 1, NULL, 'dongzhimen', 'dzm');
            INSERT INTO Blocks VALUES ('{3}', 2, '{1}', '西单', 1, NULL, 'xidan', 'xd');
            INSERT INTO Communities VALUES ('{4}', 1, '阳光花园', NULL, '{2}', 1, '', 'yangguanghuayuan', 'yghy');
            INSERT INTO Communities VALUES ('{5}', 2, '西单北里', NULL, '{3}', 1, '', 'xidanbeili', 'xdbl');
            INSERT INTO Communities VALUES ('{6}', 9, '其他', NULL, '{2}', 1, '', 'qita', 'qt');",
            District1, District2, Block1, Block2, Community1, Community2, QitaCommunity, City);

        /// <summary>
        /// Paths in the test output folder itself, outside any ProgramFolder.
        /// </summary>
        public static string ClientDatabase
        {
            get { return Path.Combine(AppContext.BaseDirectory, "ElrerioCE.sdf"); }
        }

        public static string ServerDatabase
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Server.sdf"); }
        }

        /// <summary>
        /// 可读的GUID：种类字符加序号
        /// </summary>
        public static string Id(char kind, int number)
        {
            // Example: Id('3', 1) gives "30000000-0000-0000-0000-000000000001"; the kind plus
            // seven zeros fills the first group of eight, so kind must be a hex digit for
            // Guid.Parse to accept it, and number fits in 12 digits.
            return kind + "0000000-0000-0000-0000-" + number.ToString("D12");
        }

        /// <summary>
        /// Changes记录的插入语句
        /// </summary>
        public static string Change(string pkChange, string tableName, string pkObject, int syncType, int status, int isBatch = 0, string batchParameter = "")
        {
            // Only batchParameter has its quotes doubled; the other strings go into the SQL
            // unescaped.
            return string.Format("INSERT INTO Changes VALUES ('{0}', '{1}', '{2}', 0, 1, 0, 0, 1, {3}, 0, {4}, '{5}', '{6}', '{7}', {8}, '{9}');",
                pkChange, tableName, pkObject, syncType, status, User, Company, City, isBatch, batchParameter.Replace("'", "''"));
        }

        /// <summary>
        /// 用stubs/schema.sql新建数据库文件，再执行给定的SQL
        /// </summary>
        public static void CreateDatabase(string file, params string[] sqls)
        {
            // Starting from a deleted file makes the schema apply to an empty database;
            // File.Delete does nothing when the file is absent.
            File.Delete(file);
            Execute(file, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stubs", "schema.sql")));
            foreach (string sql in sqls)
            {
                Execute(file, sql);
            }
        }

        public static void Execute(string file, string sql)
        {
            // Pooling is off, so disposing the connection releases the file for the program
            // process or a later delete.
            using (var connection = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // The text may hold several semicolon-separated statements, as the schema and the
                // callers' scripts do.
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询结果：每行各列以|连接
        /// </summary>
        public static List<string> Query(string file, string sql)
        {
            var rows = new List<string>();
            // Read-only mode, so a query never changes the file under test.
            using (var connection = new SqliteConnection("Data Source=" + file + ";Mode=ReadOnly;Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // NULL columns become the text "NULL", so assertions can tell them
                            // from empty strings.
                            values[i] = reader.IsDBNull(i) ? "NULL" : reader.GetString(i);
                        }
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Ids come from the shared User, Company and City values, and SyncServer is the relative
        /// Server.sdf name.
        /// </summary>
        public static OptimizationContext Context(bool companyCommunitiesEnabled = true)
        {
            return new OptimizationContext
            {
                PKUser = Guid.Parse(User),
                PKCompany = Guid.Parse(Company),
                PKCity = Guid.Parse(City),
                CompanyCommunitiesEnabled = companyCommunitiesEnabled,
                SyncServer = "Server.sdf"
            };
        }

        /// <summary>
        /// 像OptimizationManager一样运行优化：需要时才优化
        /// </summary>
        public static bool Run(Optimization optimization, OptimizationContext context)
        {
            // The && short-circuits: Optimize is not called when NeedOptimize is false, and the
            // result is then false.
            return optimization.NeedOptimize(context) && optimization.Optimize(context);
        }
    }
}
