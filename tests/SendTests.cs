using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Pelrivel;
using Pelrivel.PelrivelChicagoApi;
using Xunit;

namespace Tests
{
    public class SendTests
    {
        /// <summary>
        /// The file's own name goes in as {0}.
        /// </summary>
        const string Finvoice = "<?xml version=\"1.0\"?>\n<Finvoice><InvoiceDetails><InvoiceNumber>{0}</InvoiceNumber></InvoiceDetails></Finvoice>\n";
        // Two documents; the second names no PID, only an attachment.
        const string Liinos = "<Liinos_XML><Data><Header Type=\"\"><References><Reference Type=\"PID\"><Ref>l1a.pdf</Ref></Reference></References></Header></Data></Liinos_XML>\n"
            + "<Liinos_XML><Data><Header Type=\"\"><References><Reference Type=\"DID\"><Ref>l1b.pdf</Ref></Reference></References></Header></Data></Liinos_XML>\n";

        [Theory]
        [InlineData("finvoice", "f1.xml", "", "f1.xml")]
        [InlineData("finvoice", "f2.xml", "f2.pdf", "f2.xml f2.pdf")]
        [InlineData("finvoice", "f3.zip", "", "f3.zip")]
        [InlineData("finvoicemultiple", "m1.xml", "", "m1.xml")]
        [InlineData("liinos", "l1.xml", "l1a.pdf l1b.pdf", "liinos.zip")]
        [InlineData("liinos", "l2.zip", "", "l2.zip")]
        [InlineData("teapps", "t1.xml", "t1.pdf", "t1.zip")]
        [InlineData("teapps", "t2.xml", "", "t2.xml")]
        public void InvoiceArrivesIsArchivedAndCounted(string format, string file, string attachments, string received)
        {
            // Trim drops the trailing space when there are no attachments, so "f1.xml " becomes
            // one name.
            string[] files = (file + " " + attachments).Trim().Split(' ');
            foreach (string name in files)
            {
                // Only a Liinos XML gets the two-document content. PDFs, ZIPs and other XML all
                // get the Finvoice text.
                Env.Write(name, format == "liinos" && name.EndsWith(".xml") ? Liinos : string.Format(Finvoice, name));
            }
            int sent = Env.Sent;
            Core.Instance.Service_SendInvoice(format, Env.Keys, Path.Combine(Env.Out, file), "Acme");
            // One send raises the count by exactly one, even when several files go out together.
            Env.WaitFor(() => Env.Sent == sent + 1);
            foreach (string name in received.Split(' '))
            {
                Assert.True(File.Exists(Path.Combine(Env.Received, name)), name);
            }
            foreach (string name in files)
            {
                Assert.False(File.Exists(Path.Combine(Env.Out, name)));
                // Each source file leaves Out and is archived exactly once under a name ending in
                // "_" plus the original name.
                Assert.Single(Directory.GetFiles(Path.Combine(Env.Out, "Archive"), "*_" + name));
            }
            if (received == "liinos.zip")
            {
                var zip = new ZipFile(Path.Combine(Env.Received, received));
                // The bundle holds the XML and both PDFs it names, and nothing else.
                Assert.Equal(files.OrderBy(n => n), zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));
                zip.Close();
            }
        }

        [Fact]
        public void RefusalsAreLoggedAsErrors()
        {
            Core core = Env.Session;
            string path = Env.Write("r1.xml", string.Format(Finvoice, "r1"));
            core.SessionApiKey = null;
            Env.Logged("Please fill in all settings for company Acme", () => core.Service_SendInvoice("finvoice", Env.Keys, path, "Acme"));
            core.SessionApiKey = Env.Keys.user_api_key;
            // A null company gets the same refusal as a missing key. In each refusal case the file
            // stays in Out.
            core.CurrentCompany = null;
            Env.Logged("Please fill in all settings for company Acme", () => core.Service_SendInvoice("finvoice", Env.Keys, path, "Acme"));
            core.CurrentCompany = Env.Company;
            Env.Logged("Please specify a valid sending format for company Acme", () => core.Service_SendInvoice("pdf", Env.Keys, path, "Acme"));
            Assert.True(File.Exists(path));

            int sent = Env.Sent;
            var noKey = new ApiKeys { company_uuid = Env.Company, user_api_key = "" };
            // Keys with an empty user_api_key fail the send and leave the count as it was.
            Env.Logged("Sending r1.xml failed: user_api_key is missing", () => core.Service_SendInvoice("finvoicemultiple", noKey, path, "Acme"));
            Assert.Equal(sent, Env.Sent);

            // A Liinos file naming a missing PDF fails alone; the next Liinos file is still sent.
            Env.Logged("Error creating ZIP file for liinos, files missing?", () => core.Service_SendInvoice("liinos", Env.Keys, Env.Write("r2.xml", Liinos.Replace("l1", "r2")), "Acme"));
            foreach (string name in new[] { "r3a.pdf", "r3b.pdf", "r3.xml" })
            {
                Env.Write(name, Liinos.Replace("l1", "r3"));
            }
            core.Service_SendInvoice("liinos", Env.Keys, Path.Combine(Env.Out, "r3.xml"), "Acme");
            // The count was taken before r2, so the single increase is r3's.
            Env.WaitFor(() => Env.Sent == sent + 1);
        }

        [Fact]
        public void ToServerTimeAddsTheServersOffset()
        {
            Core core = Env.Session;
            core.m_server_time_offset = System.TimeSpan.MinValue;
            System.DateTime now = System.DateTime.Now;
            Assert.InRange(core.ToServerTime(now), now.AddSeconds(-5), now.AddSeconds(5));
            Assert.NotEqual(System.TimeSpan.MinValue, core.m_server_time_offset);
        }

        class SlowJob : Pelrivel.Queue.AbstractJob
        {
            public bool Done;

            public override void Execute()
            {
                // Slow enough that the job is still running when StopWorkers is called.
                System.Threading.Thread.Sleep(500);
                Done = true;
            }
        }

        [Fact]
        public void StopWorkersLetsQueuedJobsFinish()
        {
            Core core = Env.Session;
            var job = new SlowJob();
            core.SenderWorker.AddJob(job);
            core.IncrementThreadsRunning();
            core.StopWorkers();
            // Not safe while the thread count is above zero, even though the job is still running.
            Assert.False(core.IsSafeToKillProcess());
            core.DecrementThreadsRunning();
            Env.WaitFor(core.IsSafeToKillProcess);
            Assert.True(job.Done);
            // A stopped queue stays stopped, so later sends need a new one.
            Env.NewSenderWorker();
        }
    }
}
