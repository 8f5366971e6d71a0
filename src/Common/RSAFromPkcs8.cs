using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Common
{
    public static class RSAFromPkcs8
    {
        /// <summary>
        /// Encrypts data (in the named charset) with a PEM or Base64 RSA public key, PKCS#1 v1.5
        /// padding, and returns the result as Base64.
        /// </summary>
        public static string EncryptData(string data, string publicKey, string charset)
        {
            string base64 = Regex.Replace(publicKey, @"-----[^-]+-----|\s", "");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(ReadPublicKey(Convert.FromBase64String(base64)));
                return Convert.ToBase64String(rsa.Encrypt(Encoding.GetEncoding(charset).GetBytes(data), false));
            }
        }

        /// <summary>
        /// Reads the modulus and exponent of a DER SubjectPublicKeyInfo:
        /// SEQUENCE { SEQUENCE { OID, NULL }, BIT STRING { SEQUENCE { INTEGER n, INTEGER e } } }.
        /// </summary>
        private static RSAParameters ReadPublicKey(byte[] der)
        {
            using (var reader = new BinaryReader(new MemoryStream(der)))
            {
                ReadHeader(reader, 0x30);
                reader.ReadBytes(ReadHeader(reader, 0x30));
                ReadHeader(reader, 0x03);
                reader.ReadByte();
                ReadHeader(reader, 0x30);
                return new RSAParameters { Modulus = ReadInteger(reader), Exponent = ReadInteger(reader) };
            }
        }

        private static int ReadHeader(BinaryReader reader, byte tag)
        {
            if (reader.ReadByte() != tag) throw new CryptographicException("Not an RSA public key");
            int length = reader.ReadByte();
            if (length > 0x80)
            {
                int count = length - 0x80;
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | reader.ReadByte();
            }
            return length;
        }

        private static byte[] ReadInteger(BinaryReader reader)
        {
            byte[] value = reader.ReadBytes(ReadHeader(reader, 0x02));
            int skip = 0;
            while (skip < value.Length - 1 && value[skip] == 0) skip++;
            byte[] result = new byte[value.Length - skip];
            Array.Copy(value, skip, result, 0, result.Length);
            return result;
        }
    }
}
