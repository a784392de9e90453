/*
 * Rebinds company communities whose public community is missing from Communities to a public
 * community found by name in the same district. OnOptimize first loads the orphaned entries into a
 * field, then processes each in its own TransactionScope. Each entry gets a full-name lookup and
 * then a partial-name one. On a match, its houses and the entry itself are repointed, with a
 * ForwardChanges row for each changed house and for the entry. Entries without a match are only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    internal class CompanyCommunitiesOptimization : Optimization
    {
        private List<CompanyCommunity> m_failedCompanyCommunities = new List<CompanyCommunity>();
        private IEnumerable<CompanyCommunity> m_optimizingCompanyCommunities;

        #region Override
        public override bool NeedOptimize(OptimizationContext context)
        {
            WriteTitle("检查是否需要进行私有楼盘字典优化...");
            // The decision rests only on the context flag. How many entries are orphaned is not
            // known until OnOptimize runs.
            if (context.CompanyCommunitiesEnabled)
            {
                WriteBadNews("私有楼盘字典需要优化，准备开始...");
                return true;
            }
            WriteGoodNews("不需要进行私有楼盘字典优化！");
            return false;
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            InitializeOptimizingCompanyCommunities();
            OptimizeCompanyCommunities(context);
        }
        #endregion

        #region InitializeOptimizingCompanyCommunities
        private void InitializeOptimizingCompanyCommunities()
        {
            // PKDistrict comes from the entry's company block and bounds the later name lookups.
            string sql = "SELECT PKCompanyCommunity, cc.Name, PKCommunity, PKDistrict FROM CompanyCommunities cc JOIN CompanyBlocks cb ON cc.PKCompanyBlock=cb.PKCompanyBlock WHERE PKCommunity NOT IN (SELECT PKCommunity FROM Communities)";
            m_optimizingCompanyCommunities = DatabaseOperations.Query<CompanyCommunity>(sql);
            WriteNormalNews("共检查到{0}个私有楼盘字典需要优化...", m_optimizingCompanyCommunities.Count().ToString());
        }

        private class CompanyCommunity
        {
            public Guid PKCompanyCommunity { get; set; }
            public string Name { get; set; }
            public Guid PKCommunity { get; set; }
            public Guid PKDistrict { get; set; }
        }
        #endregion

        #region Optimize
        private void OptimizeCompanyCommunities(OptimizationContext context)
        {
            foreach (var optimizingCompanyCommunity in m_optimizingCompanyCommunities)
            {
                WriteNormalNews("正在优化私有小区：{0}...", optimizingCompanyCommunity.Name);
                // Each entry gets its own scope, so a failure on one does not undo entries already
                // completed. Complete is called whether or not a match was found, and is skipped
                // only if the callback throws.
                using (TransactionScope transaction = new TransactionScope())
                {
                    DatabaseOperations.ExecuteAction(connection =>
                    {
                        TryOptimizeCompanyCommunity(context, connection, optimizingCompanyCommunity);
                    });
                    transaction.Complete();
                }
            }
        }

        private void TryOptimizeCompanyCommunity(OptimizationContext context, IDbConnection connection, CompanyCommunity optimizingCompanyCommunity)
        {
            // The partial-name lookup runs only after the full-name one returns null, and the
            // first match wins.
            if (TryOptimizeCompanyCommunities(context, connection, optimizingCompanyCommunity, PublicCommunityQuerier.QueryFirstOrDefaultByFullName))
            {
                return;
            }
            if (TryOptimizeCompanyCommunities(context, connection, optimizingCompanyCommunity, PublicCommunityQuerier.QueryFirstOrDefaultByPartialName))
            {
                return;
            }
            WriteBadNews("找不到私有楼盘【{0}】对应的公有小区！", optimizingCompanyCommunity.Name);
        }

        /// <summary>
        /// queryCommunity gets the connection, the entry's district and its name, and returns null
        /// when nothing matches.
        /// </summary>
        private bool TryOptimizeCompanyCommunities(OptimizationContext context, IDbConnection connection, CompanyCommunity optimizingCompanyCommunity,
            Func<IDbConnection, Guid, string, PublicCommunity> queryCommunity)
        {
            Guid pkDistrict = optimizingCompanyCommunity.PKDistrict;
            string name = optimizingCompanyCommunity.Name;
            PublicCommunity targetCommunity = queryCommunity(connection, pkDistrict, name);
            if (targetCommunity != null)
            {
                UpdateCompanyCommunity(context, connection, optimizingCompanyCommunity, targetCommunity);
                WriteGoodNews("成功将私有楼盘【{0}】优化为【{1}】！", name, targetCommunity.Name);
                return true;
            }
            return false;
        }

        private void UpdateCompanyCommunity(OptimizationContext context, IDbConnection connection, CompanyCommunity optimizingCompanyCommunity, PublicCommunity targetCommunity)
        {
            IEnumerable<Guid> housePKs = DatabaseOperations.Query<Guid>(string.Format("SELECT PKHouse From HouseCompanyCommunities WHERE PKCompanyCommunity='{0}'", optimizingCompanyCommunity.PKCompanyCommunity));
            // The inner Format turns {{0}} into {0}. This fixes the company key and timestamp once
            // and fills in each house key per loop pass, so all rows share one CreateTime.
            string addForwardChangeSqlFormat = "INSERT INTO ForwardChanges (PKCompany,TableName,PKObject,OperateType,UpdateSql,Precondition,CreateTime) "
                + string.Format("VALUES ('{0}','Houses', '{{0}}', 1, '', '', '{1}')", context.PKCompany,
                                        DateTime.Now.Ticks);
            foreach (var housePK in housePKs)
            {
                DatabaseOperations.ExecuteSql(connection, string.Format(addForwardChangeSqlFormat, housePK));
            }
            // The logged count is the number of house keys, not a count returned by the inserts.
            int changeCount = housePKs.Count();
            WriteNormalNews("修改Houses表的Changes记录共{0}条！", changeCount.ToString());

            string houseIn = DatabaseHelper.GetSqlInOptions(housePKs);
            // Moves every linked house to the target's district, block and community, and logs the
            // affected-row count.
            string updateHousesSqlFormat = string.Format("UPDATE Houses SET PKDistrict='{0}',PKBlock='{1}',PKCommunity='{2}' WHERE PKHouse IN ({3})",
                targetCommunity.PKDistrict.ToString(),
                targetCommunity.PKBlock.ToString(),
                targetCommunity.PKCommunity.ToString(),
                houseIn);
            int updateCount = DatabaseOperations.ExecuteSql(connection, updateHousesSqlFormat);
            WriteNormalNews("修改Houses表的记录共{0}条！", updateCount.ToString());

            string addCompanyCommunitiesForwardChangeSqlFormat = "INSERT INTO ForwardChanges (PKCompany,TableName,PKObject,OperateType,UpdateSql,Precondition,CreateTime) "
                + string.Format("VALUES ('{0}','CompanyCommunities', '{1}', 1, '', '', '{2}')", context.PKCompany,
                                        optimizingCompanyCommunity.PKCompanyCommunity, DateTime.Now.Ticks);
            changeCount = DatabaseOperations.ExecuteSql(connection, addCompanyCommunitiesForwardChangeSqlFormat);
            WriteNormalNews("修改CompanyCommunities表的Changes记录共{0}条！", changeCount.ToString());

            // Repointing the entry last gives it a PKCommunity present in Communities, so the
            // orphan query no longer selects it.
            string updateCompanyCommunitySqlFormat = string.Format("UPDATE CompanyCommunities SET PKCommunity='{0}' WHERE PKCompanyCommunity='{1}'",
                targetCommunity.PKCommunity.ToString(),
                optimizingCompanyCommunity.PKCompanyCommunity);
            updateCount = DatabaseOperations.ExecuteSql(connection, updateCompanyCommunitySqlFormat);
            WriteNormalNews("修改CompanyCommunities表的记录共{0}条！", updateCount.ToString());
        }
        #endregion
    }
}
