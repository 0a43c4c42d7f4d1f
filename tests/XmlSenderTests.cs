using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    // Starts the stand-in exchange-token server on a free loopback port, and stops it when the tests are done.
    public class TokenServerFixture : IDisposable
    {
        public const string AtmKey = "0123456789abcdef";
        public readonly Process Server;
        public readonly string Url;

        public TokenServerFixture()
        {
            // Binding to port 0 makes the system choose a free loopback port. The probe is stopped
            // afterwards so that the server can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            Url = $"http://127.0.0.1:{port}/";
            probe.Stop();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TokenServer.dll"));
            start.ArgumentList.Add(port.ToString());
            start.ArgumentList.Add(AtmKey);
            Server = Process.Start(start);
            // Reading the server's first line blocks until it is listening, before any test posts.
            // Standard output stays redirected, so later lines, one per issued token, are left for
            // the tests to read.
            Assert.StartsWith("Listening", Server.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The server loops forever, so it has to be killed.
        /// </summary>
        public void Dispose() => Server.Kill();
    }

    public class XmlSenderTests : IClassFixture<TokenServerFixture>
    {
        private readonly TokenServerFixture server;

        public XmlSenderTests(TokenServerFixture server) => this.server = server;

        private static string RequestDir(string name, string xml)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, name + ".xml"), xml);
            return dir;
        }

        [Fact]
        public void PostsRequestAndLogsDecryptedToken()
        {
            var dir = RequestDir("token", "<exchangeTokenRequest><funcCode>ATM-Köln-01</funcCode></exchangeTokenRequest>");
            var output = Directory.CreateTempSubdirectory().FullName;

            var (_, log) = DecryptTests.Run("XmlSender", server.Url, dir, "token", "t", output, TokenServerFixture.AtmKey);

            // The server prints "<transactionId> <token>" only when it issues a token. LogsErrors'
            // requests fail or never reach it, so this line belongs to this request whichever test
            // runs first.
            var issued = server.Server.StandardOutput.ReadLine().Split(' ');
            var response = XDocument.Load(Path.Combine(output, "token_Response.xml")).Root;
            // The expected log holds funcCode, the decrypted token, the transaction id, then the
            // start and end of validity. The decrypted token matching the server's printed hex
            // token shows that XmlSender decrypted with AtmKey.
            Assert.Equal(new[] { "ATM-Köln-01", issued[1], issued[0],
                response.Element("tokenValidityFrom").Value, response.Element("tokenValidityTo").Value }, log);
        }

        [Fact]
        public void LogsErrors()
        {
            var dir = RequestDir("nofunc", "<exchangeTokenRequest><terminalId>T-0042</terminalId></exchangeTokenRequest>");

            // The request has no funcCode element, so the server answers 400 with
            // MISSING_FUNC_CODE. XmlSender logs only the error code and message from that body.
            var (_, log) = DecryptTests.Run("XmlSender", server.Url, dir, "nofunc", "f", TokenServerFixture.AtmKey);
            Assert.Equal(new[] { "MISSING_FUNC_CODE", "funcCode is missing or empty" }, log);

            (_, log) = DecryptTests.Run("XmlSender", "http://127.0.0.1:1/", dir, "nofunc", "f", TokenServerFixture.AtmKey);
            // Loopback port 1 normally has no listener, so the connection fails and the log
            // records a WebException.
            Assert.Equal("Error", log[0]);
            Assert.StartsWith("System.Net.WebException", log[1]);

            int exitCode;
            (exitCode, log) = DecryptTests.Run("XmlSender", server.Url, dir, "nofunc");
            // With three arguments, XmlSender stops with exit code 255 and an INVALID_ARG_COUNT
            // line, the same pattern Decrypt uses.
            Assert.Equal(255, exitCode);
            Assert.Equal(new[] { "Error", "INVALID_ARG_COUNT: 3" }, log);
        }
    }
}
