/*
 * Clears the stored BatchParameter text of pending, non-batch change rows whose text starts with
 * UPDATE. NeedOptimize and OnOptimize use the same filter, so the count that decides whether to
 * run describes exactly the rows that get blanked.
 */
namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    /// <summary>
    /// Changes优化
    /// </summary>
    class ChangesOptimization : Optimization
    {

        public override bool NeedOptimize(OptimizationContext context)
        {
            string queryCountSql = "SELECT COUNT(*) FROM Changes WHERE Status=0 AND IsBatch=0 AND BatchParameter LIKE 'UPDATE%'";
            string optimizeName = "Changes";
            return NeedOptimizeByCountCondition(context, queryCountSql, optimizeName);
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            DatabaseOperations.ExecuteSql("UPDATE Changes SET BatchParameter='' WHERE Status=0 AND IsBatch=0 AND BatchParameter LIKE 'UPDATE%'");
            WriteGoodNews("Changes优化成功，多余的BatchParameter已被清理掉！");
        }

    }
}
