/*
 * Tests how ValnetoConfig saves and reads its files inside a fresh temporary profile, when a
 * connection counts as defined, and how a profile name picks the data folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TerminalInstallClient.Tests
{
    public class ValnetoConfigTests : ProfileTest
    {
        [Fact]
        public void SettingsAreSavedAndReadBackWithEncryptedPassword()
        {
            // The password has a non-ASCII letter and an '=', so the round trip shows that neither
            // is lost.
            var config = new ValnetoConfig { DbServer = "127.0.0.1,1433", DbName = "Valneto", DbUser = "sa", DbPassword = "tajné=heslo", AppPath = this.appDir, LicenseKey = "KEY" };
            config.SaveInstalatorConfig();
            config.SaveWebConfig(config.AppPath);

            // A new instance reads back the files just written, so all six values must match.
            var read = new ValnetoConfig();
            Assert.Equal(new[] { "127.0.0.1,1433", "Valneto", "sa", "tajné=heslo", this.appDir, "KEY" }, new[] { read.DbServer, read.DbName, read.DbUser, read.DbPassword, read.AppPath, read.LicenseKey });
            // The stored password must be encrypted, with a cr- prefix, and the web config repeats
            // that line after the three plain connection lines.
            var passwordLine = File.ReadAllLines(config.InstallClientConfigPath).Single(l => l.StartsWith("DbPassword="));
            Assert.StartsWith("DbPassword=cr-", passwordLine);
            var web = File.ReadAllLines(Path.Combine(this.appDir, "valneto.config"));
            Assert.Equal(new[] { "DbServer=127.0.0.1,1433", "DbName=Valneto", "DbUser=sa", passwordLine }, web);
        }

        [Fact]
        public void PlainPasswordLineIsReadAsItStands()
        {
            // A line without the cr- prefix is read as plain text, split only at the first '='.
            File.WriteAllText(new ValnetoConfig().InstallClientConfigPath, "DbPassword=plain=text\n");
            Assert.Equal("plain=text", new ValnetoConfig().DbPassword);
        }

        [Fact]
        public void ConnectionNeedsServerDatabaseAndUser()
        {
            Assert.True(new ValnetoConfig { DbServer = "s", DbName = "d", DbUser = "u" }.ConnectionDefined());
            Assert.False(new ValnetoConfig { DbName = "d", DbUser = "u" }.ConnectionDefined());
            Assert.False(new ValnetoConfig { DbServer = "s", DbUser = "u" }.ConnectionDefined());
            Assert.False(new ValnetoConfig { DbServer = "s", DbName = "d" }.ConnectionDefined());
        }
    }

    public class ProfileTests
    {
        [Fact]
        public void ProfilePicksTheDataFolder()
        {
            // An empty name gives the plain Valneto folder, and any other name is added after an
            // underscore with its slash replaced.
            AppCore.SetProfileName(string.Empty);
            Assert.Equal("Valneto", Path.GetFileName(AppCore.DataDir));

            AppCore.SetProfileName("a/b");
            var dataDir = AppCore.DataDir;
            AppCore.SetProfileName(string.Empty);
            Directory.Delete(dataDir);
            Assert.Equal("Valneto_a_b", Path.GetFileName(dataDir));
        }
    }
}
