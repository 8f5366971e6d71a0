using System;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    /// <summary>
    /// Encrypts the saved cookie file.
    /// </summary>
    public static class Aes
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("Dal.bi.User.SavedCookieFile.Key!");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("Dal.Cookie.IV.16");

        public static string Encrypt_AES(string text)
        {
            using (var aes = new AesManaged())
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor(Key, IV).TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt_AES(string text)
        {
            using (var aes = new AesManaged())
            {
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(aes.CreateDecryptor(Key, IV).TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
