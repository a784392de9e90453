/*
 * Deletes leftover files and folders under the running executable's base directory in four passes.
 * Each pass writes a progress message when it finishes. NeedOptimize only prints the title and
 * returns true, so OnOptimize always runs the log, backup, data-file and updater passes in that
 * fixed order. None of the deletions are wrapped in error handling here, so an exception from one
 * pass stops the passes after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elrerio.Soft.Tools.DataOptimizer.Optimizations
{
    /// <summary>
    /// 软件目录优化
    /// </summary>
    class ApplicationDirectoryOptimization : Optimization
    {
        /// <summary>
        /// How many files in Logs are left in place. Any files beyond this count are deleted,
        /// starting from the lowest in name order.
        /// </summary>
        const int LogsKeep = 5;
        /// <summary>
        /// How many backup_v* folders are kept. The rest are deleted, starting from the lowest in
        /// name order.
        /// </summary>
        const int DatabaseUpgradeBackupsKeep = 2;

        public override bool NeedOptimize(OptimizationContext context)
        {
            WriteTitle("软件目录优化...");
            return true;
        }

        protected override void OnOptimize(OptimizationContext context)
        {
            string applicationDirectory = AppDomain.CurrentDomain.BaseDirectory;
            OptimizeApplicationLogs(applicationDirectory);
            OptimizeBackups(applicationDirectory);
            OptimizeCityDataFiles(applicationDirectory);
            OptimizeUpgradeDownloads(applicationDirectory);
            WriteGoodNews("软件目录清理结束！");
        }

        private void OptimizeApplicationLogs(string applicationDirectory)
        {
            foreach (string file in Directory.EnumerateFiles(applicationDirectory, "errorlog*.txt"))
                File.Delete(file);

            string logsDirectory = Path.Combine(applicationDirectory, "Logs");
            if (Directory.Exists(logsDirectory))
            {
                // The query is lazy, so the directory is enumerated once for Count and again for
                // OrderBy.
                var logFiles = Directory.EnumerateFiles(logsDirectory);
                int logFileCount = logFiles.Count();
                if (logFileCount > LogsKeep)
                {
                    int deleteCount = logFileCount - LogsKeep;
                    // The list is ordered by full path text and the first deleteCount entries are
                    // removed. For example, 8 files with a keep of 5 delete the 3 lowest names and
                    // leave the 5 highest.
                    List<string> orderedFileInfos = logFiles.OrderBy((item) => item).ToList();

                    for (int i = 0; i < deleteCount; i++)
                        File.Delete(orderedFileInfos[i]);
                }
            }
            WriteNormalNews("多余的日志清理结束！");
        }

        private void OptimizeBackups(string applicationDirectory)
        {
            // This uses the same keep-the-highest-names rule as the logs. Folders are deleted
            // recursively, so their contents go too.
            var backupDirs = Directory.EnumerateDirectories(applicationDirectory, "backup_v*");
            int dirInfoCount = backupDirs.Count();
            if (dirInfoCount > DatabaseUpgradeBackupsKeep)
            {
                int deleteCount = dirInfoCount - DatabaseUpgradeBackupsKeep;
                List<string> orderedDirInfos = backupDirs.OrderBy((item) => item).ToList();

                for (int i = 0; i < deleteCount; i++)
                    Directory.Delete(orderedDirInfos[i], true);
            }
            WriteNormalNews("多余的数据库备份清理结束！");
        }

        private void OptimizeCityDataFiles(string applicationDirectory)
        {
            var deleteFiles = new List<String>();

            // Matches from both patterns are gathered into a list before any deletion starts.
            deleteFiles.AddRange(Directory.EnumerateFiles(applicationDirectory, "*.bin"));
            deleteFiles.AddRange(Directory.EnumerateFiles(applicationDirectory, "*_bin.zip"));

            deleteFiles.ForEach((file) => File.Delete(file));
            WriteNormalNews("楼盘字典文件清理结束！");
        }

        private void OptimizeUpgradeDownloads(string applicationDirectory)
        {
            string updaterDir = Path.Combine(applicationDirectory, "Updater");
            if (Directory.Exists(updaterDir))
            {
                // Only the Updater folder's own .xml files are removed. Any subfolder whose name
                // starts with the given prefix is deleted with all of its contents.
                foreach (string file in Directory.EnumerateFiles(updaterDir, "*.xml"))
                    File.Delete(file);
                foreach (string dir in Directory.EnumerateDirectories(updaterDir, "房屋管理系统*"))
                    Directory.Delete(dir,true);
            }
            WriteNormalNews("升级目录清理结束！");
        }
    }
}
