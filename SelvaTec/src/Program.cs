/*
 * Starts the application: applies the saved UI language, exits if another instance runs, asks for
 * a language when none is saved, then runs the main window only after the login dialog returns OK.
 */
using System;
using System.Windows.Forms;

namespace SelvaTec {
	sealed class Program {
		/// <summary>
		/// Application's main method.
		/// </summary>
		[STAThread]
		static void Main(string[] args) {
			var core = Pelrivel.Core.Instance;
			System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(core.settings.conf.Settings["Language"].Value);
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// The current process is counted too, so more than one match means another instance is
			// open.
			if (System.Diagnostics.Process.GetProcessesByName(
				 System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1
			) {
				MessageBox.Show("Applicaton is already running.");
				return;
			}
			if (string.IsNullOrEmpty(core.settings.conf.Settings["Language"].Value)) {
				LanguageForm lf = new LanguageForm();
				if (lf.ShowDialog() == DialogResult.OK) {
					lf.Close();
					// Applied only on OK; otherwise the culture set earlier stays.
					System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(core.settings.conf.Settings["Language"].Value);
				}
			}
			LoginForm lgf = new LoginForm();
			// If DialogResult is already OK, ShowDialog is skipped.
			if (lgf.DialogResult == DialogResult.OK || lgf.ShowDialog() == DialogResult.OK) {
				try {
					Application.Run(new MainForm());
				}
				catch (ObjectDisposedException) {
					Application.Exit();
				}
			}
			else {
				lgf.Close();
			}
		}
	}
}
