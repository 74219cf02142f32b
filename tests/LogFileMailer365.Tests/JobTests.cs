/*
 * End-to-end tests start LogFileMailer365.exe under mono, either with six arguments or with a
 * settings file, and then read the message files that the local Python server writes under its
 * mail folder. The ExchangeStandIn fixture is shared through the Exchange collection, so every
 * JobTests test talks to one server process and one mail folder. Each test gets its own temporary
 * HOME, and the tests use different recipient addresses so their inbox folders do not mix.
 * Assertions check the program's console output, the per-owner mail folders, and the logs the
 * program keeps under HOME/.local/share/LogFileMailer365.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace LogFileMailer365.Tests
{
    /// <summary>
    /// Runs stubs/exchange_server.py on https://localhost:443 for all the tests.
    /// </summary>
    public class ExchangeStandIn : IDisposable
    {
        /// <summary>
        /// The server script receives this folder and files each message under owner/folder, which
        /// Mail reads back.
        /// </summary>
        public readonly string MailDirectory = JobTests.NewFolder();
        private readonly Process server;

        public ExchangeStandIn()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "exchange_server.py")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of "/x/bin/Debug/"
                // gives "/x/bin/Debug"; trimming first makes each step climb, giving "/x/bin".
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // Setting the working directory to the found root lets the relative script path
            // resolve, and the quotes keep a temp path with spaces as one argument.
            server = Process.Start(new ProcessStartInfo("python3", "stubs/exchange_server.py \"" + MailDirectory + "\"") { WorkingDirectory = root, UseShellExecute = false });
            // This polls up to 100 times at 200 ms, about 20 seconds. It returns as soon as a TCP
            // connection to port 443 succeeds and stops early if the server process has exited.
            for (int i = 0; i < 100 && !server.HasExited; i++)
            {
                try
                {
                    using (new TcpClient("localhost", 443))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new InvalidOperationException("The Exchange stand-in did not start.");
        }

        public void Dispose()
        {
            // Runs once, after every test in the Exchange collection has finished.
            server.Kill();
        }
    }

    /// <summary>
    /// As an xUnit collection fixture, one ExchangeStandIn is built before the first test in the
    /// collection and disposed after the last.
    /// </summary>
    [CollectionDefinition("Exchange")]
    public class ExchangeCollection : ICollectionFixture<ExchangeStandIn>
    {
    }

    /// <summary>
    /// Each test runs LogFileMailer365.exe as its users do, with a HOME of its own.
    /// </summary>
    [Collection("Exchange")]
    public class JobTests
    {
        private readonly ExchangeStandIn exchange;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh HOME.
        /// </summary>
        private readonly string home = NewFolder();

        public JobTests(ExchangeStandIn exchange)
        {
            this.exchange = exchange;
        }

        private string LogDirectory => Path.Combine(home, ".local", "share", "LogFileMailer365");

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        private string Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFileMailer365.exe");
            // Each argument, including the exe path, is wrapped in double quotes, so "a;;b" and
            // paths arrive as single arguments.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LC_ALL"] = "en_GB.UTF-8"; // day-first dates, as on many users' machines
            // Removing these makes folders derived from them fall back to HOME/.config and
            // HOME/.local/share, which WriteSettings and LogDirectory use.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process program = Process.Start(start))
            {
                // Closing stdin means a wait for Enter reads end of input instead of blocking the
                // test.
                program.StandardInput.Close();
                // Reading all output before WaitForExit avoids a deadlock when the child fills the
                // stdout pipe.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }

        private string LogFile(int lines)
        {
            string path = Path.Combine(home, "app.log");
            // LogFile(5) writes line1 through line5, one per line.
            File.WriteAllLines(path, Enumerable.Range(1, lines).Select(i => "line" + i));
            return path;
        }

        private string[] Mail(string owner, string folder)
        {
            string path = Path.Combine(exchange.MailDirectory, owner, folder);
            // Sorting by file name keeps messages in the order the assertions expect. A missing
            // folder gives an empty array, so Assert.Empty holds when nothing was sent.
            return Directory.Exists(path) ? Directory.GetFiles(path).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        [Fact]
        public void SixArgumentsSendEachPieceToEveryRecipientAndKeepTheTraceLogs()
        {
            Directory.CreateDirectory(LogDirectory);
            // The later assertion lists only four trace logs, so this earlier file must be gone
            // after the run.
            File.WriteAllText(Path.Combine(LogDirectory, "Earlier.log"), "from an earlier run");
            DateTime before = DateTime.UtcNow;

            // With five lines and a maximum of 2, the pieces are [1,2], [3,4] and [5], so there
            // are three messages. The empty entry between ";;" must not become a recipient.
            string output = Run("six-a@localhost;;six-b@localhost", LogFile(5), "Nightly", "six@localhost", "secret", "2");

            Assert.Contains("All e-mails were sent successfully.", output);
            foreach (string[] messages in new[] { Mail("six-a@localhost", "inbox"), Mail("six-b@localhost", "inbox"), Mail("six@localhost", "sentitems") })
            {
                Assert.Equal(3, messages.Length);
                Assert.EndsWith("\n\nline1\nline2\n", messages[0]);
                Assert.EndsWith("\n\nline3\nline4\n", messages[1]);
                Assert.EndsWith("\n\nline5\n", messages[2]);
                Assert.All(messages, m => Assert.StartsWith("From: six@localhost\nTo: six-a@localhost, six-b@localhost\nSubject: Nightly\n", m));
                // The fourth header line, index 3, holds the deferred time. It must fall about 60
                // seconds after the run started, checked from 59 seconds after start to 61 seconds
                // after the run ended.
                DateTime deferred = DateTime.Parse(messages[0].Split('\n')[3].Substring("X-Deferred-Send-Time: ".Length));
                Assert.InRange(deferred, before.AddSeconds(59), DateTime.UtcNow.AddSeconds(61));
            }
            Assert.Equal(new[] { "AutodiscoverRequest.log", "AutodiscoverResponse.log", "EwsRequest.log", "EwsResponse.log" },
                Directory.GetFiles(LogDirectory).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("<EMailAddress>six@localhost</EMailAddress>", File.ReadAllText(Path.Combine(LogDirectory, "AutodiscoverRequest.log")));
        }

        private void WriteSettings(string maxLinesLength)
        {
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "RecipientsUrls", "settings-a@localhost" }, { "FilePath", LogFile(4) }, { "Subject", "From settings" },
                { "UserUri", "settings@localhost" }, { "UserPassword", "secret" }, { "MaxLinesLength", maxLinesLength }
            };
            // This copies the shipped config and replaces each add element's value by its key. A
            // key missing from the dictionary throws KeyNotFoundException.
            XDocument settings = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFileMailer365.exe.config"));
            foreach (XElement setting in settings.Descendants("add"))
            {
                setting.SetAttributeValue("value", values[(string)setting.Attribute("key")]);
            }
            settings.Save(Path.Combine(Directory.CreateDirectory(Path.Combine(home, ".config", "LogFileMailer365")).FullName, "LogFileMailer365.exe.config"));
        }

        [Fact]
        public void NoArgumentsTakeTheSettingsFile()
        {
            WriteSettings("2");

            // Four lines with a maximum of 2 give two messages, the second holding line3 and
            // line4.
            Run();

            string[] messages = Mail("settings-a@localhost", "inbox");
            Assert.Equal(2, messages.Length);
            Assert.StartsWith("From: settings@localhost\nTo: settings-a@localhost\nSubject: From settings\n", messages[1]);
            Assert.EndsWith("\n\nline3\nline4\n", messages[1]);
        }

        [Fact]
        public void UserDataThatCannotBeReadStopsBeforeSending()
        {
            // "two" is not a number, so the settings file and the sixth argument below both carry
            // an unreadable maximum.
            WriteSettings("two");

            foreach (string output in new[] { Run(), Run("bad@localhost", LogFile(3), "Subject", "bad-sender@localhost", "secret", "two") })
            {
                Assert.DoesNotContain("Sending...", output);
                Assert.Contains("Press or select Enter...", output);
            }
        }

        [Fact]
        public void ACertificateWithChainAndNameErrorsIsRefused()
        {
            Auth.CertificateCallback.Initialize();

            // This calls the installed callback directly, with no certificate or chain and both
            // chain and name errors flagged, and expects a refusal.
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(this, null, null,
                SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void TooFewArgumentsShowTheUsageAndSendNothing()
        {
            // Three arguments is neither zero nor six.
            string output = Run("usage@localhost", LogFile(1), "Subject");

            Assert.Contains("Please, run program without parameters or input 6 parameters", output);
            Assert.Contains("Press or select Enter...", output);
            Assert.Empty(Mail("usage@localhost", "inbox"));
        }

        [Fact]
        public void AFileThatCannotBeReadIsLoggedAndNothingIsSent()
        {
            // The file is never created, so reading it fails and LogError.log must name it.
            Run("missing@localhost", Path.Combine(home, "missing.log"), "Subject", "missing-sender@localhost", "secret", "3");

            Assert.Contains("missing.log", File.ReadAllText(Path.Combine(LogDirectory, "LogError.log")));
            Assert.Empty(Mail("missing@localhost", "inbox"));
        }

        [Fact]
        public void ZeroMaxLinesSendsNothing()
        {
            // A maximum of 0 must send no message and must also log no error.
            Run("zero@localhost", LogFile(3), "Subject", "zero-sender@localhost", "secret", "0");

            Assert.Empty(Mail("zero@localhost", "inbox"));
            Assert.False(File.Exists(Path.Combine(LogDirectory, "LogError.log")));
        }
    }
}
