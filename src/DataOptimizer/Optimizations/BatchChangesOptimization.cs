/*
 * Rewrites pending batch change records whose SQL text refers to a community that is missing from
 * the local Communities table, so that their PKDistrict, PKBlock and PKCommunity values point to a
 * community that exists. OnOptimize collects the affected BatchParameter strings and groups them
 * by the PKCompanyCommunity they mention. It then resolves each group to replacement keys: first
 * through the company community's current community and the newest Update Houses change for it,
 * and otherwise through an Update HouseCompanyCommunities change that names that company
 * community. Groups that resolve are rewritten with one UPDATE per text; the rest are only counted
 * and reported. Key values are pulled out of the SQL text with a regex and parsed as Guids, and
 * the default Guid means not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    class BatchChangesOptimization : Optimization
    {
        /// <summary>
        /// This format takes a PKCompanyCommunity and returns one change whose text both updates
        /// HouseCompanyCommunities and mentions that key. There is no ORDER BY, so the database
        /// decides which row comes back.
        /// </summary>
        string m_queryMergeCompanyCommunitySqlFormat = "SELECT TOP(1) BatchParameter FROM Changes WHERE BatchParameter LIKE '%Update HouseCompanyCommunities%' AND  BatchParameter LIKE '%{0}%'";
        /// <summary>
        /// This format takes a PKCompanyCommunity and returns its community, block, district and
        /// company community keys, mapped by column name onto PublicCompanyCommunity.
        /// </summary>
        string m_queryCommunityDetailSqlFormat = @"SELECT cc.PKCommunity,b.PKBlock,d.PKDistrict,cc.PKCompanyCommunity FROM CompanyCommunities cc JOIN Communities c ON cc.PKCommunity=c.PKCommunity 
        JOIN Blocks b ON b.PKBlock=c.PKBlock JOIN Districts d ON d.PKDistrict=b.PKDistrict WHERE cc.PKCompanyCommunity='{0}'";

        public override bool NeedOptimize(OptimizationContext context)
        {
            // The filter is the same as the one in GetUnsyncedChangeBatchParameters, so the count
            // describes the rows OnOptimize will look at.
            string queryCountSql = "SELECT COUNT(*) FROM Changes WHERE Status=0 AND SyncType=0 AND IsBatch=1 AND BatchParameter LIKE '%PKCommunity%'";
            string optimizeName = "BatchChanges";
            return NeedOptimizeByCountCondition(context, queryCountSql, optimizeName);
        }

        protected override void OnOptimize(OptimizationContext context)
        {
           // A null result means no candidate rows exist. An empty list can still come back when
           // none of the texts carries a PKCompanyCommunity.
           var unsyncedPublicCompanyCommunityList = GetUnsyncedChangeBatchParameters();
           if (unsyncedPublicCompanyCommunityList == null)
               return;

           var dealedPublicCompanyCommunity = DealedPublicCompanyCommunity(context, unsyncedPublicCompanyCommunityList);
           DealBatchParameter(dealedPublicCompanyCommunity);
        }

        private void DealBatchParameter(List<PublicCompanyCommunity> dealedPublicCompanyCommunity)
        {
            int notDealedCount = 0;
            int dealedCount = 0;
            foreach (var item in dealedPublicCompanyCommunity)
            {
                // Groups that resolved nothing keep the default PKCommunity of the placeholder
                // made in DealedPublicCompanyCommunity. They are counted as not handled and are
                // not rewritten.
                if (item.PKCommunity == default(Guid))
                {
                    notDealedCount += item.BatchParameters.Count();
                    continue;
                }
                dealedCount += item.BatchParameters.Count();
                UpdateBatchParameter(item);
            }
            if (dealedCount > 0)
                WriteGoodNews(string.Format("共处理了{0}条批记录", dealedCount));
            if (notDealedCount > 0)
                WriteBadNews(string.Format("共有{0}条批处理记录需要优化", notDealedCount));
        }

        private void UpdateBatchParameter(PublicCompanyCommunity publicCompanyCommunity)
        {
            List<String> updateSqlList = new List<string>();
            foreach (var item in publicCompanyCommunity.BatchParameters)
            {
                string newBatchParameter = ReplaceByMatchType(item,MatchType.PKDistrict, publicCompanyCommunity.PKDistrict);
                newBatchParameter = ReplaceByMatchType(newBatchParameter,MatchType.PKBlock, publicCompanyCommunity.PKBlock);
                newBatchParameter = ReplaceByMatchType(newBatchParameter, MatchType.PKCommunity, publicCompanyCommunity.PKCommunity);

                // The WHERE clause matches the full old text, so every change row with identical
                // text is updated. Single quotes are doubled so the text stays a valid literal;
                // for example, WHERE PKCommunity='x' is written inside the literal as WHERE
                // PKCommunity=''x''.
                string updateSqlFormat = "UPDATE Changes SET BatchParameter='{0}' WHERE BatchParameter='{1}'";
                updateSqlList.Add(string.Format(updateSqlFormat, newBatchParameter.Replace("'", "''"), item.Replace("'", "''")));
            }
            DatabaseOperations.ExecuteSqls(updateSqlList);
        }


        private string ReplaceByMatchType(string source, MatchType matchType, Guid pkObject)
        {
            // For example, PKBlock with key k gives PKBlock='k' with k in the default hyphenated
            // Guid form. string.Replace then swaps every occurrence of the exact matched text,
            // such as PKBlock = 'old', for that rule.
            string replacedRule = string.Format("{0}='{1}'", matchType.ToString(), pkObject);
            string matchTypeString = GetMatchTypeString(source, matchType);
            //批处理参数中没有该主键时不替换
            return matchTypeString.Length == 0 ? source : source.Replace(matchTypeString, replacedRule);
        }

        private List<PublicCompanyCommunity> DealedPublicCompanyCommunity(OptimizationContext context, List<PublicCompanyCommunity> unsyncedPublicCompanyCommunities)
        {
            List<PublicCompanyCommunity> dealedPublicCompanyCommunityList = new List<PublicCompanyCommunity>();
            foreach (var item in unsyncedPublicCompanyCommunities)
            {
                // When a live company community row exists, its current PKCommunity drives the
                // lookup. When the row is absent or deleted, the merge-record path is used
                // instead.
                var sameCompanyCommunity = DatabaseOperations.Query<Guid>(string.Format("SELECT TOP(1) PKCommunity FROM CompanyCOmmunities WHERE PKCompanyCommunity='{0}' AND DeleteStatus=0", item.PKCompanyCommunity));

                PublicCompanyCommunity dealedPublicCompanyCommunity = null;
                if (sameCompanyCommunity.Count() > 0)
                {
                    dealedPublicCompanyCommunity = GetByDealPKCommunity(item, sameCompanyCommunity.First());
                }
                else
                {
                    dealedPublicCompanyCommunity = GetByDealPKCompanyCommunity(item);
                }
                if (dealedPublicCompanyCommunity != null)
                    dealedPublicCompanyCommunityList.Add(dealedPublicCompanyCommunity);
                else
                    dealedPublicCompanyCommunityList.Add(new PublicCompanyCommunity() { PKCompanyCommunity = item.PKCompanyCommunity, BatchParameters = item.BatchParameters });
            }
            return dealedPublicCompanyCommunityList;
        }

        private PublicCompanyCommunity GetByDealPKCommunity(PublicCompanyCommunity companyCommunity, Guid pkCommunity)
        {
            // The LIKE pattern uses doubled quotes because it sits inside a literal. Of the newest
            // matching change, the regex reads the first PKCommunity='...' in the text, so when
            // the text sets PKCommunity before its WHERE clause, the value read is the one being
            // set.
            var originalBatchParameter = DatabaseOperations.Query<string>(string.Format("SELECT TOP(1) BatchParameter FROM Changes WHERE BatchParameter LIKE '%Update Houses%' AND BatchParameter LIKE '%WHERE PKCommunity=''{0}''%' ORDER BY SyncTime DESC", pkCommunity));
            var originalParameter = originalBatchParameter.Count() > 0 ? originalBatchParameter.First() : null;

            Guid originalPKCommunity = default(Guid);
            if (!string.IsNullOrEmpty(originalParameter))
            {
                originalPKCommunity = ConvertStringToGuid(GetMatchTypeString(originalParameter, MatchType.PKCommunity));

                // When the key read from the change differs from the company community's own, the
                // location of that other community is used. If that lookup finds nothing, neither
                // branch below returns a row and the method returns null.
                if (originalPKCommunity != default(Guid) && originalPKCommunity != pkCommunity)
                {
                    var mergeCompanyCommunities = DatabaseOperations.Query<PublicCompanyCommunity>(string.Format("SELECT c.PKCommunity,b.PKBlock,d.PKDistrict FROM Communities c JOIN Blocks b ON b.PKBlock=c.PKBlock JOIN Districts d ON d.PKDistrict=b.PKDistrict WHERE c.PKCommunity='{0}'", originalPKCommunity));

                    if (mergeCompanyCommunities.Count() > 0)
                    {
                        mergeCompanyCommunities.First().PKCompanyCommunity = companyCommunity.PKCompanyCommunity;
                        mergeCompanyCommunities.First().BatchParameters = companyCommunity.BatchParameters;
                        return mergeCompanyCommunities.First();
                    }
                }
            }
            //没有合并记录，或者最新的合并记录就是该小区时，使用该小区
            if (string.IsNullOrEmpty(originalParameter) || originalPKCommunity == pkCommunity)
            {
                // If the text was present but held no parsable key, originalPKCommunity stays
                // default. That fails the test above unless pkCommunity is itself default, so null
                // is returned.
                var companyCommunities = DatabaseOperations.Query<PublicCompanyCommunity>(string.Format("SELECT c.PKCommunity,b.PKBlock,d.PKDistrict FROM Communities c JOIN Blocks b ON b.PKBlock=c.PKBlock JOIN Districts d ON d.PKDistrict=b.PKDistrict WHERE c.PKCommunity='{0}'", pkCommunity));
                if (companyCommunities.Count() > 0)
                {
                    companyCommunities.First().PKCompanyCommunity = companyCommunity.PKCompanyCommunity;
                    companyCommunities.First().BatchParameters = companyCommunity.BatchParameters;
                    return companyCommunities.First();
                }
            }
            return null;
        }

        private PublicCompanyCommunity GetByDealPKCompanyCommunity(PublicCompanyCommunity companyCommunity)
        {
            var originalParameters = DatabaseOperations.Query<string>(string.Format(m_queryMergeCompanyCommunitySqlFormat, companyCommunity.PKCompanyCommunity));
            var originalParameter = originalParameters.Count() > 0 ? originalParameters.First() : null;

            PublicCompanyCommunity mergeCompanyCommunity = null;
            Guid mergePKCompanyCommunity = default(Guid);

            if (!string.IsNullOrEmpty(originalParameter))
            {
                // The regex takes the first PKCompanyCommunity='...' found in the merge text as
                // the target.
                mergePKCompanyCommunity = ConvertStringToGuid(GetMatchTypeString(originalParameter, MatchType.PKCompanyCommunity));
                if (mergePKCompanyCommunity != default(Guid))
                {
                    mergeCompanyCommunity = MatchByPKCompanyCommunity(companyCommunity, mergePKCompanyCommunity);
                    if (mergeCompanyCommunity != null)
                        return mergeCompanyCommunity;
                }
            }
            return null;
        }

        private PublicCompanyCommunity MatchByPKCompanyCommunity(PublicCompanyCommunity companyCommunity, Guid mergePKCompanyCommunity)
        {
            // Only the target's district, block and community keys are used for the rewrite. The
            // group's own PKCompanyCommunity and texts are copied onto the first row returned.
            var mergeDetails = DatabaseOperations.Query<PublicCompanyCommunity>(string.Format(m_queryCommunityDetailSqlFormat, mergePKCompanyCommunity));
            if (mergeDetails.Count() > 0)
            {
                mergeDetails.First().PKCompanyCommunity = companyCommunity.PKCompanyCommunity;
                mergeDetails.First().BatchParameters = companyCommunity.BatchParameters;
                return mergeDetails.First();
            }
            return null;
        }

        private List<PublicCompanyCommunity> GetUnsyncedChangeBatchParameters()
        {
            var batchParameters = DatabaseOperations.Query<string>("SELECT BatchParameter FROM Changes WHERE SyncType=0 AND Status=0 AND IsBatch=1 AND BatchParameter LIKE '%PKCommunity%'");
            if (batchParameters.Count() <= 0)
                return null;
            // The keys left are those that the local Communities table does not contain.
            var unsyncedPKCommunities = GetUnsyncedPKCommunities(batchParameters);

            List<String> unsyncedBatchParameters = new List<string>();
            foreach (var pkCommunity in unsyncedPKCommunities)
                unsyncedBatchParameters.AddRange(batchParameters.Where((item) => item.Contains(pkCommunity.ToString())));

            return GetUnsyncedPublicCompanyCommunities(unsyncedBatchParameters);
        }


        private List<PublicCompanyCommunity> GetUnsyncedPublicCompanyCommunities(List<string> batchParameters)
        {
            List<PublicCompanyCommunity> unsyncedPublicCompanyCommunities = new List<PublicCompanyCommunity>();
            foreach (var item in batchParameters)
            {
                // Texts without a parsable PKCompanyCommunity are dropped here, so they are
                // neither rewritten nor counted.
                Guid deletePKCompanyCommunity = ConvertStringToGuid(GetMatchTypeString(item, MatchType.PKCompanyCommunity));
                if (deletePKCompanyCommunity == default(Guid))
                    continue;


                // A linear search groups the texts: each distinct key gets one entry, in
                // first-seen order.
                var publicCompanyCommunity = unsyncedPublicCompanyCommunities.FirstOrDefault((PublicCompanyCommunity item2) =>
                {
                    return item2.PKCompanyCommunity == deletePKCompanyCommunity;
                });
                if (publicCompanyCommunity == null)
                {
                    unsyncedPublicCompanyCommunities.Add(new PublicCompanyCommunity()
                    {
                        PKCompanyCommunity = deletePKCompanyCommunity,
                        BatchParameters = new List<string>() { item }
                    });
                }
                else
                {
                    publicCompanyCommunity.BatchParameters.Add(item);
                }
            }
            return unsyncedPublicCompanyCommunities;
        }

        private List<Guid> GetUnsyncedPKCommunities(IEnumerable<string> unsyncedBatchParameters)
        {
            var batchPKCommunities = GetBatchParameterPKCommunities(unsyncedBatchParameters);
            // Keys found in Communities are removed. For example, texts naming A, B and C where
            // only B exists locally leave [A, C].
            var syncedCommunities = DatabaseOperations.Query<Guid>(string.Format("SELECT PKCommunity FROM Communities WHERE PKCommunity IN ({0})", DatabaseHelper.GetSqlInOptions(batchPKCommunities)));
            foreach (var item in syncedCommunities)
                batchPKCommunities.Remove(item);
            return batchPKCommunities;
        }

        private List<Guid> GetBatchParameterPKCommunities(IEnumerable<string> unsyncedBatchParameters)
        {
            List<Guid> batchPKCommunities = new List<Guid>();
            foreach (var item in unsyncedBatchParameters)
            {
                Guid pkCommunity = ConvertStringToGuid(GetMatchTypeString(item, MatchType.PKCommunity));
                // Default keys and repeats are skipped, so each key appears only once.
                if (pkCommunity != default(Guid) && !batchPKCommunities.Contains(pkCommunity))
                    batchPKCommunities.Add(pkCommunity);
            }
            return batchPKCommunities;
        }

        private Guid ConvertStringToGuid(string source)
        {
            if (!string.IsNullOrEmpty(source))
            {
                try
                {
                    // Splitting on the single quote puts the text between the first pair of quotes
                    // at index 1; for example, PKCommunity = 'g' splits into "PKCommunity = ", "g"
                    // and "". A text with no quote throws, and the catch turns that into the
                    // default Guid.
                    return Guid.Parse(source.Split('\'')[1]);
                }
                catch
                {
                    return new Guid();
                }
            }
            return default(Guid);
        }

        private string GetMatchTypeString(string source, MatchType matchType)
        {
            // The pattern is the enum name, optional whitespace, =, optional whitespace, then a
            // quoted run without whitespace. \S* is greedy but cannot cross whitespace, so in
            // PKBlock='g' AND the match stops at the quote before the space.
            string checkRegularExprString = string.Format("{0}(\\s)*=(\\s)*'\\S*'", matchType.ToString());

            Regex regex = new Regex(checkRegularExprString);
            Match match = regex.Match(source);

            return match.Success ? match.Groups[0].ToString() : string.Empty;
        }

        /// <summary>
        /// Adds to the inherited community keys the company community key the group belongs to and
        /// the group's change texts. Dapper fills the inherited keys by column name.
        /// </summary>
        private class PublicCompanyCommunity : PublicCommunity
        {
            public Guid PKCompanyCommunity { get; set; }
            public List<string> BatchParameters { get; set; }
        }

        /// <summary>
        /// Member names are used through ToString as the column names in the regex and in the
        /// replacement text, so renaming a member changes what is matched.
        /// </summary>
        private enum MatchType
        {
            PKDistrict,
            PKBlock,
            PKCommunity,
            PKCompanyCommunity
        }
    }
}
