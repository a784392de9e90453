using System;

namespace Elrerio.Soft.Tools.DataOptimizer
{
    /// <summary>
    /// 优化上下文对象
    /// </summary>
    /// <remarks>提供优化需要的一些信息</remarks>
    internal class OptimizationContext
    {
        /// <summary>
        /// 当前优化上下文的用户
        /// </summary>
        public Guid PKUser { get; set; }

        /// <summary>
        /// 当前优化上下文的用户所在公司
        /// </summary>
        public Guid PKCompany { get; set; }

        /// <summary>
        /// 当前优化上下文的用户所在城市
        /// </summary>
        public Guid PKCity { get; set; }

        /// <summary>
        /// 当前优化上下文的公司是否开启公司小区功能
        /// </summary>
        public bool CompanyCommunitiesEnabled { get; set; }

        /// <summary>
        /// 当前用户同步服务器IP地址
        /// </summary>
        public string SyncServer { get; set; }
    }
}
