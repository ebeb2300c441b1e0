/*
 * Writes each message to the console, the Windows event log and a monthly text file, and for
 * errors also emails it when an SMTP server is configured. Every message first gets a bracketed
 * company tag taken from the Settings passed in. Each output step is wrapped on its own, so a
 * failure in one channel does not stop the others.
 */
using System;
using System.Text;
using System.Resources;
using System.Xml.XPath;
using System.Net.Mail;
using System.Net;
using System.Diagnostics;
using System.IO;
using Pelrivel;

namespace Pelrivel
{
    public class Logger
    {
        public Settings settings;
        
        public Logger(Settings s)
        {
            settings = s;
        }

        /// <summary>
        /// Cuts only when at least four characters would be saved. With a length of 12, a
        /// 15-character name stays unchanged and a 16-character one becomes its first 12 characters
        /// plus ..., 15 in all.
        /// </summary>
        public static string Truncate(string source, int length) {
            if (source.Length > length + 3) {
                source = source.Substring(0, length) + "...";
            }
            return source;
        }

        /// <summary>
        /// Text already starting with [ is returned as it is, so the two AppendToLog overloads that
        /// both call this add only one tag. The tag falls back from the company name to this
        /// Settings' company id and then to Core's CurrentCompany. Any exception, such as
        /// NoCompanySelectedException when no company is set, gives [ERROR] instead.
        /// </summary>
        public string PrependCaller(string logtext)
        { 
            if (!logtext.StartsWith("[")) 
            {
                try 
                {
                    string tag = "[" + Truncate(settings.GetUserCompanySetting("CompanyName").Value, 12) + "] ";
                    // An empty company name falls back to the company id.
                    if (tag == "[] ")
                    {
                        tag = "[" + settings.CurrentCompany + "] ";
                        if (tag == "[] ")
                        {
                            tag = "[" + Pelrivel.Core.Instance.CurrentCompany + "] ";
                        }
                    }
                    logtext = tag + logtext;
                }
                catch (Exception)
                {
                    logtext = "[ERROR] " + logtext;
                }
            }
            return logtext;
        }

        /// <summary>
        /// Registers the source under the custom log on first use, then writes through the static
        /// WriteEntry. A category of 0 selects the overload without a category.
        /// </summary>
        private void WriteToEventLog(string sEvent, EventLogEntryType type, int id, short category)
        {
            if (!EventLog.SourceExists(Constants.EVENTLOG_SOURCE))       
                EventLog.CreateEventSource(Constants.EVENTLOG_SOURCE, Constants.EVENTLOG_LOG);        

            EventLog log = new EventLog();        
            log.Source = Constants.EVENTLOG_SOURCE;        
            log.Log= Constants.EVENTLOG_LOG;

            if (category == 0)
            {
                EventLog.WriteEntry(Constants.EVENTLOG_SOURCE, sEvent, type, id);
            } else {
                EventLog.WriteEntry(Constants.EVENTLOG_SOURCE, sEvent, type, id, category);
            }
        }
                
        public void AppendToLog(string logtext)
        {
            AppendToLog(logtext, EventLogEntryType.Information);
        }

        public void AppendToLog(string logtext, EventLogEntryType type)
        {
            logtext = PrependCaller(logtext);
            AppendToLog(logtext, type, "0", 0);
        }
        
        /// <summary>
        /// id becomes the event id only if it is numeric text within the Int16 range; anything else
        /// is logged with id 0.
        /// </summary>
        public void AppendToLog(string logtext, EventLogEntryType type, string id, short category)
        {
            logtext = PrependCaller(logtext);
            Console.WriteLine(logtext);

            int converted_id = 0;

            try
            {
                converted_id = Convert.ToInt16(id);
            }
            catch (Exception) 
            { 
                // logging fails
            }

            try
            {
                WriteToEventLog(logtext, type, converted_id, category);
            }
            catch (Exception)
            {
                // logging fails
            }

            try
            {
                AppendFileLog(logtext);
            }
            catch (Exception) 
            { 
                // logging fails
            }
                
            // Only Error entries trigger email, and only when an SMTP server name is configured.
            if (type.Equals(EventLogEntryType.Error))
            {
                try
                {
                    if (settings.hasEmailSettings())
                    { 
                        // Send error email
                        SendErrorEmail(logtext);
                    }
                }
                catch (Exception)
                {
                    // email logging fails
                }
            }
        }

        /// <summary>
        /// Uses one file per month, named from the local date in the pattern log_yyyy_MM.txt. Each
        /// line starts with the local time in the sortable u format, which is not converted to UTC.
        /// </summary>
        public void AppendFileLog(string logtext)
        {
            string file = string.Format("log_{0}.txt", DateTime.Now.ToString("yyyy_MM"));
            using (StreamWriter w = File.AppendText(Path.Combine(Constants.APP_DATA_DIR, file)))
            {
                w.WriteLine("{0:u} - {1}", DateTime.Now, logtext);
            }
        }

        /// <summary>
        /// Reads the SMTP section from a fresh config.xml load rather than from the logger's
        /// Settings. It sends with a 10-second timeout and explicit credentials, then disposes both
        /// the client and the message. Exceptions reach AppendToLog, which swallows them.
        /// </summary>
        public void SendErrorEmail(string logtext)
        { 
            Settings settings = new Settings();
            VAkos.ConfigSetting smtpSettings = settings.conf.Settings["SMTP"];
            SmtpClient client = new SmtpClient();
            client.Port = smtpSettings["Port"].intValue;
            client.Host = smtpSettings["Server"].Value;
            client.EnableSsl = smtpSettings["Ssl"].boolValue;
            client.Timeout = 10000;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(smtpSettings["UserName"].Value, smtpSettings["Password"].Value);
            
            // The error email content
            string errorMessage = string.Format(@"Pelrivel Connector version {0} reported error:{1}{2:u} - {3}", Constants.VERSION, Environment.NewLine, DateTime.Now, logtext);

            MailMessage mail = new MailMessage(smtpSettings["SenderEmail"].Value, smtpSettings["RecipientEmail"].Value, "Pelrivel Connector error message", errorMessage);
            mail.BodyEncoding = UTF8Encoding.UTF8;
            using (client)
            using (mail)
            {
                client.Send(mail);
            }
        }
    }
}
