/*
 * Builds the WebDAV account dialog entirely in code. The constructor sets the window, lays out
 * four labelled boxes 30 pixels apart through AddField, then adds the buttons. The constructor's
 * arguments seed both the properties and the boxes. OK copies the boxes back as typed and clears
 * Cancelled. Every other way of closing leaves Cancelled true, as set at construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ralvebexwdservice
{
    /// <summary>
    /// Asks for the WebDAV account: display name, server URL, user and password, filled with the
    /// values passed in. OK hands the fields on; Cancel or closing the window sets Cancelled.
    /// </summary>
    public class FormWDUserData : cyvavo.GatedForm
    {
        public string User { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; set; }
        public string ServerURL { get; set; }
        public bool Cancelled { get; set; }

        internal TextBox displayName, serverURL, user, password;
        internal Button okButton, cancelButton;

        public FormWDUserData(string user, string password, string displayName, string serverURL)
        {
            User = user;
            Password = password;
            DisplayName = displayName;
            ServerURL = serverURL;
            Cancelled = true;

            Text = "WebDAV account";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // The chained assignment turns off both the maximize and the minimize box.
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ClientSize = new Size(420, 170);

            // Each box goes 30 pixels below the one before, at tops 10, 40, 70 and 100. The
            // buttons sit below them at 135.
            this.displayName = AddField("Display name", displayName, 10);
            this.serverURL = AddField("Server URL", serverURL, 40);
            this.user = AddField("User", user, 70);
            this.password = AddField("Password", password, 100);
            this.password.PasswordChar = '*';

            okButton = new Button { Text = "OK", Location = new Point(240, 135), Size = new Size(80, 26) };
            cancelButton = new Button { Text = "Cancel", Location = new Point(330, 135), Size = new Size(80, 26) };
            okButton.Click += okButton_Click;
            // Cancel only closes, so Cancelled keeps the true set above.
            cancelButton.Click += (s, e) => Close();
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private TextBox AddField(string label, string value, int top)
        {
            // Each label sits 3 pixels lower than its box, so top 40 puts the label at 43 and its
            // text in line with the box's text.
            Controls.Add(new Label { Text = label, Location = new Point(10, top + 3), Size = new Size(100, 20) });
            // A null value shows as an empty box.
            var box = new TextBox { Text = value ?? "", Location = new Point(115, top), Size = new Size(295, 22) };
            Controls.Add(box);
            return box;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Unlike the S3 dialog, the values are not trimmed. A box the caller seeded with null
            // comes back as "", not null.
            DisplayName = displayName.Text;
            ServerURL = serverURL.Text;
            User = user.Text;
            Password = password.Text;
            Cancelled = false;
            Close();
        }
    }
}
