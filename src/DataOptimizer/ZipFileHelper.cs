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
                using (ZipFile zip  = ZipFile.Read(zipFileFullName))
                {
                    foreach (ZipEntry ent in zip)
                    {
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
