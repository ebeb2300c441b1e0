/*
 * Drives the sign-in and main forms by calling their click handlers directly, against the session
 * Env sets up. One test checks that an existing session key makes LoginForm report OK, and one
 * that a blank key is refused with a message. A third checks that a file moved into a newly
 * watched folder reaches ApiServer and raises the shown sent count by one.
 */
using System.IO;
using System.Windows.Forms;
using Pelrivel;
using SelvaTec;
using Xunit;

namespace Tests
{
    public class FormTests
    {
        [Fact]
        public void SavedSignInSkipsTheDialog()
        {
            Assert.NotNull(Env.Session.SessionApiKey);
            Assert.Equal(DialogResult.OK, new LoginForm().DialogResult);
        }

        [Fact]
        public void EmptyApiKeyIsRefused()
        {
            // Cleared so the form doesn't take the existing sign-in, and restored in finally for
            // the other tests.
            Env.Session.SessionApiKey = null;
            try
            {
                var login = new LoginForm();
                Assert.NotEqual(DialogResult.OK, login.DialogResult);
                login.OkClick(null, null);
                Assert.NotEqual(DialogResult.OK, login.DialogResult);
                Assert.Equal("Please give the API key.", login.message.Text);
            }
            finally
            {
                Env.Session.SessionApiKey = Env.Keys.user_api_key;
            }
        }

        [Fact]
        public void DroppedInvoiceIsSentAndCounted()
        {
            // A folder of its own, so this watcher doesn't pick up files other tests write to
            // Env.Out.
            string watched = Directory.CreateDirectory(Path.Combine(Env.Dir, "watched")).FullName;
            var form = new MainForm();
            form.Show();
            form.companyId.Text = "";
            form.SaveClick(null, null);
            Assert.Equal("Please give the company id.", form.message.Text);

            form.companyId.Text = Env.Company;
            form.companyName.Text = "Acme";
            form.outDir.Text = watched;
            form.sendFormat.SelectedItem = "finvoicemultiple";
            form.SaveClick(null, null);
            int sent = Env.Sent;
            File.WriteAllText(Path.Combine(Env.Dir, "w1.xml"), "<Finvoice/>");
            // Written elsewhere and moved in, so Created fires for a file that is already
            // complete.
            File.Move(Path.Combine(Env.Dir, "w1.xml"), Path.Combine(watched, "w1.xml"));
            Env.WaitFor(() => File.Exists(Path.Combine(Env.Received, "w1.xml")));
            Env.WaitFor(() =>
            {
                Application.DoEvents();
                // DoEvents lets the form's timer tick on this thread so ShowSent can update the
                // label.
                return form.sent.Text.EndsWith(" " + (sent + 1));
            });

            form.Close();
            // Closing ran the form's handler, which waited until the core was safe to stop.
            Assert.True(Env.Session.IsSafeToKillProcess());
            // The closed form stopped the send worker for good, and Save changed co-1's OutDir, so
            // both are reset for later tests.
            Env.NewSenderWorker();
            Settings settings = new Settings(Env.Company);
            settings.GetUserCompanySetting("OutDir").Value = Env.Out;
            settings.SaveSettings();
        }
    }
}
