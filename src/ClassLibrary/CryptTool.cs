using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ClassLibrary
{
    /// <summary>
    /// This is a wrapper to the cryptography
    /// routine. 
    /// </summary>
    public class CryptTool
    {
        /// <summary>
        /// The value to use as the cyrpt key.
        /// </summary>
        private static string PasswordCrypt
        {
            get
            {
                // Encrypt and Decrypt both build their key bytes from this value, so changing it
                // makes every stored "cr-" value undecryptable.
                return "Ad" + Convert.ToString(59) + "-d2p";
            }
        }

        /// <summary>
        /// Value to be used to prefix the password.
        /// </summary>
        private static string PasswordPrefix
        {
            get
            {
                // Marks a value as encrypted. Decrypt returns any value without this prefix
                // unchanged.
                return "cr-";
            }
        }
        /// <summary>
        /// The function to let handle all the 
        /// Password encryption.
        /// </summary>
        /// <param name="originalString"></param>
        /// <returns></returns>
        public static string Encrypt(string originalString)
        {
            //We need to make sure we use the correct 
            //encoding to support international characters.
            byte[] key = Encoding.Unicode.GetBytes(PasswordCrypt);
            //Create the symmetic algorithm using Triple DES.
            SymmetricAlgorithm encryptor = SymmetricAlgorithm.Create("TripleDes");
            //Initialize the classes we need the encrypt the string.
            MemoryStream mStream = new MemoryStream();
            // The same bytes serve as both key and IV, so Decrypt must pass identical bytes for
            // each.
            CryptoStream cStream = new
            CryptoStream(mStream,
            encryptor.CreateEncryptor(key, key),
            CryptoStreamMode.Write);
            StreamWriter sWriter = new StreamWriter(cStream);
            //Write out the encrypted value into the memorystream.
            sWriter.Write(originalString);
            // Pushes the writer's buffered characters into the crypto stream before the final
            // block is padded. Without this, trailing text is lost.
            sWriter.Flush();
            // Only after the final block is written is mStream.Length final. GetBuffer may be
            // longer than the data, so the Base64 conversion is limited to Length.
            cStream.FlushFinalBlock();
            sWriter.Flush();
            //Return the results, using Convert to get a
            //string version of the encrypted string.
            return PasswordPrefix +
            Convert.ToBase64String(mStream.GetBuffer(), 0,
            (int)mStream.Length);
        }

        /// <summary>
        /// The function which will decrypt a value
        /// passed into it.
        /// </summary>
        /// <param name="cryptedString"></param>
        /// <returns></returns>
        public static string Decrypt(string cryptedString)
        {
            // A null argument throws here. Text after the prefix that is not valid Base64 throws
            // FormatException.
            if (cryptedString.StartsWith(PasswordPrefix))
            {
                //Strip off the 'cr-' since it is only used to determine if this
                //value needs to be decrypted.
                cryptedString = cryptedString.Substring(PasswordPrefix.Length, cryptedString.Length - PasswordPrefix.Length);
                //We need to make sure we use the correct encoding
                //to support international characters.
                byte[] key = Encoding.Unicode.GetBytes(PasswordCrypt);
                //Create the cryptoservice provider.
                TripleDESCryptoServiceProvider
                encryptor = new TripleDESCryptoServiceProvider();
                //We will read out the encrypted value from the
                //memory stream, and unencrypt it with the key.
                StreamReader sReader =
                new StreamReader(new CryptoStream(new MemoryStream(Convert.FromBase64String(cryptedString)),
                encryptor.CreateDecryptor(key, key),
                CryptoStreamMode.Read));
                //Return the results back to the caller.
                return sReader.ReadToEnd();
            }
            // Values without the prefix are treated as plain text and returned as given.
            return cryptedString;
        }
    }
}
