using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TerminalInstallClient.Tests
{
    /// <summary>
    /// Gives each test its own profile (so its own data folder) and application folder, and removes both afterwards.
    /// </summary>
    public abstract class ProfileTest : IDisposable
    {
        protected readonly string appDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        protected ProfileTest()
        {
            AppCore.SetProfileName("test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.appDir);
        }

        public void Dispose()
        {
            Directory.Delete(AppCore.DataDir, true);
            Directory.Delete(this.appDir, true);
            AppCore.SetProfileName(string.Empty);
        }
    }
}
