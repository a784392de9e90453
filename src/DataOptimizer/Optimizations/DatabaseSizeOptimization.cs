/*
 * Compacts the client's SQL Server Compact database file, and skips the step when
 * DatabaseHelper.IsDataCenter reports the data-center SQL Server database.
 */
using System.Data.SqlServerCe;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    class DatabaseSizeOptimization : Optimization
    {
        /// <summary>
        /// 决定是否需要本次优化
        /// </summary>
        /// <returns>true：需要，false：不需要</returns>
        public override bool NeedOptimize(OptimizationContext context)
        {
            WriteTitle("数据库大小优化...");
            if(DatabaseHelper.IsDataCenter)
            {
                WriteGoodNews("大数据中心SqlServer数据库大小不用优化！");
                return false;
            }

            WriteNormalNews("准备优化客户端SqlCe数据库大小...");
            return true;
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            // SqlCeEngine.Compact reclaims unused space in the database file. The using block
            // disposes the engine before the finish message is written.
            using (var sqlCeEngine = new SqlCeEngine(DatabaseHelper.CurrentConnectionString))
            {
                sqlCeEngine.Compact(DatabaseHelper.CurrentConnectionString);
            }
            WriteGoodNews("客户端SqlCe数据库大小优化结束！");
        }
    }
}
