/*
 * Collects an API key and an environment choice. On OK it stores both on the core as the session
 * and in settings as LastApiKey and LastEnv, then points the SOAP proxy at the endpoint and closes
 * with OK. A blank key is refused with a message.
 */
using System;
using System.Windows.Forms;
using Pelrivel;

namespace SelvaTec {
	/// <summary>
	/// Signs in with an API key; a sign-in saved in config.xml is taken without asking.
	/// </summary>
	public class LoginForm : Form {
		internal TextBox apiKey = new TextBox { Left = 12, Top = 30, Width = 300 };
		internal CheckBox testing = new CheckBox { Text = "Testing environment", Left = 12, Top = 60, Width = 300 };
		internal Label message = new Label { Left = 12, Top = 90, Width = 300 };

		public LoginForm() {
			// An existing session key is signalled only through DialogResult. The form below is
			// still built in full.
			if (!string.IsNullOrEmpty(Core.Instance.SessionApiKey)) {
				DialogResult = DialogResult.OK;
			}
			Text = "Sign in";
			ClientSize = new System.Drawing.Size(324, 150);
			Button ok = new Button { Text = "OK", Left = 12, Top = 115 };
			ok.Click += OkClick;
			AcceptButton = ok;
			Controls.AddRange(new Control[] { new Label { Text = "API key", Left = 12, Top = 8, Width = 300 }, apiKey, testing, message, ok });
		}

		internal void OkClick(object sender, EventArgs e) {
			// Whitespace-only input counts as empty.
			if (apiKey.Text.Trim() == "") {
				message.Text = "Please give the API key.";
				return;
			}
			Core core = Core.Instance;
			// Trimmed once, and this same value goes to both the session and LastApiKey.
			core.SessionApiKey = apiKey.Text.Trim();
			// Unchecked means PRODUCTION.
			core.SessionEnv = testing.Checked ? "TESTING" : "PRODUCTION";
			core.settings.conf.Settings["LastApiKey"].Value = core.SessionApiKey;
			core.settings.conf.Settings["LastEnv"].Value = core.SessionEnv;
			core.settings.SaveSettings();
			core.m_server.Url = core.InitializeApiEndpoint(Constants.API_VERSION);
			DialogResult = DialogResult.OK;
		}
	}
}
