/*
 * Lets the user build a list of source and target folder pairs, each row with a checkbox, and
 * saves the whole list to the _syncfolder.img file that the service's Start reads back. The list
 * is restored from that file when the form is built. Folders are picked in dialogs that run on a
 * separate STA thread. Each path box shows a shortened path, while its tooltip keeps the full one,
 * and FolderIn reads the full path back. The TextChanged handlers disable Add while either box is
 * empty, and enable it once both hold a pair that is not yet listed.
 */
using System;
using dravavel.Resources;
using cyvavo;
using Microsoft.Win32;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Taskbar;

using System.IO;

namespace dravavel.Forms
{
    public class FormSelectPipeline : Form
    {

        private TextBox newSourcePath;
        private Button addEntry;
        private Button saveButton;
        private TextBox newTargetPath;
        private Button btSourceFolder;
        private Button btTargetFolder;
        private ToolTip toolTip;
        private ListView syncFolderList;
        private Button cancelButton;
        private Button removeEntry;
        private IContainer components = null;

        public FormSelectPipeline()
        {
            //Language
            string language = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\RalveBex\\docs", "Language", null);
            // A missing or empty registry value leaves the UI culture unchanged; it has to be set
            // before InitializeComponent so the resources load in that language.
            if (language != null && language.Length > 0)
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(language);
            }
            InitializeComponent();

            this.Shown += this.Form_Shown;

            syncFolderList.View = View.Details;
            syncFolderList.LabelEdit = false; // true to edit item text
            syncFolderList.AllowColumnReorder = false;
            syncFolderList.CheckBoxes = true;
            syncFolderList.FullRowSelect = true;
            syncFolderList.GridLines = true;
            
            // Create and add columns
            syncFolderList.Columns.Add("", -2, HorizontalAlignment.Center);
            // Column 0 holds only the checkbox, and -2 sizes it to its header; columns 1 and 2 are
            // the source and target subitem indexes used here and by the service.
            syncFolderList.Columns.Add(ST.SRC_TAB, 350, HorizontalAlignment.Left);
            syncFolderList.Columns.Add(ST.TAR_TAB, 350, HorizontalAlignment.Left);

            // Define the name of the settings file.
            string dataFileName = Environment.ExpandEnvironmentVariables(DriveSyncService.APP_TEMP_DIR) + "_syncfolder.img";

            // A missing file just leaves the list empty.
            if(File.Exists(dataFileName))
            {
                List<ListViewItem> syncItemsList = FileSerializer.Deserialize<List<ListViewItem>>(dataFileName);

                foreach (ListViewItem item in syncItemsList)
                {
                    syncFolderList.Items.Add(item);
                }
            }

            //translations and tooltips
            toolTip.SetToolTip(btSourceFolder, ST.SOURCE_FOLDER);
            toolTip.SetToolTip(btTargetFolder, ST.TARGET_FOLDER);
        }

        void Form_Shown(object sender, EventArgs e)
        {
            // Sets the taskbar button to an indeterminate progress animation once the window is
            // visible.
            TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Indeterminate);
        }

        /// <summary>
        /// Saves every row, whether checked or not; the form stays open afterwards, and Start later
        /// copies only the checked rows.
        /// </summary>
        private void saveButton_Click(Object sender, EventArgs e)
        {
            List<ListViewItem> syncItemsList = new List<ListViewItem>();

            foreach (ListViewItem item in syncFolderList.Items)
            {
                syncItemsList.Add(item);
            }

            //Sync folders
            string dataFileName = Environment.ExpandEnvironmentVariables(DriveSyncService.APP_TEMP_DIR) + "_syncfolder.img";
            FileSerializer.Serialize(dataFileName, syncItemsList);
        }

        /// <summary>
        /// Exact, case-sensitive match on both columns, so the same folder written with other
        /// casing or a trailing separator counts as a new pair.
        /// </summary>
        private bool ContainsFolders(string sourceFolder, string targetFolder)
        {
            foreach (ListViewItem item in syncFolderList.Items)
            {
                if (item.SubItems[1].Text == sourceFolder && item.SubItems[2].Text == targetFolder)
                    return true;
            }
            return false;
        }

        // The folder a path box stands for: the full path its tooltip keeps where the box shows it shortened.
        private string FolderIn(TextBox box)
        {
            string folderName = toolTip.GetToolTip(box);
            // Example: the tooltip holds a long path whose shortened form equals the box text, so
            // the long path is returned. If a list row filled the box instead, the box has the
            // row's text and the tooltip an older path that no longer shortens to it, so the box
            // text is used.
            return folderName != "" && FileUtil.TruncateFileName(folderName, box) == box.Text ? folderName : box.Text;
        }

        private void addEntry_Click(object sender, EventArgs e)
        {
            if (newSourcePath.Text != "" && newTargetPath.Text != "")
            {
                // Both sides go through FolderIn, so the duplicate check compares the same full
                // paths that get stored.
                if(!ContainsFolders(FolderIn(newSourcePath), FolderIn(newTargetPath)))
                {
                    ListViewItem item = new ListViewItem("", 0);
                    // New rows start checked, so Start copies them unless the user unchecks them.
                    item.Checked = true;
                    item.SubItems.Add(FolderIn(newSourcePath));
                    item.SubItems.Add(FolderIn(newTargetPath));
                    syncFolderList.Items.Add(item);
                }
            }
        }

        private void newSourcePath_TextChanged(object sender, EventArgs e)
        {
            if (newSourcePath.Text == "" || newTargetPath.Text == "")
            {
                addEntry.Enabled = false;
                return;
            }
        
            // A duplicate pair does not disable Add; addEntry_Click checks again and skips it.
            if (!ContainsFolders(FolderIn(newSourcePath), FolderIn(newTargetPath)))
            {
                addEntry.Enabled = true;
            }
        }
        
        private void sourceFolder_Click(object sender, EventArgs e)
        {
            // The folder dialog runs on its own STA thread, which the COM-based dialog needs.
            Thread t = new Thread(new ThreadStart(SelectSourceFolder));
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join(); // Mono's Windows Forms cannot draw from two threads at once: the form waits for the dialog
        }
        // Displays the dialog box in the worker thread.
        private void SelectSourceFolder()
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.Description = ST.SOURCE_FOLDER;
            folderBrowserDialog.ShowNewFolderButton = true;
            folderBrowserDialog.RootFolder = Environment.SpecialFolder.Desktop;
            // Show the FolderBrowserDialog.
            DialogResult result = folderBrowserDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                string folderName = folderBrowserDialog.SelectedPath;
                BeginInvoke((MethodInvoker)delegate // on the form's thread once the click has joined this one (Invoke would wait for it: deadlock)
                {
                    // The tooltip must be set before Text, because that assignment fires
                    // TextChanged, whose handler reads the full path back through FolderIn.
                    toolTip.SetToolTip(newSourcePath, folderName);
                    newSourcePath.Text = FileUtil.TruncateFileName(folderName, newSourcePath);
                });
            }
        }

        private void newTargetPath_TextChanged(object sender, EventArgs e)
        {
            if (newSourcePath.Text == "" || newTargetPath.Text == "")
            {
                addEntry.Enabled = false;
                return;
            }
            if (!ContainsFolders(FolderIn(newSourcePath), FolderIn(newTargetPath)))
            {
                addEntry.Enabled = true;
            }
        }

        private void targetFolder_Click(object sender, EventArgs e)
        {
            // Same thread-and-join pattern as sourceFolder_Click.
            Thread t = new Thread(new ThreadStart(SelectTargetFolder));
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
        }
        // Displays the dialog box in the worker thread.
        private void SelectTargetFolder()
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.Description = ST.TARGET_FOLDER;
            folderBrowserDialog.ShowNewFolderButton = true;
            folderBrowserDialog.RootFolder = Environment.SpecialFolder.Desktop;
            // Show the FolderBrowserDialog.
            DialogResult result = folderBrowserDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                string folderName = folderBrowserDialog.SelectedPath;
                BeginInvoke((MethodInvoker)delegate
                {
                    // Same order as for the source box: the full path goes in the tooltip before
                    // the shortened text fires TextChanged.
                    toolTip.SetToolTip(newTargetPath, folderName);
                    newTargetPath.Text = FileUtil.TruncateFileName(folderName, newTargetPath);
                });
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Closes without saving, which also ends the Application.Run in LaunchConfig.
            this.Close();
        }

        private void syncItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            ListView.SelectedIndexCollection indexes = syncFolderList.SelectedIndices;

            // Only a single selection fills the boxes, with the row's stored paths; with several
            // rows selected the boxes keep their text.
            if (indexes.Count == 1)
            {
                ListViewItem  item = syncFolderList.Items[indexes[0]];
                newSourcePath.Text = item.SubItems[1].Text;
                newTargetPath.Text = item.SubItems[2].Text;
                removeEntry.Enabled = true;   
            }
        }

        private void removeEntry_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem item in new System.Collections.ArrayList(syncFolderList.Items)) // a copy: Mono's enumerator of the items skips the one after a removed one
            {
                if (item.Selected)
                    syncFolderList.Items.Remove(item);                 
            }
            // Clearing both boxes fires TextChanged, which disables Add.
            newSourcePath.Text = "";
            newTargetPath.Text = "";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout and texts come from the form's resources for the current UI culture; both path
        /// boxes are read-only, so only the dialogs and list selection fill them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSelectPipeline));
            this.newSourcePath = new System.Windows.Forms.TextBox();
            this.addEntry = new System.Windows.Forms.Button();
            this.saveButton = new System.Windows.Forms.Button();
            this.newTargetPath = new System.Windows.Forms.TextBox();
            this.btSourceFolder = new System.Windows.Forms.Button();
            this.btTargetFolder = new System.Windows.Forms.Button();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.syncFolderList = new System.Windows.Forms.ListView();
            this.cancelButton = new System.Windows.Forms.Button();
            this.removeEntry = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // newSourcePath
            // 
            resources.ApplyResources(this.newSourcePath, "newSourcePath");
            this.newSourcePath.Name = "newSourcePath";
            this.newSourcePath.ReadOnly = true;
            this.toolTip.SetToolTip(this.newSourcePath, resources.GetString("newSourcePath.ToolTip"));
            this.newSourcePath.TextChanged += new System.EventHandler(this.newSourcePath_TextChanged);
            // 
            // addEntry
            // 
            resources.ApplyResources(this.addEntry, "addEntry");
            this.addEntry.Name = "addEntry";
            this.toolTip.SetToolTip(this.addEntry, resources.GetString("addEntry.ToolTip"));
            this.addEntry.Click += new System.EventHandler(this.addEntry_Click);
            // 
            // saveButton
            // 
            resources.ApplyResources(this.saveButton, "saveButton");
            this.saveButton.Name = "saveButton";
            this.toolTip.SetToolTip(this.saveButton, resources.GetString("saveButton.ToolTip"));
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // newTargetPath
            // 
            resources.ApplyResources(this.newTargetPath, "newTargetPath");
            this.newTargetPath.Name = "newTargetPath";
            this.newTargetPath.ReadOnly = true;
            this.toolTip.SetToolTip(this.newTargetPath, resources.GetString("newTargetPath.ToolTip"));
            this.newTargetPath.TextChanged += new System.EventHandler(this.newTargetPath_TextChanged);
            // 
            // btSourceFolder
            // 
            resources.ApplyResources(this.btSourceFolder, "btSourceFolder");
            this.btSourceFolder.Name = "btSourceFolder";
            this.toolTip.SetToolTip(this.btSourceFolder, resources.GetString("btSourceFolder.ToolTip"));
            this.btSourceFolder.Click += new System.EventHandler(this.sourceFolder_Click);
            // 
            // btTargetFolder
            // 
            resources.ApplyResources(this.btTargetFolder, "btTargetFolder");
            this.btTargetFolder.Name = "btTargetFolder";
            this.toolTip.SetToolTip(this.btTargetFolder, resources.GetString("btTargetFolder.ToolTip"));
            this.btTargetFolder.Click += new System.EventHandler(this.targetFolder_Click);
            // 
            // syncFolderList
            // 
            resources.ApplyResources(this.syncFolderList, "syncFolderList");
            this.syncFolderList.Name = "syncFolderList";
            this.toolTip.SetToolTip(this.syncFolderList, resources.GetString("syncFolderList.ToolTip"));
            this.syncFolderList.UseCompatibleStateImageBehavior = false;
            this.syncFolderList.SelectedIndexChanged += new System.EventHandler(this.syncItems_SelectedIndexChanged);
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.toolTip.SetToolTip(this.cancelButton, resources.GetString("cancelButton.ToolTip"));
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // removeEntry
            // 
            resources.ApplyResources(this.removeEntry, "removeEntry");
            this.removeEntry.Name = "removeEntry";
            this.toolTip.SetToolTip(this.removeEntry, resources.GetString("removeEntry.ToolTip"));
            this.removeEntry.Click += new System.EventHandler(this.removeEntry_Click);
            // 
            // FormSelectPipeline
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.removeEntry);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.syncFolderList);
            this.Controls.Add(this.btTargetFolder);
            this.Controls.Add(this.btSourceFolder);
            this.Controls.Add(this.newTargetPath);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.addEntry);
            this.Controls.Add(this.newSourcePath);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Name = "FormSelectPipeline";
            this.toolTip.SetToolTip(this, resources.GetString("$this.ToolTip"));
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
