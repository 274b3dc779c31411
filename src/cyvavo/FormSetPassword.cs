/*
 * Shows a password prompt for one file and hands the result back through public properties. The
 * constructor seeds defaults, applies a UI language read from the registry before building the
 * controls, then fills in the file name, heading and caution text. OK copies the typed password
 * and the apply-to-further choice into properties, while Cancel clears the password and sets
 * Cancelled. Both buttons then close the form. Callers read Password, ApplyPasswordToFurther and
 * Cancelled after the form closes.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Taskbar;
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Resources;
using System.Globalization;
using System.Threading;
using System.Media;
using System.Diagnostics;


namespace cyvavo
{
    public partial class FormSetPassword : Form
    {
        /// <summary>
        /// Stays empty unless OK is pressed. Closing the window any other way also leaves it empty,
        /// with Cancelled still false.
        /// </summary>
        public string Password { get; set; }
        public string FilePath { get; set; }
        public string OperationText { get; set; }
        public bool ApplyPasswordToFurther { get; set; }
        public bool Cancelled { get; set; }

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;

        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("User32.dll")]
        private static extern int SetForegroundWindow(IntPtr hWnd);

        public FormSetPassword(String filePath, String operationText, Boolean showMakeGeneralPassword)
        {
            FilePath = filePath;
            Password = "";
            OperationText = "";
            ApplyPasswordToFurther = false;
            Cancelled = false;


            if (operationText != null)
            {
                OperationText = operationText;
            }

            // The culture must be set before InitializeComponent, because ApplyResources there
            // picks strings for the current UI culture. A missing or empty value keeps the default
            // culture.
            String lang = (String)Registry.GetValue("HKEY_CURRENT_USER\\Software\\RalveBex\\docs", "Language", null);
            if (lang != null && lang.Length > 0)
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(lang);
            }
            
            InitializeComponent();

            this.Shown += new EventHandler(this.Form_Shown);
            // The shown text is shortened to fit the control, while the tooltip keeps the full
            // path.
            fileName.Text = FileUtil.TruncateFileName(filePath, fileName);
            toolTip.SetToolTip(fileName, filePath);

            if (OperationText.Length > 0)
            {
                this.operationText.Text = OperationText;
            }

            cautionText.Text = "Caution: If you lose or forget the password, it cannot be recovered.";

            this.password.Focus();
            this.password.Select();

            // Hiding the checkbox keeps the user from choosing to apply the password further.
            if (!showMakeGeneralPassword)
                applyToFurther.Visible = false;

            TopMost = true;  // Set this form on top of all other windows.
            TopLevel = true; // Set this form as a top level window.
            // These bindings make Enter act as OK and Escape act as Cancel.
            this.AcceptButton = this.okbutton;
            this.CancelButton = this.cancelButton;
            this.BringToFront();
            this.CenterToScreen();
        }
        void Form_Shown (object sender, EventArgs e)
        {
            // Marks the taskbar progress as indeterminate while the prompt waits for input.
            Microsoft.WindowsAPICodePack.Taskbar.TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Indeterminate);
            
            // Play a sound for the warning
            SystemSounds.Exclamation.Play();
            
            // Focus is set again here because the window now exists, and SetForegroundWindow needs
            // its created Handle.
            this.ActiveControl = password;
            SetForegroundWindow(this.Handle);
        }

        void Form_Load(object sender, EventArgs e)
        {
        }

        void showCharacters_CheckedChanged(object sender, EventArgs e)
        {
            // A PasswordChar of 0 shows plain text, and '*' masks each typed character.
            if (showCharacters.Checked)
                password.PasswordChar = (Char)0;
            else
                password.PasswordChar = '*';
        }

        void okbutton_Click(object sender, EventArgs e)
        {
            Password = password.Text;
            ApplyPasswordToFurther = applyToFurther.Checked;
            Close();
        }

        void cancelButton_Click(object sender, EventArgs e)
        {
            // Cleared so that nothing typed is returned when the user cancels.
            Password = "";
            Cancelled = true;
            Close();
        }

        void Form_Close(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Password = "";
            }
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                Password = "";
            }
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
             System.Diagnostics.Process.Start("http://en.wikipedia.org/wiki/Advanced_Encryption_Standard");
        }

        private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://randomkeygen.com/");
        }

    }

}
