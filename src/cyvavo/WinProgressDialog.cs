using System;
using System.Drawing;
using System.Windows.Forms;

namespace cyvavo
{
    /// <summary>
    /// A progress dialog in Windows Forms. Start shows it on the calling thread and polls the step
    /// callback against Total until Stop is called from another thread. The cancel button shows
    /// CancelMessage and raises OnUserCancelled; the worker has to stop itself.
    /// </summary>
    public class WinProgressDialog
    {
        [Flags]
        public enum IPD_Flags : uint
        {
            Normal = 0x00,
            Modal = 0x01,
            AutoTime = 0x02,
            NoTime = 0x04,
            NoMinimize = 0x08,
            NoProgressBar = 0x10,
            Marquee = 0x20,
            NoCancel = 0x40
        }

        public enum IPD_Animations
        {
            None = 0,
            FileCopy = 161,
            FileDelete = 162
        }

        public enum IPD_Lines : uint
        {
            LineOne = 1,
            LineTwo = 2,
            LineThree = 3
        }

        public delegate uint ProgressOperationCallback();

        public event EventHandler OnUserCancelled;

        public string Title { get; set; }
        public string CancelMessage { get; set; }
        public uint Complete { get; set; }
        public uint Total { get; set; }
        public IPD_Flags Flags { get; set; }
        public IPD_Animations Animation { get; set; }

        private readonly IntPtr parentHandle;
        private readonly string[] lines = new string[3] { "", "", "" };
        private readonly object sync = new object();
        private Form form = null;
        private bool stopped = false;
        private readonly System.Threading.ManualResetEvent closed = new System.Threading.ManualResetEvent(false);
        private DateTime started;

        public WinProgressDialog(IntPtr parentHandle)
        {
            this.parentHandle = parentHandle;
            Title = "";
            CancelMessage = "";
        }

        public void SetLine(IPD_Lines line, string text, bool compactPath)
        {
            lines[(int)line - 1] = text ?? "";
            compacted[(int)line - 1] = compactPath;
        }

        private readonly bool[] compacted = new bool[3];

        /// <summary>
        /// libgdiplus on Mono crashes when two threads build forms at once (for example a form built
        /// on the caller's thread while this dialog starts on its own). A dialog holds this gate from
        /// Start until its first tick; a form built beside a starting dialog waits for it. Waits
        /// are bounded, as a dialog's thread may be aborted before it lets go.
        /// </summary>
        internal static readonly System.Threading.SemaphoreSlim StartGate = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Shows the dialog and returns when Stop closes it.
        /// </summary>
        public void Start(ProgressOperationCallback callback)
        {
            bool gated = StartGate.Wait(3000);
            Action ungate = () => { if (gated) { gated = false; StartGate.Release(); } };
            started = DateTime.Now;
            Label[] labels = new Label[3];
            var bar = new ProgressBar { Left = 12, Top = 84, Width = 396, Height = 18, Maximum = (int)Math.Max(Total, 1) };
            var timeLabel = new Label { Left = 12, Top = 106, Width = 300, Height = 18 };
            var cancel = new Button { Text = "Cancel", Left = 333, Top = 128, Width = 75, Height = 24 };
            var timer = new Timer { Interval = 100 };
            Form dialog = new Form
            {
                Text = Title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = (Flags & IPD_Flags.NoMinimize) == 0,
                ClientSize = new Size(420, 164),
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = (Flags & IPD_Flags.Modal) != 0,
                CancelButton = cancel
            };
            for (int i = 0; i < 3; i++)
            {
                labels[i] = new Label { Left = 12, Top = 10 + i * 24, Width = 396, Height = 20, AutoEllipsis = true };
                labels[i].Text = compacted[i] ? StringUtil.TruncateFileName(lines[i], 60) : lines[i];
                dialog.Controls.Add(labels[i]);
            }
            if ((Flags & IPD_Flags.Marquee) != 0)
                bar.Style = ProgressBarStyle.Marquee;
            bar.Visible = (Flags & IPD_Flags.NoProgressBar) == 0;
            cancel.Visible = (Flags & IPD_Flags.NoCancel) == 0;
            dialog.Controls.Add(bar);
            dialog.Controls.Add(timeLabel);
            dialog.Controls.Add(cancel);

            cancel.Click += (s, e) =>
            {
                cancel.Enabled = false;
                labels[2].Text = CancelMessage;
                OnUserCancelled?.Invoke(this, EventArgs.Empty);
            };
            timer.Tick += (s, e) =>
            {
                ungate();
                if (callback != null)
                    Complete = Math.Min(callback(), Total);
                if (bar.Style != ProgressBarStyle.Marquee)
                    bar.Value = (int)Complete;
                if ((Flags & IPD_Flags.AutoTime) != 0 && Complete > 0 && Complete < Total)
                {
                    TimeSpan elapsed = DateTime.Now - started;
                    TimeSpan remaining = TimeSpan.FromSeconds(elapsed.TotalSeconds * (Total - Complete) / Complete);
                    timeLabel.Text = string.Format("{0:0} seconds remaining", remaining.TotalSeconds);
                }
            };
            dialog.Shown += (s, e) => timer.Start();
            dialog.FormClosed += (s, e) => { timer.Stop(); ungate(); };

            lock (sync)
            {
                if (stopped)
                {
                    ungate();
                    return;
                }
                form = dialog;
            }
            try
            {
                Application.Run(dialog);
            }
            finally
            {
                ungate();
                closed.Set();
            }
        }

        /// <summary>
        /// Closes the dialog and waits (up to 2 s) until it is closed; it may be called from any
        /// thread but the dialog's own, also before Start has shown it.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                stopped = true;
                if (form == null)
                    return;
            }
            if (form.IsHandleCreated)
                form.BeginInvoke(new MethodInvoker(form.Close));
            else
                form.Shown += (s, e) => form.Close();
            // Callers abort the dialog's thread right after Stop; by then that thread has left the
            // message loop (on Mono an abort inside the loop prints its trace).
            closed.WaitOne(2000);
        }
    }
}
