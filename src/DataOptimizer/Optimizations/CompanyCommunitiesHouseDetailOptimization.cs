/*
 * Repoints house links that use a different company community entry than the company's undeleted
 * entry for the same public community. The shared FROM fragment finds every such link.
 * NeedOptimize counts those links, and DealDeleteCompanyCommunity rewrites them, logging each one
 * to ForwardChanges.
 */
using Elrerio.Soft.CityTool.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    internal class CompanyCommunitiesHouseDetailOptimization : Optimization
    {
        #region Override
        public override bool NeedOptimize(OptimizationContext context)
        {
            string sqlCount =
                string.Format("SELECT SUM(t.Count) FROM (SELECT COUNT(*) as Count {0}) t",
                    string.Format(QueryCurrentUsedCompanyCommunitySqlFormat, context.PKCompany));
            string titleMessage = "私有楼盘 - 房源列表小区名称显示错误";
            return NeedOptimizeByCountCondition(context, sqlCount, titleMessage);
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            DealDeleteCompanyCommunity(context);
        }
        #endregion

        /// <summary>
        /// Takes the company key at {0}, and callers prefix a SELECT list. Only communities with
        /// more than one CompanyCommunities row are considered. Each group is one community, name,
        /// kept entry and differing entry, so COUNT(*) per group is the number of links to move,
        /// and the outer SUM in NeedOptimize totals them.
        /// </summary>
        private string QueryCurrentUsedCompanyCommunitySqlFormat = @"FROM Houses h JOIN HouseCompanyCommunities hcc ON h.PKHouse=hcc.PKHouse 
            JOIN (
            SELECT PKCommunity,Name,PKCompanyCommunity FROM CompanyCommunities WHERE PKCommunity IN (
            SELECT PKCommunity FROM CompanyCommunities GROUP BY PKCommunity HAVING COUNT(PKCommunity)>1) AND DeleteStatus=0 AND PKCompany='{0}'
            ) t
            ON t.PKCommunity =h.PKCommunity 
            WHERE hcc.PKCompanyCommunity!=t.PKCompanyCommunity 
            GROUP BY h.PKCommunity,t.Name,t.PKCompanyCommunity,hcc.PKCompanyCommunity
            ";

        public class CompanyCommunity
        {
            public Guid PKCommunity { get; set; }
            public string CommunityName { get; set; }
            public Guid UsePKCompanyCommunity { get; set; }
            public Guid DeletePKCompanyCommunity { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// 处理将要被删除的公司小区
        /// </summary>
        /// <param name="context"></param>
        private void DealDeleteCompanyCommunity(OptimizationContext context)
        {
            IEnumerable<CompanyCommunity> list = DatabaseOperations.ExecuteScalarBySql<CompanyCommunity>(
                string.Format("SELECT h.PKCommunity,Name AS CommunityName, t.PKCompanyCommunity AS UsePKCompanyCommunity,hcc.PKCompanyCommunity AS DeletePKCompanyCommunity,Count(*) AS Count {0}",
                    string.Format(QueryCurrentUsedCompanyCommunitySqlFormat, context.PKCompany)));
            if (list.Count() <= 0)
            {
                return;
            }

            List<string> sqlList = new List<string>();
            string updateHouseCompanyCommunities = "UPDATE HouseCompanyCommunities SET PKCompanyCommunity='{0}' WHERE PKCompanyCommunity='{1}'";
            string insertForwardChangesSqlFormat = "INSERT INTO ForwardChanges(PKCompany, TableName, PKObject, OperateType, UpdateSql, Precondition, CreateTime) SELECT '{1}', 'HouseCompanyCommunities', PKHouseCompanyCommunity, 1, '', '', '{2}' FROM HouseCompanyCommunities WHERE PKCompanyCommunity = '{0}'";
            // For each pair, the ForwardChanges insert must come before the update. The insert
            // selects links by the entry being replaced, and those links no longer match once the
            // update has run. The update repoints every link with that entry, not only the houses
            // counted in the group.
            foreach (CompanyCommunity item in list)
            {
                WriteNormalNews("共有{0}条【{1}】小区的记录需要优化", item.Count.ToString(), item.CommunityName);
                sqlList.Add(string.Format(insertForwardChangesSqlFormat, item.DeletePKCompanyCommunity, context.PKCompany, DateTime.Now.Ticks));
                sqlList.Add(string.Format(updateHouseCompanyCommunities, item.UsePKCompanyCommunity, item.DeletePKCompanyCommunity));
            }
            DatabaseOperations.ExecuteSqls(sqlList);
        }
    }
}
