/*
 * Purges deal rows that HouseDealSecond and HouseDealRent mark with DeleteStatus=1, along with the
 * data hanging off them, inside one DatabaseOperations.ExecuteAction call that supplies a shared
 * connection. OnOptimize first reads the deleted deals' keys. It then removes the houses no live
 * deal still uses (their images, Changes rows and Houses rows), then the deals' BusinessTracking
 * and Changes rows, then hard-deletes the deal rows, and finally drops completed Changes records.
 * Key lists are sent in batches of DatabaseOptimizingStep keys. Each statement logs its affected
 * count through ExecuteSql.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    internal class DeletedItemsOptimization : Optimization
    {
        /// <summary>
        /// Largest number of keys put into one IN list; both batching loops slice their key lists
        /// by this size.
        /// </summary>
        private const int DatabaseOptimizingStep = 100;

        /// <summary>
        /// Always returns true, so this cleanup runs on every pass after writing its title and
        /// notice.
        /// </summary>
        public override bool NeedOptimize(OptimizationContext context)
        {
            WriteTitle("删除数据优化...");
            WriteNormalNews("准备优化数据库中被标记删除的信息...");
            return true;
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            var succeed = DatabaseOperations.ExecuteAction(connection =>
                {
                    //获取被标记删除的HouseDeal记录(客户端数据已经被删除的都在服务端，该优化方案只能在服务端使用)
                    const string selectDeletedHouseDealSeconds = "SELECT PKHouseDealSecond AS PKHouseDeal, PKHouse FROM HouseDealSecond WHERE DeleteStatus=1";
                    // The AS PKHouseDeal alias lets rows from both deal tables map onto the same
                    // DeletedHouseDeal property, so one helper can handle both result sets.
                    IEnumerable<DeletedHouseDeal> deletedHouseDealSeconds = DatabaseOperations.Query<DeletedHouseDeal>(connection,
                                                                           selectDeletedHouseDealSeconds);
                    // Both key lists are read before ClearHouseDeals runs, because that step
                    // hard-deletes the rows they come from, and the two related-item cleanups
                    // depend on these keys. The boolean ExecuteAction returns into succeed picks
                    // the final message.
                    const string selectDeletedHouseDealRents = "SELECT PKHouseDealRent AS PKHouseDeal, PKHouse FROM HouseDealRent WHERE DeleteStatus=1";
                    IEnumerable<DeletedHouseDeal> deletedHouseDealRents = DatabaseOperations.Query<DeletedHouseDeal>(connection,
                                                                           selectDeletedHouseDealRents);

                    //清理已删除房源的相关数据
                    ClearHouseRelatedItems(connection, deletedHouseDealSeconds, deletedHouseDealRents);

                    //清理已删除的HouseDeal相关数据
                    ClearHouseDealRelatedItems(connection, deletedHouseDealSeconds, deletedHouseDealRents);

                    //清理已删除的HouseDeal记录
                    ClearHouseDeals(connection);

                    //清理无用的Changes记录
                    ClearUselessChanges(connection);
                });

            if (succeed)
                WriteGoodNews("优化数据库中被标记删除的信息成功！");
            else
                WriteBadNews("优化数据库中被标记删除的信息失败！请退出软件重试！");
        }

        /// <summary>
        /// Gathers the house keys of the deleted deals and keeps only houses that no live deal
        /// (DeleteStatus=0) still points at. It then hands them to DeleteHouseRelatedItems in
        /// slices of DatabaseOptimizingStep.
        /// </summary>
        private static void ClearHouseRelatedItems(IDbConnection connection,
                                                   IEnumerable<DeletedHouseDeal> deletedHouseDealSeconds,
                                                   IEnumerable<DeletedHouseDeal> deletedHouseDealRents)
        {
            //获取被标记删除的HouseDeal对应的PKHouse记录
            var optimizingHouses = new List<Guid>();
            // A house shared by several deleted deals appears once per deal. The list is not
            // deduplicated: a repeated key in one IN list matches the same rows, and one in a
            // later batch finds them already deleted.
            optimizingHouses.AddRange(deletedHouseDealSeconds.Select(item => item.PKHouse));
            optimizingHouses.AddRange(deletedHouseDealRents.Select(item => item.PKHouse));

            //仍有未删除的HouseDeal使用的房源不能清理
            const string selectUsedHouses = "SELECT PKHouse FROM HouseDealSecond WHERE DeleteStatus=0 AND PKHouse IS NOT NULL UNION SELECT PKHouse FROM HouseDealRent WHERE DeleteStatus=0 AND PKHouse IS NOT NULL";
            // The HashSet gives RemoveAll a constant-time membership test per key. The UNION query
            // already drops NULL and duplicate house keys.
            var usedHouses = new HashSet<Guid>(DatabaseOperations.Query<Guid>(connection, selectUsedHouses));
            optimizingHouses.RemoveAll(usedHouses.Contains);

            //清理房源相关记录
            WriteNormalNews("查找到删除的House记录共：{0}条，准备分批处理，每次清理{1}条相关数据...", new[] { optimizingHouses.Count.ToString(), DatabaseOptimizingStep.ToString() });
            // Slices full batches off the front while more than one batch remains; the remainder
            // goes to the final call below, which runs even when it is empty. Example: 250 keys
            // give calls of 100, 100 and 50, while exactly 100 keys skip the loop and give one
            // call of 100.
            while (optimizingHouses.Count > DatabaseOptimizingStep)
            {
                List<Guid> houses = optimizingHouses.GetRange(0, DatabaseOptimizingStep);
                DeleteHouseRelatedItems(connection, houses);
                optimizingHouses.RemoveRange(0, DatabaseOptimizingStep);
            }
            DeleteHouseRelatedItems(connection, optimizingHouses);
        }

        private static void DeleteHouseRelatedItems(IDbConnection connection, IEnumerable<Guid> optimizingHouses)
        {
            // The house IN list is built once and reused by the image lookup, the house Changes
            // delete and the Houses delete.
            string sqlInOptions = DatabaseHelper.GetSqlInOptions(optimizingHouses);

            //获取图片记录
            const string selectHouseImages = "SELECT PKHouseImage FROM HouseImages WHERE PKHouse IN ({0})";
            // Images are found through their PKHouse column. Their own keys are needed because the
            // image Changes rows are removed by image key, not house key.
            IEnumerable<Guid> houseImages = DatabaseOperations.Query<Guid>(connection,
                                                                           string.Format(
                                                                               selectHouseImages, sqlInOptions));
            //清理图片记录
            if (houseImages.Count() > 0)
            {
                // Reached only when the houses have images, so the image statements never get an
                // empty IN list. Changes rows for the images go first, then the HouseImages rows.
                string sqlImageInOptions = DatabaseHelper.GetSqlInOptions(houseImages);

                //清理对应的Changes记录
                const string deleteImageChangesSql = "DELETE FROM Changes WHERE PKObject IN ({0})";
                string deleteImageChanges = string.Format(deleteImageChangesSql, sqlImageInOptions);
                ExecuteSql(connection, deleteImageChanges, "清理已删除房源的图片Change记录");

                //清理对应的图片记录
                const string deleteHouseImagesSql = "DELETE FROM HouseImages WHERE PKHouseImage IN ({0})";
                string deleteHouseImages = string.Format(deleteHouseImagesSql, sqlImageInOptions);
                ExecuteSql(connection, deleteHouseImages, "清理已删除房源的图片记录");
            }

            //清理所有房源对应的Changes记录
            const string deleteTemplateHouseChanges = "DELETE FROM Changes WHERE PKObject IN ({0})";
            string deleteHouseChanges = string.Format(deleteTemplateHouseChanges, sqlInOptions);
            ExecuteSql(connection, deleteHouseChanges, "清理已删除房源的House对应的Change记录");

            
            //清理整个房源相关的所有记录
            const string deleteTemplateHouse = "DELETE FROM Houses WHERE PKHouse IN ({0})";
            string deleteHouse = string.Format(deleteTemplateHouse, sqlInOptions);
            ExecuteSql(connection, deleteHouse, "清理已删除房源的House记录");
        }

        /// <summary>
        /// Gathers the key of every deleted deal from both tables, with no filtering, and passes
        /// them to DeleteHouseDealRelatedItems in slices of DatabaseOptimizingStep.
        /// </summary>
        private static void ClearHouseDealRelatedItems(IDbConnection connection,
                                                        IEnumerable<DeletedHouseDeal> deletedHouseDealSeconds,
                                                        IEnumerable<DeletedHouseDeal> deletedHouseDealRents)
        {
            //获取被标记删除的HouseDeal记录
            var deletedHouseDeals = new List<Guid>();
            deletedHouseDeals.AddRange(deletedHouseDealSeconds.Select(item => item.PKHouseDeal));
            deletedHouseDeals.AddRange(deletedHouseDealRents.Select(item => item.PKHouseDeal));

            
            //清理跟进记录
            WriteNormalNews("查找到删除的HouseDeal记录共：{0}条，准备分批处理，每次清理{1}条相关数据...", new[] { deletedHouseDeals.Count.ToString(), DatabaseOptimizingStep.ToString() });
            // Same slicing as for houses: 230 deal keys give calls of 100, 100 and 30.
            while (deletedHouseDeals.Count > DatabaseOptimizingStep)
            {
                List<Guid> ids = deletedHouseDeals.GetRange(0, DatabaseOptimizingStep);
                DeleteHouseDealRelatedItems(connection, ids);
                deletedHouseDeals.RemoveRange(0, DatabaseOptimizingStep);
            }
            DeleteHouseDealRelatedItems(connection, deletedHouseDeals);
        }

        /// <summary>
        /// Deletes BusinessTracking rows and Changes rows whose PKObject is one of the given deal
        /// keys, using one IN list for both statements.
        /// </summary>
        private static void DeleteHouseDealRelatedItems(IDbConnection connection,
                                                        List<Guid> deletedHouseDeals)
        {
            string sqlInOptions = DatabaseHelper.GetSqlInOptions(deletedHouseDeals);

            const string deleteTemplate = "DELETE FROM BusinessTracking WHERE PKObject IN ({0})";
            string deleteSql = string.Format(deleteTemplate, sqlInOptions);
            ExecuteSql(connection, deleteSql, "清理已删除房源的跟进记录");

            const string deleteChangesTemplate = "DELETE FROM Changes WHERE PKObject IN ({0})";
            string deleteChangesSql = string.Format(deleteChangesTemplate, sqlInOptions);
            ExecuteSql(connection, deleteChangesSql, "清理已删除房源的HouseDeal的Change记录");
        }

        /// <summary>
        /// 清理已经删除的HouseDeal(为了防止其他数据的PKHouse字段指向了被删除的HouseDeal，要使用硬删除)
        /// </summary>
        private static void ClearHouseDeals(IDbConnection connection)
        {
            // Runs after both related-item cleanups, which read their deal keys from these rows
            // before they are removed here.
            const string deleteSecondHouseDealSql = "DELETE FROM HouseDealSecond WHERE DeleteStatus=1";
            ExecuteSql(connection, deleteSecondHouseDealSql, "清理已删除二手房的HouseDeal记录");

            const string deleteRentHouseDealSql = "DELETE FROM HouseDealRent WHERE DeleteStatus=1";
            ExecuteSql(connection, deleteRentHouseDealSql, "清理已删除租房的HouseDeal记录");
        }

        /// <summary>
        /// 清理无用的Changes
        /// </summary>
        private static void ClearUselessChanges(IDbConnection connection)
        {
            //Change表中已完成的批处理changes
            const string deleteChangedBatchChangeSql = "DELETE FROM Changes WHERE Status=1 AND IsBatch=1";
            // Clears Status=1 batch changes. The seven statements below then clear Status=1 rows
            // for one named table each, so every table gets its own logged count.
            ExecuteSql(connection, deleteChangedBatchChangeSql, "清理已完成的批处理Change记录");

            const string deleteChangedChangeTemplateSql = "DELETE FROM Changes WHERE Status=1 AND TableName='{0}'";
            ExecuteSql(connection, string.Format(deleteChangedChangeTemplateSql, "BusinessTracking"), "清理BusinessTracking表的Change记录");
            ExecuteSql(connection, string.Format(deleteChangedChangeTemplateSql, "HouseImages"), "清理HouseImages表的Change记录");
            ExecuteSql(connection, string.Format(deleteChangedChangeTemplateSql, "Customers"), "清理Customers表的Change记录");
            ExecuteSql(connection, string.Format(deleteChangedChangeTemplateSql, "AttendanceRecord"), "清理AttendanceRecord表的Change记录");
            ExecuteSql(connection, string.Format(deleteChangedChangeTemplateSql, "Reminder"), "清理Reminder表的Change记录");
            ExecuteSql(connection, string.Format(deleteChangedChangeTemplateSql, "Trackings"), "清理Trackings表的Change记录");
            ExecuteSql(connection, string.Format(deleteChangedChangeTemplateSql, "BlackList"), "清理BlackList表的Change记录");
        }


        /// <summary>
        /// Runs one statement on the shared connection and logs its description with the number
        /// DatabaseOperations.ExecuteSql returns.
        /// </summary>
        private static void ExecuteSql(IDbConnection connection,string sql, string sqlDescription)
        {
            int ret = DatabaseOperations.ExecuteSql(connection, sql);
            WriteNormalNews("{0}:{1}条！", sqlDescription, ret.ToString());
        }

        /// <summary>
        /// Row shape for both deleted-deal queries: the deal's key and the house it points at.
        /// </summary>
        private class DeletedHouseDeal
        {
            /// <summary>
            /// HouseDeal的PK字段
            /// </summary>
            public Guid PKHouseDeal { get; set; }
            /// <summary>
            /// HouseDeal的PKHouse字段
            /// </summary>
            public Guid PKHouse { get; set; }
        }
    }
}
