/*
 * Checks that a null, empty or unreadable license key gives the same default info and does not
 * throw.
 */
using System;
using Xunit;

namespace TerminalInstallClient.Tests
{
    public class LicenseKeyTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("AAAAAAAAAAAAAAAAAAAAAA==")]
        public void EmptyOrUnreadableKeyGivesTheDefaultInfo(string key)
        {
            var info = LicenseKey.ReadLicenseKey(key);
            // The default has no key, an empty identification number, a fixed expiry and zero
            // terminals.
            Assert.Null(info.LicenseKey);
            Assert.Equal(string.Empty, info.IdentificationNumber);
            Assert.Equal(new DateTime(2000, 1, 1), info.ValidTo);
            Assert.Equal(0, info.MaxTerminalCount);
        }
    }
}
