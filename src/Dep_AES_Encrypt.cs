/*
 * Encrypts and decrypts strings with AES-128, using a 16-byte key derived from the current user
 * name, and also produces MD5 hex digests. EncryptStringAES and DecryptStringAES both get their
 * key from CalculateAESPass, so the same user name is needed for both. Encryption takes its IV
 * either from a fresh AesManaged instance or from CalculateAESFixedIV applied to the plaintext.
 * The output has the form "base64(ciphertext)$base64(IV)", and DecryptStringAES splits on the
 * dollar sign to recover the IV. If key or IV derivation fails, or the input has the wrong shape,
 * these methods return an empty string.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace BraraTra
{
    class Dep_AES_Encrypt
    {
        // This class derives an AES-128 key (16 byte) from the current user name.
        // As such it does nothing to verify the callers intent to use the encryption method.

        // There is an optional IV mode that derives the IV from the message itself, instead of
        // using a random one. This will make decryption easier, but brute force attacks a little easier too.

        public static string EncryptStringAES(string eMsg, bool fixedIV = false)
        {
            byte[] Key = CalculateAESPass();
            if (Key == null || Key.Length != 16)
                return string.Empty;

            byte[] IV;

            if(fixedIV)
                IV = CalculateAESFixedIV(eMsg);
            else
                using (AesManaged aesAlg = new AesManaged()) { IV = aesAlg.IV; }

            if (IV == null || IV.Length != 16)
                return string.Empty;

            byte[] encrypted;
            using (AesManaged aesAlg = new AesManaged())
            {
                ICryptoTransform enc = aesAlg.CreateEncryptor(Key, IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, enc, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            swEncrypt.Write(eMsg);
                        // The array is read only after the writer is disposed, because disposing
                        // it closes the CryptoStream, which writes the final padded block; reading
                        // earlier would miss that block.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream
            return Convert.ToBase64String(encrypted) + "$" + Convert.ToBase64String(IV);
        }

        public static string DecryptStringAES(string eMsg)
        {
            byte[] Key = CalculateAESPass();
            if (Key == null || Key.Length != 16)
                return string.Empty;

            if (eMsg.IndexOf("$") == -1)
                return string.Empty;

            string[] parts = eMsg.Split('$');
            // Base64 never contains a dollar sign, so a valid input splits into exactly two parts;
            // any extra dollar sign rejects it.
            if (parts.Length != 2)
                return string.Empty;

            byte[] IV = Convert.FromBase64String(parts[1]);
            if (IV.Length != 16)
                return string.Empty;

            byte[] cipherText = Convert.FromBase64String(parts[0]);
            string plaintext = null;

            using (AesManaged aesAlg = new AesManaged())
            {
                ICryptoTransform dec = aesAlg.CreateDecryptor(Key, IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, dec, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }

            return plaintext;
        }

        private static byte[] CalculateAESPass()
        {
            // Never want to cache this result locally.
            // Deterministic bytes based on the current user name.

            string msg = Dep_Config.currentuser != null ? Dep_Config.currentuser : Dep_Config.local_user;

            // An empty user name gives a null key, which both callers treat as failure.
            if (msg.Length < 1)
                return null;

            byte[] Key = new byte[16];
            int count = 0;

            // Doubling until the string has at least 64 characters ensures there are at least 32
            // even-index bytes, more than the 16 needed; for example "bob" grows to 6, 12, 24, 48,
            // then 96 characters.
            for (; msg.Length < 64; msg += msg);

            // ASCII encoding turns any non-ASCII character into '?' (63) before bytes are picked.
            byte[] tMsg = Encoding.ASCII.GetBytes(msg);

            for (int i = 0; i < tMsg.Length; i += 2)
            {
                Key[count] = tMsg[i];

                // Each picked byte is lowered by its index when the result stays positive,
                // otherwise raised by it if that stays below 127. For example, 'b' (98) at index 3
                // becomes 95.
                if (Key[count] - count > 0)
                    Key[count] -= (byte)count;
                else if (Key[count] + count < 127)
                    Key[count] += (byte)count;

                if (++count >= 16)
                    break;
            }

            return Key;
        }

        private static byte[] CalculateAESFixedIV(string msg)
        {
            if (msg.Length < 1)
                return null;

            byte[] IV = new byte[16];
            int count = 0;

            for (; msg.Length < 64; msg += msg);

            byte[] tMsg = Encoding.ASCII.GetBytes(msg);

            for (int i = 0; i < tMsg.Length; i += 2)
            {
                IV[count] = tMsg[i];

                // Even bytes are halved, and odd bytes are raised by their index if the result
                // stays below 127. For example, 'b' (98) becomes 49 and 'a' (97) at index 2
                // becomes 99, so the same message always yields the same IV.
                if (IV[count] % 2 == 0)
                    IV[count] /= 2;
                else if (IV[count] + count < 127)
                    IV[count] += (byte)count;

                if (++count >= 16)
                    break;
            }

            return IV;
        }

        public static string CalculateMD5Hash(string input)
        {
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash;
            using (MD5 md5 = MD5.Create())
                hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();

            // Each of the 16 hash bytes becomes two lowercase hex digits, giving a 32-character
            // string.
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("X2").ToLower());

            return sb.ToString();
        }
    }
}
