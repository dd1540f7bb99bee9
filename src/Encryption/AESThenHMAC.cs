using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Encryption
{
    /// <summary>
    /// Password-based authenticated encryption of short strings. Keys are derived from the password
    /// with PBKDF2 and random salts; the text is encrypted with AES-CBC, then an HMAC-SHA256 is taken
    /// over salts, IV and cipher text. The result is Base64 of salts, IV, cipher text and tag.
    /// </summary>
    public static class AESThenHMAC
    {
        private const int SaltLength = 8;
        private const int KeyLength = 32;
        private const int IvLength = 16;
        private const int TagLength = 32;
        private const int Iterations = 10000;
        private const int HeaderLength = 2 * SaltLength + IvLength;

        public static string SimpleEncryptWithPassword(string secretMessage, string password)
        {
            byte[] cryptSalt = RandomBytes(SaltLength);
            byte[] authSalt = RandomBytes(SaltLength);

            using (var aes = CreateAes(password, cryptSalt))
            using (var message = new MemoryStream())
            {
                aes.GenerateIV();
                message.Write(cryptSalt, 0, SaltLength);
                message.Write(authSalt, 0, SaltLength);
                message.Write(aes.IV, 0, IvLength);
                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] plainText = Encoding.UTF8.GetBytes(secretMessage);
                    byte[] cipherText = encryptor.TransformFinalBlock(plainText, 0, plainText.Length);
                    message.Write(cipherText, 0, cipherText.Length);
                }
                byte[] tag = ComputeTag(password, authSalt, message.ToArray(), (int)message.Length);
                message.Write(tag, 0, TagLength);
                return Convert.ToBase64String(message.ToArray());
            }
        }

        /// <summary>
        /// Returns null for text that is not Base64 of a whole message, fails the HMAC, or was
        /// encrypted with another password.
        /// </summary>
        public static string SimpleDecryptWithPassword(string encryptedMessage, string password)
        {
            byte[] message;
            try
            {
                message = Convert.FromBase64String(encryptedMessage);
            }
            catch (FormatException)
            {
                return null;
            }
            if (message.Length < HeaderLength + TagLength)
            {
                return null;
            }

            int taggedLength = message.Length - TagLength;
            byte[] authSalt = new byte[SaltLength];
            Array.Copy(message, SaltLength, authSalt, 0, SaltLength);
            byte[] tag = ComputeTag(password, authSalt, message, taggedLength);
            int difference = 0;
            for (int i = 0; i < TagLength; i++)
            {
                difference |= tag[i] ^ message[taggedLength + i];
            }
            if (difference != 0)
            {
                return null;
            }

            byte[] cryptSalt = new byte[SaltLength];
            Array.Copy(message, 0, cryptSalt, 0, SaltLength);
            byte[] iv = new byte[IvLength];
            Array.Copy(message, 2 * SaltLength, iv, 0, IvLength);
            using (var aes = CreateAes(password, cryptSalt))
            using (var decryptor = aes.CreateDecryptor(aes.Key, iv))
            {
                byte[] plainText = decryptor.TransformFinalBlock(message, HeaderLength, taggedLength - HeaderLength);
                return Encoding.UTF8.GetString(plainText);
            }
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = DeriveKey(password, salt);
            return aes;
        }

        private static byte[] ComputeTag(string password, byte[] authSalt, byte[] message, int length)
        {
            using (var hmac = new HMACSHA256(DeriveKey(password, authSalt)))
            {
                return hmac.ComputeHash(message, 0, length);
            }
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (var generator = new Rfc2898DeriveBytes(password, salt, Iterations))
            {
                return generator.GetBytes(KeyLength);
            }
        }

        private static byte[] RandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
