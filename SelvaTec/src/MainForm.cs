/*
 * Lets the user enter a company's id, name, out folder and send format, saves them per company and
 * watches that folder for new files. The watcher's Created event hands each path to Send. Send
 * queues Core.Service_SendInvoice on the thread pool with the session key, the current company and
 * that company's saved format and name, keeping the core's running-thread count raised while it
 * runs. A one-second timer refreshes the sent count. Closing the form stops the watcher and the
 * core's workers, then waits for the core to report it is safe to exit.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Pelrivel;
using Pelrivel.PelrivelChicagoApi;

namespace SelvaTec {
	/// <summary>
	/// Shows and edits the signed-in user's company, and sends each invoice that appears in its out
	/// folder.
	/// </summary>
	public class MainForm : Form {
		internal TextBox companyId = new TextBox(), companyName = new TextBox(), outDir = new TextBox();
		internal ComboBox sendFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		internal Label message = new Label(), sent = new Label();
		/// <summary>
		/// With no SynchronizingObject set, Created is raised on a thread-pool thread. Send
		/// therefore reads only Core and settings and touches no control.
		/// </summary>
		FileSystemWatcher watcher = new FileSystemWatcher();
		/// <summary>
		/// A WinForms timer ticks on the UI thread, so ShowSent may set the label directly.
		/// </summary>
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };

		public MainForm() {
			Text = Constants.VERBOSE_NAME + " " + Core.Instance.getVersion();
			ClientSize = new System.Drawing.Size(424, 200);
			sendFormat.Items.AddRange(Constants.SUPPORTED_SEND_FORMATS);
			Button save = new Button { Text = "Save" };
			save.Click += SaveClick;
			string[] labels = { "Company id", "Company name", "Out folder", "Send format" };
			Control[] fields = { companyId, companyName, outDir, sendFormat };
			for (int i = 0; i < fields.Length; i++) {
				Controls.Add(new Label { Text = labels[i], Left = 12, Top = 15 + i * 30, Width = 110 });
				fields[i].SetBounds(130, 12 + i * 30, 280, 24);
				Controls.Add(fields[i]);
			}
			save.SetBounds(12, 132, 80, 24);
			message.SetBounds(100, 136, 310, 24);
			sent.SetBounds(12, 170, 400, 24);
			Controls.AddRange(new Control[] { save, message, sent });
			watcher.Created += (s, e) => Send(e.FullPath);
			timer.Tick += (s, e) => ShowSent();
			FormClosing += (s, e) => {
				watcher.EnableRaisingEvents = false;
				Core.Instance.StopWorkers();
				// Blocks the UI thread in 100 ms steps with no time limit.
				while (!Core.Instance.IsSafeToKillProcess()) {
					Thread.Sleep(100);
				}
			};
			// The last saved company id. If it is empty, the fields stay blank and nothing is
			// watched until Save.
			string id = new Settings().GetUserSetting("CompanyId").Value;
			if (id != "") {
				Settings settings = new Settings(id);
				companyId.Text = id;
				companyName.Text = settings.GetUserCompanySetting("CompanyName").Value;
				outDir.Text = settings.GetUserCompanySetting("OutDir").Value;
				sendFormat.SelectedItem = settings.GetUserCompanySetting("SendFormat").Value;
				Watch();
			}
		}

		internal void SaveClick(object sender, EventArgs e) {
			string id = companyId.Text.Trim();
			if (id == "") {
				message.Text = "Please give the company id.";
				return;
			}
			Settings settings = new Settings(id);
			settings.GetUserSetting("CompanyId").Value = id;
			settings.GetUserCompanySetting("CompanyName").Value = companyName.Text;
			settings.GetUserCompanySetting("OutDir").Value = outDir.Text;
			// With no format chosen, SelectedItem is null and an empty string is stored.
			settings.GetUserCompanySetting("SendFormat").Value = (string)sendFormat.SelectedItem ?? "";
			settings.SaveSettings();
			message.Text = "Saved.";
			Watch();
		}

		/// <summary>
		/// Makes the shown company the current one and watches its out folder.
		/// </summary>
		void Watch() {
			// Set even when the folder check below fails, so later sends and the sent count use
			// this id.
			Core.Instance.CurrentCompany = companyId.Text.Trim();
			// Turned off before the check, so a missing folder leaves the previous folder
			// unwatched too.
			watcher.EnableRaisingEvents = false;
			if (!Directory.Exists(outDir.Text)) {
				message.Text = "Out folder not found.";
				return;
			}
			watcher.Path = outDir.Text;
			watcher.EnableRaisingEvents = true;
			ShowSent();
			timer.Start();
		}

		/// <summary>
		/// Sends a new XML or ZIP file off the UI thread; a PDF travels with its XML.
		/// </summary>
		void Send(string path) {
			// Compared in lower case, so a.XML passes and b.pdf is ignored here.
			string extension = Path.GetExtension(path).ToLower();
			if (extension != ".xml" && extension != ".zip") {
				return;
			}
			Core core = Core.Instance;
			// Keys, format and name are read now and captured by the work item, so a company
			// change after this event doesn't alter this send.
			Settings settings = new Settings(core.CurrentCompany);
			ApiKeys apiKeys = new ApiKeys { user_api_key = core.SessionApiKey, company_uuid = core.CurrentCompany };
			string format = settings.GetUserCompanySetting("SendFormat").Value, name = settings.GetUserCompanySetting("CompanyName").Value;
			// Raised before queuing and lowered in finally, even when the send throws, so the
			// count always covers the whole time the send is pending or running.
			core.IncrementThreadsRunning();
			ThreadPool.QueueUserWorkItem(_ => {
				try {
					core.Service_SendInvoice(format, apiKeys, path, name);
				}
				finally {
					core.DecrementThreadsRunning();
				}
			});
		}

		void ShowSent() {
			sent.Text = "Invoices sent: " + new Settings(Core.Instance.CurrentCompany).CompanyInvoicesSent;
		}
	}
}
