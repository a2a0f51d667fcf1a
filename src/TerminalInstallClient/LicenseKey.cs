/*
 * Decrypts a Base64 license key with Triple DES and parses the result into a LicenseKeyInfo. The
 * plaintext holds pipe-separated fields in this order: identification number, expiry as yyyyMMdd,
 * a service integer and the maximum terminal count. ReadLicenseKey never throws; empty input or a
 * failed decrypt leaves the LicenseKeyInfo defaults.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TerminalInstallClient
{
    public class LicenseKey
    {
        #region CONSTANTS

        private const string CryptPassword = "CHANGEME";

        #endregion

        #region PRIVATE CONSTRUCTORS

        private LicenseKey() { }

        #endregion

        #region DECRYPT METHODS

        public static string Decrypt(string cryptedString)
        {
            // The same byte array, the UTF-16 encoding of CryptPassword, serves as both key and
            // IV.
            byte[] bytesBuff = Encoding.Unicode.GetBytes(CryptPassword);
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            System.IO.MemoryStream MStream = new System.IO.MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream CStream = new CryptoStream(MStream, des.CreateDecryptor(bytesBuff, bytesBuff), CryptoStreamMode.Read);
            System.IO.StreamReader SReader = new System.IO.StreamReader(CStream);
            // StreamReader decodes the plaintext as UTF-8 unless a byte order mark says otherwise.
            return SReader.ReadToEnd();
        }

        #endregion

        public static LicenseKeyInfo ReadLicenseKey(string licenseKey)
        {
            LicenseKeyInfo result = new LicenseKeyInfo();

            if (string.IsNullOrEmpty(licenseKey))
                return result;

            try
            {
                string decrypted = LicenseKey.Decrypt(licenseKey);
                string[] decryptedRows = decrypted.Split('|');

                // With fewer than four fields, every property keeps its default, including a null
                // LicenseKey.
                if (decryptedRows.Length >= 4)
                {
                    result.IdentificationNumber = decryptedRows[0];
                    // The first four characters are the year, the next two the month and the last
                    // two the day; any other length leaves ValidTo at its default.
                    if (decryptedRows[1].Length == 8)
                    {
                        string validTo = decryptedRows[1];
                        int year = Convert.ToInt32(validTo.Substring(0, 4));
                        int month = Convert.ToInt32(validTo.Substring(4, 2));
                        int day = Convert.ToInt32(validTo.Substring(6, 2));
                        DateTime dt = new DateTime(year, month, day);
                        result.ValidTo = dt;
                    }
                    result.ServiceTo = Convert.ToInt32(decryptedRows[2]);
                    result.MaxTerminalCount = Convert.ToInt32(decryptedRows[3]);

                    // This is assigned last, so a non-null LicenseKey means all four fields
                    // parsed; earlier fields may still be set when a later one fails.
                    result.LicenseKey = licenseKey;
                }
            }
            catch { }

            return result;
        }
    }
}
