/*
 * Clears the local CompanyMachines rows of the context's company. NeedOptimize counts them, and
 * OnOptimize deletes them all.
 */
using Elrerio.Soft.CityTool.DataModel;
using System.Transactions;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    internal class CompanyMachinesOptimization : Optimization
    {
        #region Override

        public override bool NeedOptimize(OptimizationContext context)
        {
            WriteTitle("检查是否需要进行CompanyMachines优化...");
            int companyMachinesCount = DatabaseOperations.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM CompanyMachines WHERE PKCompany='{0}'", context.PKCompany));
            if (companyMachinesCount > 0)
            {
                WriteBadNews("共有{0}条机器信息需要优化，准备开始...", companyMachinesCount.ToString());
                return true;
            }
            WriteGoodNews("不需要进行CompanyMachines优化！");
            return false;
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            // One statement removes the company's whole set, and no rows are kept.
            DatabaseOperations.ExecuteSql("DELETE FROM CompanyMachines WHERE PKCompany='" + context.PKCompany.ToString() + "'");
            WriteGoodNews("CompanyMachines优化成功，本地可能有错的记录已被清理掉！");
        }
        #endregion
    }
}
