/*
 * Encrypts strings with Triple DES in ECB mode and decrypts them back, using the MD5 hash of a
 * fixed passphrase as the key and carrying ciphertext as Base64 text. Both directions share one
 * static cipher object and set its key and mode again before each use.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace rentaTix
{
    public class ALNOVIOCrypt
    {
        private static TripleDESCryptoServiceProvider mDes = new TripleDESCryptoServiceProvider();
        private static MD5CryptoServiceProvider mMd5 = new MD5CryptoServiceProvider();
        private static string mKey = "<ENCRYPTION_KEY>";

        public static byte[] Md5Hash(string value)
        {
            return mMd5.ComputeHash(UTF8Encoding.ASCII.GetBytes(value));
        }

        public static string Encrypt(string stringToEncrypt)
        {
            if (ApplicationOk())
            {
                // The 16-byte MD5 digest serves as a two-key Triple DES key.
                mDes.Key = Md5Hash(mKey);
                mDes.Mode = CipherMode.ECB;
                // ASCII encoding turns characters outside ASCII into '?', so those characters do
                // not round-trip.
                byte[] buffer = UTF8Encoding.ASCII.GetBytes(stringToEncrypt);
                return Convert.ToBase64String(mDes.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length));
            }
            else return stringToEncrypt;
        }

        public static string Decrypt(string encryptedString)
        {
            if (ApplicationOk())
            {
                try
                {
                    mDes.Key = Md5Hash(mKey);
                    mDes.Mode = CipherMode.ECB;
                    byte[] buffer = Convert.FromBase64String(encryptedString);
                    return UTF8Encoding.ASCII.GetString(mDes.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length));
                }
                catch (Exception) { }
                // Invalid Base64, or ciphertext that fails to decrypt, yields an empty string
                // instead of an exception.
                return string.Empty;
            }
            else return encryptedString;
        }

        private static bool ApplicationOk()
        {
            return true;
        }
    }
}
