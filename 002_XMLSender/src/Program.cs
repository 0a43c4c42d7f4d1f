/*
 * Command-line tool that loads a request XML file, posts it over HTTP and writes selected fields
 * of the reply into a log file. Main parses the arguments, postXMLData sends the request and
 * returns the response body, and Decrypt recovers the exchange token with AES using a key string
 * given on the command line. Replies that arrive as a WebException are parsed the same way for
 * funcCode, errorCode and validation messages. Once the argument count is accepted, Main returns
 * 0.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace XMLSender
{
    class Program
    {
        static int Main(string[] args)
        {
            // The log is a relative path, so it lands in the working directory and is overwritten
            // on every run.
            var LogFileName = "XmlSender.LOG";
            StringBuilder sb = new StringBuilder();

            // This is the only path that returns -1; every later failure is reported through the
            // log instead.
            if (args.Length < 4)
            {
                sb.AppendLine("Error");
                sb.AppendLine(string.Format("INVALID_ARG_COUNT: {0}", args.Length));
                File.WriteAllText(LogFileName, sb.ToString());
                return -1;
            }

            var url = args[0];
            var dir = args[1];
            var name = args[2];
            // For example, dir "in" and name "req" give "in/req.xml".
            var file = string.Format("{0}/{1}.xml", dir, name);

            var saveFileFlagText = args[3];
            // Only "t" or "T" turns saving on; any other text turns it off.
            var saveXmlFile = saveFileFlagText == "t" || saveFileFlagText == "T";

            var atmkey = string.Empty;
            var outputPath = "";
            // The fifth argument is read as the output directory when saving is on, and as the key
            // otherwise.
            if (args.Length > 4)
            {
                if (saveXmlFile)
                {
                    outputPath = string.Format("{0}/", args[4]);
                }
                else
                {
                    atmkey = args[4];
                }
            }
            var outputFname = string.Format("{0}_Response.xml", name);

            // When a sixth argument exists, it always becomes the key, even if args[4] already set
            // one.
            if (args.Length > 5)
            {
                atmkey = args[5];
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                var requestXml = doc.ConvertToString();

                var responseXml = postXMLData(url, requestXml);

                doc = new XmlDocument();
                doc.LoadXml(responseXml);

                if (saveXmlFile)
                {
                    // An empty outputPath writes to the working directory; args[4] "out" with name
                    // "req" gives "out/req_Response.xml".
                    doc.Save(string.Format("{0}{1}", outputPath, outputFname));
                }

                string funcCode;
                string encodedExchangeToken;
                string transactionId;
                string tokenValidityFrom;
                string tokenValidityTo;

                // The log lines follow this order: funcCode, decoded token, transactionId,
                // validity from and to, then messages. Missing elements are skipped, so a line's
                // position is not fixed.
                if (doc.GetValueString("funcCode", out funcCode)) sb.AppendLine(funcCode);

                // 要求した暗号化方法(下記では、"AES/ECB/PKC5Padding "で実施の場合)
                if (doc.GetValueString("encodedExchangeToken", out encodedExchangeToken))
                {
                    var enc = System.Text.Encoding.Default;
                    // Key and IV both come from the key string's bytes in the platform default
                    // encoding. AES accepts only 16, 24 or 32 key bytes, and any other length
                    // throws into the generic catch.
                    byte[] key = enc.GetBytes(atmkey);
                    byte[] IV = enc.GetBytes(atmkey);
                    var decodedToken = Decrypt(encodedExchangeToken, key, IV);
                    sb.AppendLine(decodedToken);
                }

                if (doc.GetValueString("transactionId", out transactionId)) sb.AppendLine(transactionId);

                if (doc.GetValueString("tokenValidityFrom", out tokenValidityFrom)) sb.AppendLine(tokenValidityFrom);

                if (doc.GetValueString("tokenValidityTo", out tokenValidityTo)) sb.AppendLine(tokenValidityTo);

                XmlNodeList validationMessagesNode = doc.GetElementsByTagName("schemaValidationMessages");
                if (validationMessagesNode.Count > 0)
                {
                    XmlNode messagesNode = validationMessagesNode.Item(0);
                    // Only direct children named "message" of the first schemaValidationMessages
                    // element are logged.
                    for (int i = 0; i < messagesNode.ChildNodes.Count; i++)
                    {
                        if (messagesNode.ChildNodes.Item(i).Name == "message")
                        {
                            sb.AppendLine(messagesNode.ChildNodes.Item(i).InnerText);
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // With no HTTP response, as when the connection fails, only "Error" and the
                // exception text are logged.
                if (wex.Response == null)
                {
                    sb.AppendLine("Error");
                    sb.AppendLine(wex.ToString());
                }
                else
                using (Stream stream = wex.Response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String errorXml = reader.ReadToEnd();

                        var doc = new XmlDocument();
                        // If the error body is not XML, LoadXml throws inside this handler; the
                        // later catch does not cover it, so Main exits without writing the log.
                        doc.LoadXml(errorXml);

                        if (saveXmlFile)
                        {
                            doc.Save(string.Format("{0}{1}", outputPath, outputFname));
                        }

                        string funcCode;
                        string errorCode;
                        if (doc.GetValueString("funcCode", out funcCode)) sb.AppendLine(funcCode);
                        if (doc.GetValueString("errorCode", out errorCode)) sb.AppendLine(errorCode);

                        XmlNodeList validationMessagesNode = doc.GetElementsByTagName("schemaValidationMessages");
                        if (validationMessagesNode.Count > 0)
                        {
                            XmlNode messagesNode = validationMessagesNode.Item(0);
                            for (int i = 0; i < messagesNode.ChildNodes.Count; i++)
                            {
                                if (messagesNode.ChildNodes.Item(i).Name == "message")
                                {
                                    sb.AppendLine(messagesNode.ChildNodes.Item(i).InnerText);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("Error");
                sb.AppendLine(ex.ToString());
            }
            // The log is written once, after all branches, so it holds either the parsed fields or
            // the error text.
            File.WriteAllText(LogFileName, sb.ToString());
            return 0;
        }

        public static string postXMLData(string destinationUrl, string requestXml)
        {
	        // The body is sent as UTF-8, with ContentLength taken from the byte count rather than
	        // the character count. The method returns the response text only for a 2xx status and
	        // null otherwise.
	        var request = (HttpWebRequest)WebRequest.Create(destinationUrl);
	        var bytes = System.Text.Encoding.UTF8.GetBytes(requestXml);
	        request.ContentType = "application/xml; encoding='utf-8'";
	        request.ContentLength = bytes.Length;
	        request.Method = "POST";
	        var requestStream = request.GetRequestStream();
	        requestStream.Write(bytes, 0, bytes.Length);
	        requestStream.Close();
	        using var response = (HttpWebResponse)request.GetResponse();
	        // Integer division takes the status class; for example, 204 / 100 gives 2.
	        if ((int)response.StatusCode / 100 == 2)
	        {
		        var responseStream = response.GetResponseStream();
		        return new StreamReader(responseStream).ReadToEnd();
	        }
	        return null;
        }

        static string Decrypt(string s, byte[] key, byte[] IV)
        {
            string decrypted;
            AesManaged aes = new AesManaged();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(s)))
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key, IV))
            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
            using (StreamReader sr = new StreamReader(cs))
            {
                decrypted = sr.ReadToEnd();
            }
            aes.Clear();
            return decrypted;
        }
    }
}
