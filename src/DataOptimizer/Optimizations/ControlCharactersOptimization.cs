/*
 * Strips control characters from the Description column of six house deal and demand tables,
 * checking only rows listed in ForwardChanges for each table. NeedOptimize always returns true.
 * OnOptimize cleans all six tables on one connection and logs the total number of rows rewritten.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    internal class ControlCharactersOptimization : Optimization
    {
        public override bool NeedOptimize(OptimizationContext context)
        {
            WriteTitle("控制字符优化...");
            return true;
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            DatabaseOperations.ExecuteAction(connection =>
            {
                int totalOptimizingCount = 0;
                totalOptimizingCount += RemoveControlCharacters("HouseDealSecond", connection);
                totalOptimizingCount += RemoveControlCharacters("HouseDealRent", connection);
                totalOptimizingCount += RemoveControlCharacters("HouseDealNew", connection);
                totalOptimizingCount += RemoveControlCharacters("HouseDemandSecond", connection);
                totalOptimizingCount += RemoveControlCharacters("HouseDemandRent", connection);
                totalOptimizingCount += RemoveControlCharacters("HouseDemandNew", connection);
                if (totalOptimizingCount == 0)
                {
                    WriteGoodNews("不存在备注含有控制字符的房客源记录！");
                }
                else
                {
                    WriteGoodNews("成功优化备注含有控制字符的房客源记录{0}条！", totalOptimizingCount.ToString());
                }
            });
        }

        private static int RemoveControlCharacters(string tableName, IDbConnection connection)
        {
            // The ranges leave NUL and tab through carriage return (0x09-0x0D) untouched, and also
            // strip 0x7F-0x9F.
            const string controlCharactersRegex = @"[\x01-\x08\x0E-\x1F\x7F-\x9F]";
            string sql = "SELECT PKObject FROM ForwardChanges WHERE TableName='" + tableName +
                         "'";
            IEnumerable<Guid> pkList = DatabaseOperations.Query<Guid>(connection, sql);
            if (pkList.Count() == 0)
            {
                return 0;
            }
            int count = 0;
            foreach (var pk in pkList)
            {
                // The key column is PK plus the table name, e.g. PKHouseDealSecond for
                // HouseDealSecond.
                string querySql = string.Format("SELECT Description FROM {0} WHERE PK{0} = '{1}'", tableName, pk.ToString());
                string description = DatabaseOperations.QueryFirstOrDefault<string>(connection, querySql);
                if (string.IsNullOrWhiteSpace(description))
                {
                    continue;
                }
                // Only descriptions that contain a listed character are rewritten and counted. A
                // key listed twice in ForwardChanges is cleaned on the first pass and skipped on
                // the second.
                if (!Regex.IsMatch(description, controlCharactersRegex))
                {
                    continue;
                }
                description = Regex.Replace(description, controlCharactersRegex, "");
                string updateSql = string.Format("UPDATE {0} SET Description = '{1}' WHERE PK{0}='{2}'", tableName, description.Replace("'", "''"), pk.ToString());
                DatabaseOperations.ExecuteSql(connection, updateSql);
                count++;
            }
            WriteNormalNews("成功优化{0}条备注有控制字符的{1}记录！", count.ToString(), tableName);
            return count;
        }
    }
}
