/*
 * Rebuilds the Changes table when reading it fails but changes are still waiting to go to the
 * server. NeedOptimize probes the table, then counts pending rows. FixChangesTable first turns the
 * readable rows into INSERT statements. It then passes the drop, the new table definition, the
 * primary key and those inserts to one ExecuteSqls call.
 */
using Evtania.Soft.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    internal class NullChangeOptimization : Optimization
    {
        #region Override
        public override bool NeedOptimize(OptimizationContext context)
        {
            WriteTitle("检查数据库文件是否正常...");
            // A readable table ends the check at once, and pending rows are only counted when the
            // probe failed.
            if (CheckDataBase())
            {
                WriteGoodNews("数据库文件正常！");
                return false;
            }
            else if (!HasForwardSyncData())
            {
                WriteTitle("数据库没有未同步到服务器上的数据，不进行优化");
                return false;
            }
            else
            {
                WriteBadNews("数据库异常需要优化优化，准备开始...");
                return true;
            }
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            FixChangesTable();
        }
        #endregion

        #region CheckDataBase
        public bool CheckDataBase()
        {
            try
            {
                // The result is discarded. Only whether the query throws matters, and any
                // exception counts as a broken table.
                DatabaseOperations.Query<ChangeEntity>("SELECT * FROM Changes");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool HasForwardSyncData()
        {
            // Pending rows are those with SyncType 0 and Status 0.
            string sql = "SELECT Count(*) FROM Changes WHERE SyncType=0 AND Status=0 ";
            int rowsCount = DatabaseOperations.ExecuteScalar<int>(sql);
            return rowsCount > 0;
        }
        #endregion

        #region FixChangesTable

        public void FixChangesTable()
        {
            // Rows must be loaded before the drop, which would otherwise destroy them.
            List<string> loadChangeSqls = LoadChangeData();
            if (RecreateChangesTable(loadChangeSqls))
            {
                WriteGoodNews("数据库修复成功！");
            }
            else
            {
                WriteBadNews("数据库修复失败!");
            }
        }

        /// <summary>
        /// 重建Changes表，并在同一事务中写回原有的记录，任一语句失败时重建也被回滚
        /// </summary>
        private bool RecreateChangesTable(List<string> loadChangeSqls)
        {
            return DatabaseOperations.ExecuteSqls(new List<string>
            {
                "Drop Table Changes",
                @"CREATE TABLE [Changes] (
	            [PKChange] uniqueidentifier NOT NULL, 
	            [TableName] nvarchar(50), 
	            [PKObject] uniqueidentifier NOT NULL, 
	            [ObjectID] int NOT NULL, 
	            [OperateType] int NOT NULL DEFAULT ((0)), 
	            [Version] int NOT NULL DEFAULT ((0)), 
	            [HasFile] bit NOT NULL DEFAULT ((0)), 
	            [ScopeType] int NOT NULL DEFAULT ((0)), 
	            [SyncType] int NOT NULL DEFAULT ((0)), 
	            [SyncTime] bigint NOT NULL, 
	            [Status] int NOT NULL DEFAULT ((1)), 
	            [PKUser] uniqueidentifier, 
	            [PKCompany] uniqueidentifier, 
	            [PKCity] uniqueidentifier, 
	            [IsBatch] bit NOT NULL DEFAULT ((0)), 
	            [BatchParameter] nvarchar(4000)
            )",
                @"ALTER TABLE [Changes] ADD CONSTRAINT [PK_PKChange] PRIMARY KEY ([PKChange])",
            }.Concat(loadChangeSqls));
        }

        public static List<string> LoadChangeData()
        {
            List<string> sqls = new List<string>();
            // Rows with a null PKChange are skipped because the rebuilt table makes PKChange a
            // non-null primary key. Two rows sharing a PKChange would still break that key on
            // insert.
            List<ChangeEntity> changes = DatabaseOperations.Query<ChangeEntity>("SELECT * FROM Changes WHERE PKChange IS NOT Null").ToList();
            foreach (var change in changes)
            {
                // A null TableName and a null or empty BatchParameter both become empty strings.
                // The nullable user, company and city keys are written as quoted GUIDs or a bare
                // null.
                sqls.Add(string.Format("INSERT INTO Changes(PKChange,TableName,PKObject,ObjectID,OperateType,Version,HasFile,ScopeType,SyncType,SyncTime,Status,PKUser,PKCompany,PKCity,IsBatch,BatchParameter) VALUES ('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',{11},{12},{13},'{14}','{15}')",
                                          change.PKChange, change.TableName ?? "", change.PKObject, change.ObjectID, change.OperateType, change.Version, change.HasFile, change.ScopeType, change.SyncType, change.SyncTime, change.Status, ConvertGuidToString(change.PKUser), ConvertGuidToString(change.PKCompany), ConvertGuidToString(change.PKCity), change.IsBatch, string.IsNullOrEmpty(change.BatchParameter) ? "" : change.BatchParameter.Replace("'", "''")));
            }
            return sqls;
        }

        private static string ConvertGuidToString(Guid? pkObject)
        {
            if (pkObject == null)
            {
                return "null";
            }
            return string.Format("'{0}'", pkObject);
        }
        #endregion
    }
}
