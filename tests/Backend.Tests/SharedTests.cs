/*
 * Tests the shared parts of the drive services: the folder-sync service with its stored pair list,
 * the sync configuration and password dialogs, the progress dialog, and the stream encryption,
 * MIME mapping and serializer helpers. Dialog shows a form on its own STA thread and drives it
 * from the test thread, while On marshals each step onto the form's thread with a 10 s limit.
 * SavePairs writes the same list format that the configuration dialog saves, so the sync tests can
 * prepare state without the dialog. Every test that writes the sync file deletes it when done,
 * because the path is fixed and shared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using cyvavo;
using dravavel;
using Xunit;

public class SharedTests
{
    /// <summary>
    /// This is one fixed path under the service's temp directory: SavePairs and the configuration
    /// dialog write it, and Start reads it.
    /// </summary>
    static readonly string SyncFile = Environment.ExpandEnvironmentVariables(DriveSyncService.APP_TEMP_DIR) + "_syncfolder.img";

    // Runs show on an STA thread, where it blocks in Application.Run, and drive on this thread
    // once a form of type T is open; the dialog must be closed when drive returns.
    static void Dialog<T>(ThreadStart show, Action<T> drive) where T : Form
    {
        // WinForms dialogs need an STA thread with a message loop. A background thread does not
        // keep the test process alive if the dialog never closes.
        var ui = new Thread(show);
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        T form = null;
        // The form is polled for up to 200 × 50 ms, which is 10 s, before the test fails.
        for (int i = 0; i < 200 && form == null; i++)
        {
            Thread.Sleep(50);
            form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
        }
        Assert.NotNull(form);
        drive(form);
        Assert.True(ui.Join(10000), "the dialog did not close");
    }

    // Runs f on the form's thread; a dialog that hangs fails the test instead of blocking it.
    static T On<T>(Form form, Func<T> f)
    {
        // EndInvoke returns the delegate's result as an object, hence the cast; the wait limit
        // turns a blocked UI thread into a failed assertion.
        IAsyncResult call = form.BeginInvoke(f);
        Assert.True(call.AsyncWaitHandle.WaitOne(10000), "the dialog does not answer");
        return (T)form.EndInvoke(call);
    }

    static void On(Form form, Action a) => On(form, () => { a(); return 0; });
    /// <summary>
    /// Single fails if the name matches no control or several controls.
    /// </summary>
    static T C<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    // A key pressed in a control, through the key handling of the control and its form.
    static void Key(Control c, Keys key)
    {
        Message down = Message.Create(c.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
        // PreProcessMessage routes the key through the control's and the form's dialog-key
        // handling, so Enter and Escape reach the accept and cancel logic without a real keyboard.
        c.PreProcessMessage(ref down);
    }

    static string Dir(params string[] parts)
    {
        string d = Path.Combine(parts);
        Directory.CreateDirectory(d);
        return d;
    }

    static void Write(string path, string text, double hoursAgo)
    {
        File.WriteAllText(path, text);
        // Back-dating the write time lets a test set which copy of a file is newer.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursAgo));
    }

    static void SavePairs(params (string src, string dst, bool on)[] pairs)
    {
        var items = new List<ListViewItem>();
        foreach (var p in pairs)
        {
            // Each pair becomes a list item with empty text, image 0 and the enabled flag as
            // Checked; the subitems hold the source and target paths, the layout the configuration
            // list uses.
            var item = new ListViewItem("", 0) { Checked = p.on };
            item.SubItems.Add(p.src);
            item.SubItems.Add(p.dst);
            items.Add(item);
        }
        FileSerializer.Serialize(SyncFile, items);
    }

    [Fact]
    public void SyncStartCopiesNewAndChangedFilesOfCheckedPairsOnly()
    {
        string root = Dir(Path.GetTempPath(), "sync" + Guid.NewGuid().ToString("N"));
        string src = Dir(root, "src"), dst = Dir(root, "dst"), off = Dir(root, "off");
        Write(Path.Combine(src, "new.txt"), "new", 0);
        Write(Path.Combine(Dir(src, "sub"), "deep.txt"), "deep", 0);
        // changed.txt is newer in the source (1 h against 2 h), so it is copied. same.txt is newer
        // in the target (1 h against 2 h), so the target keeps "target".
        Write(Path.Combine(src, "changed.txt"), "v2", 1);
        Write(Path.Combine(dst, "changed.txt"), "v1", 2);
        Write(Path.Combine(src, "same.txt"), "source", 2);
        Write(Path.Combine(dst, "same.txt"), "target", 1);
        Write(Path.Combine(off, "skipped.txt"), "x", 0);
        // The second pair is unchecked, so its target folder must never be created.
        SavePairs((src, dst, true), (off, Path.Combine(root, "offdst"), false));

        string result = "";
        new DriveSyncService().Start(ref result);

        Assert.Equal("<okay/>", result);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "new.txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(dst, "sub", "deep.txt")));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(dst, "changed.txt")));
        Assert.Equal("target", File.ReadAllText(Path.Combine(dst, "same.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "offdst")));

        // A pair whose source folder does not exist makes Start report an err reply.
        SavePairs((Path.Combine(root, "missing"), dst, true));
        new DriveSyncService().Start(ref result);
        Assert.StartsWith("<err>", result);
        File.Delete(SyncFile);
    }

    [Fact]
    public void LaunchConfigAddsRemovesAndSavesFolderPairs()
    {
        // The file is removed first so the dialog opens with an empty list.
        File.Delete(SyncFile);
        string result = "";
        Dialog<Form>(() => new DriveSyncService().LaunchConfig(ref result), f => On(f, () =>
        {
            var list = C<ListView>(f, "syncFolderList");
            Assert.Equal(new[] { "", "Source folder", "Target folder" }, list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
            // The tooltip component is read through its private field, because it is not a control
            // that Find can reach.
            var tips = (ToolTip)f.GetType().GetField("toolTip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
            Assert.Equal("Select the folder whose files are copied", tips.GetToolTip(C<Button>(f, "btSourceFolder")));
            foreach (var pair in new[] { ("/a/src", "/a/dst"), ("/b/src", "/b/dst"), ("/c/src", "/c/dst") })
            {
                C<TextBox>(f, "newSourcePath").Text = pair.Item1;
                C<TextBox>(f, "newTargetPath").Text = pair.Item2;
                C<Button>(f, "addEntry").PerformClick();
            }
            Assert.Equal(3, list.Items.Count);
            // Removing the two selected items leaves only the /c pair; Save writes it, and Cancel
            // then closes the dialog.
            list.Items[0].Selected = true;
            list.Items[1].Selected = true;
            C<Button>(f, "removeEntry").PerformClick();
            C<Button>(f, "saveButton").PerformClick();
            C<Button>(f, "cancelButton").PerformClick();
        }));
        Assert.Equal("<okay/>", result);

        Dialog<Form>(() => new DriveSyncService().LaunchConfig(ref result), f =>
        {
            // Reopening the dialog shows what was saved, and an item added through the dialog
            // comes back checked.
            var items = On(f, () => C<ListView>(f, "syncFolderList").Items.Cast<ListViewItem>().Select(i => (i.SubItems[1].Text, i.SubItems[2].Text, i.Checked)).ToList());
            On(f, () => C<Button>(f, "cancelButton").PerformClick());
            Assert.Equal(new[] { ("/c/src", "/c/dst", true) }, items);
        });
        File.Delete(SyncFile);
    }

    // Answers Mono's folder dialog: opens My Computer, then the folders of path one by one, selects the last, OK.
    static void PickFolder(string path)
    {
        Form dialog = null;
        for (int i = 0; i < 200 && dialog == null; i++)
        {
            Thread.Sleep(50);
            // The folder dialog is recognised as any visible form holding a TreeView.
            try { dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.IsHandleCreated && x.Controls.OfType<TreeView>().Any()); } catch (InvalidOperationException) { }
        }
        Assert.NotNull(dialog);
        On(dialog, () =>
        {
            var tree = dialog.Controls.OfType<TreeView>().Single();
            TreeNode computer = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "My Computer");
            computer.Expand();
            string[] names = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The drive chosen is the first one under My Computer whose children include the first
            // path segment; each later segment must then match exactly one child.
            TreeNode node = computer.Nodes.Cast<TreeNode>().First(drive => { drive.Expand(); return drive.Nodes.Cast<TreeNode>().Any(n => n.Text == names[0]); });
            foreach (string name in names)
            {
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().Single(n => n.Text == name);
            }
            tree.SelectedNode = node;
            dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
        });
    }

    [Fact]
    public void LaunchConfigSavesTheFullPathsOfLongFoldersPickedInTheDialog()
    {
        File.Delete(SyncFile);
        string root = Dir(Path.GetTempPath(), "sync" + Guid.NewGuid().ToString("N"));
        // Names of more than 150 characters make the picked paths long.
        string src = Dir(root, "source " + new string('s', 150)), dst = Dir(root, "target " + new string('t', 150));
        Write(Path.Combine(src, "a.txt"), "a", 0);
        string result = "";
        bool offThread = false;
        Dialog<Form>(() => new DriveSyncService().LaunchConfig(ref result), f =>
        {
            foreach (var pick in new[] { ("newSourcePath", "btSourceFolder", src), ("newTargetPath", "btTargetFolder", dst) })
            {
                // The handler records whether any TextChanged was raised off the form's thread.
                On(f, () => { var box = C<TextBox>(f, pick.Item1); box.TextChanged += (s, e) => offThread |= box.InvokeRequired; });
                // The click is posted, not awaited, because the folder dialog blocks the form's
                // thread; PickFolder then answers that dialog from this thread.
                IAsyncResult click = f.BeginInvoke((Action)(() => C<Button>(f, pick.Item2).PerformClick()));
                PickFolder(pick.Item3);
                Assert.True(click.AsyncWaitHandle.WaitOne(10000), "the folder dialog did not close");
                // The box text must differ from the full picked path, while the sync run at the
                // end proves that the saved pair held the full paths.
                Assert.NotEqual(pick.Item3, On(f, () => C<TextBox>(f, pick.Item1).Text));
            }
            On(f, () =>
            {
                C<Button>(f, "addEntry").PerformClick();
                C<Button>(f, "saveButton").PerformClick();
                C<Button>(f, "cancelButton").PerformClick();
            });
        });
        Assert.False(offThread, "the text boxes were changed off the form's thread");
        new DriveSyncService().Start(ref result);
        Assert.Equal("<okay/>", result);
        Assert.Equal("a", File.ReadAllText(Path.Combine(dst, "a.txt")));
        File.Delete(SyncFile);
        Directory.Delete(root, true);
    }

    [Fact]
    public void PasswordDialogsGivePasswordOnEnterAndCancelOnEscape()
    {
        FormSetPassword set = null;
        // Enter accepts: the typed password is kept, Cancelled is false, and the checked box sets
        // ApplyPasswordToFurther.
        Dialog<FormSetPassword>(() => Application.Run(set = new FormSetPassword("/tmp/a.txt", null, true)), f => On(f, () =>
        {
            C<TextBox>(f, "password").Text = "s3cret";
            C<CheckBox>(f, "applyToFurther").Checked = true;
            Key(C<TextBox>(f, "password"), Keys.Enter);
        }));
        Assert.Equal(("s3cret", false, true), (set.Password, set.Cancelled, set.ApplyPasswordToFurther));

        FormGetPassword get = null;
        Dialog<FormGetPassword>(() => Application.Run(get = new FormGetPassword("/tmp/a.txt", null, false)), f => On(f, () =>
        {
            C<TextBox>(f, "password").Text = "typed";
            // Escape cancels: the typed text is discarded, so Password is empty and
            // ApplyPasswordToFurther is false.
            Key(C<TextBox>(f, "password"), Keys.Escape);
        }));
        Assert.Equal(("", true, false), (get.Password, get.Cancelled, get.ApplyPasswordToFurther));
    }

    [Fact]
    public void ProgressDialogShowsLinesAndStepsAndCancelSetsIsCancelled()
    {
        var state = new UserState();
        var player = new ProgressPlayer(state, "Copying", "a.txt", "From /tmp", "/tmp/x/a.txt", false, 100, null);
        // The step is set before the dialog exists; the bar is then polled for up to 5 s to show
        // 40.
        player.SetStep(40);
        Dialog<Form>(player.CreateProgress, f =>
        {
            Assert.Equal(new[] { "a.txt", "From /tmp", "/tmp/x/a.txt" }, On(f, () => f.Controls.OfType<Label>().Take(3).Select(l => l.Text).ToArray()));
            var bar = On(f, () => f.Controls.OfType<ProgressBar>().Single());
            for (int i = 0; i < 50 && On(f, () => bar.Value) != 40; i++)
                Thread.Sleep(100);
            Assert.Equal(40, On(f, () => bar.Value));
            On(f, () => f.Controls.OfType<Button>().Single().PerformClick());
            // The cancel button sets the shared state's flag, and Stop then closes the dialog so
            // that Dialog's join succeeds.
            Assert.True(state.isCancelled);
            player.Stop();
        });
    }

    [Fact]
    public void EncryptionRoundTripsAndRefusesAWrongPassword()
    {
        // A long run of one character would show up in the output if it were not encrypted; the
        // trailing "end" checks that the final block survives.
        byte[] data = Encoding.UTF8.GetBytes(new string('x', 5000) + "end");
        string scratch = "";
        var encrypted = new MemoryStream();
        Cryptography.EncryptStream<RijndaelManaged>(new MemoryStream(data), encrypted, "pw", ref scratch);
        byte[] cipher = encrypted.ToArray();
        Assert.DoesNotContain("xxxx", Encoding.UTF8.GetString(cipher));

        var decrypted = new MemoryStream();
        Cryptography.DecryptStream<RijndaelManaged>(new MemoryStream(cipher), decrypted, "pw", ref scratch);
        Assert.Equal(data, decrypted.ToArray());
        // Decrypting with the wrong password must throw, not return altered bytes.
        Assert.Throws<CryptographicException>(() => Cryptography.DecryptStream<RijndaelManaged>(new MemoryStream(cipher), new MemoryStream(), "wrong", ref scratch));
    }

    [Fact]
    public void MimeHelperMapsListedTabledAndUnknownExtensions()
    {
        string format = "x", docs = "keep";
        // The extension match ignores case. Listed types return true, while a type known only from
        // the table, or an unknown one, still sets format but returns false.
        Assert.True(MimeHelper.MapCreateFormat(".DOCX", ref format));
        Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", format);
        Assert.True(MimeHelper.MapCreateFormat(".xml", ref format));
        Assert.Equal("text/plain", format);
        Assert.False(MimeHelper.MapCreateFormat(".mpg", ref format));
        Assert.Equal("video/mpeg", format);
        Assert.False(MimeHelper.MapCreateFormat(".nosuchext", ref format));
        Assert.Equal("application/octet-stream", format);

        Assert.True(MimeHelper.MapExportFormat(".ods", ref format, ref docs));
        Assert.Equal(("application/x-vnd.oasis.opendocument.spreadsheet", "application/vnd.google-apps.spreadsheet"), (format, docs));
        docs = "keep";
        // When export mapping fails, the docs value is left unchanged.
        Assert.False(MimeHelper.MapExportFormat(".zip", ref format, ref docs));
        Assert.Equal(("application/zip", "keep"), (format, docs));
        Assert.Equal("application/vnd.ms-powerpoint", MimeHelper.MimeType(".pptx"));
    }

    [Fact]
    public void FileSerializerRoundTripsAnObjectGraph()
    {
        string file = Path.GetTempFileName();
        var map = new ConcurrentDictionary<string, string>();
        map["/folder"] = "<d>cached</d>";
        FileSerializer.Serialize(file, map);
        // Assert.Equal compares the two dictionaries by their entries, so the deserialized copy
        // must hold the same key and value.
        Assert.Equal(map, FileSerializer.Deserialize<ConcurrentDictionary<string, string>>(file));
        File.Delete(file);
    }
}
