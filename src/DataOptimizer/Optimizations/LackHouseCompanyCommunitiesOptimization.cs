/*
 * For the context's company, finds houses referenced by its second-hand, rent or new deals that
 * have no local HouseCompanyCommunities row. It creates that row from the company community the
 * server links to the house's community. It runs only when company communities are enabled and
 * NeedOptimizeByCountCondition accepts the local count. OnOptimize first loads the local house
 * keys into m_fixedPKHouses, then fetches rows from the server and keeps those whose house is in
 * the local set. Finally it executes paired insert and ForwardChanges statements in one batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    /// <summary>
    /// 空白小区缺少HouseCompanyCommunities修复
    /// </summary>
    class LackHouseCompanyCommunitiesOptimization : Optimization
    {
        /// <summary>
        /// These are the local house keys that lack a link row. GetLocalPKHouses sets them and
        /// OnOptimize reads them afterwards, so that call must come first.
        /// </summary>
        IEnumerable<Guid> m_fixedPKHouses;

        public override bool NeedOptimize(OptimizationContext context)
        {
            if (!context.CompanyCommunitiesEnabled)
                return false;

            // The same house set is selected again in GetLocalPKHouses and on the server side, so
            // the count, the fix list and the server rows all describe the same houses.
            string queryCountSqlFormat = @"SELECT Count(*) FROM (
            SELECT PKHouse FROM HouseDealSecond WHERE PKCompany='{0}'
            UNION 
            SELECT PKHouse FROM HouseDealRent WHERE PKCompany='{0}'
            UNION 
            SELECT PKHouse FROM HouseDealNew WHERE PKCompany='{0}'
            ) AS PKHouses JOIN Houses h ON PKHouses.PKHouse=h.PKHouse 
            Left JOIN HouseCompanyCommunities hcc ON h.PKHouse=hcc.PKHouse
            WHERE hcc.PKHouse IS NULL";
            string optimizeName = "私有楼盘空白小区 - HouseCompanyCommunities";

            return NeedOptimizeByCountCondition(context, string.Format(queryCountSqlFormat, context.PKCompany), optimizeName);
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            GetLocalPKHouses(context);
            var houseCompanyCommunityTable = GetHouseCompanyCommunitiesFromServer(context);

            List<Tuple<Guid, Guid?>> houseCompanyCommunityList = new List<Tuple<Guid, Guid?>>();
            foreach (DataRow row in houseCompanyCommunityTable.Rows)
            {
                // Each server row is checked with a linear scan of the local keys. Houses that the
                // server has no row for are simply not fixed.
                if (m_fixedPKHouses.Any((item) => item == row.Field<Guid>("PKHouse")))
                    houseCompanyCommunityList.Add(new Tuple<Guid, Guid?>(row.Field<Guid>("PKHouse"), row.Field<Guid?>("PKCompanyCommunity")));
            }

            var sqls = GetExecuteSqls(context, houseCompanyCommunityList);
            if (sqls.Count > 0)
            {
                DatabaseOperations.ExecuteSqls(sqls);
                // Rows with a company community are the links that were inserted. Rows with null
                // show that the server knows no company community for that house's community.
                WriteGoodNews(string.Format("{0}条HouseCompanyCommunities记录生成，{1}条Houses没有对应私有楼盘！", houseCompanyCommunityList.Where((item) => item.Item2.HasValue).Count(), houseCompanyCommunityList.Where((item) => !item.Item2.HasValue).Count()));
            }
            else
                WriteBadNews(string.Format("{0}条Houses没有对应私有楼盘,修复失败！", m_fixedPKHouses.Count()));
        }

        private List<string> GetExecuteSqls(OptimizationContext context, List<Tuple<Guid, Guid?>> houseCompanyCommunityList)
        {
            List<string> sqls = new List<string>();
            foreach (var houseCommunity in houseCompanyCommunityList.Where((item) => item.Item2.HasValue))
            {
                // A new key is generated for each link and reused in the ForwardChanges row, so
                // the change record points at the inserted row. CreateTime is stored as the
                // current local time in ticks.
                Guid pkHouseCompanyCommunity = Guid.NewGuid();
                string insertSql = string.Format(@"INSERT INTO HouseCompanyCommunities(PKHouseCompanyCommunity,PKHouse,PKCompanyCommunity) 
                VALUES ('{0}','{1}','{2}')", pkHouseCompanyCommunity, houseCommunity.Item1, houseCommunity.Item2);
                sqls.Add(insertSql);
                string changeSql = "INSERT INTO ForwardChanges (PKCompany,TableName,PKObject,OperateType,UpdateSql,Precondition,CreateTime) " +
                    string.Format("VALUES ('{0}','HouseCompanyCommunities', '{1}', 1, '', '', '{2}')", context.PKCompany.ToString(), pkHouseCompanyCommunity, DateTime.Now.Ticks.ToString());
                sqls.Add(changeSql);
            }
            return sqls;
        }

        private void GetLocalPKHouses(OptimizationContext context)
        {
            string queryPKHousesSql = string.Format(@"SELECT h.PKHouse FROM (
            SELECT PKHouse FROM HouseDealSecond WHERE PKCompany='{0}'
            UNION 
            SELECT PKHouse FROM HouseDealRent WHERE PKCompany='{0}'
            UNION 
            SELECT PKHouse FROM HouseDealNew WHERE PKCompany='{0}'
            ) AS PKHouses JOIN Houses h ON PKHouses.PKHouse=h.PKHouse 
            Left JOIN HouseCompanyCommunities hcc ON h.PKHouse=hcc.PKHouse
            WHERE hcc.PKHouse IS NULL", context.PKCompany);
            m_fixedPKHouses = DatabaseOperations.Query<Guid>(queryPKHousesSql);
        }

        private DataTable GetHouseCompanyCommunitiesFromServer(OptimizationContext context)
        {
            string queryServerHouseCompanyCommunitiesSql = string.Format(@"SELECT PKHouse,PKCompanyCommunity FROM (
            SELECT ROW_NUMBER() OVER(PARTITION BY h.PKHouse ORDER BY h.PKHouse) RowID, h.PKHouse,cc.PKCompanyCommunity FROM (
            SELECT PKHouse FROM HouseDealSecond WHERE PKCompany='{0}'
            UNION 
            SELECT PKHouse FROM HouseDealRent WHERE PKCompany='{0}'
            UNION 
            SELECT PKHouse FROM HouseDealNew WHERE PKCompany='{0}'
            ) AS PKHouses JOIN Houses h ON PKHouses.PKHouse=h.PKHouse 
            Left JOIN HouseCompanyCommunities hcc ON h.PKHouse=hcc.PKHouse
            LEFT JOIN CompanyCommunities cc ON h.PKCommunity=cc.PKCommunity AND cc.DeleteStatus=0 AND cc.PKCOmpany='{0}'
            WHERE hcc.PKHouse IS NULL) Result WHERE Result.RowID=1", context.PKCompany);

            return DatabaseHelper.GetDataFromServer(context, queryServerHouseCompanyCommunitiesSql);
        }

    }
}
