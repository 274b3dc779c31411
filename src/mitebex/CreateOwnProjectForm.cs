using System;
using System.Drawing;
using System.Windows.Forms;
using mitebex.Resources;

namespace mitebex
{
    /// <summary>
    /// A small non-modal note shown at sign-in: a client_secrets.json of the user's own Google API
    /// project, put in the app data folder, is used for the sign-in. The button opens that folder.
    /// </summary>
    public class CreateOwnProjectForm : cyvavo.GatedForm
    {
        private readonly string folder = Environment.ExpandEnvironmentVariables("%AppData%\\RalveBex Drive\\");

        public CreateOwnProjectForm()
        {
            Label text = new Label { Left = 12, Top = 12, Width = 396, Height = 52, Text = ST.OWN_PROJECT_TEXT };
            TextBox path = new TextBox { Left = 12, Top = 68, Width = 396, ReadOnly = true, Text = folder };
            Button open = new Button { Left = 252, Top = 100, Width = 75, Height = 24, Text = "Open" };
            Button close = new Button { Left = 333, Top = 100, Width = 75, Height = 24, Text = "Close", DialogResult = DialogResult.Cancel };
            open.Click += (s, e) => System.Diagnostics.Process.Start(folder);
            close.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { text, path, open, close });
            Text = ST.OWN_PROJECT_TITLE;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(420, 136);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            CancelButton = close;
        }
    }
}
