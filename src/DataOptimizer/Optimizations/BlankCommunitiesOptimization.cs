/*
 * Repairs houses whose PKCommunity points at no row in Communities by moving each group of such
 * houses onto an existing community. OnOptimize loads the orphaned houses, groups them by their
 * dangling community key and handles each group on one connection inside ExecuteAction. A group is
 * matched through the houses' company-community links when the context enables them, and otherwise
 * through community names taken from change logs and from the text of the houses' deal records. If
 * neither finds a match, the group falls back to the district's default community. Every match
 * ends in UpdateHouseCommunity, which records forward-change rows and then rewrites the houses'
 * district, block and community keys. PublicCommunityQuerier supplies the name searches, widening
 * from an exact name or pinyin to a substring, a bracket-free name, a phase-free name and shorter
 * prefixes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    class BlankCommunitiesOptimization : Optimization
    {
        /// <summary>
        /// Uses the same orphan condition as the query in OnOptimize, so the count covers the
        /// houses OnOptimize will pick up. The decision itself is left to
        /// NeedOptimizeByCountCondition, which receives this count query and the label.
        /// </summary>
        public override bool NeedOptimize(OptimizationContext context)
        {
            string sqlQueryBlankCommunityHouseCount = "SELECT COUNT(*) FROM Houses WHERE PKCommunity NOT IN (SELECT PKCommunity FROM Communities)";
            string businessName = "空白小区";
            return NeedOptimizeByCountCondition(context, sqlQueryBlankCommunityHouseCount, businessName);
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            // 获取小区不匹配的房源集合
            string sqlQueryBlankCommunityHouse = "SELECT PKHouse,PKDistrict,PKBlock,PKCommunity FROM Houses WHERE PKCommunity NOT IN (SELECT PKCommunity FROM Communities)";
            // Only the four keys are selected, since grouping and the later district preference
            // need nothing else. Houses whose PKCommunity is NULL are not returned, because NOT IN
            // never evaluates to true for a NULL left side.
            IEnumerable<House> blankCommunityHouses = DatabaseOperations.Query<House>(sqlQueryBlankCommunityHouse);
            // Grouping by the dangling key lets one update move every house that shares it,
            // because UpdateHouseCommunity filters by that key rather than by house. For example,
            // five houses with the same missing key form one group and need one UPDATE.
            IEnumerable<IGrouping<Guid, House>> blankCommunityHouseGroups = blankCommunityHouses.GroupBy(item => item.PKCommunity);

            // 按总部小区PKCommunity分组，进行总部小区的优化
            foreach (var blankCommunityHouseGroup in blankCommunityHouseGroups)
            {
                // Each group is resolved on its own, so a group for which no community is found
                // does not prevent later groups from being processed.
                OptimizeBlankCommunityHouse(context, blankCommunityHouseGroup);
            }

            WriteGoodNews("空白小区房源优化完毕!");
        }

        private void OptimizeBlankCommunityHouse(OptimizationContext context, IGrouping<Guid, House> blankCommunityHouseGroup)
        {
            // The whole decision for one group runs on the single connection passed in by
            // ExecuteAction, and each helper reuses it for both lookups and writes. The two
            // strategies are exclusive: with company communities enabled, a failed company lookup
            // goes straight to the default community without trying the business-object search.
            DatabaseOperations.ExecuteAction(connection => 
            {
                // 优先通过房源子公司的小区匹配
                if (context.CompanyCommunitiesEnabled)
                {
                    if (TryOptimizeHousesByCompanyCommunity(context, connection, blankCommunityHouseGroup))
                    {
                        // Returning here skips the default fallback, because the successful
                        // strategy has already updated the houses.
                        return;
                    }
                }
                else
                {
                    // 未启用子公司小区时，尝试用房源对应的业务对象优化
                    if (TryOptimizeHousesByBusinessObjects(context, connection, blankCommunityHouseGroup))
                    {
                        return;
                    }
                }
                // 如果前面都没有优化成功，则按默认房源小区设置为‘其他’小区
                SetCommunityToDefault(context, connection, blankCommunityHouseGroup);
            });
        }

        /// <summary>
        /// 通过房源子公司的小区匹配优化房源小区
        /// </summary>
        /// <param name="context"></param>
        /// <param name="connection"></param>
        /// <param name="blankCommunityHouseGroup"></param>
        /// <returns></returns>
        private bool TryOptimizeHousesByCompanyCommunity(OptimizationContext context, IDbConnection connection, IGrouping<Guid, House> blankCommunityHouseGroup)
        {
            // The group key is the orphaned value that the final UPDATE filters on, while the
            // house keys only serve to find the houses' company-community links.
            Guid pkHouseCommunity = blankCommunityHouseGroup.Key;
            var houseIDS = from item in blankCommunityHouseGroup.ToList() select item.PKHouse;
            // Collects communities reachable from any of the group's houses through
            // HouseCompanyCommunities and CompanyCommunities. TOP (1) with IsChecked DESC takes a
            // checked community first when several qualify, and unlike the name searches no
            // district preference is applied.
            string sqlQueryTargetCommunity = string.Format(
                @"SELECT TOP (1) b.PKDistrict, b.PKBlock, c.PKCommunity, c.Community As Name 
                        FROM Communities c 
                        JOIN Blocks b ON c.PKBlock = b.PKBlock
                        JOIN CompanyCommunities cc ON c.PKCommunity = cc.PKCommunity
                        WHERE cc.PKCompanyCommunity IN (SELECT PKCompanyCommunity FROM HouseCompanyCommunities WHERE PKHouse IN ({0}))
                        ORDER BY c.IsChecked DESC", DatabaseHelper.GetSqlInOptions(houseIDS));
            PublicCommunity targetCommunity = DatabaseOperations.QueryFirstOrDefault<PublicCommunity>(connection, sqlQueryTargetCommunity);
            if (targetCommunity != null)
            {
                UpdateHouseCommunity(context, connection, pkHouseCommunity, targetCommunity);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 通过房源对应的业务对象匹配优化房源小区
        /// </summary>
        /// <param name="context"></param>
        /// <param name="connection"></param>
        /// <param name="blankCommunityHouseGroup"></param>
        /// <returns></returns>
        private bool TryOptimizeHousesByBusinessObjects(OptimizationContext context, IDbConnection connection, IGrouping<Guid, House> blankCommunityHouseGroup)
        {
            // 检查房源信息及变更记录信息中是否有存在小区的记录，如果有，记录匹配到的小区名称
            List<string> possibleCommunityNames = new List<string>();
            // 检查房源信息，并记录可用的房源信息摘要，用于识别小区信息
            List<string> availableHouseDescriptions = new List<string>();
            // The group is turned into a list once, and GetPotentialCommunitySources fills both
            // lists in place from it.
            var blankCommunityHouses = blankCommunityHouseGroup.ToList();
            GetPotentialCommunitySources(blankCommunityHouses, connection, possibleCommunityNames, availableHouseDescriptions);
            Guid pkHouseCommunity = blankCommunityHouseGroup.Key;
            // The district of the first house stands for the whole group when candidates are
            // ranked; GroupBy never yields an empty group, so First cannot fail here.
            Guid pkDistrict = blankCommunityHouseGroup.First().PKDistrict;

            // 优先找“小区&业务1&业务2(完整名称匹配)”的房源，顺序挨个对房源节点匹配“小区&业务1&业务2”，如果匹配到下一个优化
            foreach (string possibleCommunityName in possibleCommunityNames)
            {
                // Names are tried in the order they were found, so for the first house the newest
                // ApplicationLogs entries come before BusinessTracking ones. The first name that
                // resolves ends the search.
                if (TryOptimizeHousesWithCommunityFullName(context, connection, pkDistrict, pkHouseCommunity, possibleCommunityName))
                {
                    return true;
                }
            }

            // 然后按房源业务描述匹配
            foreach (string houseDealDescription in availableHouseDescriptions)
            {
                // Runs only after no collected name matched exactly. Descriptions are tried in
                // record order with duplicates kept, and the first one that contains any community
                // name ends the search.
                if (TryOptimizeByHouseDealDescription(context,connection, pkDistrict, pkHouseCommunity, houseDealDescription))
                {
                    return true;
                }
            }

            // 然后再找“小区&业务1&业务2(部分名称匹配)”的房源，顺序挨个对房源节点匹配“小区&业务1&业务2”，如果匹配到下一个优化
            foreach (string possibleCommunityName in possibleCommunityNames)
            {
                // Partial matching comes last because its widening searches (substring, no
                // brackets, no phase, shorter prefixes) match loosely. Returning false sends the
                // group to the default community.
                if (TryOptimizeHousesWithCommunityPartialName(context, connection, pkDistrict, pkHouseCommunity, possibleCommunityName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 根据房源描述匹配小区来优化
        /// </summary>
        /// <param name="context"></param>
        /// <param name="connection"></param>
        /// <param name="pkDistrict"></param>
        /// <param name="pkHouseCommunity"></param>
        /// <param name="houseDealDescription"></param>
        /// <returns></returns>
        private bool TryOptimizeByHouseDealDescription(OptimizationContext context, IDbConnection connection, Guid pkDistrict, Guid pkHouseCommunity, string houseDealDescription)
        {
            // CHARINDEX finds communities whose whole name occurs inside the description, the
            // reverse of a LIKE search. Ordering by IsChecked and then by longer name prefers the
            // most specific match: a description mentioning 'Green Park East' ranks 'Green Park
            // East' ahead of 'Green Park'. Quotes are doubled so the text stays one SQL string
            // literal.
            string sqlQueryTargetCommunity = string.Format(
                    @"SELECT b.PKDistrict, b.PKBlock, c.PKCommunity, c.Community As Name FROM Communities c JOIN Blocks b ON c.PKBlock = b.PKBlock
                WHERE CHARINDEX(c.Community, '{0}') > 0 ORDER BY c.IsChecked DESC, LEN(c.Community) DESC", houseDealDescription.Replace("'", "''"));
            var targetCommunities = DatabaseOperations.Query<PublicCommunity>(connection, sqlQueryTargetCommunity);
            if (targetCommunities.Count() > 0)
            {
                // A match in the group's own district is preferred; otherwise the top-ranked row
                // from any district is used.
                var communityInSpecialDistrict = targetCommunities.FirstOrDefault(item => item.PKDistrict == pkDistrict);
                if (communityInSpecialDistrict == null)
                {
                    communityInSpecialDistrict = targetCommunities.First();
                }
                UpdateHouseCommunity(context, connection, pkHouseCommunity, communityInSpecialDistrict);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 将小区设置为默认小区
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="unsyncedHouseGroup"></param>
        private void SetCommunityToDefault(OptimizationContext context, IDbConnection connection, IGrouping<Guid, House> unsyncedHouseGroup)
        {
            // The first house's district decides where the default community is looked up.
            House firstHouse = unsyncedHouseGroup.First();
            // Picks the community in that district whose CommunityPinyin equals the fixed value,
            // with checked ones first. The PKDistrict filter keeps the fallback inside the houses'
            // district.
            string sqlQueryDefaultTargetCommunity = string.Format(
                    @"SELECT b.PKDistrict, b.PKBlock, c.PKCommunity, c.Community As Name FROM Communities c JOIN Blocks b ON c.PKBlock = b.PKBlock
                WHERE b.PKDistrict = '{0}' AND c.CommunityPinyin = 'qita' ORDER BY c.IsChecked DESC", firstHouse.PKDistrict.ToString());
            var defaultCommunity = DatabaseOperations.QueryFirstOrDefault<PublicCommunity>(connection, sqlQueryDefaultTargetCommunity);
            // When the district has no such community, nothing is written, and the houses keep
            // their orphaned key and still meet the condition counted in NeedOptimize.
            if (defaultCommunity != null)
            {
                UpdateHouseCommunity(context, connection, unsyncedHouseGroup.Key, defaultCommunity);
            }
        }

        /// <summary>
        /// Exact match on the name or its full pinyin, delegated to the shared TryOptimizeHouses.
        /// </summary>
        private bool TryOptimizeHousesWithCommunityFullName(OptimizationContext context, IDbConnection connection, Guid pkDistrict, Guid pkCommunity, string possibleCommunityName)
        {
            return TryOptimizeHouses(context, connection, pkDistrict, pkCommunity, possibleCommunityName, PublicCommunityQuerier.QueryFirstOrDefaultByFullName);
        }

        /// <summary>
        /// Substring search followed by the widened name variants of
        /// QueryFirstOrDefaultByPartialName.
        /// </summary>
        private bool TryOptimizeHousesWithCommunityPartialName(OptimizationContext context, IDbConnection connection, Guid pkDistrict, Guid pkCommunity, string possibleCommunityName)
        {
            return TryOptimizeHouses(context, connection, pkDistrict, pkCommunity, possibleCommunityName, PublicCommunityQuerier.QueryFirstOrDefaultByPartialName);
        }

        /// <summary>
        /// The lookup is passed in as a delegate so that the full-name and partial-name paths share
        /// the update step. The method returns true only when a community was found and the houses
        /// were moved.
        /// </summary>
        private bool TryOptimizeHouses(OptimizationContext context, IDbConnection connection, Guid pkDistrict, Guid pkCommunity, string possibleCommunityName, Func<IDbConnection, Guid, string, PublicCommunity> queryCommunity)
        {
            PublicCommunity targetCommunity = queryCommunity(connection, pkDistrict, possibleCommunityName);
            if (targetCommunity != null)
            {
                // 刷新总部小区为目标总部小区
                UpdateHouseCommunity(context, connection, pkCommunity, targetCommunity);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 从房源节点中获取小区来源
        /// </summary>
        /// <param name="communityHouses"></param>
        /// <param name="connection"></param>
        /// <param name="possibleCommunityNames"></param>
        /// <param name="availableHouseDescriptions"></param>
        private void GetPotentialCommunitySources(List<House> communityHouses, IDbConnection connection, List<string> possibleCommunityNames, 
            List<string> availableHouseDescriptions)
        {
            // Each house is queried separately, and both output lists build up across all houses
            // of the group, so later houses add to what earlier ones found.
            foreach (var house in communityHouses)
            {
                // The three deal tables are merged under shared column aliases so that one
                // HouseDeal shape receives all of them. UNION also drops rows that are identical
                // in both key and description.
                string sqlQueryHouseDealDescriptionList = string.Format(
                    @"SELECT PKHouseDealSecond AS PKHouseDeal, Description FROM HouseDealSecond WHERE PKHouse = '{0}'
                        UNION 
                        SELECT PKHouseDealRent AS PKHouseDeal, Description FROM HouseDealRent WHERE PKHouse = '{0}'
                        UNION
                        SELECT PKHouseDealNew AS PKHouseDeal, Description FROM HouseDealNew WHERE PKHouse = '{0}'", house.PKHouse);
                var houseDeals = DatabaseOperations.Query<HouseDeal>(
                    connection,
                    sqlQueryHouseDealDescriptionList);

                // 记录可用的房源信息摘要，用于识别小区信息
                var houseDealDescriptions = from item in houseDeals select item.Description;
                foreach (string houseDealDescription in houseDealDescriptions)
                {
                    // Null or empty descriptions are dropped because they cannot contain a
                    // community name.
                    if (!string.IsNullOrEmpty(houseDealDescription))
                    {
                        availableHouseDescriptions.Add(houseDealDescription);
                    }
                }

                // 从房源变更记录中查找可能包含小区关键词的地方
                var houseDealKeys = from item in houseDeals select string.Format("'{0}'", item.PKHouseDeal.ToString());
                // Deal keys are quoted and joined into an IN list, so two deals give 'k1','k2'.
                // With no deals the string is empty, and the check below skips the log lookups
                // that would otherwise build an empty IN ().
                string houseDealKeyQueryString = string.Join(",", houseDealKeys);
                //房源没有业务记录时没有变更记录可查
                if (houseDealKeyQueryString.Length == 0)
                {
                    continue;
                }
                // ApplicationLogs are searched before BusinessTracking, which fixes the order in
                // which names enter the shared list.
                GetPossibleCommunityNamesFromApplicationLogs(houseDealKeyQueryString, connection, possibleCommunityNames);
                GetPossibleCommunityNamesFromBusinessTrackings(houseDealKeyQueryString, connection, possibleCommunityNames);
            }
        }

        /// <summary>
        /// 从ApplicationLogs表的变更记录中获取小区信息菜单
        /// </summary>
        /// <param name="houseDealKeyQueryString"></param>
        /// <param name="connection"></param>
        /// <param name="possibleCommunityNames"></param>
        private void GetPossibleCommunityNamesFromApplicationLogs(string houseDealKeyQueryString, IDbConnection connection, List<string> possibleCommunityNames)
        {
            // Only entries containing the community marker are read, newest first, so a more
            // recent change contributes its name earlier.
            string sqlQueryPossibleCommunityInApplicationLogs = string.Format(
                "SELECT Description FROM ApplicationLogs WHERE PKBusiness IN ({0}) AND Description LIKE '%【小区】%' ORDER BY OperateTime DESC", houseDealKeyQueryString);
            GetPossibleCommunityNames(sqlQueryPossibleCommunityInApplicationLogs, connection, possibleCommunityNames);
        }

        /// <summary>
        /// 从BusinessTracking表的变更记录中获取小区信息菜单
        /// </summary>
        /// <param name="houseDealKeyQueryString"></param>
        /// <param name="connection"></param>
        /// <param name="possibleCommunityNames"></param>
        private void GetPossibleCommunityNamesFromBusinessTrackings(string houseDealKeyQueryString, IDbConnection connection, List<string> possibleCommunityNames)
        {
            // Works like the ApplicationLogs search, but is keyed on PKObject and limited to a
            // single TrackingType value.
            string sqlQueryPossibleCommunityInBusinessTracking = string.Format(
                "SELECT Description FROM BusinessTracking WHERE PKObject IN ({0}) AND TrackingType=11 AND Description LIKE '%【小区】%' ORDER BY OperateTime DESC", houseDealKeyQueryString);
            GetPossibleCommunityNames(sqlQueryPossibleCommunityInBusinessTracking, connection, possibleCommunityNames);
        }

        /// <summary>
        /// 根据指定的数据描述SQL查询语句，查询小区名称
        /// </summary>
        /// <param name="descriptionQuerySql"></param>
        /// <param name="connection"></param>
        /// <param name="possibleCommunityNames"></param>
        private void GetPossibleCommunityNames(string descriptionQuerySql, IDbConnection connection, List<string> possibleCommunityNames)
        {
            // Each row's single Description column maps straight to a string.
            var descriptions = DatabaseOperations.Query<string>(
                connection,
                descriptionQuerySql);
            // 记录新发现的小区变更记录
            foreach (string description in descriptions)
            {
                // Captures the shortest run of non-whitespace after the community marker, up to
                // the next semicolon. For a change written as old->new, only the part after the
                // last arrow is kept, so '【小区】A->B;' yields 'B'.
                Match communityInfoMatch = Regex.Match(description, "【小区】(\\S+?);");
                if (communityInfoMatch.Groups.Count > 1)
                {
                    string possibleCommunityName = communityInfoMatch.Groups[1].Value.Split(new string[] { "->" }, StringSplitOptions.RemoveEmptyEntries).Last();
                    // Names stay unique and in first-seen order, which is the order the matching
                    // passes try them.
                    if (!possibleCommunityNames.Contains(possibleCommunityName))
                    {
                        possibleCommunityNames.Add(possibleCommunityName);
                    }
                }
            }
        }

        /// <summary>
        /// 将指定小区的房源小区更新为目标小区
        /// </summary>
        /// <param name="pkHouseCommunity"></param>
        /// <param name="targetCommunity"></param>
        /// <returns></returns>
        private int UpdateHouseCommunity(OptimizationContext context, IDbConnection connection, Guid pkHouseCommunity, PublicCommunity targetCommunity)
        {
            // 记录正向同步变更，更新本地房源对象的小区
            string sHouseCommunity = pkHouseCommunity.ToString();
            // Writes one ForwardChanges row for each house still carrying the orphaned key,
            // stamped with the company and the current tick count. It must run before the UPDATE:
            // afterwards no house matches the old key, and no change would be recorded.
            string sqlRecordChanges = "INSERT INTO ForwardChanges (PKCompany,TableName,PKObject,OperateType,UpdateSql,Precondition,CreateTime) " +
                string.Format("SELECT '{0}', 'Houses', PKHouse, 1, '', '', '{1}' FROM Houses WHERE PKCommunity = '{2}'",
                              context.PKCompany, DateTime.Now.Ticks, sHouseCommunity);
            DatabaseOperations.ExecuteSql(connection, sqlRecordChanges);

            // Moves every house with the orphaned key in one statement, setting district and block
            // together with the community so that all three keys agree with the target's Blocks
            // row.
            string sqlUpdate = string.Format("UPDATE Houses SET PKDistrict='{0}',PKBlock='{1}',PKCommunity='{2}' WHERE PKCommunity='{3}'",
                                             targetCommunity.PKDistrict.ToString(), targetCommunity.PKBlock.ToString(), 
                                             targetCommunity.PKCommunity.ToString(), sHouseCommunity);
            int updateCount = DatabaseOperations.ExecuteSql(connection, sqlUpdate);
            // The reported count is the UPDATE's affected-row count, and the same number is
            // returned.
            WriteNormalNews("修改Houses记录{0}条到“{1}”！", updateCount.ToString(), targetCommunity.Name);
            return updateCount;
        }

        /// <summary>
        /// 租售业务数据模型
        /// </summary>
        class House
        {
            public Guid PKHouse { get; set; }
            public Guid PKDistrict { get; set; }
            public Guid PKBlock { get; set; }
            public Guid PKCommunity { get; set; }

        }

        class HouseDeal
        {
            /// <summary>
            /// Receives PKHouseDealSecond, PKHouseDealRent or PKHouseDealNew through the shared
            /// alias, so which deal table a row came from is not kept.
            /// </summary>
            public Guid PKHouseDeal { get; set; }
            public string Description { get; set; }
        }
    }

    /// <summary>
    /// 公共小区关系类，用于解决前台和后台小区表不一致的问题
    /// </summary>
    class PublicCommunity
    {
        public Guid PKDistrict { get; set; }
        public Guid PKBlock { get; set; }
        public Guid PKCommunity { get; set; }

        /// <summary>
        /// Filled from the aliased c.Community column; GetFirstPossibleCommunity compares it
        /// against the searched name.
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// 公共小区获取工具类
    /// </summary>
    static class PublicCommunityQuerier
    {
        /// <summary>
        /// 根据小区名称全匹配查找匹配到的第一个小区
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="pkDistrict"></param>
        /// <param name="communityName"></param>
        /// <returns></returns>
        public static PublicCommunity QueryFirstOrDefaultByFullName(IDbConnection connection, Guid pkDistrict, string communityName)
        {
            // The true flag switches QueryFirstOrDefault from a substring search to equality on
            // the name or its pinyin.
            return QueryFirstOrDefault(connection, pkDistrict, communityName, true);
        }

        /// <summary>
        /// 根据小区名称部分匹配查找匹配到的第一个小区
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="pkDistrict"></param>
        /// <param name="communityName"></param>
        /// <returns></returns>
        public static PublicCommunity QueryFirstOrDefaultByPartialName(IDbConnection connection, Guid pkDistrict, string communityName)
        {
            // A plain substring search is tried before any rewritten name, so the original
            // spelling wins when it matches.
            var firstCommunity = QueryFirstOrDefault(connection, pkDistrict, communityName);
            if (firstCommunity != null)
            {
                return firstCommunity;
            }
            firstCommunity = TryOtherPartialNames(connection, pkDistrict, communityName);
            if (firstCommunity != null)
            {
                return firstCommunity;
            }
            return null;
        }

        /// <summary>
        /// Tries looser forms of the name in turn and stops at the first that finds a community.
        /// The order is the part before a bracket, then the name with phase markers removed, then
        /// shorter prefixes of that phase-free name.
        /// </summary>
        private static PublicCommunity TryOtherPartialNames(IDbConnection connection, Guid pkDistrict, string communityName)
        {
            PublicCommunity firstCommunity = TryNameWithoutBrackets(connection, pkDistrict, communityName);
            if (firstCommunity != null)
            {
                return firstCommunity;
            }
            // Strips runs of digits with an optional 期 and Chinese numerals followed by 期, so
            // 'Lakeside 2期' becomes 'Lakeside' after Trim. Bare digit runs are removed as well.
            string communityNameWithoutPhase = Regex.Replace(communityName, @"\d+期?|[一二三四五六七八九十]期", "").Trim();
            //名称只有分期时，空名称会匹配所有小区
            if (communityNameWithoutPhase.Length == 0)
            {
                return null;
            }
            firstCommunity = QueryFirstOrDefault(connection, pkDistrict, communityNameWithoutPhase);
            if (firstCommunity != null)
            {
                return firstCommunity;
            }
            // Prefixes are cut from the phase-free name, not from the original one.
            firstCommunity = TrySubNames(connection, pkDistrict, communityNameWithoutPhase);
            if (firstCommunity != null)
            {
                return firstCommunity;
            }
            return null;
        }

        private static PublicCommunity TryNameWithoutBrackets(IDbConnection connection, Guid pkDistrict, string communityName)
        {
            PublicCommunity firstCommunity = null;
            // The ASCII bracket is searched for first, and the full-width one only when no ASCII
            // bracket exists.
            int bracketIndex = communityName.IndexOf('(');
            if (bracketIndex == -1)
            {
                bracketIndex = communityName.IndexOf('（');
            }
            // Requiring an index above zero skips names that begin with a bracket, which would
            // leave an empty prefix that matches every community. For example, 'Sunrise(East)' is
            // searched as 'Sunrise'.
            if (bracketIndex > 0)
            {
                string communityNameWithoutBrackets = communityName.Substring(0, bracketIndex);
                firstCommunity = QueryFirstOrDefault(connection, pkDistrict, communityNameWithoutBrackets);
                if (firstCommunity != null)
                {
                    return firstCommunity;
                }
            }
            return null;
        }

        private static PublicCommunity TrySubNames(IDbConnection connection, Guid pkDistrict, string communityNameWithoutPhase)
        {
            PublicCommunity firstCommunity = null;
            const int minNameLength = 2;
            // Tries prefixes from one character shorter than the name down to two characters,
            // longest first. For example, 'ABCDE' tries 'ABCD', 'ABC' and 'AB', while a name of
            // two characters or fewer produces no attempts.
            int startLength = communityNameWithoutPhase.Length - 1;
            int endLength = minNameLength;
            for (int len = startLength; len >= endLength; len--)
            {
                // 从头开始截取名称
                string subCommunityName = communityNameWithoutPhase.Substring(0, len);
                firstCommunity = QueryFirstOrDefault(connection, pkDistrict, subCommunityName);
                if (firstCommunity != null)
                {
                    return firstCommunity;
                }
            }
            return null;
        }

        private static PublicCommunity QueryFirstOrDefault(IDbConnection connection, Guid pkDistrict, string communityName, bool findCommunityWithFullName = false)
        {
            // Quotes are doubled only for the SQL literal; GetFirstPossibleCommunity compares
            // against the unescaped name.
            string escapedCommunityName = communityName.Replace("'", "''");
            // Full-name mode matches the name exactly, or its full pinyin against CommunityPinyin,
            // with a null pinyin replaced by an empty string. The default mode matches any
            // community whose name contains the text.
            string sqlQueryTargetCommunity = findCommunityWithFullName
                ? string.Format(
                    @"SELECT b.PKDistrict,b.PKBlock,c.PKCommunity, c.Community As Name FROM Communities c JOIN Blocks b ON c.PKBlock = b.PKBlock WHERE Community = '{0}' OR CommunityPinyin = '{1}'", escapedCommunityName, (PinYinHelper.GetPinYinFull(communityName) ?? string.Empty).Replace("'", "''"))
                : string.Format(
                    @"SELECT b.PKDistrict,b.PKBlock,c.PKCommunity, c.Community As Name FROM Communities c JOIN Blocks b ON c.PKBlock = b.PKBlock WHERE Community like '%{0}%'", escapedCommunityName);
            var targetCommunities = DatabaseOperations.Query<PublicCommunity>(connection, sqlQueryTargetCommunity);
            // The ranking helper calls First as its last resort, so it is only reached when there
            // is at least one row.
            if (targetCommunities.Count() > 0)
            {
                return GetFirstPossibleCommunity(targetCommunities, pkDistrict, communityName);
            }
            return null;
        }

        /// <summary>
        /// Ranks candidates in five steps and returns the first hit: same district and same name,
        /// then same name anywhere, then same district with a name starting with the search text,
        /// then such a prefix anywhere, and finally the first row as the query returned it.
        /// Searching 'Park' with 'Park East' in another district and 'Parkside' in the group's
        /// district picks 'Parkside'.
        /// </summary>
        private static PublicCommunity GetFirstPossibleCommunity(IEnumerable<PublicCommunity> targetCommunities, Guid pkDistrict, string communityName)
        {
            var communityInSpecialDistrictWithEqualName = targetCommunities.FirstOrDefault(item => item.PKDistrict == pkDistrict && item.Name == communityName);
            if (communityInSpecialDistrictWithEqualName == null)
            {
                communityInSpecialDistrictWithEqualName = targetCommunities.FirstOrDefault(item => item.Name == communityName);
            }
            if (communityInSpecialDistrictWithEqualName == null)
            {
                communityInSpecialDistrictWithEqualName = targetCommunities.FirstOrDefault(item => item.PKDistrict == pkDistrict && item.Name.StartsWith(communityName));
            }
            if (communityInSpecialDistrictWithEqualName == null)
            {
                communityInSpecialDistrictWithEqualName = targetCommunities.FirstOrDefault(item => item.Name.StartsWith(communityName));
            }
            if (communityInSpecialDistrictWithEqualName == null)
            {
                communityInSpecialDistrictWithEqualName = targetCommunities.First();
            }
            return communityInSpecialDistrictWithEqualName;
        }
    }
}
