// Stand-in for the commercial MailBee.NET SMTP component, which no registry serves. It holds only
// the members that the service calls and hands the work on to MailKit/MimeKit and DnsClient.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailBee.Mime;
using MailBee.Security;
using MimeKit;

namespace MailBee
{
    public static class Global
    {
        // Stored only: the stand-in has no key check of its own.
        public static string LicenseKey { get; set; }
    }

    public enum AuthenticationMethods { Auto, SaslPlain, SaslLogin, SaslCramMD5, SaslNtlm, SaslDigestMD5 }

    public enum AuthenticationOptions { PreferSimpleMethods = 1 }

    /// <summary>
    /// Why a message was not sent: the server's message, and its reply code as ErrorCode.
    /// </summary>
    public class MailBeeException : Exception
    {
        public MailBeeException(Exception reason) : base(reason.Message, reason)
        {
            SmtpCommandException refusal = reason as SmtpCommandException;
            if (refusal != null)
                ErrorCode = (int)refusal.StatusCode;
        }

        public int ErrorCode { get; private set; }
    }
}

namespace MailBee.Security
{
    // The default value, 0, means no TLS.
    public enum SslStartupMode { OnConnect = 1, UseStartTls }

    // Auto leaves the protocol to the system, and it is the only value the service sets.
    public enum SecurityProtocol { Auto, Ssl2, Ssl3, Tls1 }
}

namespace MailBee.Mime
{
    public class EmailAddress
    {
        public EmailAddress(string email)
        {
            Email = email;
        }

        public string Email { get; private set; }
    }

    public class MailMessage
    {
        internal MimeMessage Mime = new MimeMessage();
        private bool noXMailer;

        public EmailAddress From
        {
            get
            {
                MailboxAddress from = Mime.From.Mailboxes.FirstOrDefault();
                return new EmailAddress(from == null ? string.Empty : from.Address);
            }
        }

        // Null removes the X-Mailer header, also from the messages loaded after.
        public string XMailer
        {
            get { return Mime.Headers[HeaderId.XMailer]; }
            set
            {
                noXMailer = value == null;
                if (value == null)
                    Mime.Headers.Remove(HeaderId.XMailer);
                else
                    Mime.Headers[HeaderId.XMailer] = value;
            }
        }

        // Each load makes a new message, so a job added before keeps the one it was given.
        public void LoadMessage(string path)
        {
            Mime = MimeMessage.Load(path);
            if (noXMailer)
                Mime.Headers.Remove(HeaderId.XMailer);
        }

        public void SaveMessage(string path)
        {
            Mime.WriteTo(path);
        }
    }
}

namespace MailBee.SmtpMail
{
    public delegate void SmtpMessageSentEventHandler(object sender, SmtpMessageSentEventArgs e);

    public delegate void SmtpMessageNotSentEventHandler(object sender, SmtpMessageNotSentEventArgs e);

    public class SmtpMessageSentEventArgs : EventArgs
    {
    }

    public class SmtpMessageNotSentEventArgs : EventArgs
    {
        public string ActualSenderEmail { get; internal set; }
        public string Tag { get; internal set; }
        public MailMessage MailMessage { get; internal set; }
        public MailBeeException Reason { get; internal set; }
    }

    public class SmtpServer
    {
        public string Name { get; set; }
        public int Port { get; set; } = 25;
        public int Timeout { get; set; }
        public int PauseInterval { get; set; }
        public int MaxConnectionCount { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }
        public SslStartupMode SslMode { get; set; }
        public SecurityProtocol SslProtocol { get; set; }
        public AuthenticationMethods AuthMethods { get; set; }
        public AuthenticationOptions AuthOptions { get; set; }
    }

    /// <summary>
    /// The name servers of this machine, for direct delivery to each domain's mail exchanger.
    /// </summary>
    public class DnsServerCollection
    {
        private LookupClient lookup;

        public void Autodetect()
        {
            lookup = new LookupClient();
        }

        // The exchanger with the lowest preference, or the domain itself when it has none.
        internal string FindExchanger(string domain)
        {
            MxRecord best = lookup.Query(domain, QueryType.MX).Answers.MxRecords().OrderBy(mx => mx.Preference).FirstOrDefault();
            return best == null ? domain : best.Exchange.Value.TrimEnd('.');
        }
    }

    public class Smtp
    {
        private class Job
        {
            public string Tag;
            public string Sender;
            public MailMessage Message;
            public List<MailboxAddress> Recipients;
        }

        private readonly ConcurrentQueue<Job> jobs = new ConcurrentQueue<Job>();
        private readonly object pauseLock = new object();
        private int connectionCount;
        private SmtpClient firstClient;

        public event SmtpMessageSentEventHandler MessageSent;
        public event SmtpMessageNotSentEventHandler MessageNotSent;

        public MailMessage Message { get; } = new MailMessage();
        public List<SmtpServer> SmtpServers { get; } = new List<SmtpServer>();
        public DnsServerCollection DnsServers { get; } = new DnsServerCollection();
        public int MaxThreadCount { get; set; } = 1;

        /// <summary>
        /// Opens the first connection to the added server and throws when it can't. Direct
        /// delivery has no server to open here.
        /// </summary>
        public void Connect()
        {
            if (SmtpServers.Count > 0)
                firstClient = Open();
        }

        /// <summary>
        /// Keeps the message as it is now. Null recipients: the message's To, Cc and Bcc.
        /// </summary>
        public void AddJob(string tag, string senderEmail, string recipients)
        {
            MailMessage message = new MailMessage { Mime = Message.Mime };
            IEnumerable<MailboxAddress> to = recipients != null ? InternetAddressList.Parse(recipients).Mailboxes
                : message.Mime.To.Mailboxes.Concat(message.Mime.Cc.Mailboxes).Concat(message.Mime.Bcc.Mailboxes);
            jobs.Enqueue(new Job { Tag = tag, Sender = senderEmail, Message = message, Recipients = to.ToList() });
        }

        /// <summary>
        /// Returns at once. The jobs go out over as many connections at once as MaxThreadCount and
        /// the server's MaxConnectionCount allow, each sending job after job until none is left.
        /// </summary>
        public IAsyncResult BeginSendJobs(AsyncCallback callback, object state)
        {
            int count = SmtpServers.Count > 0 ? Math.Min(MaxThreadCount, SmtpServers[0].MaxConnectionCount) : MaxThreadCount;
            Thread[] workers = new Thread[Math.Max(1, count)];
            for (int i = 0; i < workers.Length; i++)
            {
                SmtpClient client = i == 0 ? firstClient : null;
                workers[i] = new Thread(() => SendJobs(client));
                workers[i].Start();
            }
            Task sending = Task.Factory.StartNew(delegate
            {
                foreach (Thread worker in workers)
                    worker.Join();
            }, state);
            if (callback != null)
                sending.ContinueWith(done => callback(done));
            return sending;
        }

        private void SendJobs(SmtpClient client)
        {
            Job job;
            while (jobs.TryDequeue(out job))
            {
                try
                {
                    if (SmtpServers.Count == 0)
                    {
                        SendDirect(job);
                    }
                    else
                    {
                        if (client == null || !client.IsConnected)
                            client = Open();
                        client.Send(job.Message.Mime, new MailboxAddress(string.Empty, job.Sender), job.Recipients);
                    }
                    MessageSent?.Invoke(this, new SmtpMessageSentEventArgs());
                }
                catch (Exception e)
                {
                    MessageNotSent?.Invoke(this, new SmtpMessageNotSentEventArgs { ActualSenderEmail = job.Sender, Tag = job.Tag, MailMessage = job.Message, Reason = new MailBeeException(e) });
                }
            }
            if (client != null && client.IsConnected)
                client.Disconnect(true);
        }

        private void SendDirect(Job job)
        {
            foreach (IGrouping<string, MailboxAddress> domain in job.Recipients.GroupBy(r => r.Domain, StringComparer.OrdinalIgnoreCase))
            {
                using (SmtpClient client = new SmtpClient())
                {
                    client.Connect(DnsServers.FindExchanger(domain.Key), 25, SecureSocketOptions.None);
                    client.Send(job.Message.Mime, new MailboxAddress(string.Empty, job.Sender), domain);
                    client.Disconnect(true);
                }
            }
        }

        // PauseInterval ms pass before each new connection after the first.
        private SmtpClient Open()
        {
            SmtpServer server = SmtpServers[0];
            lock (pauseLock)
            {
                if (connectionCount++ > 0)
                    Thread.Sleep(server.PauseInterval);
            }
            SmtpClient client = new SmtpClient();
            client.Timeout = server.Timeout;
            try
            {
                SecureSocketOptions tls = server.SslMode == SslStartupMode.OnConnect ? SecureSocketOptions.SslOnConnect
                    : server.SslMode == SslStartupMode.UseStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
                client.Connect(server.Name, server.Port, tls);
                if (!string.IsNullOrEmpty(server.AccountName))
                    LogIn(client, server);
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        // Auto takes the best mechanism that the server offers.
        private static void LogIn(SmtpClient client, SmtpServer server)
        {
            NetworkCredential credentials = new NetworkCredential(server.AccountName, server.Password);
            switch (server.AuthMethods)
            {
                case AuthenticationMethods.SaslPlain:
                    client.Authenticate(new SaslMechanismPlain(credentials));
                    break;
                case AuthenticationMethods.SaslLogin:
                    client.Authenticate(new SaslMechanismLogin(credentials));
                    break;
                case AuthenticationMethods.SaslCramMD5:
                    client.Authenticate(new SaslMechanismCramMd5(credentials));
                    break;
                case AuthenticationMethods.SaslNtlm:
                    client.Authenticate(new SaslMechanismNtlm(credentials));
                    break;
                case AuthenticationMethods.SaslDigestMD5:
                    client.Authenticate(new SaslMechanismDigestMd5(credentials));
                    break;
                default:
                    client.Authenticate(credentials);
                    break;
            }
        }
    }
}
