/*
 * Decides whether the local city dictionary (districts, blocks, communities) of the context's city
 * must be rebuilt, and if so rebuilds it from data fetched from the sync server. NeedOptimize
 * checks these in order: a null context, a configuration switch, zero timestamps in
 * TableLastUpdateTime, and the age of the ScopeType 1 timestamp. OnOptimize first makes sure the
 * ScopeType 1 and 99 timestamp rows exist. It then generates insert statements for the fetched
 * data and passes them, after a set of delete statements, to one ExecuteSqls call. All SQL is
 * built by string formatting, so text values have their apostrophes doubled first.
 */
using Elrerio.Soft.CityTool.DataModel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    internal class CityDataOptimization : Optimization
    {
        /// <summary>
        /// Age limit in days for the city timestamp, used by IsCityDataTooOld and quoted in the log
        /// message.
        /// </summary>
        private const int CityDataLastUpdateDayCondition = 1;

        #region Override
        public override bool NeedOptimize(OptimizationContext context)
        {
            WriteTitle("检查是否需要进行城市数据优化...");
            // A null context ends the check before any query runs, so PKCity is only read after
            // this guard.
            if (context == null)
            {
                WriteBadNews("数据库没有同步过数据，无法优化城市数据！");
                return false;
            }
            if (IsForcedUpdateByConfiguration())
            {
                WriteBadNews("软件设置了总是更新城市数据，准备开始优化...");
                return true;
            }
            string cityKey = context.PKCity.ToString();
            // Zero timestamps are checked before the age test. A zero would also count as too old
            // there, but this branch reports it separately and also covers ScopeType 99 rows.
            if (HasBadTableLastUpdateTimes(cityKey))
            {
                WriteBadNews("存在异常的城市数据更新时间，准备开始优化...");
                return true;
            }
            if (IsCityDataTooOld(cityKey))
            {
                WriteBadNews("城市数据最后更新时间已经超过{0}天，准备开始优化...", CityDataLastUpdateDayCondition.ToString());
                return true;
            }
            WriteGoodNews("城市数据比较新，不需要更新！");
            return false;
        }

        /// <summary>
        /// True only when the AlwaysOptimizeCityData app setting parses as boolean true with
        /// bool.TryParse, e.g. "True" or "true". A missing, empty or unparsable value counts as
        /// false.
        /// </summary>
        private bool IsForcedUpdateByConfiguration()
        {
            string forceValue = ConfigurationManager.AppSettings["AlwaysOptimizeCityData"];
            bool forced;
            if (!string.IsNullOrEmpty(forceValue) && bool.TryParse(forceValue, out forced) && forced)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when any ScopeType 1 or 99 row of this city holds 0, the value
        /// OptimizeCityDataUpdateTime inserts for missing rows.
        /// </summary>
        private bool HasBadTableLastUpdateTimes(string cityKey)
        {
            string sql = string.Format("SELECT COUNT(*) FROM TableLastUpdateTime WHERE LastUpdateTime = 0 AND (ScopeType = 1 OR ScopeType = 99) AND PKCity = '{0}'", cityKey);
            int count = DatabaseOperations.ExecuteScalar<int>(sql);
            if (count > 0)
            {
                return true;
            }
            return false;
        }

        private bool IsCityDataTooOld(string cityKey)
        {
            string sql = string.Format("SELECT LastUpdateTime FROM TableLastUpdateTime WHERE ScopeType = 1 AND PKCity='{0}'", cityKey);
            long lastUpdateTime = DatabaseOperations.ExecuteScalar<long>(sql);
            // The stored value is read as DateTime ticks. A timestamp from two days ago plus one
            // day is still earlier than now, so the data counts as too old.
            var cityLastUpdateDateTime = new DateTime(lastUpdateTime);
            if (cityLastUpdateDateTime.AddDays(CityDataLastUpdateDayCondition) < DateTime.Now)
            {
                return true;
            }
            return false;
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            // Timestamp rows are ensured before the data reset, so both scope rows exist whatever
            // the reset's outcome.
            OptimizeCityDataUpdateTime(context);
            OptimizeLatestCityData(context);
        }

        private void OptimizeCityDataUpdateTime(OptimizationContext context)
        {
            Guid pkCity = context.PKCity;
            DatabaseOperations.ExecuteAction(connection =>
            {
                WriteNormalNews("准备检查城市数据最后更新时间...");

                string checkUpdateTimeFormat = "SELECT Count(*) FROM TableLastUpdateTime WHERE ScopeType={0} AND PKCity='{1}'";
                string insertTimeFormat = "INSERT INTO TableLastUpdateTime (ScopeType,PKCity,LastUpdateTime) VALUES ({0},'{1}',0)";

                string checkSql = string.Format(checkUpdateTimeFormat, "1", pkCity.ToString());
                int cityCount = DatabaseOperations.ExecuteScalar<int>(connection, checkSql);
                // A row with LastUpdateTime 0 is inserted only when none exists for the scope.
                // Existing rows and their timestamps are left alone, and the same
                // check-then-insert repeats for ScopeType 99 below.
                if (cityCount == 0)
                {
                    string insertSql = string.Format(insertTimeFormat, "1", pkCity.ToString());
                    DatabaseOperations.ExecuteSql(connection, insertSql);
                }

                checkSql = string.Format(checkUpdateTimeFormat, "99", pkCity.ToString());
                int systemDateCount = DatabaseOperations.ExecuteScalar<int>(connection, checkSql);
                if (systemDateCount == 0)
                {
                    string insertSql = string.Format(insertTimeFormat, "99", pkCity.ToString());
                    DatabaseOperations.ExecuteSql(connection, insertSql);
                }
                WriteNormalNews("城市数据最后更新时间检查并修复完成！");
            });
        }

        private void OptimizeLatestCityData(OptimizationContext context)
        {
            WriteNormalNews("准备优化城市数据...");
            var cityKey = context.PKCity;
            CitySuiteModel citySuiteModel = CityDataService.GetCityData(cityKey, context.SyncServer);
            List<DistrictModel> districts = citySuiteModel.Districts;
            List<BlockModel> blocks = citySuiteModel.Blocks;
            List<CommunityModel> communities = citySuiteModel.Communities;

            // The argument is evaluated before ResetCityData runs, so an exception while building
            // the inserts leaves the tables untouched.
            if (ResetCityData(cityKey, GenerateUpdateCityDataSqls(cityKey, districts, blocks, communities)))
            {
                WriteNormalNews("重置城市数据成功...");
                WriteGoodNews("更新城市数据成功，优化城市数据结束！");
            }
            else
            {
                WriteBadNews("更新城市数据失败，无法优化城市数据！");
            }
        }

        /// <summary>
        /// 重置城市数据，并在同一事务中写入更新城市数据的语句，任一语句失败时重置也被回滚
        /// </summary>
        private bool ResetCityData(Guid pkCity, List<string> updateCityDataSqls)
        {
            // Order matters here. Communities are deleted through a join on blocks and districts,
            // and blocks through districts, so the city's districts must still exist when those
            // two statements run. The last two statements then remove any block or community whose
            // parent is gone anywhere, not only in this city.
            return DatabaseOperations.ExecuteSqls(new List<string>
                {
                    string.Format("DELETE FROM Communities WHERE CommunityId>0 AND PKBlock IN (SELECT b.PKBlock FROM Blocks b JOIN Districts d on b.PKDistrict=d.PKDistrict WHERE d.PKCity='{0}')",pkCity.ToString()),
                    string.Format("DELETE FROM Blocks WHERE BlockId>0 AND PKDistrict IN (SELECT PKDistrict FROM Districts WHERE PKCity='{0}')",pkCity.ToString()),
                    string.Format("DELETE FROM Districts WHERE PKCity='{0}'",pkCity.ToString()),
                    "DELETE FROM Blocks WHERE PKDistrict NOT IN (SELECT PKDistrict FROM Districts)",
                    "DELETE FROM Communities WHERE PKBlock NOT IN (SELECT PKBlock FROM Blocks)"
                }.Concat(updateCityDataSqls));
        }
        #endregion

        #region GenerateUpdateCityDataSqls
        /// <summary>
        /// Statements go parent first (districts, blocks, communities) and end by deleting this
        /// city's ScopeType 1 Changes rows. The whole list runs after the deletes in ResetCityData.
        /// </summary>
        private List<string> GenerateUpdateCityDataSqls(Guid pkCity, List<DistrictModel> districts, List<BlockModel> blocks, List<CommunityModel> communities)
        {
            List<string> updateCityDataSqls = new List<string>();
            GenerateDistrictsInsertSqls(districts, updateCityDataSqls);
            GenerateBlocksInsertSqls(blocks, updateCityDataSqls);
            GenerateCommunitiesInsertSqls(communities, updateCityDataSqls);
            GenerateChangesDeleteSqls(pkCity, updateCityDataSqls);
            return updateCityDataSqls;
        }

        /// <summary>
        /// Builds one INSERT ... SELECT ... UNION SELECT statement for all districts, and TrimEnd
        /// cuts the trailing UNION. With no districts nothing is added, which also keeps TrimEnd
        /// from cutting into the column list. UNION merges identical rows into one.
        /// </summary>
        private void GenerateDistrictsInsertSqls(List<DistrictModel> districts, List<string> updateCityDataSqls)
        {
            StringBuilder insertDistrictSql = new StringBuilder();
            insertDistrictSql.Append("INSERT INTO Districts (PKDistrict, DistrictID, PKCity, District, IsChecked, PKUser)");
            // {5} has no quotes because ConvertGuidToString adds them or writes a bare null.
            string valueField = "SELECT '{0}', '{1}','{2}','{3}','{4}',{5} UNION ";
            districts.ForEach(item =>
            {
                insertDistrictSql.Append(string.Format(valueField, item.PKDistrict, item.DistrictID, item.PKCity, item.District.Replace("'", "''"), item.IsChecked, ConvertGuidToString(item.PKUser)));
            });
            if (districts.Count > 0)
            {
                updateCityDataSqls.Add(TrimEnd(insertDistrictSql.ToString().Trim(), "UNION"));
            }
        }

        private void GenerateBlocksInsertSqls(List<BlockModel> blocks, List<string> updateCityDataSqls)
        {
            StringBuilder insertBlockSql = new StringBuilder();
            insertBlockSql.Append("INSERT INTO Blocks (PKBlock, BlockID, PKDistrict, Block, IsChecked, PKUser, BlockPinyin, BlockPinyinAbbr)");
            string valueField = "SELECT '{0}', '{1}','{2}','{3}','{4}',{5},'{6}','{7}' UNION ";
            blocks.ForEach(item =>
            {
                insertBlockSql.Append(string.Format(valueField,
                    item.PKBlock, item.BlockID, item.PKDistrict, item.Block.Replace("'", "''"), item.IsChecked, ConvertGuidToString(item.PKUser), item.BlockPinyin.Replace("'", "''"), item.BlockPinyinAbbr.Replace("'", "''")));
            });
            if (blocks.Count > 0)
            {
                updateCityDataSqls.Add(TrimEnd(insertBlockSql.ToString().Trim(), "UNION"));
            }
        }

        /// <summary>
        /// Unlike districts and blocks, communities are split into statements of at most 25 rows.
        /// With 60 communities, the flushes at the 26th and 51st items yield 25 and 25 rows, and
        /// the final check adds the last 10.
        /// </summary>
        private void GenerateCommunitiesInsertSqls(List<CommunityModel> communities, List<string> updateCityDataSqls)
        {
            List<string> insertCommunities = new List<string>();
            StringBuilder insertCommunitySql = new StringBuilder();
            string insertField = "INSERT INTO Communities (PKCommunity ,CommunityID , Community ,PKUser ,PKBlock ,IsChecked ,Address ,CommunityPinyin ,CommunityPinyinAbbr)";
            string valueField = "SELECT '{0}', '{1}','{2}',{3},'{4}','{5}','{6}','{7}','{8}' UNION ";
            insertCommunitySql.Append(insertField);
            int communityCount = 0;
            int optimumQuantity = 25;
            communities.ForEach(item =>
            {
                // The flush runs before the current item is appended, and the counter restarts at
                // 0 with a fresh column list.
                if (communityCount >= optimumQuantity)
                {
                    insertCommunities.Add(TrimEnd(insertCommunitySql.ToString().Trim(), "UNION"));
                    insertCommunitySql.Clear();
                    insertCommunitySql.Append(insertField);
                    communityCount = 0;
                }
                insertCommunitySql.Append(string.Format(valueField,
                    item.PKCommunity, item.CommunityID, item.Community.Replace("'", "''"), ConvertGuidToString(item.PKUser), item.PKBlock, item.IsChecked, item.Address.Replace("'", "''"), item.CommunityPinyin.Replace("'", "''"), item.CommunityPinyinAbbr.Replace("'", "''")));
                communityCount++;
            });
            // Zero only when the list was empty, since every iteration leaves at least one row
            // pending.
            if (communityCount != 0)
            {
                insertCommunities.Add(TrimEnd(insertCommunitySql.ToString().Trim(), "UNION"));
            }
            updateCityDataSqls.AddRange(insertCommunities);
        }

        private static void GenerateChangesDeleteSqls(Guid pkCity, List<string> updateCityDataSqls)
        {
            updateCityDataSqls.Add(string.Format("DELETE Changes WHERE ScopeType=1 AND PKCity='{0}'", pkCity.ToString()));
        }
        #endregion

        #region Common
        /// <summary>
        /// Cuts trimString.Length characters off the end without checking what they are. Callers
        /// trim the trailing space first, so the cut removes exactly UNION.
        /// </summary>
        private string TrimEnd(string source, string trimString)
        {
            return source.Substring(0, source.Length - trimString.Length);
        }

        /// <summary>
        /// Returns the GUID in single quotes as a SQL literal, or the unquoted word null.
        /// </summary>
        private string ConvertGuidToString(Guid? guid)
        {
            if (guid == null)
            {
                return "null";
            }
            return string.Format("'{0}'", guid);
        }
        #endregion
    }
}
