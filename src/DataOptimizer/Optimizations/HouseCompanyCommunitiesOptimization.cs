/*
 * Repairs HouseCompanyCommunities rows stuck with pending Changes (Status=0) in either direction
 * by comparing local data with the server through DatabaseHelper.GetDataFromServer. OnOptimize
 * first handles pending download changes: it deletes every local community row of the affected
 * houses with their Changes, in batches of 100 house keys. It then handles pending upload changes:
 * it deletes those local rows and their Changes, and inserts download Changes for the server's
 * community rows of the same houses. Each step sends its statements through
 * DatabaseOperations.ExecuteSqls and reports one message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    /// <summary>
    /// 已向下同步，但未向上同步的HouseCompanyCommunities优化
    /// </summary>
    class HouseCompanyCommunitiesOptimization:Optimization
    {
        /// <summary>
        /// The delete templates take an IN list of community keys. SelectPKHouseTemplate maps
        /// community keys to house keys and runs on both the local database and the server.
        /// </summary>
        private const string DeleteTemplate = "DELETE FROM HouseCompanyCommunities WHERE PKHouseCompanyCommunity IN ({0})";
        private const string DeleteChangesTemplate = "DELETE FROM Changes WHERE PKObject IN ({0})";
        private const string SelectPKHouseTemplate = "SELECT PKHouse FROM HouseCompanyCommunities WITH(NOLOCK) WHERE PKHouseCompanyCommunity IN ({0})";

        /// <summary>
        /// 决定是否需要本次优化
        /// </summary>
        /// <returns>true：需要，false：不需要</returns>
        public override bool NeedOptimize(OptimizationContext context)
        {
            // Counts pending Changes for the table whatever their SyncType, so either OnOptimize
            // step can be the reason to run.
            const string queryUnsyncedServerChanges = "SELECT COUNT(*) FROM Changes WHERE Status=0 AND TableName='HouseCompanyCommunities'";
            const string tableDescription = "HouseCompanyCommunities";
            return NeedOptimizeByCountCondition(context, queryUnsyncedServerChanges, tableDescription);
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            OptimizeUnsyncedServerChanges(context);
            OptimizeUnsyncedLocalChanges(context);
        }

        /// <summary>
        /// 未向下同步Changes对应的服务器数据已批量更新，导致客户端获得同步数据后未写入这些已经变动的记录，只能把服务器对应的这些记录删除。
        /// </summary>
        /// <param name="context"></param>
        private void OptimizeUnsyncedServerChanges(OptimizationContext context)
        {
            //未向下同步的HouseCompanyCommunities记录PK
            IEnumerable<Guid> unsyncedServerChanges = DatabaseOperations.Query<Guid>(
                "SELECT PKObject FROM Changes WHERE SyncType=1 AND Status=0 AND TableName='HouseCompanyCommunities'");
            // Without pending download Changes there is nothing to do, and the server query below
            // is skipped as well.
            if (unsyncedServerChanges.Count() == 0)
                return;

            //获取服务端合并所需房源数据
            DataTable conflictedHouses = GetConflictedHousesFromServer(context, unsyncedServerChanges);
            // Holds the server's PKHouse values for the pending keys, not community keys.
            var deletingLocalHouseCompanyCommunities = new List<Guid>();
            foreach (DataRow row in conflictedHouses.Rows)
            {
                deletingLocalHouseCompanyCommunities.Add(row.Field<Guid>("PKHouse"));
            }

            //清理对应
            const int deletingStep = 100;
            bool succeed = true;
            // Slices off 100 house keys while more than 100 remain, and the final call takes the
            // rest: 230 keys give calls of 100, 100 and 30. succeed &= still evaluates every call,
            // so a failed batch does not stop later ones but makes the overall result false.
            if (deletingLocalHouseCompanyCommunities.Count > deletingStep)
            {
                do
                {
                    succeed &= DeleteLocalConflictedHouseCompanyCommunities(deletingLocalHouseCompanyCommunities.GetRange(0, deletingStep));
                    deletingLocalHouseCompanyCommunities.RemoveRange(0, deletingStep);
                }
                while (deletingLocalHouseCompanyCommunities.Count > deletingStep);
            }

            succeed &= DeleteLocalConflictedHouseCompanyCommunities(deletingLocalHouseCompanyCommunities);

            if (succeed)
            {
                // The reported count is the number of pending Changes keys, not the number of rows
                // deleted.
                WriteGoodNews("成功优化{0}条向下未同步的HouseCompanyCommunities记录！",
                              unsyncedServerChanges.Count().ToString());
            }
            else
            {
                WriteBadNews("未成功优化向下未同步的HouseCompanyCommunities记录！");
            }
        }

        /// <summary>
        /// Looks up every local community row of the given houses, not only the pending ones. It
        /// then deletes those rows and their Changes in one ExecuteSqls call and returns that
        /// call's result.
        /// </summary>
        private static bool DeleteLocalConflictedHouseCompanyCommunities(List<Guid> houseKeys)
        {
            //清理冲突对应的HouseCompanyCommunities数据
            IEnumerable<Guid> deletingHouseCompanyCommunities = DatabaseOperations.Query<Guid>(
                String.Format(
                    "SELECT PKHouseCompanyCommunity FROM HouseCompanyCommunities WHERE PKHouse in ({0})",
                    DatabaseHelper.GetSqlInOptions(houseKeys)));
            string deletingHouseCompanyCommunityIds = DatabaseHelper.GetSqlInOptions(deletingHouseCompanyCommunities);
            var sqls = new List<string>();
            string deletingSql = String.Format(DeleteTemplate, deletingHouseCompanyCommunityIds);
            sqls.Add(deletingSql);
            string deletingChanges = String.Format(DeleteChangesTemplate, deletingHouseCompanyCommunityIds);
            sqls.Add(deletingChanges);
            return DatabaseOperations.ExecuteSqls(sqls);
        }

        /// <summary>
        /// 未向上同步的HouseCompanyCommunities的Changes对应的HouseCompanyCommunities在服务端已经不存在。
        /// </summary>
        /// <param name="context"></param>
        private void OptimizeUnsyncedLocalChanges(OptimizationContext context)
        {
            //未向上同步的HouseCompanyCommunities记录PK
            IEnumerable<Guid> unsyncedLocalChanges = DatabaseOperations.Query<Guid>(
                "SELECT PKObject FROM Changes WHERE SyncType=0 AND Status=0 AND TableName='HouseCompanyCommunities'");
            if (unsyncedLocalChanges.Count() == 0)
                return;

            //未向上的Changes对应的HouseCompanyCommunities记录
            IEnumerable<Guid> unsyncedLocalHouses = DatabaseOperations.Query<Guid>(string.Format(SelectPKHouseTemplate, DatabaseHelper.GetSqlInOptions(unsyncedLocalChanges)));

            // The local PKHouse values of the pending rows go to the server, which returns the
            // Changes keys of its own community rows for those houses.
            DataTable conflictedLocalChanges = GetConflictedHouseCompanyCommunityChangesFromServer(context, unsyncedLocalHouses);
            var syncedHouseCompanyCommunities = new List<Guid>();
            foreach (DataRow row in conflictedLocalChanges.Rows)
            {
                syncedHouseCompanyCommunities.Add(row.Field<Guid>("PKObject"));
            }

            var sqls = new List<string>();
            // Local rows and their Changes are deleted by the pending keys themselves, whether or
            // not a local row still exists for each key.
            string inOptions = DatabaseHelper.GetSqlInOptions(unsyncedLocalChanges);
            string deleteHouseCompanyCommunities = string.Format(DeleteTemplate, inOptions);
            sqls.Add(deleteHouseCompanyCommunities);
            string deleteChanges = string.Format(DeleteChangesTemplate, inOptions);
            sqls.Add(deleteChanges);

            //为服务器缺少Changes记录写入Changes记录（服务器上同一对象可能有多条Changes记录）
            foreach (Guid pkObject in syncedHouseCompanyCommunities.Distinct())
            {
                // PKChange reuses the object key. The row is written with SyncType=1 and Status=0,
                // the combination OptimizeUnsyncedServerChanges selects as pending download
                // changes. Distinct above keeps the same PKChange from being inserted twice.
                const string insertSql =
                    @"INSERT INTO Changes (PKChange,TableName,PKObject,ObjectID,OperateType,Version,HasFile,ScopeType,SyncType,SyncTime,Status,PKUser,PKCompany,PKCity,IsBatch)
                    VALUES ('{0}','HouseCompanyCommunities','{0}',0,0,0,0,2,1,0,0,'{1}','{2}','{3}',0)";
                string sql = string.Format(insertSql, pkObject, context.PKUser, context.PKCompany, context.PKCity);
                sqls.Add(sql);
            }

            // Deletes and inserts go in one ExecuteSqls call, whose boolean picks the message.
            if (DatabaseOperations.ExecuteSqls(sqls))
            {
                WriteGoodNews("成功优化{0}条向上未同步的HouseCompanyCommunities记录！",
                              unsyncedLocalChanges.Count().ToString());
            }
            else
            {
                WriteBadNews("未成功优化向上未同步的HouseCompanyCommunities记录！");
            }
        }

        private DataTable GetConflictedHouseCompanyCommunityChangesFromServer(OptimizationContext context, IEnumerable<Guid> unsyncedHouses)
        {
            string conflictedChangesQuerySql = string.Format("SELECT PKObject FROM Changes WITH(NOLOCK) WHERE PKObject IN (SELECT PKHouseCompanyCommunity FROM HouseCompanyCommunities WITH(NOLOCK) WHERE PKHouse IN ({0}))",
                                                              DatabaseHelper.GetSqlInOptions(unsyncedHouses));
            return DatabaseHelper.GetDataFromServer(context, conflictedChangesQuerySql);
        }
        private DataTable GetConflictedHousesFromServer(OptimizationContext context, IEnumerable<Guid> unsyncedHouseCompanyCommunityChanges)
        {
            string conflictedChangesQuerySql = string.Format(SelectPKHouseTemplate,
                                                              DatabaseHelper.GetSqlInOptions(unsyncedHouseCompanyCommunityChanges));
            return DatabaseHelper.GetDataFromServer(context, conflictedChangesQuerySql);
        }
    }
}
