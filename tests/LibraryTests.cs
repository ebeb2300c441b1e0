/*
 * Tests the library's logging, error mail, settings parsing, text helpers, invoice-number logging
 * and WMI lookup. Log output is checked in three places: the console through Env.Logged, the
 * month's log file in the app data folder, and an event log that Mono keeps as files under the
 * folder named in MONO_EVENTLOG_TYPE. Each test that changes process-wide state, the environment
 * variable or the SMTP settings, puts it back in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Pelrivel;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        static string FileLog()
        {
            // The quoted parts are literal, so only the year and month are formatted, as
            // log_yyyy_MM.txt.
            return File.ReadAllText(Path.Combine(Constants.APP_DATA_DIR, DateTime.Now.ToString("'log_'yyyy_MM'.txt'")));
        }

        static string EventLog(string folder)
        {
            // Every file below the folder, at any depth, joined into one string.
            return string.Concat(Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        [Fact]
        public void AppendToLogWritesConsoleFileAndEventLog()
        {
            string events = Path.Combine(Env.Dir, "events"), text = "entry " + Guid.NewGuid();
            var log = new Logger(new Settings(Env.Company));
            // Mono reads this when the event log is used, so it must be set before AppendToLog.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
            try
            {
                // The GUID in the text keeps entries from earlier runs in the same monthly file
                // from matching. Acme is the name Env saved for co-1.
                Env.Logged("[Acme] " + text, () => log.AppendToLog(text, EventLogEntryType.Warning, "7", 0));
                Assert.Contains("[Acme] " + text, FileLog());
                Assert.Contains("[Acme] " + text, EventLog(events));

                // An event log that can't be written still lets the file log through.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:/proc/none");
                log.AppendToLog(text + " again", EventLogEntryType.Warning, "7", 0);
                Assert.Contains("[Acme] " + text + " again", FileLog());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
            // No name is saved for co-2, so the caller prefix is the company id.
            Assert.Equal("[co-2] text", new Logger(new Settings("co-2")).PrependCaller("text"));
        }

        [Fact]
        public void ErrorsAreEmailed()
        {
            string mailbox = Path.Combine(Env.Dir, "mail"), text = "error " + Guid.NewGuid();
            int port = Env.FreePort();
            // aiosmtpd's Mailbox handler stores each received mail as a file in a Maildir, whose
            // new subfolder is polled below.
            Process smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + mailbox) { UseShellExecute = false });
            Settings settings = new Settings(Env.Company);
            VAkos.ConfigSetting config = settings.conf.Settings["SMTP"];
            try
            {
                // Polls until the server accepts a TCP connection, because the process starts
                // listening only some time after Process.Start.
                Env.WaitFor(() =>
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Close();
                        return true;
                    }
                    catch (SocketException)
                    {
                        return false;
                    }
                });
                config["Server"].Value = "127.0.0.1";
                config["Port"].Value = port.ToString();
                config["Ssl"].Value = "false";
                config["SenderEmail"].Value = "connector@pelrivel.example";
                config["RecipientEmail"].Value = "support@pelrivel.example";
                settings.SaveSettings();
                new Logger(settings).AppendToLog(text, EventLogEntryType.Error);
                string mails = Path.Combine(mailbox, "new");
                Env.WaitFor(() => Directory.Exists(mails) && Directory.GetFiles(mails).Length == 1);
                string mail = File.ReadAllText(Directory.GetFiles(mails)[0]);
                // The body after the first blank line is decoded as Base64.
                // Convert.FromBase64String skips the leading newlines and line breaks.
                Assert.Contains(text, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\n\n")))));

                // A fresh free port has no listener, so this mail fails. The test only requires
                // AppendToLog not to throw.
                config["Port"].Value = Env.FreePort().ToString();
                settings.SaveSettings();
                new Logger(settings).AppendToLog(text, EventLogEntryType.Error);
            }
            finally
            {
                smtp.Kill();
                // Only Server is reset, which is what Env set for the other tests. The other SMTP
                // values stay saved.
                config["Server"].Value = "";
                settings.SaveSettings();
            }
        }

        [Fact]
        public void SettingsReadCountsAndDates()
        {
            var settings = new Settings("co-3");
            settings.CompanyInvoicesSent = 40000;
            Assert.Equal(40000, settings.CompanyInvoicesSent);

            // A year-first value and a day.month.year value with dots in the time both parse to
            // the same moment. Text that fits neither gives null rather than throwing.
            settings.GetUserCompanySetting("LastSent").Value = "2020-03-05 14:07:09";
            Assert.Equal(new DateTime(2020, 3, 5, 14, 7, 9), settings.GetUserCompanyDateTime("LastSent"));
            settings.GetUserCompanySetting("LastSent").Value = "5.3.2020 14.07.09";
            Assert.Equal(new DateTime(2020, 3, 5, 14, 7, 9), settings.GetUserCompanyDateTime("LastSent"));
            settings.GetUserCompanySetting("LastSent").Value = "yesterday";
            Assert.Null(settings.GetUserCompanyDateTime("LastSent"));
        }

        [Fact]
        public void TextHelpers()
        {
            // Letters with diacritics become their base letter, so each ä becomes a.
            Assert.Equal("Kayttaja", Core.RemoveDiacriticals("Käyttäjä"));
            // The slash and the NUL character are dropped, not replaced.
            Assert.Equal("invoice.xml", Core.RemoveIllegalFileNameChars("in/voice\0.xml"));
            // True and true give true. yes and the empty string give false.
            Assert.True(Env.Session.StrToBool("True"));
            Assert.True(Env.Session.StrToBool("true"));
            Assert.False(Env.Session.StrToBool("yes"));
            Assert.False(Env.Session.StrToBool(""));
        }

        [Fact]
        public void InvoiceNumbersAreLogged()
        {
            string finvoice = Path.Combine(Env.Dir, "numbers.xml"), teapps = Path.Combine(Env.Dir, "teapps.xml");
            File.WriteAllText(finvoice, "<Finvoice><InvoiceDetails><InvoiceNumber>11</InvoiceNumber></InvoiceDetails></Finvoice>");
            File.WriteAllText(teapps, "<InvoiceDetails><InvoiceNumber>12</InvoiceNumber><InvoiceNumber>13</InvoiceNumber></InvoiceDetails>");
            string events = Path.Combine(Env.Dir, "numbers");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
            try
            {
                Env.Session.LogFinvoice(finvoice);
                Env.Session.LogTeappsInvoice(teapps);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
            string log = EventLog(events);
            // One entry per invoice number: one in the Finvoice file and two in the TEAPPS file
            // make 3 occurrences, counted by splitting on the text.
            Assert.Equal(3, log.Split(new[] { "Invoice send" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void OperatingSystemNameComesFromWmi()
        {
            // The system's WMI name is caption|Windows folder|boot device, and only the caption
            // part comes back. A class with no objects gives an empty string.
            Assert.Equal(Environment.OSVersion.VersionString, new ConfigurationInformation("Win32_OperatingSystem").GetValue());
            Assert.Equal("", new ConfigurationInformation("Win32_Bios").GetValue());
        }
    }
}
