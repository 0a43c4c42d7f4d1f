/*
 * Runs the built Decrypt program end to end and checks what it writes to its log. Run starts a
 * program under dotnet in a new temporary folder, waits for it, then reads the .LOG file it left
 * there. Encrypt makes test input the same way the token server makes its tokens: AES in ECB mode
 * with PKCS7 padding, output as Base64, with the key string's UTF-8 bytes used as the key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests
{
    public class DecryptTests
    {
        // Runs a built program (Decrypt or XmlSender) as a user does, in a fresh working folder; returns its exit code and log.
        public static (int ExitCode, string[] Log) Run(string program, params string[] args)
        {
            var workDir = Directory.CreateTempSubdirectory().FullName;
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            process.WaitForExit();
            var log = File.ReadAllText(Path.Combine(workDir, program + ".LOG"));
            // Splitting a log that ends in a newline leaves an empty last element, which [..^1]
            // drops. If the log had no trailing newline, its last real line would be dropped
            // instead.
            return (process.ExitCode, log.Split(Environment.NewLine)[..^1]);
        }

        private static string Encrypt(string plainText, string key)
        {
            using var aes = Aes.Create();
            // The key string's UTF-8 bytes become the AES key, so they must total 16, 24 or 32
            // bytes. The 16-character ASCII keys in these tests give AES-128.
            aes.Key = Encoding.UTF8.GetBytes(key);
            return Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(plainText), PaddingMode.PKCS7));
        }

        [Fact]
        public void DecryptsCipherTextWithKey()
        {
            // The ü in the plain text makes the round trip pass only if Decrypt decodes the result
            // as UTF-8.
            var (exitCode, log) = Run("Decrypt", Encrypt("Token für ATM 42", "0123456789abcdef"), "0123456789abcdef");

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "OK", "Token für ATM 42" }, log);
        }

        [Fact]
        public void LogsErrors()
        {
            var (exitCode, log) = Run("Decrypt", "only-one-argument");
            Assert.Equal(255, exitCode);
            Assert.Equal(new[] { "Error", "INVALID_ARG_COUNT: 1" }, log);

            (exitCode, log) = Run("Decrypt", Encrypt("Token für ATM 42", "0123456789abcdef"), "fedcba9876543210");
            // With the wrong key the exit code is still 0, unlike the argument-count error. Only
            // the log shows the failure, through the CryptographicException name.
            Assert.Equal(0, exitCode);
            Assert.Equal("Error", log[0]);
            Assert.StartsWith("System.Security.Cryptography.CryptographicException", log[1]);
        }
    }
}
