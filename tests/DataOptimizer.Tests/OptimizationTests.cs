/*
 * Runs each optimization from the Optimizations namespace against database files next to the test
 * assembly and checks the rows it leaves behind. Each test writes its rows into ClientDatabase,
 * and into ServerDatabase when the optimization reads server data, using SQL text. It then runs
 * the optimization through Run with a Context and reads the result back with Query. Query gives
 * each row as one string with its columns joined by a vertical bar, so a multi-column expectation
 * is written as "a|b". Most tests first assert that Run reports true and then compare exact row
 * sets, so an extra or missing row fails the test.
 */
using System;
using System.IO;
using System.Linq;
using Elrerio.Soft.Tools.DataOptimizer.Optimizations;
using Xunit;
using static Elrerio.Soft.Tools.DataOptimizer.Tests.TestData;

namespace Elrerio.Soft.Tools.DataOptimizer.Tests
{
    /// <summary>
    /// 各优化在测试程序集旁的ElrerioCE.sdf上运行，服务器数据在Server.sdf
    /// </summary>
    public class OptimizationTests
    {
        /// <summary>
        /// The recursive CTE writes 2000 rows of 500 'x' characters (printf's '%.500c'), about 1
        /// MB, and then deletes them all. SQLite keeps the freed pages in the file after a DELETE,
        /// so the file is still large. The optimization must shrink it to less than half of that
        /// size, which only reclaiming the free pages can do.
        /// </summary>
        [Fact]
        public void DatabaseSizeOptimizationCompactsTheFile()
        {
            // The size is read here, after the file is written and before the optimization runs,
            // so it includes the freed pages.
            CreateDatabase(ClientDatabase, @"WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 2000)
                INSERT INTO ForwardChanges (UpdateSql) SELECT printf('%.500c', 'x') FROM n; DELETE FROM ForwardChanges;");
            long sizeBefore = new FileInfo(ClientDatabase).Length;
            DatabaseHelper.Initialize();

            Assert.True(Run(new DatabaseSizeOptimization(), Context()));
            Assert.True(new FileInfo(ClientDatabase).Length < sizeBefore / 2);
        }

        /// <summary>
        /// The first change is a batch update whose community key, Id('6', 77), is replaced by the
        /// company community's Community2. Its district and block are replaced too, with District2
        /// and Block2, so all three keys point to the same place. The second change only sets
        /// PKCommunity, and only that key is replaced. Its WHERE clause and the company community
        /// key stay the same.
        /// </summary>
        [Fact]
        public void BatchChangesOptimizationRewritesTheMissingCommunityFromTheCompanyCommunity()
        {
            string companyCommunity = Id('8', 1);
            string batchParameter = "Update Houses SET PKDistrict='{0}', PKBlock='{1}', PKCommunity='{2}' WHERE PKCompanyCommunity='{3}'";
            CreateDatabase(ClientDatabase, PublicCommunities,
                string.Format("INSERT INTO CompanyCommunities VALUES ('{0}', '{1}', NULL, '{2}', '西单北里', 0);", companyCommunity, Company, Community2),
                Change(Id('c', 1), "Houses", Id('9', 1), 0, 0, 1, string.Format(batchParameter, District1, Block1, Id('6', 77), companyCommunity)),
                Change(Id('c', 2), "Houses", Id('9', 2), 0, 0, 1, string.Format("Update Houses SET PKCommunity='{0}' WHERE PKCompanyCommunity='{1}'", Id('6', 77), companyCommunity)));

            Assert.True(Run(new BatchChangesOptimization(), Context()));
            Assert.Equal(new[] { string.Format(batchParameter, District2, Block2, Community2, companyCommunity),
                string.Format("Update Houses SET PKCommunity='{0}' WHERE PKCompanyCommunity='{1}'", Community2, companyCommunity) },
                Query(ClientDatabase, "SELECT BatchParameter FROM Changes ORDER BY PKChange"));
        }

        /// <summary>
        /// Seeds the test base directory with an error log, city.bin, city_bin.zip, seven logs
        /// under Logs, three backup_v folders and an Updater folder holding a subfolder and
        /// update.xml. Afterwards no errorlog*.txt, *.bin or *_bin.zip file remains. log1 and log2
        /// are gone and five logs remain. backup_v1 is gone and backup_v2 and backup_v3 remain.
        /// Updater is empty, including its subfolder.
        /// </summary>
        [Fact]
        public void ApplicationDirectoryOptimizationDeletesOldLogsBackupsCityFilesAndDownloads()
        {
            string directory = AppContext.BaseDirectory;
            File.WriteAllText(Path.Combine(directory, "errorlog1.txt"), "");
            File.WriteAllText(Path.Combine(directory, "city.bin"), "");
            File.WriteAllText(Path.Combine(directory, "city_bin.zip"), "");
            Directory.CreateDirectory(Path.Combine(directory, "Logs"));
            for (int i = 1; i <= 7; i++)
            {
                File.WriteAllText(Path.Combine(directory, "Logs", "log" + i + ".txt"), "");
            }
            for (int i = 1; i <= 3; i++)
            {
                Directory.CreateDirectory(Path.Combine(directory, "backup_v" + i));
            }
            Directory.CreateDirectory(Path.Combine(directory, "Updater", "房屋管理系统2.0"));
            File.WriteAllText(Path.Combine(directory, "Updater", "update.xml"), "");

            Assert.True(Run(new ApplicationDirectoryOptimization(), Context()));
            Assert.Empty(Directory.GetFiles(directory, "errorlog*.txt").Concat(Directory.GetFiles(directory, "*.bin")).Concat(Directory.GetFiles(directory, "*_bin.zip")));
            Assert.Equal(new[] { "log3.txt", "log4.txt", "log5.txt", "log6.txt", "log7.txt" }, Directory.GetFiles(Path.Combine(directory, "Logs")).Select(Path.GetFileName).OrderBy(item => item));
            Assert.Equal(new[] { "backup_v2", "backup_v3" }, Directory.GetDirectories(directory, "backup_v*").Select(Path.GetFileName).OrderBy(item => item));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(directory, "Updater")));
        }

        /// <summary>
        /// Of the two machine rows, only the one whose PKCompany is Company is deleted. The row for
        /// the other company key, Id('2', 2), stays.
        /// </summary>
        [Fact]
        public void CompanyMachinesOptimizationDeletesOnlyTheCompanysMachines()
        {
            CreateDatabase(ClientDatabase, string.Format("INSERT INTO CompanyMachines VALUES ('{0}', '{1}'); INSERT INTO CompanyMachines VALUES ('{2}', '{3}');",
                Id('f', 1), Company, Id('f', 2), Id('2', 2)));

            Assert.True(Run(new CompanyMachinesOptimization(), Context()));
            Assert.Equal(new[] { Id('2', 2) }, Query(ClientDatabase, "SELECT PKCompany FROM CompanyMachines"));
        }

        /// <summary>
        /// The three changes differ only in their numeric flags. Only the first, whose last two
        /// flags are both 0, has its BatchParameter cleared to an empty string. The ones with a 1
        /// in either flag keep their UPDATE text.
        /// </summary>
        [Fact]
        public void ChangesOptimizationClearsOnlyUnsyncedNonBatchUpdateParameters()
        {
            CreateDatabase(ClientDatabase,
                Change(Id('c', 1), "Houses", Id('9', 1), 0, 0, 0, "UPDATE Houses SET Floor=1"),
                Change(Id('c', 2), "Houses", Id('9', 2), 0, 0, 1, "UPDATE Houses SET Floor=2"),
                Change(Id('c', 3), "Houses", Id('9', 3), 0, 1, 0, "UPDATE Houses SET Floor=3"));

            Assert.True(Run(new ChangesOptimization(), Context()));
            Assert.Equal(new[] { "", "UPDATE Houses SET Floor=2", "UPDATE Houses SET Floor=3" },
                Query(ClientDatabase, "SELECT BatchParameter FROM Changes ORDER BY PKChange"));
        }

        /// <summary>
        /// Image Id('7', 1) belongs to house Id('9', 1), which exists. Image Id('7', 2) points to
        /// Id('9', 2), which has no Houses row. That image is deleted along with its change, and
        /// the other image and its change stay.
        /// </summary>
        [Fact]
        public void HouseImagesOptimizationDeletesImagesWithoutHouseAndTheirChanges()
        {
            CreateDatabase(ClientDatabase, string.Format(@"INSERT INTO Houses VALUES ('{0}', NULL, NULL, NULL);
                INSERT INTO HouseImages VALUES ('{1}', '{0}'); INSERT INTO HouseImages VALUES ('{2}', '{3}');", Id('9', 1), Id('7', 1), Id('7', 2), Id('9', 2)),
                Change(Id('c', 1), "HouseImages", Id('7', 1), 0, 0),
                Change(Id('c', 2), "HouseImages", Id('7', 2), 0, 0));

            Assert.True(Run(new HouseImagesOptimization(), Context()));
            Assert.Equal(new[] { Id('7', 1) }, Query(ClientDatabase, "SELECT PKHouseImage FROM HouseImages"));
            Assert.Equal(new[] { Id('7', 1) }, Query(ClientDatabase, "SELECT PKObject FROM Changes"));
        }

        /// <summary>
        /// The client starts with an old district, block and community, and the server holds
        /// PublicCommunities. Afterwards the client's three tables hold exactly the server's rows,
        /// all with IsChecked 1. The Communities change is removed. The Houses change, moved to
        /// ScopeType 2, survives. TableLastUpdateTime ends with rows for ScopeType 1 and 99, each
        /// with LastUpdateTime 0.
        /// </summary>
        [Fact]
        public void CityDataOptimizationReplacesTheCityDataWithTheServers()
        {
            CreateDatabase(ServerDatabase, PublicCommunities);
            CreateDatabase(ClientDatabase,
                string.Format(@"INSERT INTO Districts VALUES ('{0}', 1, '{1}', '旧区', 1, NULL);
                INSERT INTO Blocks VALUES ('{2}', 3, '{0}', '旧板块', 1, NULL, 'jiubankuai', 'jbk');
                INSERT INTO Communities VALUES ('{3}', 5, '旧小区', NULL, '{2}', 1, '', 'jiuxiaoqu', 'jxq');", District1, City, Id('5', 3), Id('6', 5)),
                Change(Id('c', 1), "Communities", Id('6', 5), 1, 0),
                Change(Id('c', 2), "Houses", Id('9', 1), 0, 0) + string.Format("UPDATE Changes SET ScopeType=2 WHERE PKChange='{0}';", Id('c', 2)));

            Assert.True(Run(new CityDataOptimization(), Context()));
            Assert.Equal(new[] { "东城区", "西城区" }, Query(ClientDatabase, "SELECT District FROM Districts ORDER BY DistrictID"));
            Assert.Equal(new[] { "东直门", "西单" }, Query(ClientDatabase, "SELECT Block FROM Blocks ORDER BY BlockID"));
            Assert.Equal(new[] { "阳光花园|1", "西单北里|1", "其他|1" }, Query(ClientDatabase, "SELECT Community, IsChecked FROM Communities ORDER BY CommunityID"));
            Assert.Equal(new[] { Id('c', 2) }, Query(ClientDatabase, "SELECT PKChange FROM Changes"));
            Assert.Equal(new[] { "1|0", "99|0" }, Query(ClientDatabase, "SELECT ScopeType, LastUpdateTime FROM TableLastUpdateTime ORDER BY ScopeType"));
        }

        /// <summary>
        /// In the first run the server has one district and no blocks. The client's old district is
        /// replaced and its block is deleted, so an empty server list still empties the client
        /// table.
        /// </summary>
        [Fact]
        public void CityDataOptimizationTakesEmptyServerListsAndKeepsTheCityDataWhenTheUpdateFails()
        {
            string clientCityData = string.Format(@"INSERT INTO Districts VALUES ('{0}', 1, '{1}', '旧区', 1, NULL);
                INSERT INTO Blocks VALUES ('{2}', 3, '{0}', '旧板块', 1, NULL, 'jiubankuai', 'jbk');", District1, City, Id('5', 3));
            CreateDatabase(ServerDatabase, string.Format("INSERT INTO Districts VALUES ('{0}', 2, '{1}', '西城区', 1, NULL);", District2, City));
            CreateDatabase(ClientDatabase, clientCityData);
            Assert.True(Run(new CityDataOptimization(), Context()));
            Assert.Equal(new[] { "西城区" }, Query(ClientDatabase, "SELECT District FROM Districts"));
            Assert.Empty(Query(ClientDatabase, "SELECT * FROM Blocks"));

            // In the second run the server community with CommunityID 9 has a NULL Address, which
            // makes Run report false. The client still holds both its old district and its old
            // block, so neither table was replaced.
            CreateDatabase(ServerDatabase, PublicCommunities, "UPDATE Communities SET Address=NULL WHERE CommunityID=9;");
            CreateDatabase(ClientDatabase, clientCityData);
            Assert.False(Run(new CityDataOptimization(), Context()));
            Assert.Equal(new[] { "旧区" }, Query(ClientDatabase, "SELECT District FROM Districts"));
            Assert.Equal(new[] { "旧板块" }, Query(ClientDatabase, "SELECT Block FROM Blocks"));
        }

        /// <summary>
        /// The same time is written for ScopeType 1 and 99 as DateTime ticks. A value of 0 and a
        /// time two days old both call for the optimization, but a time one hour old does not.
        /// NeedOptimize is called directly, so this test only checks the decision.
        /// </summary>
        [Fact]
        public void CityDataOptimizationRunsOnAZeroOrADayOldUpdateTimeOnly()
        {
            string updateTime = "INSERT INTO TableLastUpdateTime VALUES (1, '{0}', {1}); INSERT INTO TableLastUpdateTime VALUES (99, '{0}', {1});";
            CreateDatabase(ClientDatabase, string.Format(updateTime, City, 0));
            Assert.True(new CityDataOptimization().NeedOptimize(Context()));

            CreateDatabase(ClientDatabase, string.Format(updateTime, City, DateTime.Now.AddDays(-2).Ticks));
            Assert.True(new CityDataOptimization().NeedOptimize(Context()));

            CreateDatabase(ClientDatabase, string.Format(updateTime, City, DateTime.Now.AddHours(-1).Ticks));
            Assert.False(new CityDataOptimization().NeedOptimize(Context()));
        }

        /// <summary>
        /// The company blocks map Id('7', 1) to District1 and Id('7', 2) to District2. The first
        /// company community is named only by pinyin and resolves to Community1. The second,
        /// "西单北里(二期)", resolves to Community2 through a partial name match. The third matches
        /// nothing and keeps Id('6', 93). The house linked to the first gets District1, Block1 and
        /// Community1. ForwardChanges records the two changed company communities and the house,
        /// but not the unmatched one.
        /// </summary>
        [Fact]
        public void CompanyCommunitiesOptimizationFindsThePublicCommunityByPinyinAndByPartialName()
        {
            string companyCommunity = "INSERT INTO CompanyCommunities VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', 0);";
            CreateDatabase(ClientDatabase, PublicCommunities, string.Format(@"
                INSERT INTO CompanyBlocks VALUES ('{0}', '{1}'); INSERT INTO CompanyBlocks VALUES ('{2}', '{3}');
                INSERT INTO Houses VALUES ('{4}', NULL, NULL, '{5}'); INSERT INTO HouseCompanyCommunities VALUES ('{6}', '{4}', '{7}');",
                Id('7', 1), District1, Id('7', 2), District2, Id('9', 1), Id('6', 91), Id('b', 1), Id('8', 1)),
                string.Format(companyCommunity, Id('8', 1), Company, Id('7', 1), Id('6', 91), "yangguanghuayuan"),
                string.Format(companyCommunity, Id('8', 2), Company, Id('7', 2), Id('6', 92), "西单北里(二期)"),
                string.Format(companyCommunity, Id('8', 3), Company, Id('7', 2), Id('6', 93), "不存在的小区"));

            Assert.True(Run(new CompanyCommunitiesOptimization(), Context()));
            Assert.Equal(new[] { Community1, Community2, Id('6', 93) }, Query(ClientDatabase, "SELECT PKCommunity FROM CompanyCommunities ORDER BY PKCompanyCommunity"));
            Assert.Equal(new[] { string.Join("|", District1, Block1, Community1) }, Query(ClientDatabase, "SELECT PKDistrict, PKBlock, PKCommunity FROM Houses"));
            Assert.Equal(new[] { "CompanyCommunities|" + Id('8', 1), "CompanyCommunities|" + Id('8', 2), "Houses|" + Id('9', 1) },
                Query(ClientDatabase, "SELECT TableName, PKObject FROM ForwardChanges ORDER BY TableName, PKObject"));
        }

        /// <summary>
        /// All three houses start with placeholder communities Id('6', 91) to 93. House one's log
        /// text changes the community to 阳光花园, and it gets Community1. House two's rent description
        /// mentions 西单北里, and it gets Community2. House three has neither clue and gets
        /// QitaCommunity. Each house is recorded once in ForwardChanges. Context(false) is passed
        /// here, while the next test uses Context().
        /// </summary>
        [Fact]
        public void BlankCommunitiesOptimizationUsesLogsThenDescriptionsThenTheDistrictsQitaCommunity()
        {
            CreateDatabase(ClientDatabase, PublicCommunities, string.Format(@"
                INSERT INTO Houses VALUES ('{0}', '{3}', NULL, '{5}'); INSERT INTO Houses VALUES ('{1}', '{4}', NULL, '{6}'); INSERT INTO Houses VALUES ('{2}', '{3}', NULL, '{7}');
                INSERT INTO HouseDealSecond VALUES ('{8}', '{0}', NULL, NULL, '', 0, 0);
                INSERT INTO ApplicationLogs VALUES ('{10}', '{8}', '【小区】旧名->阳光花园;【楼层】3', '2026-01-01');
                INSERT INTO HouseDealRent VALUES ('{9}', '{1}', NULL, NULL, '房源在西单北里南门，近地铁', 0, 0);",
                Id('9', 1), Id('9', 2), Id('9', 3), District1, District2, Id('6', 91), Id('6', 92), Id('6', 93), Id('a', 1), Id('a', 2), Id('f', 1)));

            Assert.True(Run(new BlankCommunitiesOptimization(), Context(false)));
            Assert.Equal(new[] { Community1, Community2, QitaCommunity }, Query(ClientDatabase, "SELECT PKCommunity FROM Houses ORDER BY PKHouse"));
            Assert.Equal(3, Query(ClientDatabase, "SELECT PKObject FROM ForwardChanges WHERE TableName='Houses'").Count);
        }

        /// <summary>
        /// The house sits in District1, but its company community points at Community2. It ends
        /// with District2, Block2 and Community2, so the district and block follow the company
        /// community rather than the house's old district.
        /// </summary>
        [Fact]
        public void BlankCommunitiesOptimizationUsesTheHousesCompanyCommunityWhenEnabled()
        {
            CreateDatabase(ClientDatabase, PublicCommunities, string.Format(@"
                INSERT INTO Houses VALUES ('{0}', '{1}', NULL, '{2}');
                INSERT INTO CompanyCommunities VALUES ('{3}', '{4}', NULL, '{5}', '西单北里', 0);
                INSERT INTO HouseCompanyCommunities VALUES ('{6}', '{0}', '{3}');",
                Id('9', 1), District1, Id('6', 91), Id('8', 1), Company, Community2, Id('b', 1)));

            Assert.True(Run(new BlankCommunitiesOptimization(), Context()));
            Assert.Equal(new[] { string.Join("|", District2, Block2, Community2) }, Query(ClientDatabase, "SELECT PKDistrict, PKBlock, PKCommunity FROM Houses"));
        }

        /// <summary>
        /// Server and client both hold the house and its second-hand deal for Company, but only the
        /// server has a company community for Community1. The client gains a link from the house to
        /// Id('8', 1). Its new key is not known in advance, so the ForwardChanges row is checked by
        /// comparing it with whatever key the link row received.
        /// </summary>
        [Fact]
        public void LackHouseCompanyCommunitiesOptimizationAddsTheRowFromTheServersCompanyCommunity()
        {
            string houses = string.Format("INSERT INTO Houses VALUES ('{0}', NULL, NULL, '{1}'); INSERT INTO HouseDealSecond VALUES ('{2}', '{0}', NULL, '{3}', '', 0, 0);",
                Id('9', 1), Community1, Id('a', 1), Company);
            CreateDatabase(ServerDatabase, houses, string.Format("INSERT INTO CompanyCommunities VALUES ('{0}', '{1}', NULL, '{2}', '阳光花园', 0);", Id('8', 1), Company, Community1));
            CreateDatabase(ClientDatabase, houses);

            Assert.True(Run(new LackHouseCompanyCommunitiesOptimization(), Context()));
            Assert.Equal(new[] { Id('9', 1) + "|" + Id('8', 1) }, Query(ClientDatabase, "SELECT PKHouse, PKCompanyCommunity FROM HouseCompanyCommunities"));
            Assert.Equal(Query(ClientDatabase, "SELECT PKHouseCompanyCommunity FROM HouseCompanyCommunities"),
                Query(ClientDatabase, "SELECT PKObject FROM ForwardChanges WHERE TableName='HouseCompanyCommunities'"));
        }

        /// <summary>
        /// Both company communities have the same company, community and name, and the second has a
        /// 1 in its last column. The house's link moves from Id('8', 2) to Id('8', 1), and
        /// ForwardChanges records the link row Id('b', 1).
        /// </summary>
        [Fact]
        public void CompanyCommunitiesHouseDetailOptimizationMovesHousesOffTheDuplicateCompanyCommunity()
        {
            CreateDatabase(ClientDatabase, string.Format(@"
                INSERT INTO CompanyCommunities VALUES ('{0}', '{2}', NULL, '{3}', '阳光花园', 0);
                INSERT INTO CompanyCommunities VALUES ('{1}', '{2}', NULL, '{3}', '阳光花园', 1);
                INSERT INTO Houses VALUES ('{4}', NULL, NULL, '{3}'); INSERT INTO HouseCompanyCommunities VALUES ('{5}', '{4}', '{1}');",
                Id('8', 1), Id('8', 2), Company, Community1, Id('9', 1), Id('b', 1)));

            Assert.True(Run(new CompanyCommunitiesHouseDetailOptimization(), Context()));
            Assert.Equal(new[] { Id('8', 1) }, Query(ClientDatabase, "SELECT PKCompanyCommunity FROM HouseCompanyCommunities"));
            Assert.Equal(new[] { "HouseCompanyCommunities|" + Id('b', 1) }, Query(ClientDatabase, "SELECT TableName, PKObject FROM ForwardChanges"));
        }

        /// <summary>
        /// The server links both houses to Id('8', 1) through Id('b', 11) and Id('b', 12), and it
        /// holds two changes on Id('b', 12). The client links the same houses to Id('8', 2) and has
        /// changes on Id('b', 11) and on its own Id('b', 2). Afterwards every client link row is
        /// gone. Changes hold one row each for Id('b', 11) and Id('b', 12), both with SyncType 1,
        /// and the change on Id('b', 2) is gone.
        /// </summary>
        [Fact]
        public void HouseCompanyCommunitiesOptimizationResolvesUnsyncedChangesAgainstTheServer()
        {
            CreateDatabase(ServerDatabase, string.Format(@"
                INSERT INTO HouseCompanyCommunities VALUES ('{0}', '{2}', '{4}'); INSERT INTO HouseCompanyCommunities VALUES ('{1}', '{3}', '{4}');",
                Id('b', 11), Id('b', 12), Id('9', 1), Id('9', 2), Id('8', 1)),
                Change(Id('c', 9), "HouseCompanyCommunities", Id('b', 12), 0, 1),
                Change(Id('c', 10), "HouseCompanyCommunities", Id('b', 12), 0, 1));
            CreateDatabase(ClientDatabase, string.Format(@"
                INSERT INTO HouseCompanyCommunities VALUES ('{0}', '{2}', '{4}'); INSERT INTO HouseCompanyCommunities VALUES ('{1}', '{3}', '{4}');",
                Id('b', 1), Id('b', 2), Id('9', 1), Id('9', 2), Id('8', 2)),
                Change(Id('c', 1), "HouseCompanyCommunities", Id('b', 11), 1, 0),
                Change(Id('c', 2), "HouseCompanyCommunities", Id('b', 2), 0, 0));

            Assert.True(Run(new HouseCompanyCommunitiesOptimization(), Context()));
            Assert.Empty(Query(ClientDatabase, "SELECT * FROM HouseCompanyCommunities"));
            Assert.Equal(new[] { Id('b', 11) + "|1", Id('b', 12) + "|1" }, Query(ClientDatabase, "SELECT PKObject, SyncType FROM Changes ORDER BY PKObject"));
        }

        /// <summary>
        /// The HouseDealSecond description is listed in ForwardChanges, and char(1) and char(31)
        /// are stripped from it. The HouseDemandRent description keeps its char(127). That row is
        /// neither listed in ForwardChanges nor contains a character below 32, so this test does
        /// not tell which of the two keeps it.
        /// </summary>
        [Fact]
        public void ControlCharactersOptimizationStripsControlCharactersFromForwardChangedDescriptions()
        {
            CreateDatabase(ClientDatabase, string.Format(@"
                INSERT INTO HouseDealSecond VALUES ('{0}', NULL, NULL, NULL, '南北' || char(1) || '通透' || char(31), 0, 0);
                INSERT INTO HouseDemandRent VALUES ('{1}', '求租' || char(127));
                INSERT INTO ForwardChanges VALUES (NULL, 'HouseDealSecond', '{0}', 1, '', '', 0);", Id('a', 1), Id('a', 2)));

            Assert.True(Run(new ControlCharactersOptimization(), Context()));
            Assert.Equal(new[] { "南北通透" }, Query(ClientDatabase, "SELECT Description FROM HouseDealSecond"));
            Assert.Equal(new[] { "求租\u007f" }, Query(ClientDatabase, "SELECT Description FROM HouseDemandRent"));
        }

        /// <summary>
        /// The server already has a reminder user for Id('d', 1) and User, under a different key.
        /// The client's matching row Id('e', 1) and its change are deleted. Id('e', 2), for Id('d',
        /// 2), has no server match and stays with its change.
        /// </summary>
        [Fact]
        public void ElrerioReminderUserOptimizationDeletesUnsyncedReminderUsersTheServerHas()
        {
            string reminderUser = "INSERT INTO ElrerioReminderUsers VALUES ('{0}', '{1}', '{2}');";
            CreateDatabase(ServerDatabase, string.Format(reminderUser, Id('e', 11), Id('d', 1), User));
            CreateDatabase(ClientDatabase, string.Format(reminderUser, Id('e', 1), Id('d', 1), User), string.Format(reminderUser, Id('e', 2), Id('d', 2), User),
                Change(Id('c', 1), "ElrerioReminderUsers", Id('e', 1), 0, 0),
                Change(Id('c', 2), "ElrerioReminderUsers", Id('e', 2), 0, 0));

            Assert.True(Run(new ElrerioReminderUserOptimization(), Context()));
            Assert.Equal(new[] { Id('e', 2) }, Query(ClientDatabase, "SELECT PKElrerioReminderUser FROM ElrerioReminderUsers"));
            Assert.Equal(new[] { Id('e', 2) }, Query(ClientDatabase, "SELECT PKObject FROM Changes"));
        }

        /// <summary>
        /// The server file is deleted, and the stub opens it in ReadWrite mode, which does not
        /// create a missing file, so reading server data throws. NeedOptimize, which still reports
        /// true, does not fail on it, while Optimize, called directly, reports false. The client's
        /// reminder user row is left in place.
        /// </summary>
        [Fact]
        public void OptimizeReportsFalseWhenTheOptimizationThrows()
        {
            File.Delete(ServerDatabase);
            CreateDatabase(ClientDatabase, string.Format("INSERT INTO ElrerioReminderUsers VALUES ('{0}', '{1}', '{2}');", Id('e', 1), Id('d', 1), User),
                Change(Id('c', 1), "ElrerioReminderUsers", Id('e', 1), 0, 0));

            var optimization = new ElrerioReminderUserOptimization();
            Assert.True(optimization.NeedOptimize(Context()));
            Assert.False(optimization.Optimize(Context()));
            Assert.Single(Query(ClientDatabase, "SELECT * FROM ElrerioReminderUsers"));
        }

        /// <summary>
        /// House Id('9', 1) has a second-hand deal flagged 1, an image and a tracking row, and all
        /// of them are deleted with the house. House Id('9', 3) loses only its rent deal flagged 1
        /// and keeps its second-hand deal Id('a', 4). House Id('9', 2) and its rent deal flagged 0
        /// are untouched. Only the change on that house, c6, survives. The changes on deleted rows
        /// go, and so do c4 and c5, whose flags include a 1.
        /// </summary>
        [Fact]
        public void DeletedItemsOptimizationHardDeletesDeletedHouseDealsWithTheirRowsAndFinishedChanges()
        {
            CreateDatabase(ClientDatabase, string.Format(@"
                INSERT INTO Houses VALUES ('{0}', NULL, NULL, NULL); INSERT INTO Houses VALUES ('{1}', NULL, NULL, NULL);
                INSERT INTO HouseDealSecond VALUES ('{2}', '{0}', NULL, NULL, '', 0, 1); INSERT INTO HouseDealRent VALUES ('{3}', '{1}', NULL, NULL, '', 0, 0);
                INSERT INTO HouseImages VALUES ('{4}', '{0}'); INSERT INTO BusinessTracking VALUES ('{5}', '{2}', 1, '', '2026-01-01');
                INSERT INTO Houses VALUES ('{6}', NULL, NULL, NULL); INSERT INTO HouseDealRent VALUES ('{7}', '{6}', NULL, NULL, '', 0, 1); INSERT INTO HouseDealSecond VALUES ('{8}', '{6}', NULL, NULL, '', 0, 0);",
                Id('9', 1), Id('9', 2), Id('a', 1), Id('a', 2), Id('7', 1), Id('f', 1), Id('9', 3), Id('a', 3), Id('a', 4)),
                Change(Id('c', 1), "HouseImages", Id('7', 1), 0, 0),
                Change(Id('c', 2), "Houses", Id('9', 1), 0, 0),
                Change(Id('c', 3), "HouseDealSecond", Id('a', 1), 0, 0),
                Change(Id('c', 4), "Trackings", Id('f', 2), 0, 1),
                Change(Id('c', 5), "Houses", Id('9', 3), 0, 1, 1),
                Change(Id('c', 6), "Houses", Id('9', 2), 0, 0));

            Assert.True(Run(new DeletedItemsOptimization(), Context()));
            Assert.Equal(new[] { Id('9', 2), Id('9', 3) }, Query(ClientDatabase, "SELECT PKHouse FROM Houses ORDER BY PKHouse"));
            Assert.Equal(new[] { Id('a', 4) }, Query(ClientDatabase, "SELECT PKHouseDealSecond FROM HouseDealSecond"));
            Assert.Empty(Query(ClientDatabase, "SELECT * FROM HouseImages"));
            Assert.Empty(Query(ClientDatabase, "SELECT * FROM BusinessTracking"));
            Assert.Equal(new[] { Id('a', 2) }, Query(ClientDatabase, "SELECT PKHouseDealRent FROM HouseDealRent"));
            Assert.Equal(new[] { Id('c', 6) }, Query(ClientDatabase, "SELECT PKChange FROM Changes"));
        }

        [Fact]
        public void NullChangeOptimizationRebuildsAnUnreadableChangesTableWithItsKey()
        {
            // A Changes table with well-formed rows reports no need to optimize.
            CreateDatabase(ClientDatabase, Change(Id('c', 1), "Houses", Id('9', 1), 0, 0, 1, "UPDATE Houses SET Floor=1"));
            Assert.False(new NullChangeOptimization().NeedOptimize(Context()));

            // The table is rebuilt without a key, and a row is added whose PKChange is NULL and
            // whose PKObject is not a GUID. SqlCeDataReader parses uniqueidentifier text with
            // Guid.Parse, so that row cannot be read as a GUID.
            string unreadableChanges = @"DROP TABLE Changes; CREATE TABLE Changes (PKChange uniqueidentifier, TableName nvarchar(50), PKObject uniqueidentifier,
                ObjectID int, OperateType int, Version int, HasFile bit, ScopeType int, SyncType int, SyncTime bigint, Status int, PKUser uniqueidentifier,
                PKCompany uniqueidentifier, PKCity uniqueidentifier, IsBatch bit, BatchParameter nvarchar(4000));
                INSERT INTO Changes (TableName, PKObject) VALUES ('Houses', 'not a guid');";
            Execute(ClientDatabase, unreadableChanges);
            Execute(ClientDatabase, Change(Id('c', 1), "Houses", Id('9', 1), 0, 0, 1, "UPDATE Houses SET Floor=1"));

            // Afterwards only the well-formed change remains, with its IsBatch and BatchParameter
            // kept. Inserting a second row with the same PKChange now throws, which shows the key
            // was rebuilt.
            Assert.True(Run(new NullChangeOptimization(), Context()));
            Assert.Equal(new[] { Id('c', 1) + "|1|UPDATE Houses SET Floor=1" }, Query(ClientDatabase, "SELECT PKChange, IsBatch, BatchParameter FROM Changes WHERE IsBatch=1"));
            Assert.Single(Query(ClientDatabase, "SELECT * FROM Changes"));
            Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => Execute(ClientDatabase, Change(Id('c', 1), "Houses", Id('9', 2), 0, 0)));

            // This time the unreadable row is joined by two rows that share PKChange Id('c', 1).
            // Run still reports true, and all three rows remain.
            Execute(ClientDatabase, unreadableChanges + Change(Id('c', 1), "Houses", Id('9', 1), 0, 0) + Change(Id('c', 1), "Houses", Id('9', 2), 0, 0));
            Assert.True(Run(new NullChangeOptimization(), Context()));
            Assert.Equal(3, Query(ClientDatabase, "SELECT * FROM Changes").Count);
        }
    }
}
