/*
 * Extracts a zip archive into the folder that contains it, silently overwriting existing files. It
 * returns false if any entry would land outside that folder or if any exception is raised.
 */
using System;
using System.IO;
using Ionic.Zip;

namespace Elrerio.Soft.Tools.DataOptimizer
{
    /// <summary>
    /// zip压缩包解压类
    /// </summary>
    public static class ZipFileHelper
    {
       
        public static bool UnZipFile(string zipFileFullName)
        {

            try
            {
                string path = Path.GetDirectoryName(zipFileFullName);
                // A trailing separator is added so that a sibling folder such as dir2 does not
                // pass the prefix check for dir.
                string folder = Path.GetFullPath(Path.Combine(path, ".")) + Path.DirectorySeparatorChar;
                using (ZipFile zip  = ZipFile.Read(zipFileFullName))
                {
                    foreach (ZipEntry ent in zip)
                    {
                        //条目的解压路径必须在压缩包所在的目录中
                        if (!Path.GetFullPath(Path.Combine(path, ent.FileName)).StartsWith(folder, StringComparison.Ordinal))
                        {
                            // Entries listed before the rejected one have already been extracted
                            // and stay on disk.
                            return false;
                        }
                        ent.Extract(path, ExtractExistingFileAction.OverwriteSilently);
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
