/*
 * Checks that AppCore saves an uploaded zip as appData.zip in its data folder and extracts it into
 * a target folder, keeping subfolders and folder entries. It also checks that both an entry
 * pointing outside the target and bytes that are not a zip are refused with the same message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace TerminalInstallClient.Tests
{
    public class AppPackageTests : ProfileTest
    {
        private static byte[] Zip(params string[] names)
        {
            // The archive is disposed before ToArray because it writes the central directory on
            // dispose, and leaveOpen keeps the memory stream usable for that; each entry holds its
            // own name as text.
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var name in names)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write(name);
                    }
                }
            }
            return stream.ToArray();
        }

        [Fact]
        public async Task PackageIsStoredAndExtractedWithSubfolders()
        {
            await AppCore.SaveBinaryAppPackage(Zip("web.config", "bin/", "Content/css/site.css"));
            Assert.True(File.Exists(Path.Combine(AppCore.DataDir, "appData.zip")));

            await AppCore.ExtractDownloadedAppPackage(this.appDir);
            Assert.Equal("web.config", File.ReadAllText(Path.Combine(this.appDir, "web.config")));
            Assert.True(Directory.Exists(Path.Combine(this.appDir, "bin")));
            Assert.Equal("Content/css/site.css", File.ReadAllText(Path.Combine(this.appDir, "Content", "css", "site.css")));
        }

        [Fact]
        public async Task EntryOutsideTheFolderAndBrokenZipAreRefused()
        {
            // The target is a subfolder of appDir, so "../evil.txt" would land directly in appDir,
            // which is where the test checks that nothing appeared.
            var target = Path.Combine(this.appDir, "app");
            await AppCore.SaveBinaryAppPackage(Zip("../evil.txt"));
            var ex = await Assert.ThrowsAsync<Exception>(() => AppCore.ExtractDownloadedAppPackage(target));
            Assert.Equal("Error: Invalid or not supported Zip file.", ex.Message);
            Assert.False(File.Exists(Path.Combine(this.appDir, "evil.txt")));

            await AppCore.SaveBinaryAppPackage(new byte[] { 1, 2, 3 });
            ex = await Assert.ThrowsAsync<Exception>(() => AppCore.ExtractDownloadedAppPackage(target));
            Assert.Equal("Error: Invalid or not supported Zip file.", ex.Message);
        }
    }
}
