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

            string strtemp = args[0];
            string key = args[1];
            try
            {
                Encoding m_encoder = Encoding.Default;

                byte[] xmlKeyByte = m_encoder.GetBytes(key);
                byte[] PassByte = m_encoder.GetBytes(key);
                string content = Decrypt(strtemp, xmlKeyByte, PassByte);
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
            var code = new AesManaged();
            code.Mode = CipherMode.ECB;
            code.Padding = PaddingMode.PKCS7;
            //用于将byte字符串转换成原文
            using (MemoryStream mStream = new MemoryStream(Convert.FromBase64String(s)))
            using (ICryptoTransform cTransform = code.CreateDecryptor(key, IV))
            using (CryptoStream cStream = new CryptoStream(mStream, cTransform, CryptoStreamMode.Read))
            using (StreamReader sReader = new StreamReader(cStream))
            {
                result = sReader.ReadToEnd();
            }
            code.Clear();
            return result;
        }
    }
}
