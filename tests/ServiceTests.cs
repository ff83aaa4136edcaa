/*
 * Runs the built service executable under mono-service and checks what it does with .eml files
 * dropped into a temporary queue: what the in-process Receiver accepts, what lands in the failed
 * directory and log, and what stays queued. xUnit makes a new instance per test, so the order is
 * constructor, test, then Dispose. StartServer must come before StartService, because the SMTP
 * settings embed server.Port. Dispose kills the service found through its lock file, restores
 * every file Place overwrote, stops the Receiver and deletes the work directory. Tests run one at
 * a time because they share the fixed settings and name-file paths.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorveVio.Tests
{
    /// <summary>
    /// Runs the built service under mono-service, as a user starts it, against an SMTP server on
    /// this machine. The settings files and the service-name file go where the service reads them;
    /// whatever stood there before is put back afterwards.
    /// </summary>
    public sealed class ServiceTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output directory, then into src/bin under the same
        /// configuration folder name. Example: a base of .../tests/bin/Debug/net8.0/ gives
        /// .../src/bin/Debug/net48.
        /// </summary>
        private static readonly string BuildDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48"));
        /// <summary>
        /// Default settings location, used when no name file is placed.
        /// </summary>
        private const string SettingsDir = "/usr/share/DorveVio/DorveVio";
        private const string NameFile = "/usr/lib/mono/4.5/QUARITIXEmailQueueServiceName.ini";

        /// <summary>
        /// Per-test directory holding the queue, the failed directory, the log and the mono-service
        /// lock file; Dispose deletes it all.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory("dorvevio").FullName;
        /// <summary>
        /// Path to its first contents, with null meaning the file did not exist, so Dispose can
        /// restore or delete it.
        /// </summary>
        private readonly Dictionary<string, string> replaced = new Dictionary<string, string>();
        private Receiver server;
        private string Queue => Path.Combine(work, "queue");
        private string Failed => Path.Combine(work, "failed");
        private string Log => Path.Combine(work, "log.txt");

        public ServiceTests()
        {
            Directory.CreateDirectory(Queue);
        }

        /// <summary>
        /// With a name file, the settings are placed in a directory named after its text, and the
        /// test expects the relay to work from there.
        /// </summary>
        [Theory]
        [InlineData(null, SettingsDir)]
        [InlineData("Renamed Queue", "/usr/share/DorveVio/VeltaRa Solutions Mass Mailing News")]
        public void RelaysQueuedMessagesAndLeavesOtherFiles(string serviceName, string settingsDir)
        {
            // The server greets late, so that the next ticks come while the first still connects.
            StartServer(greetMs: 2500);
            if (serviceName != null)
                Place(NameFile, serviceName + "\n");
            QueueMessage("a.eml", "alice@example.com", "First");
            QueueMessage("b.eml", "bob@example.com, Carol <carol@example.com>", "Second");
            // An empty .eml and a non-.eml file must survive every tick.
            File.WriteAllText(Path.Combine(Queue, "empty.eml"), "");
            File.WriteAllText(Path.Combine(Queue, "notes.txt"), "not mail");

            StartService("", "", settingsDir);

            WaitFor(() => server.Received.Count >= 2);
            // A one-second polling interval and the late greeting make ticks overlap, so a message
            // sent twice would show up here as a third entry.
            Thread.Sleep(1000);
            Assert.Equal(2, server.Received.Count);
            Assert.Contains(server.Received, m => m.StartsWith("alice@example.com\n") && m.Contains("Subject: First"));
            Assert.Contains(server.Received, m => m.StartsWith("bob@example.com,carol@example.com\n") && m.Contains("Subject: Second"));
            Assert.Equal(new[] { "empty.eml", "notes.txt" }, Directory.GetFiles(Queue).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void RefusedMessageIsLoggedAndSavedAsFailed()
        {
            StartServer();
            QueueMessage("bad.eml", "refused@example.com", "Refused");

            StartService("", "");

            // The failed copy keeps the queued file's base name with a .failed extension: bad.eml
            // becomes bad.failed.
            string failed = Path.Combine(Failed, "bad.failed");
            WaitFor(() => File.Exists(failed));
            Assert.Contains("Subject: Refused", File.ReadAllText(failed));
            Assert.Contains("Sender Email: sender@example.com", File.ReadAllText(Log));
            // 550 is the reply code the Receiver gives for the refused recipient; the log must
            // carry it.
            Assert.Contains("Error Code: 550", File.ReadAllText(Log));
            Assert.Empty(Directory.GetFiles(Queue));
        }

        // The password is stored as the README's openssl command makes it, or as plain text, which
        // Decrypt can't read and is then used as it stands. A refused login leaves the queue alone.
        [Theory]
        [InlineData("s3cret", true, true)]
        [InlineData("s3cret", false, true)]
        [InlineData("wrong", true, false)]
        public void AuthenticatedRelayUsesStoredPassword(string password, bool encrypted, bool accepted)
        {
            StartServer(user: "mailer", password: "s3cret");
            QueueMessage("auth.eml", "alice@example.com", "Authenticated");
            // openssl reads the password from stdin and prints single-line base64.
            string stored = encrypted ? Run("openssl", "enc -aes-256-cbc -pbkdf2 -a -A -pass pass:YOUR_PASSWORD_DECRYPTION_KEY", password) : password;

            StartService("", "<SMTPServerRequiredAuthentication>true</SMTPServerRequiredAuthentication>"
                + "<UserName>mailer</UserName><Password>" + stored + "</Password><AuthMethod>0</AuthMethod>");

            if (accepted)
            {
                WaitFor(() => server.Received.Count == 1);
                Assert.Empty(Directory.GetFiles(Queue));
            }
            else
            {
                // A second session shows a later tick retried the message rather than moving it to
                // failed.
                WaitFor(() => server.Sessions >= 2);
                Assert.Empty(server.Received);
                Assert.True(File.Exists(Path.Combine(Queue, "auth.eml")));
            }
        }

        [Fact]
        public void FreeEditionSendsOverTwoConnectionsAtMost()
        {
            // Holding each message 400 ms keeps sessions open long enough to overlap, so MostOpen
            // shows the real concurrency.
            StartServer(holdMs: 400);
            for (int i = 0; i < 6; i++)
                QueueMessage("m" + i + ".eml", "alice@example.com", "Message " + i);

            StartService("<MaxThreadCount>10</MaxThreadCount><SendsPerSession>10</SendsPerSession>", "");

            WaitFor(() => server.Received.Count == 6);
            // The cap is two connections even though MaxThreadCount is 10.
            Assert.Equal(2, server.MostOpen);
        }

        [Theory]
        [InlineData("console")]
        [InlineData("install,My Queue")]
        [InlineData("uninstall")]
        public void CommandsExitWithoutRunningTheService(string command)
        {
            // The whole command is quoted as one argument, for example "install,My Queue". Run
            // also requires exit code 0.
            string output = Run("mono", Path.Combine(BuildDir, "DorveVio.exe") + " \"" + command + "\"", "");
            Assert.DoesNotContain("mono-service", output);
        }

        private void QueueMessage(string name, string to, string subject)
        {
            File.WriteAllText(Path.Combine(Queue, name),
                "From: sender@example.com\r\nTo: " + to + "\r\nSubject: " + subject + "\r\n\r\nHello.\r\n");
        }

        private void StartServer(string user = null, string password = null, int holdMs = 0, int greetMs = 0)
        {
            server = new Receiver(user, password, holdMs, greetMs);
        }

        private void StartService(string settings, string smtpSettings, string settingsDir = SettingsDir)
        {
            // Extra settings go inside the Setting element. PollingInterval is 1.
            Place(Path.Combine(settingsDir, "QUARITIXEmailQueueSetting.xml"), "<Settings><Setting><QueueDirPath>" + Queue
                + "</QueueDirPath><QueueFailedDirPath>" + Failed + "</QueueFailedDirPath><EnableLogging>true</EnableLogging><LogFilePath>"
                + Log + "</LogFilePath><PollingInterval>1</PollingInterval>" + settings + "</Setting></Settings>");
            Place(Path.Combine(settingsDir, "QUARITIXEmailQueueSMTPSetting.xml"), "<Settings><Setting><ServerName>127.0.0.1</ServerName>"
                + "<PortNumber>" + server.Port + "</PortNumber><SendingMethod>0</SendingMethod>" + smtpSettings + "</Setting></Settings>");
            // -l names the lock file that Dispose reads the process id from, and -d sets the
            // working directory. The launcher exits while the service keeps running.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "-l:" + work + "/lock -d:" + work + " " + Path.Combine(BuildDir, "DorveVio.exe"));
            // Makes Mono match file paths without regard to case or separators.
            start.Environment["MONO_IOMAP"] = "all";
            Process.Start(start).WaitForExit();
        }

        private void Place(string path, string text)
        {
            // Only the first Place of a path records its contents, so repeated writes still
            // restore the original.
            if (!replaced.ContainsKey(path))
                replaced[path] = File.Exists(path) ? File.ReadAllText(path) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Runs a program to completion with the given stdin. It returns stdout followed by stderr
        /// and fails the test on a non-zero exit.
        /// </summary>
        private static string Run(string program, string arguments, string input)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing stdin lets programs that read to end of input, such as openssl, finish.
                process.StandardInput.Close();
                // Reading stderr while stdout is drained keeps either pipe from filling and
                // blocking the child.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// Polls every 100 ms and fails the test once 30 seconds have passed.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            string lockFile = Path.Combine(work, "lock");
            // The lock file exists only when mono-service started the service.
            if (File.Exists(lockFile))
            {
                Process service = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim()));
                // kill with no signal option sends SIGTERM.
                Run("kill", service.Id.ToString(), "");
                service.WaitForExit(10000);
            }
            foreach (KeyValuePair<string, string> file in replaced)
            {
                if (file.Value == null)
                    File.Delete(file.Key);
                else
                    File.WriteAllText(file.Key, file.Value);
            }
            // The null check covers a test that never started a server.
            server?.Stop();
            Directory.Delete(work, true);
        }

        /// <summary>
        /// An SMTP server on 127.0.0.1 that refuses the recipient "refused", requires a login when
        /// given a user, greets no session before greetMs after the first, holds each message
        /// holdMs and counts the sessions open at once.
        /// </summary>
        private sealed class Receiver : MessageStore
        {
            /// <summary>
            /// Also serves as the lock guarding MostOpen and greetAt.
            /// </summary>
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            private readonly int holdMs;
            private int open;
            /// <summary>
            /// Set once, at the first session. Every session created before then waits for it. With
            /// greetMs 2500, sessions opened at 0 s and 1 s are both greeted at 2.5 s.
            /// </summary>
            private DateTime greetAt;

            public Receiver(string user, string password, int holdMs, int greetMs)
            {
                this.holdMs = holdMs;
                // Port 0 lets the system pick a free loopback port, which the server then binds
                // again.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                ISmtpServerOptions options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(endpoint =>
                    endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AuthenticationRequired(user != null).AllowUnsecureAuthentication()).Build();
                SmtpServer.ComponentModel.ServiceProvider services = new SmtpServer.ComponentModel.ServiceProvider();
                services.Add(this);
                // Rejects any recipient whose local part is "refused", whatever the domain.
                services.Add(new DelegatingMailboxFilter((IMailbox to, IMailbox from) => to.User != "refused"));
                // With a null user, no login is required.
                services.Add(new DelegatingUserAuthenticator((name, secret) => name == user && secret == password));
                SmtpServer.SmtpServer server = new SmtpServer.SmtpServer(options, services);
                server.SessionCreated += (sender, e) =>
                {
                    Interlocked.Increment(ref Sessions);
                    // Sessions counts every session ever opened, while open counts those open now,
                    // and MostOpen keeps the peak of open.
                    int now = Interlocked.Increment(ref open);
                    lock (stop)
                    {
                        MostOpen = Math.Max(MostOpen, now);
                        if (greetAt == default)
                            greetAt = DateTime.UtcNow.AddMilliseconds(greetMs);
                    }
                    // Raised before the greeting, on the loop that accepts the connections.
                    TimeSpan wait = greetAt - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero)
                        Thread.Sleep(wait);
                };
                server.SessionCompleted += (sender, e) => Interlocked.Decrement(ref open);
                server.StartAsync(stop.Token);
            }

            public int Port { get; }
            public int MostOpen { get; private set; }
            public int Sessions;
            public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

            public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
                ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // Delays the acknowledgement by holdMs. Each Received entry is the comma-joined
                // recipients, a newline, then the raw message.
                await Task.Delay(holdMs, cancellationToken);
                Received.Enqueue(string.Join(",", transaction.To.Select(to => to.AsAddress())) + "\n" + Encoding.UTF8.GetString(buffer.ToArray()));
                return SmtpResponse.Ok;
            }

            // Not Dispose: the server disposes its message store at the end of each session.
            public void Stop()
            {
                stop.Cancel();
            }
        }
    }
}
