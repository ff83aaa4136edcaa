/*
 * Runs as a Windows service that regularly empties a folder of .eml files and passes them to a
 * MailBee Smtp client for sending. OnStart finds the settings files through an optional
 * service-name file, reads queue, logging and SMTP options from two XML files into fields, applies
 * edition limits in GetLicense, and then starts a timer. Each tick goes through timeElapsed into
 * SendTheEmail, which builds a client from those fields, queues and deletes each loadable .eml
 * file, and starts sending. Failed sends reach mail_MessageNotSent, which can log them and save a
 * copy into the failed folder.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.ComponentModel;
using MailBee;
using MailBee.Mime;
using MailBee.SmtpMail;
using QUARITIXMailQueueController;
using System.Windows.Forms;

namespace DorveVio {
    public partial class EmailSenderService : ServiceBase {
        bool EnableLogging;
        /// <summary>
        /// Seconds to pause between connections, turned into milliseconds for PauseInterval in
        /// SendTheEmail, so 3 becomes 3000.
        /// </summary>
        int connectionDelay;
        bool RemoveXSenderReceiver;
        bool DeleteUnsentMessages;
        bool SMTPServerRequiredAuthentication;
        bool SMTPServerIsSSL;
        /// <summary>
        /// 0 relays through the configured SMTP server. Any other value makes SendTheEmail use the
        /// machine's detected DNS servers instead.
        /// </summary>
        int SendingMethod;
        int AuthMethod;
        /// <summary>
        /// 1 selects STARTTLS and any other value starts TLS on connect. It is read only when both
        /// authentication and SSL are enabled.
        /// </summary>
        int SSLMode;
        
        private string SMTPSettingFileName = "";
        
        
        private string settingFileName = "";
        private string QueueDirPath = "";
        private string QueueFailedDirPath = "";
        private string LogFilePath = @"C:\mmq_log.txt";
        /// <summary>
        /// Holds seconds while the settings are read. OnStart then overwrites it with milliseconds
        /// before setting the timer interval.
        /// </summary>
        private int PollingInterval = 5; //seconds
        /// <summary>
        /// Used as the SMTP server's MaxConnectionCount. GetLicense caps it at 2 in the free
        /// edition.
        /// </summary>
        private int SendsPerSession = 30;
        private int MaxThreadCount = 1;
        /// <summary>
        /// Seconds, multiplied by 1000 for the server Timeout, so 5 gives 5000 ms.
        /// </summary>
        private int Timeout = 5;
        //smtp setting
      
        private string SMTPServerName = "";
        private string DomainName = "";
        private int PortNumber = 25;
        private string UserName = "";
        private string Password = "";
        private System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// 0 while idle and 1 while a tick is sending. It is only changed through
        /// Interlocked.Exchange, so overlapping timer threads can't both enter SendTheEmail.
        /// </summary>
        private int _ticking;
        
        
        public EmailSenderService()
        {
            InitializeComponent();
        }
        
        protected override void OnStart(string[] args)
        {
            // An exception at any point here leaves the remaining fields at their initial values
            // and skips GetLicense. The timer below is still started.
            try
            {
                #region set file paths 
                //check if the service name is changed
                string serviceNameSettingFile = System.Windows.Forms.Application.StartupPath + "\\QUARITIXEmailQueueServiceName.ini";
                string serviceName = "VeltaRa Message Queue Manager";
                // Without this file the default name is kept, so the first pair of setting paths
                // is chosen.
                if (File.Exists(serviceNameSettingFile))
                {
                    using (StreamReader sr = new StreamReader(serviceNameSettingFile))
                    {
                        serviceName = sr.ReadToEnd().Trim();
                    }
                }

                // The default name puts both XML files one folder above CommonAppDataPath. Any
                // other name looks two folders up, inside a fixed subfolder.
                if (serviceName == "VeltaRa Message Queue Manager")
                {
                    settingFileName = System.Windows.Forms.Application.CommonAppDataPath + @"\..\QUARITIXEmailQueueSetting.xml";
                    SMTPSettingFileName = System.Windows.Forms.Application.CommonAppDataPath + @"\..\QUARITIXEmailQueueSMTPSetting.xml";
                }
                else
                {
                    settingFileName = System.Windows.Forms.Application.CommonAppDataPath + @"\..\..\VeltaRa Solutions Mass Mailing News\QUARITIXEmailQueueSetting.xml";
                    SMTPSettingFileName = System.Windows.Forms.Application.CommonAppDataPath + @"\..\..\VeltaRa Solutions Mass Mailing News\QUARITIXEmailQueueSMTPSetting.xml";
                }

                #endregion

                // The SMTP file is read only when this file exists. If this file is absent, every
                // option keeps its field initializer.
                if (File.Exists(settingFileName))
                {
                    System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
                    xdoc.Load(settingFileName);

                    // Only the children of the first child of the root element are read.
                    // Unrecognised element names are ignored.
                    for (int i = 0; i < xdoc.DocumentElement.ChildNodes[0].ChildNodes.Count; i++)
                    {
                        string nodeName = xdoc.DocumentElement.ChildNodes[0].ChildNodes[i].Name;
                        string nodeValue = xdoc.DocumentElement.ChildNodes[0].ChildNodes[i].InnerText;
                        switch (nodeName)
                        {
                            case "QueueDirPath":
                                QueueDirPath = nodeValue;
                                break;
                            case "QueueFailedDirPath":
                                QueueFailedDirPath = nodeValue;
                                break;
                            case "EnableLogging":
                                // TryParse writes false or 0 when the text doesn't parse. For
                                // example, a PollingInterval of "abc" becomes 0, and the timer
                                // then falls back to 5000 ms.
                                bool.TryParse(nodeValue, out EnableLogging);
                                break;
                            case "LogFilePath":
                                LogFilePath = nodeValue;
                                break;
                            case "PollingInterval":
                                Int32.TryParse(nodeValue, out PollingInterval);
                                break;
                            case "DelayBetweenConnections":
                                Int32.TryParse(nodeValue, out connectionDelay);
                                break;
                            case "SendsPerSession":
                                Int32.TryParse(nodeValue, out SendsPerSession);
                                break;
                            case "MaxThreadCount":
                                Int32.TryParse(nodeValue, out MaxThreadCount);
                                break;
                            case "RemoveXSenderReceiver":
                                bool.TryParse(nodeValue, out RemoveXSenderReceiver);
                                break;
                            case "DeleteUnsentMessages":
                                bool.TryParse(nodeValue, out DeleteUnsentMessages);
                                break;
                            case "Timeout":
                                Int32.TryParse(nodeValue, out Timeout);
                                break;
                        }
                    }
                    //Start SMTPServerSetting
                    xdoc = new System.Xml.XmlDocument();
                    // A missing SMTP file makes Load throw. The outer catch then leaves all SMTP
                    // fields at their defaults and skips GetLicense.
                    xdoc.Load(SMTPSettingFileName);

                    for (int i = 0; i < xdoc.DocumentElement.ChildNodes[0].ChildNodes.Count; i++)
                    {
                        string nodeName = xdoc.DocumentElement.ChildNodes[0].ChildNodes[i].Name;
                        string nodeValue = xdoc.DocumentElement.ChildNodes[0].ChildNodes[i].InnerText;
                        switch (nodeName)
                        {
                            case "ServerName":
                                SMTPServerName = nodeValue;
                                break;
                            case "SMTPServerRequiredAuthentication":
                                bool.TryParse(nodeValue, out SMTPServerRequiredAuthentication);
                                break;
                            case "SMTPServerIsSSL":
                                bool.TryParse(nodeValue, out SMTPServerIsSSL);
                                break;
                            case "SSLMode":
                                Int32.TryParse(nodeValue, out SSLMode);
                                break;
                            case "DomainName":
                                DomainName = nodeValue;
                                break;
                            case "PortNumber":
                                Int32.TryParse(nodeValue, out PortNumber);
                                break;
                            case "UserName":
                                UserName = nodeValue;
                                break;
                            case "Password":
                                // An empty value stays empty. If decryption throws, Password keeps
                                // the text exactly as it was read.
                                try
                                {
                                    Password = nodeValue;
                                    if (Password != String.Empty)
                                        Password = QUARITIXStringAndFileCrypto.Decrypt(Password, "YOUR_PASSWORD_DECRYPTION_KEY");
                                }
                                catch (Exception e) { }
                                break;
                            case "SendingMethod":
                                Int32.TryParse(nodeValue, out SendingMethod);
                                break;
                            case "AuthMethod":
                                Int32.TryParse(nodeValue, out AuthMethod);
                                break;
                        }
                    }
                    //end SMTPServerSetting
                }
                // Called after the settings are read, so the edition caps apply to the configured
                // values.
                this.GetLicense();
            }
            catch (Exception e)
            {
                
            }
            if (this.PollingInterval > 0)
            {
                // Seconds to milliseconds, for example 5 becomes 5000. A value of zero or less
                // takes the 5000 ms branch.
                PollingInterval *= 1000;
                _timer.Interval = PollingInterval;
                
            }
            else
            {
                _timer.Interval = 5000;
            }
            // Elapsed is raised on a thread-pool thread every interval. timeElapsed skips a tick
            // while an earlier SendTheEmail call is still running.
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timeElapsed);
            _timer.Start();
            
        }
        /// <summary>
        /// Looks up the machine's CPU id and asks the license validator whether the free edition is
        /// in use. If it is, MaxThreadCount and SendsPerSession are each lowered to at most 2, so
        /// 30 sends per session becomes 2.
        /// </summary>
        private void GetLicense()
        {
            
            #region Get License
            string CPUId = "";
            try
            {
                
                CPUId = new AppAddInManager.GetComputerID().getCPUID();
            }
            catch (Exception e)
            {
                // The validator is still called with this placeholder id when the id lookup fails.
                CPUId = "Error";
            }
            // If the license check throws, the configured limits stay uncapped.
            try
            {
                QUARITIXAddInManager.ValidateAppLicense vlicense = new QUARITIXAddInManager.ValidateAppLicense();
                if (vlicense.AppEditionIsFree(CPUId))
                {
                    if (MaxThreadCount > 2)
                    {
                        MaxThreadCount = 2;
                    }
                    if (SendsPerSession > 2)
                    {
                        SendsPerSession = 2;
                    }
                }
            }
            catch (Exception e)
            {
            }
            #endregion
        }
        private void timeElapsed(object sender, System.Timers.ElapsedEventArgs args)
        {
            // Exchange stores 1 and returns the old value. An old value of 1 means an earlier tick
            // is still inside SendTheEmail, so this tick does nothing.
            if (System.Threading.Interlocked.Exchange(ref _ticking, 1) == 1)
                return;
            try
            {
                this.SendTheEmail();
            }
            catch (Exception e)
            {
                // An exception escaping SendTheEmail stops the whole service through the service
                // controller, using this instance's ServiceName.
                ServiceController controller = new ServiceController(this.ServiceName);
                controller.Stop();
            }
            finally
            {
                // Clearing the flag in finally lets later ticks run even after an exception.
                System.Threading.Interlocked.Exchange(ref _ticking, 0);
            }
        }

        /// <summary>
        /// Each tick queues every .eml file in the queue folder that loads as a message and starts
        /// sending without waiting for the result.
        /// </summary>
        private void SendTheEmail() {
            try {
                
                // A missing queue folder stops the timer, so no more ticks happen in this run of
                // the service.
                if (!Directory.Exists(QueueDirPath))
                {
                    
                    _timer.Stop();
                    _timer.Enabled = false;
                    return;
                }

                string[] fileEntries = Directory.GetFiles(@QueueDirPath);

                // An empty folder returns before any client is created or connected.
                if (fileEntries.Length < 1) {
                    return;
                }
                Global.LicenseKey = "YOUR_MAILBEE_LICENSE_KEY";
                Smtp SMTPClient = new Smtp();
                int totalMail;
                
                // Method 0 sets up one explicit SMTP server with the handlers, limits, credentials
                // and TLS options below.
                if (SendingMethod == 0)
                {
                    #region smtp method
                    SMTPClient.MessageSent += new SmtpMessageSentEventHandler(mail_MessageSent);

                    SMTPClient.MessageNotSent += new SmtpMessageNotSentEventHandler(mail_MessageNotSent);


                    SmtpServer SmServer = new SmtpServer();
                    SmServer.PauseInterval = connectionDelay * 1000;
                    SmServer.Name = SMTPServerName;

                    SmServer.MaxConnectionCount = SendsPerSession;
                    // A port of 0 is replaced by 25, and the field keeps 25 for later ticks.
                    if (PortNumber == 0)
                        PortNumber = 25;
                    SmServer.Port = PortNumber;
                    SmServer.Timeout = Timeout * 1000;
                    if (RemoveXSenderReceiver) {
                        SMTPClient.Message.XMailer = null;
                    }
                    // Credentials, TLS mode and auth method are only applied when the server needs
                    // authentication. Without it, SMTPServerIsSSL has no effect.
                    if (SMTPServerRequiredAuthentication)
                    {

                        SmServer.AccountName = UserName;
                        SmServer.Password = Password;


                        if (SMTPServerIsSSL)
                        {
                            if (SSLMode == 1)
                            {
                                // SSLMode 1 upgrades a plain connection with STARTTLS. Every other
                                // value negotiates TLS as soon as it connects.
                                SmServer.SslMode = MailBee.Security.SslStartupMode.UseStartTls;
                            }
                            else
                            {
                                SmServer.SslMode = MailBee.Security.SslStartupMode.OnConnect;
                            }
                            SmServer.SslProtocol = MailBee.Security.SecurityProtocol.Auto;
                        }

                        SmServer.AuthMethods = GetAuthenticationMethod(AuthMethod);
                        SmServer.AuthOptions = AuthenticationOptions.PreferSimpleMethods;
                    }
                    SMTPClient.SmtpServers.Add(SmServer);

                    #endregion
                }
                else {
                    // Without a relay server, the client relies on the DNS servers detected on
                    // this machine.
                    SMTPClient.DnsServers.Autodetect();
                }

                SMTPClient.MaxThreadCount = MaxThreadCount;
                // Connect runs before any job is added. Jobs are only queued in the loop below.
                SMTPClient.Connect();
                totalMail = 0;

                // The folder is listed again, so files that arrived after the emptiness check are
                // included.
                string[] arrayOfAllFiles = Directory.GetFiles(@QueueDirPath);

                foreach ( string emlfile in arrayOfAllFiles)
                {
                    FileInfo fi = new FileInfo(emlfile);
                    // The extension is lower-cased first, so ".EML" also matches. All other files
                    // are left untouched.
                    if (fi.Extension.ToLower() == ".eml")
                    {
                        // A file that can't be loaded, for example one still being written,
                        // stays in the folder for a later tick.
                        try
                        {
                            // The client's single Message object is reloaded for each file. AddJob
                            // must follow right after the load so it picks up this file's content.
                            SMTPClient.Message.LoadMessage(emlfile);
                        }
                        catch
                        {
                            continue;
                        }
                        // The file path is passed as the job tag, and mail_MessageNotSent reads it
                        // back as e.Tag to name the failed copy. The sender address is taken from
                        // the message's From header.
                        SMTPClient.AddJob(emlfile, SMTPClient.Message.From.Email, null);
                        totalMail++;
                        //delete this file
                        try
                        {
                            // The file is deleted as soon as it is queued, before it is sent. A
                            // failed send is therefore saved from e.MailMessage, not from the
                            // original file. A file that can't be deleted stays in the folder.
                            File.Delete(emlfile);
                        }
                        catch { }
                    }
                }
                SMTPClient.BeginSendJobs(null, null);
            }
            catch (Exception e) {
            }
        }

        private void sendEmailsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        /// <summary>
        /// Maps the stored AuthMethod number to a MailBee method: 0 is Auto, 1 Plain, 2 Login, 3
        /// CRAM-MD5, 4 NTLM and 5 Digest-MD5. Any other number, for example 9, gives Auto.
        /// </summary>
        private MailBee.AuthenticationMethods GetAuthenticationMethod(int authMethodID)
       {
           MailBee.AuthenticationMethods sMethod = MailBee.AuthenticationMethods.Auto;
            switch (authMethodID)
            {
                    
                case 0:
                    sMethod = MailBee.AuthenticationMethods.Auto;
                    break;
                case 1:
                    sMethod = MailBee.AuthenticationMethods.SaslPlain;
                    break;
                case 2:
                    sMethod = MailBee.AuthenticationMethods.SaslLogin;
                    break;
                case 3:
                    sMethod = MailBee.AuthenticationMethods.SaslCramMD5;
                    break;
                case 4:
                    sMethod = MailBee.AuthenticationMethods.SaslNtlm;
                    break;
                case 5:
                    sMethod = MailBee.AuthenticationMethods.SaslDigestMD5;
                    break;
                default:
                    sMethod = MailBee.AuthenticationMethods.Auto;
                    break;
            }
            return sMethod;
               
        }

        /// <summary>
        /// Maps 1 to SSL 2, 2 to SSL 3 and 3 to TLS 1. The value 0 and any other number give Auto.
        /// </summary>
        private MailBee.Security.SecurityProtocol GetSSLProtocol(int sslProtocolID)
        {
            MailBee.Security.SecurityProtocol sProtocol = MailBee.Security.SecurityProtocol.Auto;
            switch (sslProtocolID)
            {
                    
                case 0:
                    sProtocol = MailBee.Security.SecurityProtocol.Auto;
                    break;
                case 1:
                    sProtocol = MailBee.Security.SecurityProtocol.Ssl2;
                    break;
                case 2:
                    sProtocol = MailBee.Security.SecurityProtocol.Ssl3;
                    break;
                case 3:
                    sProtocol = MailBee.Security.SecurityProtocol.Tls1;
                    break;
                default:
                    sProtocol = MailBee.Security.SecurityProtocol.Auto;
                    break;
            }
            return sProtocol;
               
        }

        /// <summary>
        /// Runs for each job the client reports as not sent. It optionally appends the reason to
        /// the log file, then saves the message into the failed folder unless DeleteUnsentMessages
        /// is set. Any exception is swallowed, so one bad message can't disturb the others.
        /// </summary>
        private void mail_MessageNotSent(object sender, SmtpMessageNotSentEventArgs e)
        {
            try
            {

                if (EnableLogging)
                {
                    try
                    {
                        // Opened in append mode, so each failure adds a block after the earlier
                        // ones.
                        using (StreamWriter sw = new StreamWriter(LogFilePath, true))
                        {
                            sw.WriteLine("Sender Email: " + e.ActualSenderEmail + "\n\r");
                            sw.WriteLine("Message: " + e.Reason.Message + "\n\r");
                            sw.WriteLine("Help Link: " + e.Reason.HelpLink + "\n\r");
                            sw.WriteLine("Stack Trace: " + e.Reason.StackTrace + "\n\r");
                            sw.WriteLine("Error Code: " + e.Reason.ErrorCode + "\n\r");

                        }
                    }
                    catch (Exception ex) { }
                }



                if (!DeleteUnsentMessages)
                {
                    // The queue folder is created before the failed folder, in case the failed
                    // folder sits inside it.
                    if (!Directory.Exists(@QueueFailedDirPath))
                    {
                        if (!Directory.Exists(@QueueDirPath))
                        {
                            Directory.CreateDirectory(@QueueDirPath);
                        }
                        Directory.CreateDirectory(@QueueFailedDirPath);
                    }
                    FileInfo fi = new FileInfo(@e.Tag);

                    
                    // The original file name keeps its stem and swaps its extension, so
                    // "C:\queue\a1.eml" is saved as "a1.failed" in QueueFailedDirPath.
                    e.MailMessage.SaveMessage(@QueueFailedDirPath + @"\" + fi.Name.Replace(fi.Extension, ".failed"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Nothing is done on success, because the queued file was already deleted when its job was
        /// added.
        /// </summary>
        private void mail_MessageSent(object sender, SmtpMessageSentEventArgs e)
        {
        }
        protected override void OnStop()
        {
        }
    }
}
