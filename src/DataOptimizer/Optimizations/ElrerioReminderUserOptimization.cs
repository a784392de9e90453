/*
 * Finds local ElrerioReminderUsers rows that still have not-yet-uploaded Changes (Status=0,
 * SyncType=0) although the server already holds the same user and reminder pairing. It then
 * deletes those local rows and their Changes. OnOptimize reads the pending rows, and
 * GetElrerioReminderUserWithServer queries the server once per user and collects matches in
 * m_unsyncedElrerioReminders. DeleteElrerioReminderUsers then removes the collected rows in one
 * ExecuteSqls batch, so the field must be filled before the delete runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    /// <summary>
    /// 优化已经向下同步但未向上同步的日程指派实体
    /// </summary>
    internal class ElrerioReminderUserOptimization : Optimization
    {
        //存储记录
        private List<ElrerioReminderUser> m_unsyncedElrerioReminders = new List<ElrerioReminderUser>();

        /// <summary>
        /// 决定是否需要本次优化
        /// </summary>
        /// <returns>true：需要，false：不需要</returns>
        public override bool NeedOptimize(OptimizationContext context)
        {
            // Counts the pending upload Changes for the table and leaves the decision to
            // NeedOptimizeByCountCondition.
            const string queryUnsyncedServerChanges = "SELECT COUNT(*) FROM Changes WHERE Status=0 AND SyncType=0 AND TableName='ElrerioReminderUsers'";
            const string tableDescription = "ElrerioReminderUsers";
            return NeedOptimizeByCountCondition(context, queryUnsyncedServerChanges, tableDescription);
        }

        /// <summary>
        /// 执行优化
        /// </summary>
        protected override void OnOptimize(OptimizationContext context)
        {
            //未向上同步的Changes记录执行等待同步的FoowwReminderUsers记录
            const string elrerioReminderQuery =
                "SELECT PKUser,PKElrerioReminder,PKElrerioReminderUser FROM ElrerioReminderUsers WHERE PKElrerioReminderUser IN (SELECT PKObject FROM Changes WHERE Status=0 AND SyncType=0 AND TableName='ElrerioReminderUsers')";
            // Reads only local rows whose key appears among those pending Changes. With none, the
            // method returns before any server query.
            List<ElrerioReminderUser> unsyncedElrerioReminder = DatabaseOperations.Query<ElrerioReminderUser>(elrerioReminderQuery).ToList();
            if (unsyncedElrerioReminder.Count <= 0)
                return;

            GetElrerioReminderUserWithServer(context, unsyncedElrerioReminder);

            DeleteElrerioReminderUsers();
        }

        /// <summary>
        /// Groups pending rows by PKUser, so each user costs one server query listing that user's
        /// reminder keys. Each returned key selects the matching local rows to collect. Example:
        /// local rows A (u1, r1), B (u1, r2) and C (u2, r1). If the server returns only r2 for u1
        /// and nothing for u2, only B is collected.
        /// </summary>
        private void GetElrerioReminderUserWithServer(OptimizationContext context, List<ElrerioReminderUser> unsyncedElrerioReminders)
        {
            const string queryServerRemindersSqlFormat = "SELECT PKElrerioReminder FROM ElrerioReminderUsers WHERE PKUser ='{0}' AND PKElrerioReminder IN ({1})";
            //所有查询
            foreach (IGrouping<Guid, ElrerioReminderUser> userReminders in unsyncedElrerioReminders.ToLookup(item => item.PKUser))
            {
                var userReminderRecords = userReminders.ToList();
                List<Guid> userElrerioReminderRecords = userReminderRecords.Select(reminder => reminder.PKElrerioReminder).ToList();
                DataTable dt = DatabaseHelper.GetDataFromServer(context, string.Format(queryServerRemindersSqlFormat, userReminders.Key, DatabaseHelper.GetSqlInOptions(userElrerioReminderRecords)));
                //查询查询完成

                foreach (DataRow row in dt.Rows)
                {
                    m_unsyncedElrerioReminders.AddRange(
                        userReminderRecords.Where(
                            unsynced =>
                            unsynced.PKUser == userReminders.Key &&
                            unsynced.PKElrerioReminder == row.Field<Guid>("PKElrerioReminder")));
                }
            }
        }

        /// <summary>
        /// Returns without touching the database when nothing was collected. Otherwise it deletes
        /// the collected rows and the Changes keyed by the same PKElrerioReminderUser values in one
        /// ExecuteSqls call, whose result picks the message.
        /// </summary>
        private void DeleteElrerioReminderUsers()
        {
            if (m_unsyncedElrerioReminders.Count() <= 0)
                return;

            string sqlInOptions =
                DatabaseHelper.GetSqlInOptions(m_unsyncedElrerioReminders.Select(item => item.PKElrerioReminderUser).ToList());

            bool succeed = DatabaseOperations.ExecuteSqls(new List<string>
                                               {
                                                   string.Format(
                                                       "DELETE FROM ElrerioReminderUsers WHERE PKElrerioReminderUser IN ({0})",
                                                       sqlInOptions),
                                                   string.Format(
                                                       "DELETE FROM Changes WHERE PKObject IN ({0})",
                                                       sqlInOptions)
                                               });
            if (succeed)
            {
                WriteGoodNews("成功优化{0}条向上未同步的FoowwReminderUsers记录！",
                              m_unsyncedElrerioReminders.Count().ToString());
            }
            else
            {
                WriteBadNews("未成功优化向上未同步的FoowwReminderUsers记录！");
            }
        }

        private class ElrerioReminderUser
        {
            public Guid PKElrerioReminderUser { get; set; }
            public Guid PKElrerioReminder { get; set; }
            public Guid PKUser { get; set; }
        }
    }
}
