/*
 * Sets up shared state for all tests once, in the static constructor. It creates a temp folder,
 * starts ApiServer on a free loopback port, signs the core in on TESTING, and saves company co-1
 * with name Acme, out folder Out and an empty SMTP server. Helpers poll a condition for up to 15
 * seconds, capture console output, write into Out, read co-1's sent count and clear the core's
 * send worker by reflection. Parallel tests are disabled for the assembly because every test
 * shares the one Core instance and its settings files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Pelrivel;
using Pelrivel.PelrivelChicagoApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One signed-in session for every test: the API stand-in on 127.0.0.1, pointed at through
    /// config.xml's ApiUrl, and company co-1 whose out folder is Out.
    /// </summary>
    public static class Env
    {
        public const string Company = "co-1";
        /// <summary>
        /// A new GUID per run keeps runs apart in the shared temp folder.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pelrivel-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// ApiServer stores files under received/&lt;company&gt;, so Received is where co-1's sends
        /// land.
        /// </summary>
        public static readonly string Out = Path.Combine(Dir, "out"), Received = Path.Combine(Dir, "received", Company);
        public static readonly ApiKeys Keys = new ApiKeys { user_api_key = "key-1", company_uuid = Company };
        public static readonly string ApiUrl = "http://127.0.0.1:" + FreePort() + "/api/";

        static Env()
        {
            Directory.CreateDirectory(Out);
            ApiServer.ApiServer.Start(ApiUrl, Path.Combine(Dir, "received"));
            Core core = Core.Instance;
            core.settings.conf.Settings["ApiUrl"].Value = ApiUrl;
            core.SessionApiKey = Keys.user_api_key;
            core.SessionEnv = "TESTING";
            core.CurrentCompany = Company;
            core.m_server.Url = core.InitializeApiEndpoint(Constants.API_VERSION);
            Settings settings = new Settings(Company);
            settings.GetUserCompanySetting("CompanyName").Value = "Acme";
            settings.GetUserCompanySetting("OutDir").Value = Out;
            // ErrorsAreEmailed sets this back to empty when it finishes.
            settings.conf.Settings["SMTP"]["Server"].Value = "";
            settings.SaveSettings();
        }

        /// <summary>
        /// The core with this session set up.
        /// </summary>
        public static Core Session
        {
            get { return Core.Instance; }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 lets the system pick an unused port, which is freed again for the
            // caller to bind.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static int Sent
        {
            get { return new Settings(Company).CompanyInvoicesSent; }
        }

        public static string Write(string name, string text)
        {
            string path = Path.Combine(Out, name);
            File.WriteAllText(path, text);
            return path;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // At most 150 checks 100 ms apart, about 15 seconds in all. The final Assert checks
            // once more, so a timeout fails the test.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// What the action writes to the console until the expected text is there.
        /// </summary>
        public static string Logged(string expected, Action action)
        {
            TextWriter original = Console.Out;
            var written = new StringWriter();
            // Synchronized because worker and pool threads write to the console while the test
            // reads it.
            Console.SetOut(TextWriter.Synchronized(written));
            try
            {
                action();
                WaitFor(() => written.ToString().Contains(expected));
                return written.ToString();
            }
            finally
            {
                // Restored even when WaitFor's assertion fails.
                Console.SetOut(original);
            }
        }

        /// <summary>
        /// A stopped send queue stays stopped; the next send makes a new one.
        /// </summary>
        public static void NewSenderWorker()
        {
            // Looked up by name. If Core has no such field, GetField gives null and SetValue
            // throws NullReferenceException.
            typeof(Core).GetField("_senderWorker", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Core.Instance, null);
        }
    }
}
