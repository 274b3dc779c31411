/*
 * Shows a modal WinProgressDialog for a long transfer and feeds it a 0 to 100 value that transfer
 * callbacks update. The Google API and Amazon S3 handlers write into step, which the dialog reads
 * through DoProgressStep, while cancelling in the dialog marks the shared UserState. Stop is
 * called from another thread while CreateProgress runs; it forces 100, stops the dialog and waits
 * on the finished event that CreateProgress signals when it returns.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using cyvavo;
using Google.Apis.Download;
using Google.Apis.Upload;

/// <summary>
/// Pair of integer coordinates; the constructor sets both.
/// </summary>
struct POINT
{
    public int X;
    public int Y;

    public POINT(int x, int y)
    {
        this.X = x;
        this.Y = y;
    }

}
namespace cyvavo
{
    class ProgressPlayer
    {
        [DllImport("user32.dll")]
        private static extern int GetForegroundWindow();

        private WinProgressDialog progress = null;
        private string title = "";
        private string line1 = "";
        private string line2 = "";
        private string line3 = "";
        private UserState userState = null;
        /// <summary>
        /// Current progress on the 0 to 100 scale, written by the transfer callbacks and Stop and
        /// read by DoProgressStep.
        /// </summary>
        private long step = 0;
        private bool marquee = false;
        private log4net.ILog logger = null;
        /// <summary>
        /// Total bytes of the transfer; when it is 0 or less, the Google byte-count handlers leave
        /// step unchanged instead of dividing by it.
        /// </summary>
        private long maxLength = 0;
        /// <summary>
        /// Set by Stop; if it is already true when CreateProgress reaches Start, the dialog is
        /// never started.
        /// </summary>
        private volatile bool stopRequested = false;
        /// <summary>
        /// Signalled once CreateProgress returns, whether it succeeded or threw, so Stop's wait can
        /// end early.
        /// </summary>
        private readonly ManualResetEvent finished = new ManualResetEvent(false);

        public ProgressPlayer(UserState userState, string title, string line1, string line2, string line3, bool marquee, long maxLength, log4net.ILog logger)
        {
            this.userState = userState;
            this.title = title;
            this.line1 = line1;
            this.line2 = line2;
            this.line3 = line3;
            this.marquee = marquee;
            this.maxLength = maxLength;
            this.logger = logger;
        }

        public void SetStep(long step)
        {
            this.step = step;
        }

        // Google.Apis' upload and download events: the bytes done so far, against maxLength, on
        // the 0 to 100 scale; a received response body ends the upload.
        public void UploadProgressChanged(IUploadProgress uploadProgress)
        {
            // Multiplying before dividing keeps whole percentages in long arithmetic: 512 bytes
            // sent of 2048 gives 512*100/2048 = 25.
            if (maxLength > 0) SetStep(uploadProgress.BytesSent * 100 / maxLength);
        }

        public void DownloadProgressChanged(IDownloadProgress downloadProgress)
        {
            if (maxLength > 0) SetStep(downloadProgress.BytesDownloaded * 100 / maxLength);
        }

        public void ResponseReceived(Google.Apis.Drive.v2.Data.File file)
        {
            SetStep(100);
        }

        // Amazon S3 transfer events (TransferUtility upload and download).
        public void UploadProgressChanged(object sender, Amazon.S3.Transfer.UploadProgressArgs e) { SetStep(e.PercentDone); }
        public void DownloadProgressChanged(object sender, Amazon.S3.Model.WriteObjectProgressArgs e) { SetStep(e.PercentDone); }

        /// <summary>
        /// Handed to progress.Start as the source of the current value; each call sleeps 25 ms
        /// before returning step as uint.
        /// </summary>
        private uint DoProgressStep()
        {
            Thread.Sleep(25);
            return (uint)step;
        }


        private void OnCancelled(object sender, EventArgs e)
        {
            userState.isCancelled = true;
        }

        public void CreateProgress()
        {
            try
            {
                int foreGroundHandle = GetForegroundWindow();
                progress = new WinProgressDialog(IntPtr.Zero);
                progress.Complete = 0;
                progress.Total = 100;
                progress.Title = title;
                progress.CancelMessage = "Cancelling operation, please wait.";
                // A marquee simply shows activity
                if (marquee)
                    progress.Flags = WinProgressDialog.IPD_Flags.Modal | WinProgressDialog.IPD_Flags.Marquee;
                else
                    progress.Flags = WinProgressDialog.IPD_Flags.Modal | WinProgressDialog.IPD_Flags.AutoTime;
                progress.Animation = WinProgressDialog.IPD_Animations.FileCopy;
                progress.SetLine(WinProgressDialog.IPD_Lines.LineOne, line1, false);
                progress.SetLine(WinProgressDialog.IPD_Lines.LineTwo, line2, false);
                progress.SetLine(WinProgressDialog.IPD_Lines.LineThree, line3, true);

                progress.OnUserCancelled += OnCancelled;
                if (!stopRequested) progress.Start(DoProgressStep);
            }
            catch (ThreadAbortException)
            {

            }
            catch (Exception)
            {

            }
            finally
            {
                finished.Set();
            }
        }

        public void Stop()
        {
            try
            {
                // Forcing step to 100 makes any later DoProgressStep read report completion. If
                // progress is still null because the dialog was never created, the exception is
                // swallowed and the wait still runs.
                step = 100;
                stopRequested = true;
                progress.Stop();
            }
            catch (Exception)
            {
                // Nothing to do
            }
            // Waits (at most 5 s) until CreateProgress has returned, so a caller that then aborts
            // its thread does not hit it inside the window system (that crashes Mono).
            finished.WaitOne(5000);
        }
    }
}
