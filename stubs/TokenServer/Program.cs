// A stand-in for the exchange-token server that XmlSender posts to; it is not the real service.
// TokenServer <port> <atm key>: answers each POSTed request XML on http://127.0.0.1:<port>/ with a fresh token,
// encrypted with AES/ECB/PKCS7 under the atm key's bytes, or with a 400 error body.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TokenServer
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var prefix = $"http://127.0.0.1:{args[0]}/";
            var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Listening on {prefix}");

            while (true)
            {
                var context = listener.GetContext();
                var funcCode = "";
                string errorCode = null, message = null;
                try
                {
                    var request = new XmlDocument();
                    request.Load(new StreamReader(context.Request.InputStream));
                    var nodes = request.GetElementsByTagName("funcCode");
                    if (nodes.Count > 0) funcCode = nodes.Item(0).InnerText;
                    if (funcCode == "")
                    {
                        errorCode = "MISSING_FUNC_CODE";
                        message = "funcCode is missing or empty";
                    }
                }
                catch (XmlException e)
                {
                    errorCode = "INVALID_XML";
                    message = e.Message;
                }

                XElement response;
                if (errorCode == null)
                {
                    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    var transactionId = Guid.NewGuid().ToString();
                    var now = DateTime.Now;
                    response = new XElement("exchangeTokenResponse",
                        new XElement("funcCode", funcCode),
                        new XElement("encodedExchangeToken",
                            Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(token), PaddingMode.PKCS7))),
                        new XElement("transactionId", transactionId),
                        new XElement("tokenValidityFrom", now.ToString("s")),
                        new XElement("tokenValidityTo", now.AddMinutes(5).ToString("s")));
                    Console.WriteLine($"{transactionId} {token}");
                }
                else
                {
                    context.Response.StatusCode = 400;
                    response = new XElement("errorResponse",
                        funcCode == "" ? null : new XElement("funcCode", funcCode),
                        new XElement("errorCode", errorCode),
                        new XElement("schemaValidationMessages", new XElement("message", message)));
                }

                var body = Encoding.UTF8.GetBytes(response.ToString());
                context.Response.ContentType = "application/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
