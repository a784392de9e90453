/*
 * Base class for one optimization step: callers ask NeedOptimize first and then call Optimize.
 * Optimize runs the subclass's OnOptimize and turns any exception into a red log line and a false
 * result. The static helpers route headings and red, green or gray messages through Logger.
 * NeedOptimizeByCountCondition gives subclasses a ready check that runs a count query.
 */
using System;

namespace Elrerio.Soft.Tools.DataOptimizer
{
    /// <summary>
    /// 优化抽象类
    /// </summary>
    internal abstract class Optimization
    {
        /// <summary>
        /// 判断当前优化对象是否需要优化
        /// </summary>
        /// <param name="context">优化上下文对象，提供日志的输出</param>
        /// <returns>布尔值：需要优化时为True，不需要优化时为False</returns>
        public abstract bool NeedOptimize(OptimizationContext context);
        
        /// <summary>
        /// 执行优化对象的优化操作
        /// </summary>
        /// <param name="context">优化上下文对象，提供日志的输出</param>
        protected abstract void OnOptimize(OptimizationContext context);

        /// <summary>
        /// 执行当前优化对象的优化
        /// </summary>
        /// <param name="context">优化上下文对象</param>
        /// <returns>执行优化过程中有任何异常都会返回False，否则返回True</returns>
        public bool Optimize(OptimizationContext context)
        {
            // Only exceptions from OnOptimize are caught here; failures inside NeedOptimize reach
            // the caller.
            try
            {
                OnOptimize(context);
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is dropped.
                WriteBadNews(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 输出标题信息
        /// </summary>
        /// <param name="message">消息本体</param>
        protected static void WriteTitle(string message)
        {
            // The title is followed by a fixed dashed rule line in the same color.
            Logger.Instance.WriteMessage(ConsoleColor.Yellow, message);
            Logger.Instance.WriteMessage(ConsoleColor.Yellow, "------------------------------------------------");
        }

        /// <summary>
        /// 使用红色输出优化消息
        /// </summary>
        /// <param name="message">消息文本</param>
        protected static void WriteBadNews(string message)
        {
            Logger.Instance.WriteMessage(ConsoleColor.Red, message);
        }

        /// <summary>
        /// 使用红色输出优化消息
        /// </summary>
        /// <param name="template">消息模板</param>
        /// <param name="values">模板参考</param>
        protected static void WriteBadNews(string template, params string[] values)
        {
            Logger.Instance.WriteMessage(ConsoleColor.Red, template, values);
        }

        /// <summary>
        /// 使用绿色输出优化消息
        /// </summary>
        /// <param name="message">消息文本</param>
        protected static void WriteGoodNews(string message)
        {
            Logger.Instance.WriteMessage(ConsoleColor.Green, message);
        }

        /// <summary>
        /// 使用绿色输出优化消息
        /// </summary>
        /// <param name="template">消息模板</param>
        /// <param name="values">模板参考</param>
        protected static void WriteGoodNews(string template, params string[] values)
        {
            Logger.Instance.WriteMessage(ConsoleColor.Green, template, values);
        }

        /// <summary>
        /// 输出一般优化消息
        /// </summary>
        /// <param name="message">消息文本</param>
        protected static void WriteNormalNews(string message)
        {
            Logger.Instance.WriteMessage(ConsoleColor.Gray, message);
        }

        /// <summary>
        /// 输出一般优化消息
        /// </summary>
        /// <param name="template">消息模板</param>
        /// <param name="values">模板参考</param>
        protected static void WriteNormalNews(string template, params string[] values)
        {
            Logger.Instance.WriteMessage(ConsoleColor.Gray, template, values);
        }

        /// <summary>
        /// 通过查询记录数来判断是否进行优化
        /// </summary>
        /// <returns>true：需要进行优化，false：不需要优化</returns>
        protected static bool NeedOptimizeByCountCondition(OptimizationContext context, string sqlCountCondition, string optimizeItem)
        {
            WriteTitle(string.Format("检查是否需要进行{0}优化...", optimizeItem));
            // The SQL must return a single integer, and any value above zero means work is needed.
            // A count of 5 logs 5 pending records and returns true, while 0 logs a green message
            // and returns false; exceptions from the query are not caught here.
            int recordCount = DatabaseOperations.ExecuteScalar<int>(sqlCountCondition);
            if (recordCount > 0)
            {
                // The count is passed as a string because the template overloads take string
                // params.
                WriteBadNews("共有{0}条待优化的{1}记录，准备优化...", recordCount.ToString(), optimizeItem);
                return true;
            }
            WriteGoodNews(string.Format("不需要进行{0}优化！", optimizeItem));
            return false;
        }

    }
}
