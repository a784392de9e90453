/*
 * Runs the configured sequence of database optimizations once, guarding the local database file
 * with a backup. The singleton constructor builds the ordered list of Optimization objects, adding
 * the repair steps only when the NeedFixErrorData setting matches. RunOptimizations initializes
 * DatabaseHelper, backs up the SqlCe file when not on a data center and builds an
 * OptimizationContext from the last known user. It then asks each item in turn whether it needs
 * work and runs it. The first failure or exception restores the backup and stops, and the log
 * buffer is written to a file in every case.
 */
using Elrerio.Soft.Tools.DataOptimizer.Optimizations;
using Evtania.Service.Agents;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Elrerio.Soft.Tools.DataOptimizer
{
    /// <summary>
    /// 数据库优化管理器
    /// </summary>
    internal sealed class OptimizationManager
    {
        #region Private Fields

        private const string OptimizationSeparator = "**************************************************";
        private const string DatabaseFile = "ElrerioCE.sdf";
        private static readonly string BackupFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OptimizationBackup");
        private List<Optimization> m_optimizations = new List<Optimization>();
        /// <summary>
        /// Set only after a successful backup in this run, so RestoreDatabase never copies back a
        /// file left from an earlier run.
        /// </summary>
        private bool m_databaseBackedUp;

        #endregion

        #region Singleton

        private OptimizationManager()
        {
            //Caution: The sequence of optimization items must not be arranged as off wish.

            m_optimizations.Add(new DatabaseSizeOptimization());

            // The setting is read once, when Instance is created; DatabaseSizeOptimization runs
            // first and, when repair is enabled, again after all repair steps.
            if (NeedFixErrorData())
            {
                m_optimizations.Add(new NullChangeOptimization());
                m_optimizations.Add(new BatchChangesOptimization());
                m_optimizations.Add(new ApplicationDirectoryOptimization());
                m_optimizations.Add(new CompanyMachinesOptimization());
                m_optimizations.Add(new ChangesOptimization());
                m_optimizations.Add(new HouseImagesOptimization());
                m_optimizations.Add(new CityDataOptimization());
                m_optimizations.Add(new CompanyCommunitiesOptimization());
                m_optimizations.Add(new BlankCommunitiesOptimization());
                m_optimizations.Add(new LackHouseCompanyCommunitiesOptimization());
                m_optimizations.Add(new CompanyCommunitiesHouseDetailOptimization());
                m_optimizations.Add(new HouseCompanyCommunitiesOptimization());
                m_optimizations.Add(new ControlCharactersOptimization());
                m_optimizations.Add(new ElrerioReminderUserOptimization());
                m_optimizations.Add(new DeletedItemsOptimization());
                m_optimizations.Add(new DatabaseSizeOptimization());
            }
        }

        public static readonly OptimizationManager Instance = new OptimizationManager();

        #endregion

        #region Public Methods

        /// <summary>
        /// 执行优化管理器中所有优化对象的优化操作
        /// </summary>
        /// <remarks>备份数据库、数据库优化、恢复数据库</remarks>
        public void RunOptimizations()
        {
            try
            {
                Logger.Instance.WriteMessage(OptimizationSeparator);

                //初始化数据库信息
                DatabaseHelper.Initialize();

                //备份数据库，仅限客户端使用；
                //在数据中心不进行备份，因为所有加盟商公用一个数据库，进行备份不合时宜
                BackupDatabase();

                // The order above matters: Initialize sets IsDataCenter, which BackupDatabase
                // reads, and the command timeout used by the user lookups made here.
                OptimizationContext context = InitializeOptimizationContext();
                foreach (var item in m_optimizations)
                {
                    //检查该优化是否需要优化
                    if (item.NeedOptimize(context))
                    {
                        //执行优化，优化失败时恢复被备份的数据库文件并停止优化
                        if (!item.Optimize(context))
                        {
                            // A failed item restores the backup and stops; later items are
                            // skipped, and the finally block still writes the log file.
                            RestoreDatabase();
                            return;
                        }
                    }
                    // The separator is logged after every item, whether or not it needed work.
                    Logger.Instance.WriteMessage(OptimizationSeparator);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from NeedOptimize, context setup or the backup also land here; if the
                // backup itself failed, RestoreDatabase does nothing because m_databaseBackedUp is
                // still false.
                Logger.Instance.WriteMessage(ex.Message);
                //优化过程发生异常时恢复被备份的数据库文件
                RestoreDatabase();
            }
            finally
            {
                Logger.Instance.WriteLogFile();
            }
        }

        /// <summary>
        /// 是否配置开启优化修复数据功能
        /// </summary>
        private bool NeedFixErrorData()
        {
            string needFixErrorData = ConfigurationManager.AppSettings["NeedFixErrorData"];
            if (string.IsNullOrWhiteSpace(needFixErrorData))
            {
                return false;
            }
            // Any other non-blank value, including "true", leaves repair off; the comparison is
            // exact and case-sensitive.
            return needFixErrorData == "truebyfoowwuser";
        }
        #endregion

        #region Private Methods

        private OptimizationContext InitializeOptimizationContext()
        {
            OptimizationContext context = new OptimizationContext();

            LoggedInUser user = GetLoggedInUser();
            context.PKUser = user.PKUser;
            context.PKCompany = user.PKCompany;
            context.PKCity = user.PKCity;
            // Any status above zero counts as enabled.
            context.CompanyCommunitiesEnabled = user.CompanyCommunitiesStatus > 0;

            //获取同步服务器地址
            string[] serverAddress = new SettingServiceAgent().GetSyncANDVIPHouseServerByPKCity(user.PKCity.ToString()).Split(',');
            // The service returns a comma-separated list; only the first entry is kept, so "a,b"
            // gives "a".
            context.SyncServer = serverAddress[0];
            return context;
        }

        /// <summary>
        /// Dapper fills these properties from the selected columns of the same names.
        /// </summary>
        private class LoggedInUser
        {
            public Guid PKUser { get; set; }
            public Guid PKCompany { get; set; }
            public Guid PKCity { get; set; }
            public int CompanyCommunitiesStatus { get; set; }
        }

        /// <summary>
        /// Fallback order: the last user named in UserSetting.xml, then the user with the most
        /// recent LastTrackingTime across HouseDealRent and HouseDealSecond, then the most recently
        /// registered user with DeleteStatus 0.
        /// </summary>
        private LoggedInUser GetLoggedInUser()
        {
            LoggedInUser user = GetLoggedInUserFromSettings();
            if (user != null)
            {
                return user;
            }

            user = GetLoggedInUserByLatestHouseDeal();
            if (user != null)
            {
                return user;
            }

            return GetLoggedInUserByRegisterTime();
        }

        private LoggedInUser GetLoggedInUserByLatestHouseDeal()
        {
            return DatabaseOperations.QueryFirstOrDefault<LoggedInUser>(@"
                SELECT TOP(1) t.PKUser, cu.PKCompany, c.PKCity, c.CompanyCommunitiesStatus FROM (
	                SELECT PKUser,LastTrackingTime FROM HouseDealRent
	                UNION ALL
	                SELECT PKUser,LastTrackingTime FROM HouseDealSecond
                ) t JOIN CompanyUsers cu ON t.PKUser=cu.PKUser JOIN Companies c ON cu.PKCompany=c.PKCompany  
                ORDER BY t.LastTrackingTime DESC");
        }

        private LoggedInUser GetLoggedInUserByRegisterTime()
        {
            return DatabaseOperations.QueryFirstOrDefault<LoggedInUser>(@"
                SELECT TOP(1) u.PKUser, cu.PKCompany, c.PKCity, c.CompanyCommunitiesStatus 
                FROM Users u JOIN CompanyUsers cu ON u.PKUser=cu.PKUser JOIN Companies c ON cu.PKCompany=c.PKCompany 
                WHERE u.DeleteStatus = 0
                ORDER BY RegisterTime DESC");
        }

        private LoggedInUser GetLoggedInUserFromSettings()
        {
            string userSettingsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            if (!Directory.Exists(userSettingsDirectory))
            {
                return null;
            }

            string userSettingFile = Path.Combine(userSettingsDirectory, "UserSetting.xml");
            if (!File.Exists(userSettingFile))
            {
                return null;
            }

            XElement settingRoot;
            // DTDs are ignored and no external resources are resolved while loading the settings
            // file.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(userSettingFile, readerSettings))
            {
                settingRoot = XElement.Load(reader);
            }
            // Only the first LastUser element anywhere in the file is used, and its text is taken
            // as an email.
            var lastLoggedInUserNode = settingRoot.Descendants("LastUser");
            if (lastLoggedInUserNode.Count() == 0)
            {
                return null;
            }

            var lastLoggedInUser = lastLoggedInUserNode.First().Value;
            if (string.IsNullOrEmpty(lastLoggedInUser))
            {
                return null;
            }
            
            return GetLastUserLoggedInByEmail(lastLoggedInUser);
        }

        private LoggedInUser GetLastUserLoggedInByEmail(string userEmail)
        {
            // Single quotes in the email are doubled so the value stays inside the SQL string
            // literal, so a'b@x becomes a''b@x; with several matching company rows the first is
            // returned.
            return DatabaseOperations.QueryFirstOrDefault<LoggedInUser>(string.Format(@"
                SELECT cu.PKUser, cu.PKCompany, u.PKCity, c.CompanyCommunitiesStatus FROM CompanyUsers cu 
                JOIN Users u ON cu.PKUser=u.PKUser 
                JOIN Companies c ON cu.PKCompany=c.PKCompany
                WHERE u.Email='{0}'", userEmail.Replace("'", "''")));
        }

        private void BackupDatabase()
        {
            if(DatabaseHelper.IsDataCenter)
            {
                return;
            }

            if (!Directory.Exists(BackupFolder))
            {
                Directory.CreateDirectory(BackupFolder);
            }


            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DatabaseFile);
            string dst = Path.Combine(BackupFolder, DatabaseFile);
            // Overwrites any earlier backup with the current local database file; a missing source
            // file throws into the catch in RunOptimizations.
            File.Copy(src, dst, true);
            m_databaseBackedUp = true;
            Logger.Instance.WriteMessage("数据库文件已经备份到Backup目录！");
            Logger.Instance.WriteMessage(OptimizationSeparator);
        }

        private void RestoreDatabase()
        {
            //只恢复本次优化备份的数据库文件
            if (DatabaseHelper.IsDataCenter || !m_databaseBackedUp)
            {
                return;
            }

            if (Directory.Exists(BackupFolder))
            {
                string src = Path.Combine(BackupFolder, DatabaseFile);
                string dst = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DatabaseFile);
                // Copy errors are only logged, so a failed restore called from the catch in
                // RunOptimizations does not throw again.
                try
                {
                    File.Copy(src, dst, true);
                    Logger.Instance.WriteMessage("数据库文件优化失败，备份的数据库文件已经恢复！");
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteMessage(ex.Message);
                }
            }
        }


        #endregion

    }
}
