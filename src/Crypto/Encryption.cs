using System;
using System.IO;
using System.Security.Cryptography;

namespace VELSATO.Crypto
{
    /// <summary>
    /// Password based encryption of byte arrays: AES-256-CBC, the keys derived by PBKDF2
    /// (HMAC-SHA256) from the password and a random salt, authenticated by HMAC-SHA256.
    /// Output layout: salt (16) | IV (16) | cipher text | HMAC (32) over salt, IV and cipher text.
    /// </summary>
    public static class Encryption
    {
        #region "Private Data"
        private const int SALT_SIZE = 16;
        private const int IV_SIZE = 16;
        private const int KEY_SIZE = 32;
        private const int MAC_SIZE = 32;
        private const int ITERATIONS = 50000;
        #endregion

        #region "Methods"
        /// <summary>
        /// Encrypts data with the password; every call uses a new random salt and IV.
        /// </summary>
        /// <param name="data">plain data</param>
        /// <param name="password">password</param>
        /// <returns>salt, IV, cipher text and HMAC in one array</returns>
        public static byte[] EncryptByteArray(byte[] data, string password)
        {
            if (data == null) throw new ArgumentNullException("data");

            byte[] salt = new byte[SALT_SIZE];
            byte[] iv = new byte[IV_SIZE];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }

            byte[] encKey;
            byte[] macKey;
            DeriveKeys(password, salt, out encKey, out macKey);

            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform enc = aes.CreateEncryptor(encKey, iv))
                {
                    cipher = enc.TransformFinalBlock(data, 0, data.Length);
                }
            }

            byte[] result = new byte[SALT_SIZE + IV_SIZE + cipher.Length + MAC_SIZE];
            Buffer.BlockCopy(salt, 0, result, 0, SALT_SIZE);
            Buffer.BlockCopy(iv, 0, result, SALT_SIZE, IV_SIZE);
            Buffer.BlockCopy(cipher, 0, result, SALT_SIZE + IV_SIZE, cipher.Length);
            using (HMACSHA256 hmac = new HMACSHA256(macKey))
            {
                byte[] mac = hmac.ComputeHash(result, 0, result.Length - MAC_SIZE);
                Buffer.BlockCopy(mac, 0, result, result.Length - MAC_SIZE, MAC_SIZE);
            }
            return result;
        }

        /// <summary>
        /// Decrypts data made by EncryptByteArray. The HMAC is checked before decrypting, so a wrong
        /// password or changed data throws a CryptographicException and never gives data.
        /// </summary>
        /// <param name="data">salt, IV, cipher text and HMAC</param>
        /// <param name="password">password</param>
        /// <returns>plain data</returns>
        public static byte[] DecryptByteArray(byte[] data, string password)
        {
            if (data == null) throw new ArgumentNullException("data");
            int cipherLen = data.Length - SALT_SIZE - IV_SIZE - MAC_SIZE;
            if (cipherLen < 16 || (cipherLen % 16) != 0)
            {
                throw new CryptographicException("Encrypted data has a wrong length.");
            }

            byte[] salt = new byte[SALT_SIZE];
            byte[] iv = new byte[IV_SIZE];
            Buffer.BlockCopy(data, 0, salt, 0, SALT_SIZE);
            Buffer.BlockCopy(data, SALT_SIZE, iv, 0, IV_SIZE);

            byte[] encKey;
            byte[] macKey;
            DeriveKeys(password, salt, out encKey, out macKey);

            using (HMACSHA256 hmac = new HMACSHA256(macKey))
            {
                byte[] mac = hmac.ComputeHash(data, 0, data.Length - MAC_SIZE);
                // compare in constant time
                int diff = 0;
                for (int i = 0; i < MAC_SIZE; i++)
                {
                    diff |= mac[i] ^ data[data.Length - MAC_SIZE + i];
                }
                if (diff != 0)
                {
                    throw new CryptographicException("Wrong password or damaged data.");
                }
            }

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform dec = aes.CreateDecryptor(encKey, iv))
                {
                    return dec.TransformFinalBlock(data, SALT_SIZE + IV_SIZE, cipherLen);
                }
            }
        }
        #endregion

        #region "Private Methods"
        /// <summary>
        /// Derives one master key from the password and salt (one PBKDF2 block) and from it the
        /// AES key and the HMAC key.
        /// </summary>
        private static void DeriveKeys(string password, byte[] salt, out byte[] encKey, out byte[] macKey)
        {
            if (password == null) throw new ArgumentNullException("password");
            byte[] master;
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, ITERATIONS, HashAlgorithmName.SHA256))
            {
                master = kdf.GetBytes(KEY_SIZE);
            }
            using (HMACSHA256 hmac = new HMACSHA256(master))
            {
                encKey = hmac.ComputeHash(new byte[] { 1 });
                macKey = hmac.ComputeHash(new byte[] { 2 });
            }
        }
        #endregion
    }
}
