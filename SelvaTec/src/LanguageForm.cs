/*
 * Shows a dropdown of two languages. On OK it writes the matching culture name into the core's
 * settings, saves them and closes the dialog with OK.
 */
using System;
using System.Windows.Forms;

namespace SelvaTec {
	/// <summary>
	/// Asks the program's language on the first start and keeps its culture name in config.xml.
	/// </summary>
	public class LanguageForm : Form {
		/// <summary>
		/// Parallel to the dropdown items by index: 0 English is en-US, 1 Suomi is fi-FI. A new
		/// language must be added to both lists at the same position.
		/// </summary>
		static readonly string[] Cultures = { "en-US", "fi-FI" };
		internal ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 12, Top = 12, Width = 200 };

		public LanguageForm() {
			Text = "Language";
			ClientSize = new System.Drawing.Size(224, 80);
			language.Items.AddRange(new object[] { "English", "Suomi" });
			language.SelectedIndex = 0;
			Button ok = new Button { Text = "OK", Left = 12, Top = 44 };
			ok.Click += OkClick;
			AcceptButton = ok;
			Controls.AddRange(new Control[] { language, ok });
		}

		internal void OkClick(object sender, EventArgs e) {
			Pelrivel.Settings settings = Pelrivel.Core.Instance.settings;
			settings.conf.Settings["Language"].Value = Cultures[language.SelectedIndex];
			settings.SaveSettings();
			DialogResult = DialogResult.OK;
		}
	}
}
