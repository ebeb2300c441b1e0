/*
 * Drives invoice sending through one shared instance. Service_SendInvoice chooses a path from the
 * format, and ZipLiinos or ZipGeneric can first bundle an XML file with its PDFs into a temp ZIP.
 * The send methods then read the bytes, move the originals into an Archive folder under a time
 * prefix and queue a job on the lazily built SenderWorker. The instance also keeps session state
 * loaded from config.xml, the API client whose URL depends on it, and a cached server clock
 * offset. A thread counter and the worker state together decide IsSafeToKillProcess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Mail;
using System.Xml.XPath;
using System.Xml;
using System.Resources;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;
using Pelrivel.PelrivelChicagoApi;
using Pelrivel.Queue;

namespace Pelrivel
{
    public sealed class Core
    {
        /// <summary>
        /// Created by the static initializer, so the private constructor runs once, the first time
        /// Core is used.
        /// </summary>
        public static readonly Core Instance = new Core();
        /// <summary>
        /// Count of work tracked outside the sender worker; it changes only through Interlocked, so
        /// concurrent callers don't lose updates.
        /// </summary>
        private int _threadsRunning = 0;
        private ResourceManager strings = new ResourceManager("Pelrivel.Localization.resources", Assembly.GetExecutingAssembly());

        public PelrivelService m_server = new Pelrivel.PelrivelChicagoApi.PelrivelService();

        public string SessionApiKey = null;
        public string SessionEnv = null;
        public string CurrentCompany = null;
        /// <summary>
        /// TimeSpan.MinValue marks the offset as not yet measured; ToServerTime fills it on first
        /// use and reuses it afterwards.
        /// </summary>
        public TimeSpan m_server_time_offset = TimeSpan.MinValue;
        public Settings settings;

        private Worker<AbstractJob> _senderWorker;

        public void IncrementThreadsRunning()
        {
            System.Threading.Interlocked.Increment(ref _threadsRunning);
        }

        public void DecrementThreadsRunning()
        {
            System.Threading.Interlocked.Decrement(ref _threadsRunning);
        }

        private bool AreThreadsRunning() {
            return _threadsRunning > 0;
        }

        /// <summary>
        /// True only when no tracked thread is running and the sender worker either was never
        /// created or reports that it is stopped with its jobs completed. StopWorkers only signals,
        /// so callers check this before ending the process.
        /// </summary>
        public bool IsSafeToKillProcess()
        {
            return !AreThreadsRunning() && AreWorkersStopped();
        }

        /* settings functions */

        public bool StrToBool(string setting)
        {
            // string to boolean
            if (String.IsNullOrEmpty(setting))
                return false;
            // Convert.ToBoolean accepts True or False in any letter case, with surrounding spaces.
            // Other text such as 1 or yes raises FormatException and ends up as false.
            try
            {
                return Convert.ToBoolean(setting);
            }
            catch (FormatException)
            {
                // conversion failed, try manual convertion
                if (setting == "true")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The offset is measured once per process as the server clock minus local now. Example: if
        /// the server reads 90 seconds ahead, every later call adds 90 seconds to its argument.
        /// </summary>
        public DateTime ToServerTime(DateTime dateTime)
        {
            // Convert local DateTime to Pelrivel server time
            if (m_server_time_offset == TimeSpan.MinValue)
            {
                // calculate offset

                // server time
                string serverTime = m_server.server_time();

                // local machine time
                DateTime local = System.DateTime.Now;

                // convert
                DateTime temp_server_time = new DateTime(Convert.ToInt32(serverTime.Substring(0, 4)),
                                                            Convert.ToInt32(serverTime.Substring(4, 2)),
                                                            Convert.ToInt32(serverTime.Substring(6, 2)),
                                                            Convert.ToInt32(serverTime.Substring(8, 2)),
                                                            Convert.ToInt32(serverTime.Substring(10, 2)),
                                                            Convert.ToInt32(serverTime.Substring(12, 2))
                                                            );
                
                // The server string is read at fixed positions as yyyyMMddHHmmss: year at 0, month
                // at 4, day at 6, hour at 8, minute at 10, second at 12. A shorter string makes
                // Substring throw before the offset is stored, so the next call measures again.
                m_server_time_offset = temp_server_time - local;
            }

            // convert client time to server time
            return dateTime + m_server_time_offset;
        }


        /// <summary>
        /// Built on first access with the SendThreads count. Both send methods queue their jobs
        /// here, and StopWorkers and AreWorkersStopped treat a null worker as nothing to stop.
        /// </summary>
        public Worker<AbstractJob> SenderWorker
        {
            get
            {
                if (_senderWorker == null)
                {
                    _senderWorker = new Worker<AbstractJob>(this.GetSenderThreadCount());
                }
                return _senderWorker;
            }
        }

        // signal workers to stop
        public void StopWorkers()
        {
            if (_senderWorker != null)
            {
                _senderWorker.Stop();
            }
        }

        private bool AreWorkersStopped()
        {
            return _senderWorker == null || _senderWorker.IsStoppedAndCompleted();
        }

        /// <summary>
        /// Reads SendThreads from a fresh Settings load of config.xml. Empty or non-numeric text
        /// falls back to two threads; any parsed number is used as it is.
        /// </summary>
        private int GetSenderThreadCount() {
            int count;
            if (!Int32.TryParse(new Settings().conf.Settings["SendThreads"].Value, out count)) {
                count = 2;
            }
            return count;
        }

        /// <summary>
        /// Order matters here: SessionEnv must be loaded before InitializeApiEndpoint, which picks
        /// the host from it. The TLS 1.2 setting is process-wide and applies to every
        /// ServicePointManager connection made later.
        /// </summary>
        private Core()
        {
            // Update core values
            this.settings = new Settings();
            
            // check user session variables
            this.SessionEnv = this.settings.conf.Settings["LastEnv"].Value;
            this.SessionApiKey = this.settings.conf.Settings["LastApiKey"].Value;

            // Enable TLSv1.2 support
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // initialize core endpoints
            this.m_server.Url = this.InitializeApiEndpoint(Constants.API_VERSION);
            System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(Constants.APP_PATH + "\\SelvaTec.exe");
        }
        
        /* static functions */
        public static string RemoveDiacriticals(string txt)
        {
            // Compatibility decomposition splits accented letters into a base letter plus marks;
            // the marks are dropped before the ASCII conversion.
            string formD = new string(txt.Normalize(NormalizationForm.FormKD).Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
            // FormKD also folds compatibility forms, so a fi ligature becomes f and i, and é
            // becomes e once its mark is dropped. Characters still outside ASCII become ? through
            // the default ASCII replacement fallback.
            byte[] utf16Bytes = Encoding.Unicode.GetBytes(formD);
            byte[] asciiBytes = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, utf16Bytes);
            return Encoding.ASCII.GetString(asciiBytes);
        }

        /// <summary>
        /// Removes every character that is invalid in a file name or a path, so a:b?.xml becomes
        /// ab.xml. Regex.Escape keeps characters such as \ and | literal inside the character
        /// class.
        /// </summary>
        public static string RemoveIllegalFileNameChars(string txt)
        {
            string invalidChars = String.Format("{0}{1}", new string(Path.GetInvalidFileNameChars()), new string(Path.GetInvalidPathChars()));
            var invalidReStr = Regex.Escape(invalidChars);
            var reg = new Regex(string.Format("[{0}]", invalidReStr));
            return reg.Replace(txt, "");
        }

        /* initialization functions */
        public string InitializeApiEndpoint(string api) 
        {
          // An ApiUrl in config.xml is used instead of the two hosts below.
          if (this.settings.conf.Settings["ApiUrl"].Value != "")
            return this.settings.conf.Settings["ApiUrl"].Value;
          // Any other SessionEnv, including null, selects the production host.
          if (this.SessionEnv == "TESTING")
          {
            return "https://testing.pelrivel.example/apis/" + api + "/api";
          } 
          return "https://secure.pelrivel.example/apis/" + api + "/api";
        }

        /// <summary>
        /// Returns the first three characters of the file version, which equal major.minor only
        /// when both are single digits.
        /// </summary>
        public string getVersion()
        {
            return Constants.VERSION.Substring(0, 3);
        }

        /// <summary>
        /// Checks only the Core session fields, not per-company settings. Service_SendInvoice
        /// refuses every send while either field is empty.
        /// </summary>
        public Boolean SettingsOk()
        {
            if (string.IsNullOrEmpty(this.SessionApiKey))
            {
                return false;
            }
            if (string.IsNullOrEmpty(this.CurrentCompany))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs one Information entry for each InvoiceNumber found at the absolute path, with
        /// category 1. The number is passed as the event id text; Logger turns non-numeric or
        /// too-large numbers into id 0. A file with no match logs nothing.
        /// </summary>
        public void LogFinvoice(string invoiceFile)
        {
            const string xpath = "/Finvoice/InvoiceDetails/InvoiceNumber";

            XPathDocument document;
            // Setting XmlResolver to null stops the reader from fetching external DTDs or entities
            // that the invoice names.
            using (XmlTextReader reader = new XmlTextReader(invoiceFile) { XmlResolver = null })
                document = new XPathDocument(reader);
            XPathNodeIterator nodes = document.CreateNavigator().Select(xpath);

            var invoiceNumbers = new List<String>(); 
            while (nodes.MoveNext())
            {
              invoiceNumbers.Add(nodes.Current.Value);
            }

            // Log data
            Logger log = new Logger(this.settings);
            foreach (var id in invoiceNumbers)
            {
              log.AppendToLog(strings.GetString("Invoice send"), System.Diagnostics.EventLogEntryType.Information, id, 1);
            }
        }

        /// <summary>
        /// Works like LogFinvoice, but the relative path is evaluated from the document root. It
        /// therefore matches only when the root element itself is InvoiceDetails.
        /// </summary>
        public void LogTeappsInvoice(string invoiceFile)
        {
            const string xpath = "InvoiceDetails/InvoiceNumber";

            XPathDocument document;
            using (XmlTextReader reader = new XmlTextReader(invoiceFile) { XmlResolver = null })
                document = new XPathDocument(reader);
            XPathNodeIterator nodes = document.CreateNavigator().Select(xpath);

            var invoiceNumbers = new List<String>();
            while (nodes.MoveNext())
            {
                invoiceNumbers.Add(nodes.Current.Value);
            }

            // Log data
            Logger log = new Logger(this.settings);
            foreach (var id in invoiceNumbers)
            {
                log.AppendToLog(strings.GetString("Invoice send"), System.Diagnostics.EventLogEntryType.Information, id, 1);
            }
        }

        /// <summary>
        /// Bundles a Liinos XML file and the attachments it references into liinos.zip in the temp
        /// folder. Each bundled file is moved into an Archive folder beside the XML under a
        /// Unix-seconds prefix. Returns the ZIP path, or null after logging any failure; files
        /// moved before a failure stay in Archive. The ZIP name is fixed, so File.Create overwrites
        /// the previous bundle.
        /// </summary>
        public string ZipLiinos(string liinosFile)
        {
            ZipOutputStream sOut = null;
            try
            {
              // Liinos archive directory for moving files
              string dir = Path.GetDirectoryName(liinosFile).ToString() + "\\Archive\\";
              this.CreateDir(dir);

              // We need to scramble the filenames because now they are similar
              int timestamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
              string prefix = timestamp.ToString() + "_";

              // files to be archived within the zip
              List<string> files = new List<string>();

              // Find out PDF-file names for the ZIP (bundled)
              string pdfFile = String.Empty;
              string sPath = Path.GetDirectoryName(liinosFile);

              // The file may hold several Liinos_XML documents back to back. Splitting on the
              // closing tag yields one piece per document, and whitespace-only pieces, such as the
              // tail after the last tag, are skipped.
              foreach(var xmlstr in File.ReadAllText(liinosFile).Split(new string[] { "</Liinos_XML>" }, StringSplitOptions.RemoveEmptyEntries))
              {
                if (!String.IsNullOrWhiteSpace(xmlstr))
                {
                  pdfFile = String.Empty;
                  // Find PDF file
                  XPathNavigator nav;
                  XPathNodeIterator nodes = null;

                  // Without RegexOptions.Singleline the dot stops at each line end, so the text of
                  // every line containing SOAP-ENV or eb: is removed. The closing tag that Split
                  // removed is then added back, leaving a parseable document.
                  var pattern = ".*SOAP-ENV.*|.*eb:.*";
                  var input = Regex.Replace(xmlstr, pattern, "") + "</Liinos_XML>";

                  var stringReader = new StringReader(input.Trim());
                  var xmlReader = XmlReader.Create(stringReader);
                  XPathDocument document = new XPathDocument(xmlReader);
                  nav = document.CreateNavigator();

                  // Get PID first
                  try
                  {
                    // Searches only Header elements whose Type attribute is present and empty. If
                    // there is no PID reference, SelectSingleNode returns null and .Value throws;
                    // the catch then leaves pdfFile empty.
                    pdfFile = nav.SelectSingleNode("//Liinos_XML/Data/Header[@Type=\"\"]/References/Reference[@Type='PID']/Ref").Value;
                  }
                  catch
                  {
                    //no pid-id
                  }

                  try
                  {
                      // Each DID reference names a further attachment. These are added after the
                      // PID file, so PID stays first in the list.
                      nodes = nav.Select("//Liinos_XML/Data/Header[@Type=\"\"]/References/Reference[@Type='DID']/Ref");
                  }
                  catch 
                  {
                    //no pdf-attachment
                  }

                  stringReader.Close();
                  xmlReader.Close();

                  if (pdfFile != "")
                  {
                    files.Add(pdfFile);
                  }
                  while (nodes.MoveNext())
                  {
                    files.Add(nodes.Current.Value);
                  }
                }
              }

              // Create "liinos.zip", compression level 3
              string zipFile = System.IO.Path.GetTempPath() + "\\liinos.zip";
              sOut = new ZipOutputStream(File.Create(zipFile));
              sOut.SetLevel(3);

              // Put the XML file in the ZIP-file
              if (liinosFile != "")
              {
                // XML filename in the ZIP-package
                ZipEntry entry = new ZipEntry(Path.GetFileName(liinosFile));
                // Set date for the entry
                entry.DateTime = DateTime.Now;
                sOut.PutNextEntry(entry);
                byte[] buffer = new byte[4096];

                // the actual XML
                using (FileStream streamReader = File.OpenRead(liinosFile))
                {
                  // Content is copied into the entry before the source is moved, so a read failure
                  // leaves the XML where it was.
                  ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(streamReader, sOut, buffer);
                }
                sOut.CloseEntry();

                // move xml-file to archive
                File.Move(liinosFile, dir + prefix + Path.GetFileName(liinosFile));
              }

              // PDF files
              foreach (var pdf in files)
              {
                // Attachment names from the XML become entry names unchanged. They are resolved
                // against the XML's folder through GetAttachmentPath, which throws for names that
                // lead outside it; the throw reaches the catch and the method returns null.
                ZipEntry entry = new ZipEntry(pdf);
                // Set date for the entry
                entry.DateTime = DateTime.Now;
                sOut.PutNextEntry(entry);
                byte[] buffer = new byte[4096];

                // the actual PDF
                string pdfPath = GetAttachmentPath(sPath, pdf);
                using (FileStream streamReader = File.OpenRead(pdfPath))
                {
                  ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(streamReader, sOut, buffer);
                }
                sOut.CloseEntry();

                // move pdf-file(s) to archive
                File.Move(pdfPath, dir + prefix + pdf);
              }

              // With IsStreamOwner set, Close also closes the underlying FileStream, so the ZIP is
              // complete on disk before its path is returned.
              sOut.IsStreamOwner = true;
              sOut.Close();

              return zipFile;
            }
            catch (Exception ex)
            {
                Logger log = new Logger(this.settings);
                log.AppendToLog(String.Format(strings.GetString("{0} ZIP creation failed: "), "LiinosXml") + ex.Message + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                return null;
            }
            finally
            {
                // Closes the ZIP and its file on failure too; a second Close does nothing.
                if (sOut != null)
                    sOut.Close();
            }
       }

        /// <summary>
        /// Resolves fileName under baseDir and rejects any result that ends up elsewhere. The base
        /// gets exactly one trailing separator, so a sibling such as C:\in2 doesn't pass as inside
        /// C:\in. Example: base C:\in with ..\x.pdf resolves to C:\x.pdf, which lacks the C:\in\
        /// prefix and throws IOException. A rooted fileName replaces the base in Path.Combine and
        /// is checked the same way; an empty baseDir means the current directory.
        /// </summary>
        private static string GetAttachmentPath(string baseDir, string fileName)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(String.Format("Attachment {0} is outside of {1}", fileName, baseDir));
            }
            return fullPath;
        }

        /// <summary>
        /// Returns true when the directory exists afterwards, since CreateDirectory also succeeds
        /// for an existing one. On failure it logs the path and stack trace, falling back to a bare
        /// Error entry if building or writing that message throws. It returns false without
        /// rethrowing, and the send methods then skip the file.
        /// </summary>
        public bool CreateDir(string path)
        {
            try
            {
                System.IO.Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex)
            {
                Logger log = new Logger(this.settings);
                try
                {
                    log.AppendToLog(String.Format(strings.GetString("Error creating directory {0}: {1}"), path, ex.StackTrace), System.Diagnostics.EventLogEntryType.Error, "0", 2);
                }
                catch (Exception)
                {
                    try
                    {
                        log.AppendToLog("Error", System.Diagnostics.EventLogEntryType.Error, "0", 2);
                    }
                    catch (Exception)
                    {
                        //can't even write to eventlog log
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Bundles an invoice XML with a same-named PDF from the same folder into a ZIP named after
        /// the XML in the temp folder, archiving both originals under a shared prefix. Without such
        /// a PDF it returns xmlFile untouched, so the caller sends the plain XML. On any failure it
        /// logs with sendFormat and returns null.
        /// </summary>
        public string ZipGeneric(string xmlFile, string sendFormat)
        {
            ZipOutputStream sOut = null;
            try
            {
              string pdfFile = System.IO.Path.GetDirectoryName(xmlFile).ToString() + "\\" + System.IO.Path.GetFileNameWithoutExtension(xmlFile).ToString() + ".pdf";

              if (File.Exists(pdfFile))
              {
                // Generic Archive directory for moving files
                string dir = System.IO.Path.GetDirectoryName(xmlFile).ToString() + "\\Archive\\";
                this.CreateDir(dir);

                // We need to scramble the filenames because now they are similar
                int timestamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                string prefix = timestamp.ToString() + "_";

                // Create a ZIP named after the XML file, compression level 3
                string zipFile = System.IO.Path.GetTempPath() + "\\" + System.IO.Path.GetFileNameWithoutExtension(xmlFile) + ".zip";
                sOut = new ZipOutputStream(File.Create(zipFile));
                sOut.SetLevel(3);

                // Put the XML file in the ZIP-file
                if (xmlFile != "")
                {
                  // XML filename in the ZIP-package
                  ZipEntry entry = new ZipEntry(Path.GetFileName(xmlFile).ToLower());
                  // Set date for the entry
                  entry.DateTime = DateTime.Now;
                  sOut.PutNextEntry(entry);
                  byte[] buffer = new byte[4096];

                  // the actual XML
                  using (FileStream streamReader = File.OpenRead(xmlFile))
                  {
                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(streamReader, sOut, buffer);
                  }
                  sOut.CloseEntry();

                  // move xml-file to archive
                  File.Move(xmlFile, dir + prefix + Path.GetFileName(xmlFile));
                }

                // Put the PDF file in the ZIP-file
                if (pdfFile != "")
                {
                  // PDF filename in the ZIP-package
                  ZipEntry entry = new ZipEntry(Path.GetFileName(pdfFile).ToLower());
                  // Set date for the entry
                  entry.DateTime = DateTime.Now;
                  sOut.PutNextEntry(entry);
                  byte[] buffer = new byte[4096];

                  // the actual PDF
                  using (FileStream streamReader = File.OpenRead(pdfFile))
                  {
                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(streamReader, sOut, buffer);
                  }
                  sOut.CloseEntry();
                  // move pdf-file to archive
                  File.Move(pdfFile, dir + prefix + Path.GetFileName(pdfFile));
                }

                sOut.IsStreamOwner = true;
                sOut.Close();

                return zipFile;
              }
              else
              {
                return xmlFile;
              }
            }
            catch (Exception ex)
            {
                Logger log = new Logger(this.settings);
                log.AppendToLog(String.Format(strings.GetString("{0} ZIP creation failed: "), sendFormat) + ex.Message + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                return null;
            }
            finally
            {
                if (sOut != null)
                    sOut.Close();
            }
        }

        /// <summary>
        /// Per-file entry point that lowercases the format and picks a path. finvoice goes to the
        /// Finvoice sender; finvoicemultiple and non-XML files of a supported format go to the
        /// generic sender unchanged. XML files of liinos or another supported format are bundled
        /// with their PDFs first. Unknown formats are only logged.
        /// </summary>
        public void Service_SendInvoice(string sendFormat, ApiKeys apiKeys, string filePath, string companyName)
        {
            var settings = new Settings(apiKeys.company_uuid);
            var log = new Logger(settings);

            // SettingsOk checks the Core session, not apiKeys, so an empty session API key or
            // current company stops sends for every company.
            if (!this.SettingsOk())
            {
                log.AppendToLog(String.Format(strings.GetString("Please fill in all settings for company {0}"), companyName), System.Diagnostics.EventLogEntryType.Error);
                return;
            }

            var sendFormatLow = sendFormat.ToLower();

            if (sendFormatLow == "finvoice")
            { 
                this.Service_SendInvoice_Finvoice(apiKeys, filePath, companyName);
                return;
            }

            if (sendFormatLow == "finvoicemultiple")
            { 
                this.Service_SendInvoice_Generic(apiKeys, filePath, companyName, sendFormatLow);
                return;
            }


            // liinos also appears in the supported list, so it must be tested before the general
            // branch to reach ZipLiinos rather than ZipGeneric.
            if (sendFormatLow == "liinos")
            {
                if (Path.GetExtension(filePath).ToLower() == ".xml")
                {
                    // Pause for 3 sec while waiting that all PDF files are in place
                    System.Threading.Thread.Sleep(3000);

                    // Runs after the 3-second wait so attachments written alongside the XML can
                    // arrive. A null result means ZipLiinos has already logged the exception, and
                    // the check below adds a second error line.
                    string zipFile = this.ZipLiinos(filePath);

                    if (String.IsNullOrEmpty(zipFile))
                    {
                        log.AppendToLog(String.Format(strings.GetString("Error creating ZIP file for {0}, files missing?"), sendFormat), System.Diagnostics.EventLogEntryType.Error);
                        return;
                    }
                    this.Service_SendInvoice_Generic(apiKeys, zipFile, companyName, sendFormatLow);
                }
                else
                {
                  // LiinosXML ZIP
                    this.Service_SendInvoice_Generic(apiKeys, filePath, companyName, sendFormatLow);
                }
            }
            else if (Array.IndexOf(Constants.SUPPORTED_INVOICE_FORMATS, sendFormatLow) != -1)
            {
                // Non Finvoice invoice format
                // one file plus PDF attachment(s)
                if (Path.GetExtension(filePath).ToLower() == ".xml")
                {
                    // Pause for 2 sec while waiting that all PDF files are in place
                    System.Threading.Thread.Sleep(2000);
                    // ZipGeneric logs its own failures, so a null here just stops. When no PDF
                    // exists it returns filePath itself, and the XML is sent alone.
                    string zipFile = this.ZipGeneric(filePath, sendFormat);
                    if (String.IsNullOrEmpty(zipFile)) {
                        // Problems creating ZIP package
                        return;
                    }
                    this.Service_SendInvoice_Generic(apiKeys, zipFile, companyName, sendFormatLow);
                }
                else
                {
                  // already ZIP
                    this.Service_SendInvoice_Generic(apiKeys, filePath, companyName, sendFormatLow);
                }
            } else {
              log.AppendToLog(String.Format(strings.GetString("Please specify a valid sending format for company {0}"), companyName), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Sends a Finvoice file as one transaction: a .zip on its own, or an XML plus a same-named
        /// PDF if one sits beside it. File names are lowercased, and bytes are read before each
        /// move into the Archive folder next to the file. The job is then queued on SenderWorker.
        /// If the Archive folder can't be created nothing happens and the file stays in place; a
        /// read or move failure is logged, and any file moved before it stays archived.
        /// </summary>
        public void Service_SendInvoice_Finvoice(ApiKeys apiKeys, string filePath, string companyName)
        {
          // Finvoice archive directory for moving files
            string dir = Path.GetDirectoryName(filePath).ToString() + "\\Archive\\";

            // We need to scramble the filenames because now they are similar
            int timestamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            string prefix = timestamp.ToString() + "_";

            Logger log = new Logger(new Settings(apiKeys.company_uuid));
            if (this.CreateDir(dir)) {
                try
                {
                    FinvoiceTrx trx = new FinvoiceTrx();
                    // Read the main Finvoice file
                    if (Path.GetExtension(filePath).ToLower() == ".zip")
                    {
                      // filenames and files are parallel arrays: index i in one names the bytes at
                      // index i in the other.
                      string[] fileNames = new string[1];
                      byte[][] blobFiles = new byte[1][];

                      fileNames[0] = Path.GetFileName(filePath.ToLower());
                      blobFiles[0] = File.ReadAllBytes(filePath);
            
                      trx.filenames = fileNames;
                      trx.files = blobFiles;

                      // move zip-file to archive, add prefix
                      File.Move(filePath, dir + prefix + fileNames[0]);

                    }
                    else
                    {
                        // check if we have a PDF attachment
                        string pdfFile = System.IO.Path.GetDirectoryName(filePath).ToString() + "\\" + System.IO.Path.GetFileNameWithoutExtension(filePath).ToString() + ".pdf";

                        if (File.Exists(pdfFile))
                        {
                            log.AppendToLog(strings.GetString("PDF found") + " (" + Path.GetFileName(pdfFile) + ")");
                        
                            string[] fileNames = new string[2];
                            byte[][] blobFiles = new byte[2][];

                            fileNames[0] = Path.GetFileName(filePath.ToLower());
                            fileNames[1] = Path.GetFileName(pdfFile.ToLower());

                            blobFiles[0] = File.ReadAllBytes(filePath);
                            blobFiles[1] = File.ReadAllBytes(pdfFile);

                            trx.filenames = fileNames;
                            trx.files = blobFiles;

                            // move xml/pdf-files to archive, add prefix
                            File.Move(filePath, dir + prefix + fileNames[0]);
                            File.Move(pdfFile, dir + prefix + fileNames[1]);
                        }
                        else
                        {
                            // No PDF attachment
                            string[] fileNames = new string[1];
                            byte[][] blobFiles = new byte[1][];

                            fileNames[0] = Path.GetFileName(filePath.ToLower());
                            blobFiles[0] = File.ReadAllBytes(filePath);

                            trx.filenames = fileNames;
                            trx.files = blobFiles;

                            // move xml-file to archive, add prefix
                            File.Move(filePath, dir + prefix + fileNames[0]);
                        }
                    }

                    // Queuing is the last step, so a job is created only after every file has been
                    // read and archived.
                    SenderWorker.AddJob(new SendFinvoice(this, apiKeys, trx));
                }
                catch (Exception ex)
                {
                  log.AppendToLog(strings.GetString("Error opening files!") + " " + ex.Message + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Sends a single XML or ZIP file as one FileAttachment under a lowercased name. Unlike the
        /// Finvoice path, the archive folder comes from the company's OutDir setting, so a ZIP
        /// built in the temp folder also ends up there.
        /// </summary>
        public void Service_SendInvoice_Generic(ApiKeys apiKeys, string filePath, string companyName, string format)
        {
            Settings settings = new Settings(apiKeys.company_uuid);
            Logger log = new Logger(settings);

            // define Archive -directory for moving files
            var dir = settings.GetUserCompanySetting("OutDir").Value.ToString() + "\\Archive\\";

            // We need to scramble the filenames because now they are similar
            int timestamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            string prefix = timestamp.ToString() + "_";

            if (this.CreateDir(dir))
            {
                try
                {
                      FileAttachment file = new FileAttachment();

                      file.filename = Path.GetFileName(filePath.ToLower());
                      // The bytes are read before the move, so the queued job doesn't depend on
                      // the file staying in place.
                      file.file = File.ReadAllBytes(filePath);

                      // move the file to archive and add a prefix
                      File.Move(filePath, dir + prefix + file.filename);

                      SenderWorker.AddJob(new SendGenericInvoice(this, apiKeys, file));

                }
                catch (Exception ex)
                {
                  log.AppendToLog(strings.GetString("Error opening files: ") + ex.Message + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }
    }
}
