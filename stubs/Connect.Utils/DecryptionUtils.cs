// Stand-in for Connect.Utils.DecryptionUtils of the maker's Connect.Utils library: decrypts the
// enrollment server's encrypted fields. The scheme is this project's own; the enrollment server
// stand-in encrypts with it.
//   Both: AES-256-CBC with PKCS7 padding; cipherText = Base64(IV (16 bytes) || ciphertext); the
//   result is the UTF-8 plaintext.
//   DecryptStringWithAesV2(key, cipherText): key bytes = UTF-8 bytes of key (the connect id
//   without dashes: 32 characters = 32 bytes).
//   DecryptStringWithAes(key, cipherText): key bytes = SHA-256 of the UTF-8 bytes of key.
// The server sends AesString = V2-encrypt(connect id without dashes, passphrase), and
// TvInstallerId / TvInstallerApiToken = V1-encrypt(passphrase, value).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Connect.Utils
{
    public static class DecryptionUtils
    {
        public static string DecryptStringWithAesV2(string key, string cipherText)
        {
            return Decrypt(Encoding.UTF8.GetBytes(key), cipherText);
        }

        public static string DecryptStringWithAes(string key, string cipherText)
        {
            using (var sha = SHA256.Create())
            {
                return Decrypt(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), cipherText);
            }
        }

        private static string Decrypt(byte[] key, string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
