/*
 * Shows a settings dialog with one control for each row of the settings table. A row whose default
 * is "True" or "False" gets a check box, and any other row gets a label with a text box beside it.
 * Each control starts from the value stored in the settings file named to the constructor, or from
 * the table's default when that value is missing or empty. OK writes every control back through
 * Config.SetValue and closes the dialog with DialogResult.OK, while Cancel writes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ProjectInspector
{
	public class Preferences : System.Windows.Forms.Form
	{
		// The settings that PIForm.readParms reads: key in the settings file, label, readParms' default.
		private static readonly string[,] settings = {
			{ "AutoUpdate", "Update the list on project changes", "True" },
			{ "ClickJump", "Jump on a click on Possible Issue", "False" },
			{ "SelectTrack", "Select the track on a jump", "True" },
			{ "DeSelectOtherTracks", "Deselect the other tracks", "True" },
			{ "SelectEvent", "Select the event on a jump", "True" },
			{ "DeSelectOtherEvents", "Deselect the other events", "True" },
			{ "vtOpac", "Video track level margin (%)", "10" },
			{ "veOpac", "Video event level margin (%)", "10" },
			{ "vPlayback", "Video playback rate margin (%)", "10" },
			{ "vShortEvent", "Short video event", "00:00:00:15" },
			{ "vShortFade", "Short video fade", "00:00:00:15" },
			{ "vShortGap", "Short video gap", "00:00:00:15" },
			{ "atOpac", "Audio track volume margin (%)", "10" },
			{ "atPan", "Audio track pan margin (%)", "10" },
			{ "aeOpac", "Audio event level margin (%)", "10" },
			{ "aPlayback", "Audio playback rate margin (%)", "10" },
			{ "aShortEvent", "Short audio event", "00:00:00:15" },
			{ "aShortFade", "Short audio fade", "00:00:00:15" },
			{ "aIgnoreQuickFade", "Ignore quick audio fades", "True" },
			{ "aQuickFade", "Quick audio fade (ms)", "15" },
			{ "aShortGap", "Short audio gap", "00:00:00:15" } };

		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		/// <summary>
		/// Parallel to the rows of settings: index i names the same setting in both, and
		/// btnOK_Click relies on that to pair each control with its key.
		/// </summary>
		private Control[] fields = new Control[settings.GetLength(0)];
		private Config myConfig = new Config();

		public Preferences(string parmFile)
		{
			myConfig.cfgFile = parmFile;
			for(int i = 0; i < fields.Length; i++)
			{
				// Twelve rows to a column, with columns 330 px apart. For example, i = 13 gives
				// column 1, row 1, at (342, 38), so the 21 rows fill 12 + 9.
				Point location = new Point(12 + (i / 12) * 330, 12 + (i % 12) * 26);
				string value = myConfig.GetValue("//appSettings//add[@key='" + settings[i, 0] + "']");
				// An empty stored value counts as unset, so a text box saved empty shows the
				// default the next time the dialog opens.
				if(value == null || value == "")
					value = settings[i, 2];

				// The control type follows the default, not the stored value. A stored value other
				// than True or False (in any case) makes Convert.ToBoolean throw a
				// FormatException.
				if(settings[i, 2] == "True" || settings[i, 2] == "False")
				{
					CheckBox chkSetting = new CheckBox();
					chkSetting.Text = settings[i, 1];
					chkSetting.Checked = System.Convert.ToBoolean(value);
					chkSetting.Width = 300;
					fields[i] = chkSetting;
				}
				else
				{
					Label lblSetting = new Label();
					lblSetting.Text = settings[i, 1];
					lblSetting.Location = location;
					lblSetting.Width = 200;
					this.Controls.Add(lblSetting);
					fields[i] = new TextBox();
					fields[i].Text = value;
					// Shifts the text box past the 200 px label. For example, vtOpac (i = 6) puts
					// its label at (12, 168) and its box at (212, 168).
					location.X += 200;
				}
				fields[i].Name = settings[i, 0];
				fields[i].Location = location;
				this.Controls.Add(fields[i]);
			}

			this.btnOK = new System.Windows.Forms.Button();
			this.btnOK.Text = "OK";
			this.btnOK.Location = new System.Drawing.Point(480, 330);
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Location = new System.Drawing.Point(570, 330);
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(672, 366);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Text = "Project Inspector Preferences";
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			for(int i = 0; i < fields.Length; i++)
			{
				CheckBox chkSetting = fields[i] as CheckBox;
				// A check box is saved as bool.ToString(), "True" or "False", which the
				// constructor reads back. A text box is saved verbatim, and each call loads and
				// saves the file once.
				myConfig.SetValue(settings[i, 0], chkSetting != null ? chkSetting.Checked.ToString() : fields[i].Text);
			}
		}
	}
}
