/*
 * Removes HouseImages rows whose PKHouse matches no Houses row, along with their Changes rows,
 * once NeedOptimizeByCountCondition accepts the count of pending HouseImages Changes.
 */
using System.Collections.Generic;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    /// <summary>
    /// 清理无对应房源的图片记录
    /// </summary>
    class HouseImagesOptimization:Optimization
    {
        public override bool NeedOptimize(OptimizationContext context)
        {
            const string queryDeletedHouseImagesSql = "SELECT COUNT(*) FROM Changes WHERE TableName='HouseImages' AND Status=0";
            const string tableDescription = "房源图片";
            return NeedOptimizeByCountCondition(context, queryDeletedHouseImagesSql, tableDescription);
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            //删除HouseImages表的Changes记录
            const string deleteImagesChanges = "DELETE FROM Changes WHERE PKObject IN \r\n" +
                                               "(SELECT PKHouseImage FROM HouseImages HI LEFT JOIN Houses H ON HI.PKHouse=H.PKHouse WHERE H.PKHouse IS NULL);";
            //删除HouseImages表无Houses对应的记录
            const string deleteImages = "DELETE FROM HouseImages WHERE PKHouseImage IN\r\n" +
                                        "(SELECT PKHouseImage FROM HouseImages HI LEFT JOIN Houses H ON HI.PKHouse=H.PKHouse WHERE H.PKHouse IS NULL);";

            var sqls = new List<string>();
            sqls.Add(deleteImagesChanges);
            sqls.Add(deleteImages);
            DatabaseOperations.ExecuteSqls(sqls);

            WriteGoodNews("房源图片优化成功，无效图片已被清理掉！");
        }
    }
}
