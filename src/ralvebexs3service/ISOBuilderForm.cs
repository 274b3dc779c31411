/*
 * Builds an ISO image of a folder with DiscUtils' CDBuilder when Build is pressed (or Enter). The
 * caller supplies the source folder, the target file and a log4net logger. Build walks the whole
 * tree, adds every directory and then every file under its path relative to the folder, and writes
 * the image. The click handler turns any exception into a log entry and a status message. Closing
 * with the title-bar button leaves Cancelled false, because only the Cancel handler sets it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DiscUtils.Iso9660;

namespace ralvebexs3service
{
    /// <summary>
    /// Writes an ISO 9660 image (with Joliet names) of a folder and everything below it. It shows
    /// the folder and the image file; Build writes the image and closes, Cancel closes with
    /// Cancelled set. A failed build is logged and shown, and the form stays open.
    /// </summary>
    public class ISOBuilderForm : Form
    {
        public bool Cancelled { get; set; }

        private readonly string folder;
        private readonly string isoFile;
        private readonly log4net.ILog logger;

        private Label folderLabel;
        private Label isoLabel;
        private Label status;
        private Button buildButton;
        private Button cancelButton;

        public ISOBuilderForm(string folder, string isoFile, log4net.ILog logger)
        {
            this.folder = folder;
            this.isoFile = isoFile;
            this.logger = logger;
            Cancelled = false;

            InitializeComponent();
            TopMost = true;
            AcceptButton = buildButton;
            CancelButton = cancelButton;
            CenterToScreen();
        }

        private void InitializeComponent()
        {
            folderLabel = new Label { Text = "Folder: " + folder, Location = new Point(12, 15), Size = new Size(440, 20), AutoEllipsis = true };
            isoLabel = new Label { Text = "ISO file: " + isoFile, Location = new Point(12, 40), Size = new Size(440, 20), AutoEllipsis = true };
            status = new Label { Name = "status", Text = "", Location = new Point(12, 65), Size = new Size(440, 20), AutoEllipsis = true };
            buildButton = new Button { Name = "buildButton", Text = "Build", Location = new Point(296, 95), Size = new Size(75, 25) };
            cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Location = new Point(377, 95), Size = new Size(75, 25) };
            buildButton.Click += new EventHandler(buildButton_Click);
            cancelButton.Click += new EventHandler(cancelButton_Click);

            SuspendLayout();
            ClientSize = new Size(464, 132);
            Controls.AddRange(new Control[] { folderLabel, isoLabel, status, buildButton, cancelButton });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = "RalveBex Drive - Build ISO image";
            ResumeLayout(false);
        }

        /// <summary>
        /// Writes the image: every file and folder below the folder under its path relative to it.
        /// </summary>
        public void Build()
        {
            DirectoryInfo root = new DirectoryInfo(folder);
            CDBuilder builder = new CDBuilder();
            builder.UseJoliet = true;
            string volume = root.Name.ToUpperInvariant();
            // The volume identifier is the folder name in upper case, cut to 32 characters, the
            // length of that field in ISO 9660. A folder named Photos gives PHOTOS.
            builder.VolumeIdentifier = volume.Length > 32 ? volume.Substring(0, 32) : volume;
            // rootPath ends in exactly one separator, so Substring(rootPath.Length) leaves the
            // relative path. For the folder /home/u/data and the file /home/u/data/a/b.txt, this
            // gives a/b.txt, which the Replace turns into a\b.txt, the separator CDBuilder paths
            // use.
            string rootPath = root.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Directories are added on their own, so empty folders also appear in the image.
            foreach (DirectoryInfo dir in root.GetDirectories("*", SearchOption.AllDirectories))
                builder.AddDirectory(dir.FullName.Substring(rootPath.Length).Replace(Path.DirectorySeparatorChar, '\\'));
            foreach (FileInfo file in root.GetFiles("*", SearchOption.AllDirectories))
                builder.AddFile(file.FullName.Substring(rootPath.Length).Replace(Path.DirectorySeparatorChar, '\\'), file.FullName);
            builder.Build(isoFile);
            logger.Info("Built ISO image " + isoFile + " of folder " + folder);
        }

        private void buildButton_Click(object sender, EventArgs e)
        {
            try
            {
                status.Text = "Building...";
                Cursor = Cursors.WaitCursor;
                Build();
                // Close runs only if Build returned without an exception.
                Close();
            }
            catch (Exception ex)
            {
                // The log gets the whole exception, while the status label shows only its message.
                logger.Error("Cannot build ISO image " + isoFile + " of folder " + folder, ex);
                status.Text = ex.Message;
            }
            finally
            {
                // Restores the normal cursor after both success and failure.
                Cursor = Cursors.Default;
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Cancelled = true;
            Close();
        }
    }
}
