/*
 * Singleton that time-stamps each message, prints it to the console in the requested color and
 * keeps it in an in-memory buffer, then writes the whole buffer to a file on demand. The console
 * color is restored after each line, so colors do not leak into later output.
 */
using System;
using System.IO;
using System.Text;

namespace Elrerio.Soft.Tools.DataOptimizer
{
    /// <summary>
    /// 数据库优化记录器
    /// </summary>
    internal sealed class Logger
    {
        #region Singleton

        private Logger()
        {
        }

        public static readonly Logger Instance = new Logger();

        #endregion

        #region Private Fields

        private const ConsoleColor DefaultConsoleColor = ConsoleColor.Gray;
        private StringBuilder m_logs = new StringBuilder();

        #endregion

        #region Public Methods

        /// <summary>
        /// 使用默认字体颜色输出记录信息
        /// </summary>
        public void WriteMessage(string message)
        {
            WriteMessage(DefaultConsoleColor, message);
        }

        /// <summary>
        /// 使用字体颜色输出格式化记录信息
        /// </summary>
        public void WriteMessage(ConsoleColor foregroundColor, string template, params string[] values)
        {
            WriteMessage(foregroundColor, string.Format(template, values));
        }

        /// <summary>
        /// 使用字体颜色输出记录信息
        /// </summary>
        public void WriteMessage(ConsoleColor foregroundColor, string message)
        {
            // Each entry is prefixed with the current local time in brackets.
            string log = string.Format("【{0}】{1}", DateTime.Now.ToString(), message);
            m_logs.AppendLine(log);

            ConsoleColor oldConsoleColor = Console.ForegroundColor;
            Console.ForegroundColor = foregroundColor;
            Console.WriteLine(log);
            Console.ForegroundColor = oldConsoleColor;
        }

        /// <summary>
        /// 将优化日志保存到文件中
        /// </summary>
        public void WriteLogFile()
        {
            string logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OptimizationLogs");
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            string logFileName = string.Format("{0}{1}", DateTime.Now.ToString("yyyyMMddHHmmss"), ".txt");
            // The buffer is never cleared, so a second call writes every message again, to a file
            // named by the second-resolution timestamp.
            File.AppendAllText(Path.Combine(logDirectory, logFileName), m_logs.ToString(), Encoding.UTF8);
        }

        #endregion
    }
}
