/*
 * Holds fields parsed from a license key; the defaults (ValidTo in 2000, ServiceTo 2000, zero
 * terminals, empty ID, null key) mean no usable license.
 */
using System;

namespace TerminalInstallClient
{
    public class LicenseKeyInfo
    {
        public string LicenseKey { get; set; }
        public string IdentificationNumber { get; set; }
        public DateTime ValidTo { get; set; }
        public int ServiceTo { get; set; }
        public int MaxTerminalCount { get; set; }

        public LicenseKeyInfo()
        {
            this.IdentificationNumber = string.Empty;
            this.ValidTo = new DateTime(2000, 1, 1);
            this.ServiceTo = this.ValidTo.Year;
            this.MaxTerminalCount = 0;
        }
    }
}
