/*
 * Provides the AES and MD5 helpers used for request signing and payload encryption. The three AES
 * methods share one scheme: the key string is cut to 16 characters, and its UTF-8 bytes serve as
 * both the AES key and the CBC IV, with PKCS7 padding. Decrypt therefore reverses Encrypt only
 * when both receive the same key string. ToHexString and GetMd5Hash render bytes as hex, in
 * uppercase and lowercase respectively.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;


namespace MauiApp1.Utilities
{
    public static class CryptoHelper
    {
        /// <summary>
        /// AES加密（Base64输出）
        /// </summary>
        public static string Encrypt(string data, string key)
        {
            // 关键：限制key长度最大16字节
            key = key.Length > 16 ? key.Substring(0, 16) : key;
            // The cut counts characters, not bytes. Because the same bytes form the IV, which must
            // be 16 bytes, the key must encode to exactly 16 UTF-8 bytes. For example, a
            // 20-character ASCII key keeps its first 16 characters.
            using (var aes = Aes.Create())
            {
                aes.Padding = PaddingMode.PKCS7;   // PKCS7填充
                aes.Mode = CipherMode.CBC;        // CBC模式
                aes.KeySize = 128;
                aes.BlockSize = 128;

                // 密钥同时用作IV
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                using (var ms = new MemoryStream())
                {
                    using (var crypto = new CryptoStream(ms, aes.CreateEncryptor(keyBytes, keyBytes), CryptoStreamMode.Write))
                    {
                        crypto.Write(dataBytes, 0, dataBytes.Length);
                        // FlushFinalBlock writes the padded last block. For example, 5 data bytes
                        // become one 16-byte block only after this call.
                        crypto.FlushFinalBlock();
                        var encryptedBytes = ms.ToArray();
                        return Convert.ToBase64String(encryptedBytes);
                    }
                }
            }
        }

        /// <summary>
        /// AES加密（字节数组输出）
        /// </summary>
        public static byte[] EncryptWithOutBase64(string data, string key)
        {

            // 关键：限制key长度最大16字节
            key = key.Length > 16 ? key.Substring(0, 16) : key;
            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.Mode = CipherMode.CBC; // CBC模式
                aesAlg.Padding = PaddingMode.PKCS7; // PKCS7填充

                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.Key); // 密钥同时用作IV
                var dataBytes = Encoding.UTF8.GetBytes(data);
                // Pads and encrypts in one call, giving the same bytes that Encrypt Base64-encodes
                // for the same data and key.
                return encryptor.TransformFinalBlock(dataBytes, 0, dataBytes.Length);
            }

        }

        /// <summary>
        /// AES解密
        /// </summary>
        public static string Decrypt(string data, string key)
        {
            // 关键：限制key长度最大16字节
            key = key.Length > 16 ? key.Substring(0, 16) : key;

            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.Mode = CipherMode.CBC; // CBC模式
                aesAlg.Padding = PaddingMode.PKCS7; // PKCS7填充

                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.Key); // 密钥同时用作IV
                // Throws FormatException on invalid Base64 and CryptographicException on a wrong
                // key or bad padding. Neither exception is caught here.
                var encryptedBytes = Convert.FromBase64String(data);
                var decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);

                return Encoding.UTF8.GetString(decryptedBytes);
            }
        }

        /// <summary>
        /// 字节数组转十六进制字符串
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            string result = string.Empty;
            if (bytes != null)
            {
                StringBuilder hexString = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // X2 gives two uppercase digits per byte, so {0x0A, 0xFF} becomes 0AFF. Null
                    // input returns an empty string.
                    hexString.Append(bytes[i].ToString("X2"));
                }

                result = hexString.ToString();
            }

            return result;
        }

        /// <summary>
        /// MD5哈希
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                // Produces 32 lowercase hex digits, the form BaseNetworkingService sends as the
                // signature.
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }
    }



}
