/*
 * Runs the backup and restore round trip for custom files in folders under the test's appDir. It
 * also stops and starts IIS with W3SVC_STATE_FILE pointing at a file there. The assertions check
 * the Czech result strings and the state file contents, including that a second Stop in a row
 * reports failure with code 2.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TerminalInstallClient.Tests
{
    public class CustomFilesAndIisTests : ProfileTest
    {
        [Fact]
        public void CustomFilesAreBackedUpAndRestored()
        {
            // Backup and Restore take no arguments, so the app folder reaches them only through
            // the saved installer config.
            new ValnetoConfig { AppPath = this.appDir }.SaveInstalatorConfig();
            Directory.CreateDirectory(Path.Combine(this.appDir, "Banner"));
            Directory.CreateDirectory(Path.Combine(this.appDir, "Transport"));
            File.WriteAllText(Path.Combine(this.appDir, "Banner", "logo.png"), "logo");
            File.WriteAllText(Path.Combine(this.appDir, "Transport", "route.txt"), "route");

            Assert.Equal("Záloha uživatelských souborů provedena", CustomFileBackupManager.Backup());
            var files = Path.Combine(AppCore.DataDir, "Files");
            Assert.Equal("logo", File.ReadAllText(Path.Combine(files, "Banner", "logo.png")));
            Assert.Equal("route", File.ReadAllText(Path.Combine(files, "Transport", "route.txt")));

            File.WriteAllText(Path.Combine(this.appDir, "Banner", "logo.png"), "changed");
            Assert.Equal("Obnovení uživatelských souborů provedeno", CustomFileBackupManager.Restore());
            Assert.Equal("logo", File.ReadAllText(Path.Combine(this.appDir, "Banner", "logo.png")));
        }

        [Fact]
        public async Task IisIsStoppedAndStarted()
        {
            var state = Path.Combine(this.appDir, "w3svc.state");
            // The variable is set for the whole process and is not cleared afterwards.
            Environment.SetEnvironmentVariable("W3SVC_STATE_FILE", state);

            Assert.Equal("IIS zastaveno", await IISManager.Stop());
            Assert.Equal("stopped", File.ReadAllText(state).Trim());
            Assert.Equal("Zastavení IIS selhalo (kód 2)", await IISManager.Stop());
            Assert.Equal("IIS spuštěno", await IISManager.Start());
            Assert.Equal("started", File.ReadAllText(state).Trim());
        }
    }
}
