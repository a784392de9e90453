/*
 * Checks ZipFileHelper.UnZipFile on a valid zip, a file that is not a zip, and a zip whose entry
 * points to the parent folder, all inside one temp folder that is deleted at the end.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Elrerio.Soft.Tools.DataOptimizer.Tests
{
    public class ZipFileHelperTests
    {
        [Fact]
        public void UnZipFileExtractsIntoItsOwnFolderAndRefusesAFileThatIsNotAZipOrAnEntryOutsideIt()
        {
            string directory = Path.Combine(Path.GetTempPath(), "DataOptimizer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(directory, "content"));
            File.WriteAllText(Path.Combine(directory, "content", "city.bin"), "城市数据");
            // city_bin.zip holds a single city.bin entry.
            ZipFile.CreateFromDirectory(Path.Combine(directory, "content"), Path.Combine(directory, "city_bin.zip"));
            File.WriteAllText(Path.Combine(directory, "broken.zip"), "not a zip");

            // The entry lands in the folder containing the zip.
            Assert.True(ZipFileHelper.UnZipFile(Path.Combine(directory, "city_bin.zip")));
            Assert.Equal("城市数据", File.ReadAllText(Path.Combine(directory, "city.bin")));
            Assert.False(ZipFileHelper.UnZipFile(Path.Combine(directory, "broken.zip")));

            Directory.CreateDirectory(Path.Combine(directory, "download"));
            using (ZipArchive archive = ZipFile.Open(Path.Combine(directory, "download", "parent.zip"), ZipArchiveMode.Create))
            {
                // An empty entry whose name climbs one folder above download.
                archive.CreateEntry("../outside.txt");
            }
            Assert.False(ZipFileHelper.UnZipFile(Path.Combine(directory, "download", "parent.zip")));
            // Refusal also means nothing was written outside the download folder.
            Assert.False(File.Exists(Path.Combine(directory, "outside.txt")));
            Directory.Delete(directory, true);
        }
    }
}
