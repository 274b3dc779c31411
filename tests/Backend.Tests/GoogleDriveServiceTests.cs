/*
 * Drives GoogleDriveService end to end through its mydaodriveservice.IMyDaoDriveService surface
 * only. Each test signs in with Login, builds folders and files with the small helpers, then
 * checks the XML status strings that every call returns through its ref parameter, and the bytes
 * that downloads leave on disk. xUnit creates a new instance per test, so each Fact gets its own
 * temporary directory, and Dispose removes it. Forms the service opens are handled by Answer,
 * which polls on a background thread, so it has to be started before the call that shows the form.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using cyvavo;
using mitebex;
using Xunit;

namespace Backend.Tests
{
    // GoogleDriveService through its COM interface against the Drive stand-in server that hosts.sh
    // starts (DRIVE_BASE_URI); dialogs are answered from another thread as a user would.
    [Collection("MSTranslateService")]
    public class GoogleDriveServiceTests : IDisposable
    {
        /// <summary>
        /// Shared by all tests: the client_secrets.json file and the folder cache image are read,
        /// written and deleted here, so tests that touch these files affect every other sign-in.
        /// </summary>
        static readonly string AppDir = Environment.ExpandEnvironmentVariables("%AppData%/RalveBex Drive/");
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets a fresh folder
        /// under the temp path.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gd" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Deletes recursively, including the downloads, thumbnails and encrypted copies the tests
        /// write into dir.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The status must start with the user element, or the assert fails the test here. Callers
        /// that expect a failed sign-in therefore call the service directly. The caching flag and
        /// the user both reach the service's Login, which matters for the cache image name.
        /// </summary>
        static mydaodriveservice.IMyDaoDriveService Login(bool caching = false, string user = "me@example.org")
        {
            var s = new GoogleDriveService();
            string status = "";
            s.Login(user, "pw", "", "", "", caching, false, ref status);
            Assert.StartsWith("<user name=\"Drive User\" quotaBytesUsed=\"", status);
            return s;
        }

        /// <summary>
        /// Takes the first id attribute in the XML. When nothing matches, Groups[1].Value is the
        /// empty string rather than null.
        /// </summary>
        static string Id(string xml) { return Regex.Match(xml, "id=\"([^\"]+)\"").Groups[1].Value; }

        /// <summary>
        /// Names are "f" plus the first 8 hex digits of a new Guid, so repeated runs against the
        /// same drive do not collide. An empty parent is how these tests address the root.
        /// </summary>
        static string Folder(mydaodriveservice.IMyDaoDriveService s, string parent = "")
        {
            string r = "";
            s.CreateFolder("f" + Guid.NewGuid().ToString("N").Substring(0, 8), parent, ref r);
            Assert.StartsWith("<fo id=", r);
            return Id(r);
        }

        static string List(mydaodriveservice.IMyDaoDriveService s, string folder) { string r = ""; s.GetFolder(folder, "", ref r); return r; }

        string Local(string name, byte[] data) { string path = Path.Combine(dir, name); File.WriteAllBytes(path, data); return path; }

        /// <summary>
        /// Passes encryption and the reduction value straight through and requires a file element
        /// back. Any password prompt must already be answered with AnswerPassword.
        /// </summary>
        static string Upload(mydaodriveservice.IMyDaoDriveService s, string path, string folder, bool encrypted = false, int reduction = 0)
        {
            string r = "";
            s.CopyDocumentToRemote(path, folder, encrypted, reduction, ref r);
            Assert.StartsWith("<fi id=", r);
            return Id(r);
        }

        /// <summary>
        /// Seeding with n makes the content depend only on the length: Random(10) yields the same
        /// 10 bytes on every run.
        /// </summary>
        static byte[] Random(int n) { var b = new byte[n]; new Random(n).NextBytes(b); return b; }

        // Waits for a visible form that matches and acts on it on its own thread.
        static void Answer(Func<Form, bool> match, Action<Form> act)
        {
            // The loop runs only while TestRunsAttribute.Started still has the value read here. It
            // makes at most 3000 tries, 10 ms apart (about 30 seconds), and then gives up without
            // acting.
            int test = TestRunsAttribute.Started;
            new Thread(() =>
            {
                for (int i = 0; i < 3000 && test == TestRunsAttribute.Started; i++, Thread.Sleep(10))
                {
                    Form f = null;
                    // Enumerating OpenForms while another thread opens or closes a form can throw
                    // InvalidOperationException. The catch drops that round, and the next
                    // iteration tries again.
                    try { f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.IsHandleCreated && match(x)); } catch (InvalidOperationException) { }
                    // After a 200 ms pause, act runs on the form's own thread through BeginInvoke.
                    // The thread returns after the first match, so one Answer handles exactly one
                    // form.
                    if (f != null) { Thread.Sleep(200); f.BeginInvoke(new Action(() => act(f))); return; }
                }
            }) { IsBackground = true }.Start();
        }

        static void AnswerPassword(string password)
        {
            // Handles a single password form. Flows that prompt twice, such as encrypt followed by
            // decrypt, call this once before each call.
            Answer(f => f is FormSetPassword, f => { Control(f, "password").Text = password; ((Button)Control(f, "okbutton")).PerformClick(); });
        }

        /// <summary>
        /// Reads the named private instance field of FormSetPassword by reflection. If no field has
        /// that name, GetField returns null and GetValue throws a NullReferenceException.
        /// </summary>
        static Control Control(Form f, string name) { return (Control)typeof(FormSetPassword).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }

        [Fact]
        public void Login_WithAndWithoutOwnClientSecrets()
        {
            string secrets = AppDir + "client_secrets.json";
            // File.Delete does not throw when the file is absent, so the first Login always runs
            // without own secrets.
            File.Delete(secrets);
            Login();
            try
            {
                File.WriteAllText(secrets, "{\"installed\":{\"client_id\":\"own.apps\",\"client_secret\":\"s\"}}");
                Login();
                // the file is what signs in: one that cannot be read cancels the sign-in
                File.WriteAllText(secrets, "{ not json");
                string status = "";
                // Calls the service directly, because Login would assert that the sign-in
                // succeeded.
                new GoogleDriveService().Login("me", "pw", "", "", "", false, false, ref status);
                Assert.Equal("<cancelled/>", status);
            }
            finally { File.Delete(secrets); }
        }

        [Fact]
        public void GetFolder_ListsFoldersAndFiles_GoogleDocumentGetsExtension_ImagesFlagged()
        {
            var s = Login();
            string folder = Folder(s), sub = Folder(s, folder);
            string pic = "";
            s.CopyDocumentToRemote(Local("pic.png", Png(40, 30)), folder, false, 0, ref pic);
            string doc = "";
            s.CreateFile(Path.Combine(dir, "notes.txt"), folder, false, ref doc);
            string r = "";
            // The document is renamed to a title without an extension. The listing below shows it
            // as "Report.docx".
            s.RenameEntry("Report", Id(doc), folder, "", ref r);
            string list = List(s, folder);
            // A folder entry has an empty sz attribute and 14-digit cr and up values.
            Assert.Matches("<fo id=\"" + sub + "\" t=\"f\\w+\" ro=\"True\" for=\"application/vnd.google-apps.folder\" sz=\"\" cr=\"\\d{14}\" uri=\"http[^\"]+\" up=\"\\d{14}\"></fo>", list);
            // The PNG upload is flagged with th="true".
            Assert.Matches("<fi id=\"\\w+\" t=\"pic.png\" th=\"true\" ro=\"True\" for=\"image/png\" sz=\"\\d+\" cr=\"\\d{14}\"", list);
            // the upload gives its time as the listing does, in local time
            Assert.Matches("t=\"pic.png\"[^>]* " + Regex.Match(pic, "up=\"\\d{14}\"").Value, list);
            Assert.Contains("t=\"Report.docx\" ro=\"True\" for=\"application/vnd.google-apps.document\"", list);
            s.GetRootFolder(ref r);
            Assert.Contains("<fo id=\"" + folder + "\"", r);
        }

        [Fact]
        public void FolderCache_ServedWhileFresh_ImageWrittenAtShutdown_ClearCache()
        {
            var s = Login(true, "cache@example.org");
            var other = Login();
            string folder = Folder(s);
            string before = List(s, folder);
            Upload(other, Local("a.txt", Random(10)), folder);
            // The caching session returns its earlier listing even after the other session has
            // added a.txt. The uncached session sees the new file.
            Assert.Equal(before, List(s, folder));
            Assert.Contains("a.txt", List(other, folder));
            s.Shutdown();
            // The image name is the signed-in user followed by "_gdrive_f.img", and it exists only
            // after Shutdown.
            string image = AppDir + "cache@example.org_gdrive_f.img";
            Assert.Contains(folder, File.ReadAllText(image));
            s.ClearCache();
            Assert.False(File.Exists(image));
        }

        [Fact]
        public void CopyDocument_LargeFileWithProgressDialog_RoundTrip()
        {
            var s = Login();
            byte[] data = Random(4000000);
            bool dialog = false;
            // The match sets dialog as a side effect (the assignment evaluates to true), and act
            // does nothing. The test only checks that an "Uploading" form appeared for 4,000,000
            // bytes.
            Answer(f => f.Text == "Uploading" && (dialog = true), f => { });
            string id = Upload(s, Local("big.bin", data), Folder(s));
            Assert.True(dialog);
            string back = Path.Combine(dir, "back.bin"), r = "";
            s.CopyDocumentToLocal(back, id, ref r);
            // A plain upload reports encr and pencr as 0.
            Assert.Equal("<fi id=\"" + id + "\" encr=\"0\" pencr=\"0\"></fi>", r);
            Assert.Equal(data, File.ReadAllBytes(back));
        }

        [Fact]
        public void CopyDocument_Encrypted_AsksPasswordsAndRestoresBytes()
        {
            var s = Login();
            byte[] data = Random(5000);
            AnswerPassword("pass1");
            string r = "";
            s.CopyDocumentToRemote(Local("secret.bin", data), "", true, 0, ref r);
            Assert.Contains("encr=\"1\"", r);
            string id = Id(r), back = Path.Combine(dir, "back.bin");
            // a new session asks for the password
            var t = Login();
            // With a wrong password, the download reports an error element instead of a file
            // element.
            AnswerPassword("wrong");
            t.CopyDocumentToLocal(back, id, ref r);
            Assert.StartsWith("<err>", r);
            t = Login();
            AnswerPassword("pass1");
            // over a longer local file, which the download replaces whole
            File.WriteAllBytes(back, Random(8000));
            t.CopyDocumentToLocal(back, id, ref r);
            Assert.Equal("<fi id=\"" + id + "\" encr=\"1\" pencr=\"0\"></fi>", r);
            Assert.Equal(data, File.ReadAllBytes(back));
        }

        [Fact]
        public void CopyDocumentToRemote_LargeJpegIsReduced()
        {
            var s = Login();
            string jpg = Path.Combine(dir, "photo.jpg");
            // 600 by 600 random pixels saved at quality 100 compress poorly. The assert below
            // makes sure the JPEG exceeds 256000 bytes before the upload, and the seed keeps the
            // image the same on every run.
            using (var bmp = new Bitmap(600, 600))
            {
                var rnd = new Random(1);
                for (int x = 0; x < 600; x++) for (int y = 0; y < 600; y++) bmp.SetPixel(x, y, Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)));
                var q = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L) } };
                bmp.Save(jpg, ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg"), q);
            }
            long size = new FileInfo(jpg).Length;
            Assert.True(size > 256000);
            string folder = Folder(s);
            Upload(s, jpg, folder, false, 30);
            // The new folder holds only the photo, so the first sz in its listing is the photo's
            // stored size.
            long remote = long.Parse(Regex.Match(List(s, folder), "sz=\"(\\d+)\"").Groups[1].Value);
            Assert.True(remote < size / 2, remote + " of " + size);
        }

        [Fact]
        public void UpdateDocument_ReplacesContent()
        {
            var s = Login();
            string path = Local("u.txt", new byte[] { 65, 66 });
            string id = Upload(s, path, "");
            File.WriteAllText(path, "second version");
            string r = "";
            // The id stays the same after the update, and the download returns the new text rather
            // than the original bytes 65 and 66.
            s.UpdateDocument(path, id, false, 0, ref r);
            Assert.StartsWith("<fi id=\"" + id + "\"", r);
            string back = Path.Combine(dir, "back.txt");
            s.CopyDocumentToLocal(back, id, ref r);
            Assert.Equal("second version", File.ReadAllText(back));
        }

        [Fact]
        public void UpdateDocument_EncryptedGoogleDocument_NewFileStaysEncrypted()
        {
            var s = Login();
            string path = Path.Combine(dir, "n.txt"), r = "";
            s.CreateFile(path, "", false, ref r);
            Assert.Contains("for=\"application/vnd.google-apps.document\"", r);
            string id = Id(r);
            // As in ToggleEncryption_BothWays, passing false here leads to encr="1".
            s.ToggleEncryption(id, false, ref r);
            // the local text differs from the remote type: the document is replaced by a new file
            File.WriteAllText(path, "secret notes");
            AnswerPassword("pass4");
            s.UpdateDocument(path, id, false, 0, ref r);
            Assert.Contains("encr=\"1\"", r);
            string back = Path.Combine(dir, "back.txt");
            var t = Login();
            AnswerPassword("pass4");
            // Uses the id from the update's result, since the update creates a new file.
            t.CopyDocumentToLocal(back, Id(r), ref r);
            Assert.Contains("encr=\"1\"", r);
            Assert.Equal("secret notes", File.ReadAllText(back));
        }

        [Fact]
        public void CreateRenameMoveDelete()
        {
            var s = Login();
            string a = Folder(s), b = Folder(s), r = "";
            s.CreateFile(Path.Combine(dir, "new.txt"), a, false, ref r);
            string id = Id(r);
            Assert.Contains("t=\"new.txt\"", List(s, a));
            s.RenameEntry("renamed.txt", id, a, "", ref r);
            Assert.Contains("t=\"renamed.txt\"", List(s, a));
            // Moves the file from folder a to folder b. The listings then show the id only in b.
            s.MoveEntry(id, a, b, ref r);
            Assert.StartsWith("<fi id=\"" + id + "\" t=\"renamed.txt\"", r);
            Assert.DoesNotContain(id, List(s, a));
            Assert.Contains(id, List(s, b));
            s.DeleteEntry(id, ref r);
            Assert.Equal("<okay/>", r);
            Assert.DoesNotContain(id, List(s, b));
            // The root is refused with an error element instead of being deleted.
            s.DeleteEntry("root", ref r);
            Assert.Equal("<err>Cannot delete root folder</err>", r);
        }

        [Fact]
        public void ToggleEncryption_BothWays()
        {
            var s = Login();
            AnswerPassword("pass2");
            // The bytes 104 and 105 are the text "hi", which the decrypted download is compared
            // with below.
            string id = Upload(s, Local("t.txt", new byte[] { 104, 105 }), "", true);
            // encrypted: the user confirms, the content is decrypted on the drive
            Answer(f => f.Text == "File encryption", f => f.DialogResult = DialogResult.Yes);
            string r = "";
            s.ToggleEncryption(id, true, ref r);
            Assert.Equal("<okay encr=\"0\"/>", r);
            string back = Path.Combine(dir, "plain.txt");
            // A fresh session downloads with no password form set up, which shows that the content
            // on the drive is plain again.
            Login().CopyDocumentToLocal(back, id, ref r);
            Assert.Equal("hi", File.ReadAllText(back));
            s.ToggleEncryption(id, false, ref r);
            Assert.Equal("<okay encr=\"1\"/>", r);
        }

        [Fact]
        public void EncryptFileAndDecryptFile()
        {
            var s = Login();
            byte[] data = Random(3000);
            string path = Local("e.bin", data), r = "";
            AnswerPassword("pass3");
            s.EncryptFile(path, ref r);
            // Both derived names come from the source name: "e.bin" gives "e_encrypt.bin", and
            // decrypting that gives "e_encrypt_decrypt.bin", both in the same folder.
            string enc = Path.Combine(dir, "e_encrypt.bin");
            Assert.NotEqual(data, File.ReadAllBytes(enc));
            AnswerPassword("pass3");
            s.DecryptFile(enc, ref r);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "e_encrypt_decrypt.bin")));
        }

        [Fact]
        public void ExtractTextFromDocument_OcrOfPng_TextFileRefused()
        {
            var s = Login();
            string png = Path.Combine(dir, "scan.png");
            using (var bmp = new Bitmap(700, 200))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // Black 60-point text on white, so the drive's text recognition has a clear word
                // to find in the resulting document.
                g.DrawString("Pelican", new Font(FontFamily.GenericSansSerif, 60), Brushes.Black, 20, 40);
                bmp.Save(png, ImageFormat.Png);
            }
            string r = "", back = Path.Combine(dir, "ocr.txt");
            s.ExtractTextFromDocument(png, "", ref r);
            Assert.Contains("for=\"application/vnd.google-apps.document\"", r);
            s.CopyDocumentToLocal(back, Id(r), ref r);
            Assert.Contains("Pelican", File.ReadAllText(back));
            s.ExtractTextFromDocument(Local("a.txt", new byte[] { 65 }), "", ref r);
            // A plain text file is refused. The longer reason is then available from
            // GetLastServerError.
            Assert.Equal("<err>File Type is not supported</err>", r);
            string message = "", code = "";
            s.GetLastServerError(ref message, ref code);
            Assert.Equal("Only documents of type JPG, PNG, GIF or PDF will be supported.", message);
        }

        static byte[] Png(int w, int h)
        {
            using (var bmp = new Bitmap(w, h))
            using (var m = new MemoryStream())
            {
                // A solid SteelBlue image of the given size, encoded as PNG.
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
                bmp.Save(m, ImageFormat.Png);
                return m.ToArray();
            }
        }

        [Fact]
        public void GetThumbnail_WritesScaledImage()
        {
            var s = Login();
            // The thumbnail file is first filled with 100000 random bytes.
            string id = Upload(s, Local("wide.png", Png(880, 440)), ""), thumb = Local("th.png", Random(100000)), r = "";
            // over a longer file, which the thumbnail replaces whole
            s.GetThumbnail(id, thumb, ref r);
            Assert.Equal("<okay/>", r);
            string fresh = Path.Combine(dir, "fresh.png");
            s.GetThumbnail(id, fresh, ref r);
            // The result matches a thumbnail written to a new file, so nothing of the longer
            // content survives.
            Assert.Equal(File.ReadAllBytes(fresh), File.ReadAllBytes(thumb));
            // 880 by 440 becomes 220 by 110, a quarter on each side, keeping the 2:1 shape.
            using (var img = Image.FromFile(thumb)) Assert.Equal(new Size(220, 110), img.Size);
            // A text upload has no thumbnail, so the call reports an error element.
            s.GetThumbnail(Upload(s, Local("n.txt", new byte[] { 65 }), ""), thumb, ref r);
            Assert.StartsWith("<err>", r);
        }

        [Fact]
        public void TranslateDocument_And_ExtractVoice_WithExtensionFunc1Credentials()
        {
            var s = Login();
            string r = "";
            // The third and fourth arguments set static fields on MSTranslateService. That shared
            // state is why this class sits in the "MSTranslateService" collection, which xUnit
            // never runs in parallel with other tests in the same collection.
            s.ExtensionFunc1("x", "y", "client", "secret", "", ref r);
            Assert.Equal("client", MSTranslateService.CLIENT_ID);
            Assert.Equal("secret", MSTranslateService.CLIENT_SECRET);
            string path = Local("story.txt", System.Text.Encoding.UTF8.GetBytes("Hello world"));
            string id = Upload(s, path, "");
            // On the thread that Login showed its note on, as the program calls. Mono cannot hand
            // an existing document to its program, so the last step of both reports "Access
            // denied"; the files are what they write.
            s.TranslateDocument(path, id, "", "de", ref r);
            s.ExtractVoiceFromDocument(id, dir, "en", ref r);
            // The output name is the local file name plus "_" and the target language. The text is
            // tagged with the source and target languages.
            Assert.Equal("[en>de] Hello world", File.ReadAllText(Path.Combine(dir, "story_de.txt")));
            Assert.True(new FileInfo(Path.Combine(dir, "story.mp3")).Length > 1000);
        }

        [Fact]
        public void TranslateDocument_And_ExtractVoice_GoogleDocumentTitleWithoutExtension()
        {
            var s = Login();
            string path = Path.Combine(dir, "notes.txt"), r = "";
            s.ExtensionFunc1("x", "y", "client", "secret", "", ref r);
            s.CreateFile(path, "", false, ref r);
            string id = Id(r);
            File.WriteAllText(path, "Hello world");
            s.UpdateDocument(path, id, false, 0, ref r);
            s.RenameEntry("Report", id, "", "", ref r);
            // see above for the thread and the "Access denied" of the last step
            s.TranslateDocument(path, id, "", "de", ref r);
            // For a document titled without an extension, the output names come from the title:
            // "Report" gives Report_de.txt and Report.mp3.
            Assert.Equal("[en>de] Hello world", File.ReadAllText(Path.Combine(dir, "Report_de.txt")));
            s.ExtractVoiceFromDocument(id, dir, "", ref r);
            Assert.True(new FileInfo(Path.Combine(dir, "Report.mp3")).Length > 1000);
        }
    }
}
