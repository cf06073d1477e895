using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AldeMexLib.Utils
{
    /// <summary>
    /// The .xmlx backup format: AES-256-CBC with PKCS7 padding, key and IV the first 32 and next
    /// 16 bytes of PBKDF2 (Rfc2898DeriveBytes, 1000 rounds) of Passphrase with Salt.
    /// </summary>
    public static class RijndaelReHelper
    {
        private const string Passphrase = "AldeMexContacts";
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("AldeMexLib");

        /// <summary>Decrypts input into output and leaves output open.</summary>
        public static void Decrypt(Stream input, Stream output)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(Passphrase, Salt, 1000))
            using (RijndaelManaged rijndael = new RijndaelManaged { KeySize = 256, BlockSize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            {
                rijndael.Key = derive.GetBytes(32);
                rijndael.IV = derive.GetBytes(16);
                using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
                {
                    CryptoStream crypto = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
                    crypto.CopyTo(output);
                }
            }
        }
    }
}
