/*
 * Command-line tool that decrypts Base64 ciphertext with AES using a key string and writes the
 * outcome to Decrypt.LOG in the working directory: OK plus the plaintext, or Error plus the
 * argument count or exception text. Main returns -1 only for fewer than two arguments, and 0
 * otherwise, even when decryption fails.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace XMLSender
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            string logPath = "Decrypt.LOG";
            StringBuilder logBuilder = new StringBuilder();
            if (args.Length < 2)
            {
                logBuilder.AppendLine("Error");
                logBuilder.AppendLine($"INVALID_ARG_COUNT: {args.Length}");
                File.WriteAllText(logPath, logBuilder.ToString());
                return -1;
            }

            string cipherText = args[0];
            string key = args[1];
            try
            {
                Encoding encoding = Encoding.Default;

                // The key's byte count must be a valid AES size (16, 24 or 32), otherwise
                // CreateDecryptor throws and the catch in Main logs it.
                byte[] keyBytes = encoding.GetBytes(key);
                byte[] ivBytes = encoding.GetBytes(key);
                string content = Decrypt(cipherText, keyBytes, ivBytes);
                logBuilder.AppendLine("OK");
                logBuilder.AppendLine(content);
            }
            catch (Exception e)
            {
                logBuilder.AppendLine("Error");
                logBuilder.AppendLine(e.ToString());
            }

            File.WriteAllText(logPath, logBuilder.ToString());

            return 0;
        }

        private static string Decrypt(string s, byte[] key, byte[] IV)
        {
            string result;
            var aes = new AesManaged();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            //用于将byte字符串转换成原文
            using (MemoryStream mStream = new MemoryStream(Convert.FromBase64String(s)))
            using (ICryptoTransform cTransform = aes.CreateDecryptor(key, IV))
            using (CryptoStream cStream = new CryptoStream(mStream, cTransform, CryptoStreamMode.Read))
            using (StreamReader sReader = new StreamReader(cStream))
            {
                // StreamReader decodes the plaintext as UTF-8 unless a byte-order mark says
                // otherwise.
                result = sReader.ReadToEnd();
            }
            aes.Clear();
            return result;
        }
    }
}
