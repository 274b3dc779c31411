/*
 * Collects the S3 credentials in a dialog. The constructor puts its arguments both into the public
 * properties and into the text boxes. After the form closes, the caller reads User, Password and
 * DisplayName, which change only when OK copies the fields back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ralvebexs3service
{
    /// <summary>
    /// Asks for the Amazon S3 sign-in: the access key id (User), the secret access key (Password)
    /// and the name shown for the account (DisplayName). The fields start with the values given.
    /// Cancelled stays true unless OK closes the form.
    /// </summary>
    public class FormS3UserData : Form
    {
        public string User { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; set; }
        public bool Cancelled { get; set; }

        private Label userLabel;
        private Label passwordLabel;
        private Label nameLabel;
        private TextBox user;
        private TextBox password;
        private TextBox displayName;
        private Button okButton;
        private Button cancelButton;

        public FormS3UserData(string user, string password, string name)
        {
            User = user;
            Password = password;
            DisplayName = name;
            // Starting as true means any close other than OK, including the title-bar button,
            // reads as cancelled.
            Cancelled = true;

            InitializeComponent();

            this.user.Text = user;
            this.password.Text = password;
            this.displayName.Text = name;
            TopMost = true;
            // Enter presses OK and Escape presses Cancel, so the keyboard goes through the same
            // handlers as the mouse.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            CenterToScreen();
        }

        private void InitializeComponent()
        {
            userLabel = new Label { Text = "Access key ID:", Location = new Point(12, 18), Size = new Size(120, 20) };
            passwordLabel = new Label { Text = "Secret access key:", Location = new Point(12, 50), Size = new Size(120, 20) };
            nameLabel = new Label { Text = "Display name:", Location = new Point(12, 82), Size = new Size(120, 20) };
            user = new TextBox { Name = "user", Location = new Point(140, 15), Size = new Size(260, 20) };
            password = new TextBox { Name = "password", Location = new Point(140, 47), Size = new Size(260, 20), PasswordChar = '*' };
            displayName = new TextBox { Name = "displayName", Location = new Point(140, 79), Size = new Size(260, 20) };
            okButton = new Button { Name = "okButton", Text = "OK", Location = new Point(244, 118), Size = new Size(75, 25) };
            cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Location = new Point(325, 118), Size = new Size(75, 25) };
            okButton.Click += new EventHandler(okButton_Click);
            cancelButton.Click += new EventHandler(cancelButton_Click);

            SuspendLayout();
            ClientSize = new Size(414, 156);
            Controls.AddRange(new Control[] { userLabel, user, passwordLabel, password, nameLabel, displayName, okButton, cancelButton });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            Text = "RalveBex Drive - Amazon S3 sign-in";
            ResumeLayout(false);
            PerformLayout();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // All three values lose leading and trailing white space, the secret key too, so " abc
            // " is stored as "abc".
            User = user.Text.Trim();
            Password = password.Text.Trim();
            DisplayName = displayName.Text.Trim();
            Cancelled = false;
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Cancelled = true;
            Close();
        }
    }
}
