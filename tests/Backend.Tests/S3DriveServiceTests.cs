/*
 * Exercises the S3 drive service end to end through its COM interface, checking the XML strings
 * that each call returns through a ref parameter. Most tests log in with Login, create a fresh
 * bucket with Bucket and write scratch files under Dir with Local. Upload, Folder, Download and
 * Size wrap the calls that recur and assert the shape of their replies, so a failing call stops
 * the test inside the helper. Tests that open a dialog first start Answer, Password or
 * AnswerMessageBox, because the service call blocks until the dialog closes and only a background
 * thread can answer it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DiscUtils.Iso9660;
using NAudio.Wave;
using ralvebexs3service;
using Xunit;

namespace Backend.Tests
{
    // S3DriveService through its COM interface against the moto server that hosts.sh starts
    // (RALVEBEX_S3_URL). Every test works in buckets of its own; dialogs are answered from a
    // second thread.
    [Collection("MSTranslateService")]
    public class S3DriveServiceTests
    {
        /// <summary>
        /// A static initializer creates this folder once per run under a GUID-named directory, so
        /// separate runs never share scratch files, and no test here removes it.
        /// </summary>
        static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "s3tests_" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The sixth argument is the caching flag and the seventh, false here, keeps the login
        /// dialog from showing; a reply that does not begin with the user element for this access
        /// key fails the test at once.
        /// </summary>
        static mydaodriveservice.IMyDaoDriveService Login(string user = "AKIDTEST", bool caching = false)
        {
            var s = new S3DriveService();
            string status = "";
            s.Login(user, "SECRET", "", "Tester", "", caching, false, ref status);
            Assert.StartsWith("<user acid=\"" + user + "\"", status);
            return s;
        }

        static string Bucket(mydaodriveservice.IMyDaoDriveService s)
        {
            // The name is "b" plus the first 12 hex digits of a GUID, for example "b3f9a0c21d7e4",
            // and the helper returns it as "b3f9a0c21d7e4:\", the id form that every later call
            // uses for the bucket root.
            string name = "b" + Guid.NewGuid().ToString("N").Substring(0, 12), r = "";
            s.CreateFolder(name, "root", ref r);
            Assert.Contains("id=\"" + name + "\"", r);
            return name + ":\\";
        }

        static string Local(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        static string Upload(mydaodriveservice.IMyDaoDriveService s, string local, string folder, bool enc = false, int red = 0)
        { string r = ""; s.CopyDocumentToRemote(local, folder, enc, red, ref r); Assert.StartsWith("<fi id=", r); return r; }
        static string Folder(mydaodriveservice.IMyDaoDriveService s, string id) { string r = ""; s.GetFolder(id, id, ref r); return r; }
        static string Download(mydaodriveservice.IMyDaoDriveService s, string id)
        { string path = Path.Combine(Dir, Guid.NewGuid() + ".dl"), r = ""; s.CopyDocumentToLocal(path, id, ref r); Assert.Matches("^<fi id=[^<>]*></fi>$", r); return File.ReadAllText(path); }
        /// <summary>
        /// The pattern reads the sz attribute that follows the given id inside the same tag; an id
        /// that is missing yields an empty string, which then fails the caller's parse or
        /// comparison.
        /// </summary>
        static string Size(string listing, string id) => Regex.Match(listing, Regex.Escape("id=\"" + id + "\"") + "[^>]*sz=\"(\\d+)\"").Groups[1].Value;

        // Runs act on the UI thread of the first shown form of type T (exact type).
        static void Answer<T>(Action<T> act) where T : Form
        {
            // The test counter is captured now, and the loop stops once a later test has started,
            // so an answer never left unused reaches another test's dialog; the polling lasts at
            // most 300 × 100 ms, which is 30 s.
            int test = TestRunsAttribute.Started;
            new Thread(() =>
            {
                for (int i = 0; i < 300 && test == TestRunsAttribute.Started; i++)
                {
                    Thread.Sleep(100);
                    T form = null;
                    // Enumerating OpenForms from this non-UI thread can throw while forms open or
                    // close, and that attempt then simply counts as a miss.
                    try { form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.GetType() == typeof(T) && f.Visible && f.IsHandleCreated); } catch (InvalidOperationException) { }
                    if (form == null) continue;
                    // The thread waits before posting the action, and BeginInvoke runs that action
                    // on the form's own thread; it returns after the first form it matches, so
                    // each call answers exactly one dialog.
                    Thread.Sleep(300);
                    form.BeginInvoke((MethodInvoker)(() => act(form)));
                    return;
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Find searches child controls recursively and takes the first match, so it throws if no
        /// control has that name.
        /// </summary>
        static Control Find(Form f, string name) => f.Controls.Find(name, true)[0];
        static void Password<T>(string password) where T : Form => Answer<T>(f => { Find(f, "password").Text = password; ((Button)Find(f, "okbutton")).PerformClick(); });
        static void AnswerMessageBox(DialogResult answer)
        {
            int test = TestRunsAttribute.Started;
            new Thread(() =>
            {
                for (int i = 0; i < 300 && test == TestRunsAttribute.Started; i++)
                {
                    Thread.Sleep(100);
                    Form box = null;
                    // The message box is matched by its type name, not by its type. Setting
                    // DialogResult on a modal form closes it with that result.
                    try { box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible); } catch (InvalidOperationException) { }
                    if (box != null) { Thread.Sleep(300); box.BeginInvoke((MethodInvoker)(() => box.DialogResult = answer)); return; }
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void LoginDialogShowsValuesAndCancels()
        {
            var s = new S3DriveService();
            string status = "", shown = "";
            // The answerer must be started before Login, because Login with its last flag set to
            // true blocks while the dialog is shown; the form's user and display-name fields are
            // expected to show the values that were passed in.
            Answer<FormS3UserData>(f => { shown = Find(f, "user").Text + "/" + Find(f, "displayName").Text; ((Button)Find(f, "cancelButton")).PerformClick(); });
            s.Login("AKIDTEST", "SECRET", "", "Tester", "", false, true, ref status);
            Assert.Equal("AKIDTEST/Tester", shown);
            Assert.Equal("<cancelled/>", status);
        }

        [Fact]
        public void RootListsBucketsAndBucketListsFoldersAndFiles()
        {
            var s = Login();
            string b1 = Bucket(s), b2 = Bucket(s), r = "";
            s.GetRootFolder(ref r);
            // In the root listing each bucket's id keeps the ":\" suffix, while its t attribute is
            // the bare bucket name.
            Assert.Contains("<fo id=\"" + b1 + "\" t=\"" + b1.TrimEnd(':', '\\') + "\" cr=\"", r);
            Assert.Contains("<fo id=\"" + b2 + "\"", r);
            s.CreateFolder("docs", b1, ref r);
            Upload(s, Local("list.txt", "12345"), b1);
            r = Folder(s, b1);
            // The listing puts folders before files, marks a folder id with a trailing backslash,
            // and gives up as 14 digits; sz is 5 because the file holds "12345".
            Assert.Matches("^<d><fo id=\"" + Regex.Escape(b1) + "docs\\\\\" t=\"docs\" up=\"\\d{14}\" ></fo><fi id=\"" + Regex.Escape(b1) + "list.txt\" t=\"list.txt\" sz=\"5\" up=\"\\d{14}\" ></fi></d>$", r);
        }

        [Fact]
        public void CacheImageWrittenAtShutdownReadAtLoginAndCleared()
        {
            // A unique user name gives the test its own cache image file, so an image left by
            // another test cannot satisfy the checks.
            string user = "AKIDCACHE" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var s = Login(user, true);
            string b = Bucket(s);
            Upload(s, Local("first.txt", "1"), b);
            Assert.Contains("first.txt", Folder(s, b));
            // The cache image is expected to exist only after Shutdown, at the AppData path built
            // from the user name.
            s.Shutdown();
            string image = Path.Combine(Environment.ExpandEnvironmentVariables("%AppData%"), "RalveBex Drive", user + "_s3_f.img");
            Assert.True(File.Exists(image));
            // A client without caching uploads a second file. The cached client then still lists
            // only first.txt, which proves that its listing came from the image and not from the
            // server.
            Upload(Login(), Local("second.txt", "2"), b);   // another client adds a file
            var again = Login(user, true);
            string cached = Folder(again, b);
            Assert.Contains("first.txt", cached);
            Assert.DoesNotContain("second.txt", cached);
            again.Shutdown();
            // ClearCache is called after Shutdown, so the image written by that shutdown is the
            // one whose removal is checked.
            again.ClearCache();
            Assert.False(File.Exists(image));
        }

        [Fact]
        public void CopyPlainAndUpdate()
        {
            var s = Login();
            string b = Bucket(s), r = "";
            string fi = Upload(s, Local("plain.txt", "plain text"), b);
            Assert.Contains("encr=\"0\"", fi);
            Assert.Equal("plain text", Download(s, b + "plain.txt"));
            s.UpdateDocument(Local("plain2.txt", "updated text"), b + "plain.txt", false, 0, ref r);
            Assert.StartsWith("<fi id=\"" + b + "plain.txt\"", r);
            Assert.Equal("updated text", Download(s, b + "plain.txt"));
        }

        [Fact]
        public void CopyEncryptedAsksPasswordsAndRestoresBytes()
        {
            var s = Login();
            string b = Bucket(s);
            // The set-password dialog is answered ahead of the encrypted upload, which blocks
            // until it closes; a second client has no cached password, so its download must show
            // the get-password dialog.
            Password<cyvavo.FormSetPassword>("pw-123");
            Assert.Contains("encr=\"1\"", Upload(s, Local("secret.txt", "secret bytes"), b, true));
            var other = Login();   // a new client knows no password
            Password<cyvavo.FormGetPassword>("pw-123");
            Assert.Equal("secret bytes", Download(other, b + "secret.txt"));
            string url = "";
            s.OpenURL(b + "secret.txt", false, ref url);
            // The reply has the form "<okay>url</okay>": the Substring drops the six characters of
            // the opening tag and the seven of the closing tag (6 + 7 = 13), and the raw stored
            // bytes must differ from the plain text.
            Assert.NotEqual("secret bytes", new WebClient().DownloadString(url.Substring(6, url.Length - 13)));   // stored encrypted
        }

        [Fact]
        public void LargeJpegIsReducedOnlyWhenAsked()
        {
            string jpeg = Path.Combine(Dir, "big.jpg");
            // A fixed seed and random colour per pixel give the same badly compressible image on
            // every run, so a 700 × 700 JPEG at quality 100 is well over 256000 bytes.
            var rnd = new Random(1);
            using (var bmp = new Bitmap(700, 700))
            {
                for (int x = 0; x < 700; x++) for (int y = 0; y < 700; y++) bmp.SetPixel(x, y, Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)));
                var enc = ImageCodecInfo.GetImageEncoders().First(e => e.MimeType == "image/jpeg");
                var ps = new EncoderParameters(1); ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
                bmp.Save(jpeg, enc, ps);
            }
            long size = new FileInfo(jpeg).Length;
            Assert.True(size > 256000);
            var s = Login();
            string b = Bucket(s), f = b + "sub\\", r = "";
            s.CreateFolder("sub", b, ref r);
            // The same JPEG is uploaded twice: with reduction 20 into the bucket root, and with 0
            // into sub. Only the first copy must shrink below half the size, while the second
            // keeps the exact byte count.
            Upload(s, jpeg, b, false, 20);
            Upload(s, jpeg, f, false, 0);
            Assert.True(long.Parse(Size(Folder(s, b), b + "big.jpg")) < size / 2);
            Assert.Equal(size.ToString(), Size(Folder(s, f), f + "big.jpg"));
        }

        [Fact]
        public void CreateFolderBucketAndFile()
        {
            var s = Login();
            string b = Bucket(s), r = "";
            s.CreateFolder("made", b, ref r);
            Assert.StartsWith("<fo id=\"" + b + "made\\\" t=\"made\"", r);
            // CreateFile takes only the name of the local file; its content is not uploaded, so
            // the new entry lists sz 0.
            s.CreateFile(Local("empty.txt", "ignored"), b + "made\\", false, ref r);
            Assert.StartsWith("<fi id=\"" + b + "made\\empty.txt\"", r);
            Assert.Equal("0", Size(Folder(s, b + "made\\"), b + "made\\empty.txt"));
        }

        [Fact]
        public void RenameMoveAndDeleteEntries()
        {
            var s = Login();
            string b = Bucket(s), r = "";
            s.CreateFolder("from", b, ref r);
            s.CreateFolder("to", b, ref r);
            Upload(s, Local("a.txt", "a"), b + "from\\");
            // RenameEntry takes the new name, the entry id and its parent folder id; renaming a
            // folder, as on the next call, keeps its files reachable under the new path.
            s.RenameEntry("b.txt", b + "from\\a.txt", b + "from\\", "", ref r);
            Assert.StartsWith("<fi id=\"" + b + "from\\b.txt\"", r);
            s.RenameEntry("moved", b + "from\\", b, "", ref r);
            Assert.StartsWith("<fo id=\"" + b + "moved\\\"", r);
            Assert.Equal("a", Download(s, b + "moved\\b.txt"));
            s.MoveEntry(b + "moved\\b.txt", b + "moved\\", b + "to\\", ref r);
            Assert.Equal("a", Download(s, b + "to\\b.txt"));
            // Moving the folder "to" into "moved" carries its file along, so b.txt is found at
            // moved\to\b.txt.
            s.MoveEntry(b + "to\\", b, b + "moved\\", ref r);
            Assert.Contains("id=\"" + b + "moved\\to\\b.txt\"", Folder(s, b + "moved\\to\\"));
            s.DeleteEntry(b + "moved\\to\\b.txt", ref r);
            Assert.Equal("<okay/>", r);
            s.DeleteEntry(b + "moved\\to\\", ref r);
            Assert.Equal("<okay/>", r);
            // After both deletes the parent folder lists as an empty d element.
            Assert.Equal("<d></d>", Folder(s, b + "moved\\"));
            string bucket = b.TrimEnd(':', '\\'), renamed = bucket + "r";
            Upload(s, Local("kept.txt", "kept"), b);
            s.RenameEntry(renamed, b, "root", "", ref r);   // S3 renames no bucket: a new bucket takes the content, the old one goes
            Assert.StartsWith("<fo id=\"" + renamed + "\"", r);
            s.GetRootFolder(ref r);
            Assert.DoesNotContain("\"" + b + "\"", r);
            Assert.Equal("kept", Download(s, renamed + ":\\kept.txt"));
            Assert.Contains("id=\"" + renamed + ":\\moved\\\"", Folder(s, renamed + ":\\"));
            s.DeleteEntry(renamed + ":\\kept.txt", ref r);
            s.DeleteEntry(renamed + ":\\moved\\", ref r);
            // A bucket is deleted by its bare name without ":\", and this is done only after its
            // file and folder are gone.
            s.DeleteEntry(renamed, ref r);
            Assert.Equal("<okay/>", r);
            s.GetRootFolder(ref r);
            Assert.DoesNotContain(renamed + ":", r);
        }

        [Fact]
        public void ToggleEncryptionBothWays()
        {
            var s = Login();
            string b = Bucket(s), r = "";
            Upload(s, Local("t.txt", "toggle me"), b);
            Password<cyvavo.FormSetPassword>("tg");
            s.ToggleEncryption(b + "t.txt", false, ref r);
            Assert.Equal("<okay encr=\"1\"/>", r);
            string meta = "";
            // HasFileEa is not on the COM interface, so the concrete class is used; it reads the
            // "encrypt" metadata of the object by file name and bucket name, and that value is
            // "True" after toggling on.
            Assert.True(((S3DriveService)s).HasFileEa("t.txt", b.TrimEnd(':', '\\'), "encrypt", ref meta));
            Assert.Equal("True", meta);
            Password<cyvavo.FormGetPassword>("tg");
            // A new client has no password, so the dialog is answered first; getting the original
            // text proves that toggling on encrypted the stored content.
            Assert.Equal("toggle me", Download(Login(), b + "t.txt"));   // the content itself is encrypted with that password
            // now really encrypted content, then decrypt it back through the dialogs
            Password<cyvavo.FormSetPassword>("tg");
            s.UpdateDocument(Local("t2.txt", "toggle me"), b + "t.txt", true, 0, ref r);
            Assert.Contains("encr=\"1\"", r);
            var other = Login();
            // Before decrypting, the other client shows a Yes/No message box and then asks for the
            // password; both answerers must be started before ToggleEncryption blocks.
            AnswerMessageBox(DialogResult.Yes);
            Password<cyvavo.FormGetPassword>("tg");
            other.ToggleEncryption(b + "t.txt", true, ref r);
            Assert.Equal("<okay encr=\"0\"/>", r);
            Assert.True(((S3DriveService)other).HasFileEa("t.txt", b.TrimEnd(':', '\\'), "encrypt", ref meta));
            Assert.Equal("False", meta);
            Assert.Equal("toggle me", Download(Login(), b + "t.txt"));
            // encrypted again with the password this session knows: no dialog asks for it
            s.UpdateDocument(Local("t3.txt", "toggle me"), b + "t.txt", true, 0, ref r);
            // Only the message box is answered here, because session s still holds the password it
            // set earlier.
            AnswerMessageBox(DialogResult.Yes);
            s.ToggleEncryption(b + "t.txt", true, ref r);
            Assert.Equal("<okay encr=\"0\"/>", r);
            Assert.Equal("toggle me", Download(Login(), b + "t.txt"));
        }

        [Fact]
        public void NamesWithAmpersandListAsXml()
        {
            var s = Login();
            string b = Bucket(s), r = "";
            s.CreateFolder("R&D", b, ref r);
            // XElement.Parse throws unless the ampersand in the name is escaped in the XML, and
            // the parsed attribute must read back as the plain name.
            Assert.Equal("R&D", XElement.Parse(r).Attribute("t").Value);
            string fi = Upload(s, Local("Tom & Jerry's.txt", "cartoon"), b);
            Assert.Equal(b + "Tom & Jerry's.txt", XElement.Parse(fi).Attribute("id").Value);
            var listing = XElement.Parse(Folder(s, b));
            // The listing keeps folders before files, and an id taken from the parsed listing is
            // passed straight back to download the file.
            Assert.Equal(new[] { "R&D", "Tom & Jerry's.txt" }, listing.Elements().Select(e => e.Attribute("t").Value));
            Assert.Equal("cartoon", Download(s, listing.Element("fi").Attribute("id").Value));
        }

        [Fact]
        public void EncryptAndDecryptLocalFile()
        {
            var s = Login();
            string path = Local("local.txt", "local bytes"), r = "";
            Password<cyvavo.FormSetPassword>("lp");
            s.EncryptFile(path, ref r);
            Assert.NotEqual("local bytes", File.ReadAllText(path));
            Password<cyvavo.FormGetPassword>("lp");
            s.DecryptFile(path, ref r);
            Assert.Equal("local bytes", File.ReadAllText(path));
        }

        [Fact]
        public void OpenUrlDownloadsTheFile()
        {
            var s = Login();
            string b = Bucket(s), r = "";
            Upload(s, Local("url.txt", "by url"), b);
            s.OpenURL(b + "url.txt", false, ref r);
            // The URL is taken from between the okay tags and must point at the loopback address.
            string url = Regex.Match(r, "^<okay>(.*)</okay>$").Groups[1].Value;
            Assert.StartsWith("http://127.0.0.1:", url);
            Assert.Equal("by url", new WebClient().DownloadString(url));
        }

        // Both jobs end with Process.Start of the written file; that part fails on Mono (no
        // shell execute of documents), so the written files are checked.
        [Fact]
        public void TranslateAndExtractVoiceThroughTheTranslator()
        {
            var s = Login();
            string b = Bucket(s), r = "";
            // ExtensionFunc1 is given its values before TranslateDocument runs, and its result is
            // not checked.
            s.ExtensionFunc1("x-salt", "y-salt", "client", "secret", "", ref r);
            Upload(s, Local("speech.txt", "Hello world."), b);
            string outDir = Directory.CreateDirectory(Path.Combine(Dir, "out")).FullName;
            s.TranslateDocument(Path.Combine(outDir, "speech.txt"), b + "speech.txt", b, "de", ref r);
            // The translation is written beside the given local path, with the target language
            // added to the file name; the expected content is the source text prefixed with the
            // language pair.
            Assert.Equal("[en>de] Hello world.", File.ReadAllText(Path.Combine(outDir, "speech_de.txt")));
            s.ExtractVoiceFromDocument(b + "speech.txt", outDir, "en", ref r);
            // The voice output is named after the document with ".mp3" appended, and reading one
            // frame proves it holds MP3 data.
            using (var mp3 = new Mp3FileReader(Path.Combine(outDir, "speech.txt.mp3")))
                Assert.NotNull(mp3.ReadNextFrame());
        }

        [Fact]
        public void ExtractVoiceOfNonTextSetsLastServerError()
        {
            var s = Login();
            string b = Bucket(s), r = "", code = "";
            Upload(s, Local("pic.png", "not text"), b);
            s.ExtractVoiceFromDocument(b + "pic.png", Dir, "en", ref r);
            Assert.StartsWith("<err>Only text files", r);
            // GetLastServerError returns the same message as the earlier reply, without the err
            // wrapper.
            s.GetLastServerError(ref r, ref code);
            Assert.Equal("Only text files will be supported, please try to extract the text first.", r);
        }

        [Fact]
        public void IsoImageOfFolderAndCancel()
        {
            // Parent of the "sub" directory is "tree", so the source holds one file at the top and
            // one a level down.
            string tree = Directory.CreateDirectory(Path.Combine(Dir, "tree", "sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(tree, "a.txt"), "a");
            File.WriteAllText(Path.Combine(tree, "sub", "b.txt"), "bb");
            string iso = Path.Combine(Dir, "tree.iso"), r = "";
            var s = new S3DriveService();
            // ExtensionFunc2 shows the ISO builder dialog and blocks, so the build button is
            // pressed from the answerer thread.
            Answer<ISOBuilderForm>(f => ((Button)Find(f, "buildButton")).PerformClick());
            s.ExtensionFunc2(tree, iso, "", "", "", ref r);
            Assert.Equal("<okay/>", r);
            using (var fs = File.OpenRead(iso))
            {
                // ISO 9660 names carry a ";1" version suffix, which Split removes; sorting makes
                // the comparison independent of the order in the directory.
                var files = new CDReader(fs, true).GetFiles("", "*.*", SearchOption.AllDirectories).Select(f => f.Split(';')[0]).OrderBy(f => f);
                Assert.Equal(new[] { "\\a.txt", "\\sub\\b.txt" }, files);
            }
            // Cancelling the builder must produce no image file and report cancelled.
            Answer<ISOBuilderForm>(f => ((Button)Find(f, "cancelButton")).PerformClick());
            s.ExtensionFunc2(tree, Path.Combine(Dir, "none.iso"), "", "", "", ref r);
            Assert.Equal("<cancelled/>", r);
            Assert.False(File.Exists(Path.Combine(Dir, "none.iso")));
        }
    }
}
