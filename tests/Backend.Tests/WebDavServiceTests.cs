/*
 * Drives WebDavService against a live WebDAV server whose backing folder is WEBDAV_DIR, so a test
 * can act through the service and then check the files on disk, or seed disk files that the
 * service then lists. A new instance is created per test, and its constructor rebuilds that folder
 * while also giving the test a private local temp folder. Results come back as XML fragments
 * through ref strings: <fi> for files, <fo> for folders, <okay/>, <cancelled/> or <err>. Dialogs
 * the service opens are answered by When, which polls the open forms from a background thread
 * while the test thread waits inside the dialog.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using cyvavo;
using ralvebexwdservice;
using Xunit;

namespace Backend.Tests
{
    // WebDavService against the rclone WebDAV server hosts.sh starts; the server's folder is WEBDAV_DIR.
    // ExtensionFunc1 sets the translator credentials, so this class shares the translator collection.
    [Collection("MSTranslateService")]
    public class WebDavServiceTests
    {
        /// <summary>
        /// If WEBDAV_DIR is unset, Dir is null and the constructor throws in
        /// Directory.GetDirectories.
        /// </summary>
        static readonly string Dir = Environment.GetEnvironmentVariable("WEBDAV_DIR");
        static readonly string Url = Environment.GetEnvironmentVariable("WEBDAV_URL");
        static readonly string User = Environment.GetEnvironmentVariable("WEBDAV_USER");
        static readonly string Pass = Environment.GetEnvironmentVariable("WEBDAV_PASS");
        /// <summary>
        /// Every seeded file gets this modification time so listings can be matched against a known
        /// value.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        readonly string local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wd" + Guid.NewGuid().ToString("N"))).FullName;

        // The server's folder laid anew: folders A (holding inner.txt) and B, files one.txt, two.txt, three.bin.
        public WebDavServiceTests()
        {
            // Folders are deleted recursively, so nothing left by an earlier test survives.
            foreach (var d in Directory.GetDirectories(Dir)) Directory.Delete(d, true);
            foreach (var f in Directory.GetFiles(Dir)) File.Delete(f);
            Directory.CreateDirectory(Srv("A"));
            Directory.CreateDirectory(Srv("B"));
            // Each entry is "relative path:content"; A exists before "A/inner.txt" is written.
            // Sizes follow from the content: "one" is 3 bytes, "two 2" 5, "three 3" 7.
            foreach (var f in new[] { "one.txt:one", "two.txt:two 2", "three.bin:three 3", "A/inner.txt:inner" })
            {
                var p = f.Split(':');
                File.WriteAllText(Srv(p[0]), p[1]);
                File.SetLastWriteTimeUtc(Srv(p[0]), T0);
            }
        }

        static string Srv(string rel) => Path.Combine(Dir, rel);

        /// <summary>
        /// Text is written only when given, so Local(name) alone just names a file to be produced
        /// or reread.
        /// </summary>
        string Local(string name, string text = null)
        {
            var path = Path.Combine(local, name);
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        static WebDavService Login(bool caching = false)
        {
            var service = new WebDavService();
            string status = "";
            // The last argument false suppresses the login dialog; the success status is a <user>
            // element echoing the display name, user, password and server.
            service.Login(User, Pass, "", "Me", Url, caching, false, ref status);
            Assert.Equal("<user name=\"Me\" user=\"" + User + "\" password=\"" + Pass + "\" server=\"" + Url + "\"></user>", status);
            return service;
        }

        static string Root(WebDavService service)
        {
            string result = "";
            service.GetRootFolder(ref result);
            return result;
        }

        // Acts, on its own thread, on the first shown form that matches; a dialog the code runs blocks until then.
        static void When(Func<Form, bool> match, Action<Form> act)
        {
            // The watcher stops once TestRunsAttribute.Started no longer matches the value
            // captured here, so a watcher whose dialog never appeared can't act in a later test;
            // it also gives up after 300 polls of 100 ms, about 30 seconds.
            int test = TestRunsAttribute.Started;
            new Thread(() =>
            {
                for (int i = 0; i < 300 && test == TestRunsAttribute.Started; i++)
                {
                    Thread.Sleep(100);
                    Form form = null;
                    // OpenForms can change while it is enumerated, throwing
                    // InvalidOperationException; that poll is then skipped and retried on the next
                    // tick. Visible and IsHandleCreated make sure BeginInvoke has a handle to post
                    // to.
                    try { form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.IsHandleCreated && match(f)); }
                    catch (InvalidOperationException) { }
                    // BeginInvoke runs the action on the thread that owns the form, and the
                    // watcher ends after the first match.
                    if (form != null) { form.BeginInvoke((MethodInvoker)(() => act(form))); return; }
                }
            }) { IsBackground = true }.Start();
        }

        static void TypePassword<T>(string password) where T : FormSetPassword
        {
            // The exact type is compared because FormGetPassword must derive from FormSetPassword
            // (the constraint accepts it), so an "is" test would let a FormSetPassword watcher
            // answer a get-password dialog.
            When(f => f.GetType() == typeof(T), f =>
            {
                // The "password" control is searched at any depth, and the form is submitted
                // through its accept button.
                f.Controls.Find("password", true)[0].Text = password;
                ((Button)f.AcceptButton).PerformClick();
            });
        }

        [Fact]
        public void LoginOpensTheStorageAndAWrongPasswordIsRefused()
        {
            Assert.Contains("t=\"one.txt\"", Root(Login()));
            string status = "";
            new WebDavService().Login(User, "wrong", "", "Me", Url, false, false, ref status);
            // A wrong password yields an error whose text carries the HTTP status 401.
            Assert.Matches("^<err>.*401.*</err>$", status);
        }

        [Fact]
        public void LoginAnswerIsWellFormedForANameWithAnAmpersand()
        {
            string status = "";
            new WebDavService().Login(User, Pass, "", "Me & Co", Url, false, false, ref status);
            // XElement.Parse throws on a bare "&", so parsing proves the name is escaped in the
            // status.
            Assert.Equal("Me & Co", System.Xml.Linq.XElement.Parse(status).Attribute("name").Value);
        }

        [Fact]
        public void LoginDialogShowsThePassedValuesHandsOnItsFieldsAndCancels()
        {
            string shown = null;
            // With the dialog flag set, the login form is prefilled with display name, URL, user
            // and password in that order; the handler replaces the wrong password so the login
            // then succeeds.
            When(f => f is FormWDUserData, f =>
            {
                var form = (FormWDUserData)f;
                shown = string.Join("|", form.displayName.Text, form.serverURL.Text, form.user.Text, form.password.Text);
                form.password.Text = Pass;
                form.okButton.PerformClick();
            });
            string status = "";
            new WebDavService().Login(User, "wrong", "", "Me", Url, false, true, ref status);
            Assert.Equal("Me|" + Url + "|" + User + "|wrong", shown);
            Assert.StartsWith("<user name=\"Me\"", status);

            // Cancel gives <cancelled/> even though correct credentials were passed in.
            When(f => f is FormWDUserData, f => ((FormWDUserData)f).cancelButton.PerformClick());
            new WebDavService().Login(User, Pass, "", "Me", Url, false, true, ref status);
            Assert.Equal("<cancelled/>", status);
        }

        [Fact]
        public void GetRootFolderAndGetFolderListNamesSizesAndTimes()
        {
            var service = Login();
            // Times in listings are local time as yyyyMMddHHmmss, so T0 is converted the same way.
            string up = "up=\"" + T0.ToLocalTime().ToString("yyyyMMddHHmmss") + "\"";
            var root = Root(service);
            // The root holds exactly two folders and three files; ids start with "/" and t holds
            // the bare name.
            Assert.Equal(2, Regex.Matches(root, "<fo id=\"/[AB]\" t=\"[AB]\"").Count);
            foreach (var f in new[] { "one.txt\"[^>]* sz=\"3\"", "two.txt\"[^>]* sz=\"5\"", "three.bin\"[^>]* sz=\"7\"" })
                Assert.Matches("<fi id=\"/" + f + "[^>]*" + up, root);
            Assert.Equal(3, Regex.Matches(root, "<fi ").Count);
            string folder = "";
            service.GetFolder("/A", "/A", ref folder);
            // The listing is wrapped in <d>, and the uri is WEBDAV_URL followed directly by
            // "A/inner.txt" with no slash inserted.
            Assert.Matches("^<d><fi id=\"/A/inner.txt\" t=\"inner.txt\" .*sz=\"5\".*uri=\"" + Url + "A/inner.txt\" " + up + "></fi></d>$", folder);
        }

        [Fact]
        public void NamesWithAnAmpersandGiveWellFormedListingsAndResults()
        {
            var service = Login();
            string result = "";
            // An "&" in the name checks escaping in the upload, listing and download results, each
            // parsed as XML to prove it is well formed.
            service.CopyDocumentToRemote(Local("a&b.txt", "and"), "/B", false, 0, ref result);
            Assert.Equal("/B/a&b.txt", System.Xml.Linq.XElement.Parse(result).Attribute("id").Value);
            service.GetFolder("/B", "/B", ref result);
            Assert.Equal("a&b.txt", System.Xml.Linq.XElement.Parse(result).Element("fi").Attribute("t").Value);
            service.CopyDocumentToLocal(Local("back.txt"), "/B/a&b.txt", ref result);
            Assert.Equal("a&b.txt", System.Xml.Linq.XElement.Parse(result).Attribute("t").Value);
        }

        [Fact]
        public void FolderCacheAnswersWithinItsTimeIsWrittenAtShutdownReadAtLoginAndCleared()
        {
            // The folder cache image is kept under AppData and named from the WebDAV user.
            string image = Path.Combine(Environment.GetEnvironmentVariable("AppData"), "RalveBex Drive", User + "_wd_f.img");
            var service = Login(true);
            string first = Root(service);
            // A file added on disk is not seen while the cache answers, so the root listing stays
            // identical. Shutdown writes the image, and a fresh caching login reads it back and
            // still answers the old listing. ClearCache deletes it, so the next login sees
            // late.txt.
            File.WriteAllText(Srv("late.txt"), "late");
            Assert.Equal(first, Root(service));
            service.Shutdown();
            Assert.True(File.Exists(image));
            Assert.Equal(first, Root(Login(true)));
            Login(true).ClearCache();
            Assert.False(File.Exists(image));
            Assert.Contains("t=\"late.txt\"", Root(Login(true)));
        }

        [Fact]
        public void CopyDocumentToRemoteUploadsTextAndReducesALargeJpeg()
        {
            var service = Login();
            string result = "";
            // With the encryption flag false and 0 as the last number, the text is stored byte for
            // byte.
            service.CopyDocumentToRemote(Local("up.txt", "uploaded text"), "/B", false, 0, ref result);
            Assert.StartsWith("<fi id=\"/B/up.txt\" uri=\"" + Url + "B/up.txt\" encr=\"0\"", result);
            Assert.Equal("uploaded text", File.ReadAllText(Srv("B/up.txt")));

            var jpeg = Local("big.jpg");
            // Random pixels from a fixed seed compress poorly, pushing the JPEG past 256000 bytes.
            // With 20 the stored file must be under half that size but keep its 900×600
            // dimensions. The empty target folder puts it at the root.
            var random = new Random(1);
            using (var bitmap = new Bitmap(900, 600))
            {
                for (int x = 0; x < 900; x++)
                    for (int y = 0; y < 600; y++) bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                bitmap.Save(jpeg, ImageFormat.Jpeg);
            }
            Assert.True(new FileInfo(jpeg).Length > 256000);
            service.CopyDocumentToRemote(jpeg, "", false, 20, ref result);
            Assert.StartsWith("<fi id=\"/big.jpg\"", result);
            Assert.True(new FileInfo(Srv("big.jpg")).Length < new FileInfo(jpeg).Length / 2);
            using (var stored = new Bitmap(Srv("big.jpg"))) Assert.Equal(new Size(900, 600), stored.Size);
        }

        [Fact]
        public void EncryptedUploadIsStoredAndListedEncryptedAndDownloadAsksForThePassword()
        {
            var service = Login();
            string result = "";
            // The watcher must start before the call, because the upload waits in the password
            // dialog.
            TypePassword<FormSetPassword>("secret1");
            service.CopyDocumentToRemote(Local("plain.txt", "the plain text"), "", true, 0, ref result);
            Assert.StartsWith("<fi id=\"/plain.txt\" uri=\"" + Url + "plain.txt\" encr=\"1\"", result);
            // The server copy differs from the plain text, and the encr="1" mark survives Shutdown
            // and a new, non-caching login.
            Assert.NotEqual("the plain text", File.ReadAllText(Srv("plain.txt")));
            Assert.Matches("t=\"plain.txt\"[^>]* encr=\"1\"", Root(service));
            service.Shutdown();

            service = Login();
            Assert.Matches("t=\"plain.txt\"[^>]* encr=\"1\"", Root(service));
            TypePassword<FormGetPassword>("secret1");
            // back.txt is prefilled with 3000 characters, more than the decrypted text, so the
            // equality check proves the download replaces the file rather than writing over its
            // start.
            service.CopyDocumentToLocal(Local("back.txt", new string('x', 3000)), "/plain.txt", ref result);
            Assert.Equal("<fi id=\"/plain.txt\" t=\"plain.txt\" encr=\"1\" pencr=\"0\"></fi>", result);
            Assert.Equal("the plain text", File.ReadAllText(Local("back.txt")));

            service = Login();
            // A wrong password makes the download answer an error.
            TypePassword<FormGetPassword>("wrong");
            service.CopyDocumentToLocal(Local("back.txt"), "/plain.txt", ref result);
            Assert.StartsWith("<err>", result);
        }

        [Fact]
        public void UpdateDocumentReplacesTheServerFile()
        {
            string result = "";
            // UpdateDocument overwrites the existing server file under the same id.
            Login().UpdateDocument(Local("one.txt", "new content"), "/one.txt", false, 0, ref result);
            Assert.StartsWith("<fi id=\"/one.txt\"", result);
            Assert.Equal("new content", File.ReadAllText(Srv("one.txt")));
        }

        [Fact]
        public void CreateFolderAndCreateFileMakeThemOnTheServer()
        {
            var service = Login();
            string result = "";
            // CreateFolder takes the new name and the parent path; CreateFile then makes an empty
            // file inside it.
            service.CreateFolder("C", "/A", ref result);
            Assert.StartsWith("<fo id=\"/A/C\" uri=\"" + Url + "A/C\" encr=\"0\"", result);
            Assert.True(Directory.Exists(Srv("A/C")));
            service.CreateFile("new.txt", "/A/C", false, ref result);
            Assert.StartsWith("<fi id=\"/A/C/new.txt\"", result);
            Assert.Equal(0, new FileInfo(Srv("A/C/new.txt")).Length);
        }

        [Fact]
        public void RenameEntryAndMoveEntryOfAFileAndOfAFolder()
        {
            var service = Login();
            string result = "";
            // RenameEntry keeps the entry in its parent; a folder's uri ends with "/". MoveEntry
            // keeps the name and changes the parent, and a folder moves with its contents.
            service.RenameEntry("uno.txt", "/one.txt", "/", "", ref result);
            Assert.StartsWith("<fi id=\"/uno.txt\"", result);
            service.RenameEntry("A2", "/A", "/", "", ref result);
            Assert.StartsWith("<fo id=\"/A2\" uri=\"" + Url + "A2/\"", result);
            service.MoveEntry("/uno.txt", "/", "/B", ref result);
            Assert.StartsWith("<fi id=\"/B/uno.txt\"", result);
            service.MoveEntry("/A2", "/", "/B", ref result);
            Assert.StartsWith("<fo id=\"/B/A2\"", result);
            Assert.Equal("one", File.ReadAllText(Srv("B/uno.txt")));
            Assert.Equal("inner", File.ReadAllText(Srv("B/A2/inner.txt")));
            Assert.False(File.Exists(Srv("one.txt")) || Directory.Exists(Srv("A")));
        }

        [Fact]
        public void MoveEntryTheServerRefusesAnswersAnError()
        {
            // A file of the same name already at the target makes the server refuse the move, and
            // the source is left untouched.
            File.WriteAllText(Srv("A/one.txt"), "other");
            string result = "";
            Login().MoveEntry("/one.txt", "/", "/A", ref result);
            Assert.StartsWith("<err>", result);
            Assert.Equal("one", File.ReadAllText(Srv("one.txt")));
        }

        [Fact]
        public void DeleteEntryRemovesFileAndFolder()
        {
            var service = Login();
            string result = "";
            // DeleteEntry handles both a file and a non-empty folder, and the root listing no
            // longer shows the removed file.
            service.DeleteEntry("/three.bin", ref result);
            Assert.Equal("<okay/>", result);
            service.DeleteEntry("/A", ref result);
            Assert.Equal("<okay/>", result);
            Assert.False(File.Exists(Srv("three.bin")) || Directory.Exists(Srv("A")));
            Assert.DoesNotContain("three.bin", Root(service));
        }

        [Fact]
        public void ToggleEncryptionMarksAFileAndDecryptsAnEncryptedOneOnTheServer()
        {
            var service = Login();
            string result = "";
            // With false, a plain file is only marked as encrypted, and the result reports
            // encr="1".
            service.ToggleEncryption("/two.txt", false, ref result);
            Assert.Equal("<okay encr=\"1\"/>", result);

            TypePassword<FormSetPassword>("pw");
            service.CopyDocumentToRemote(Local("enc.txt", "encrypted words"), "", true, 0, ref result);
            // The confirmation box is matched by type name and answered with its Yes button.
            When(f => f.GetType().Name == "MessageBoxForm", f => f.Controls.OfType<Button>().First(b => b.Text == "Yes").PerformClick());
            // With true, the encrypted file is decrypted on the server, so its disk content
            // becomes plain text again.
            service.ToggleEncryption("/enc.txt", true, ref result);
            Assert.Equal("<okay encr=\"0\"/>", result);
            Assert.Equal("encrypted words", File.ReadAllText(Srv("enc.txt")));

            bool asked = false;
            // Closing rather than answering keeps the test from blocking if the service asks;
            // asked staying false proves no password was requested.
            When(f => f is FormGetPassword, f => { asked = true; f.Close(); });
            service.CopyDocumentToLocal(Local("enc2.txt", new string('x', 3000)), "/enc.txt", ref result);
            Assert.Contains("encr=\"0\"", result);
            Assert.Equal("encrypted words", File.ReadAllText(Local("enc2.txt")));
            Assert.False(asked);
        }

        [Fact]
        public void EncryptFileAndDecryptFileOfALocalFile()
        {
            var service = Login();
            string result = "";
            TypePassword<FormSetPassword>("local");
            // EncryptFile writes doc_encrypt.txt beside the source, and DecryptFile then appends
            // "_decrypt" before the extension.
            service.EncryptFile(Local("doc.txt", "local secret"), ref result);
            Assert.NotEqual("local secret", File.ReadAllText(Local("doc_encrypt.txt")));
            TypePassword<FormGetPassword>("local");
            service.DecryptFile(Local("doc_encrypt.txt"), ref result);
            Assert.Equal("local secret", File.ReadAllText(Local("doc_encrypt_decrypt.txt")));
        }

        [Fact]
        public void TranslateDocumentAndExtractVoiceWriteTheTranslatorsResults()
        {
            var service = Login();
            string result = "";
            // ExtensionFunc1 sets the translator credentials. TranslateDocument writes name_de.txt
            // into the folder of its first argument, and an empty source language gives
            // "[detected>de] text".
            service.ExtensionFunc1("cyvavo.x.salt", "cyvavo.y.salt", "client", "secret", "", ref result);
            service.TranslateDocument(Local("x.txt"), "/one.txt", "", "de", ref result);
            Assert.Matches(@"^\[\w*>de\] one$", File.ReadAllText(Local("one_de.txt")));

            // The voice file is named after the document plus ".mp3"; the byte-for-byte comparison
            // with a direct call requires equal input to give identical speech.
            service.ExtractVoiceFromDocument("/one.txt", local, "de", ref result);
            MSTranslateService.MSTGenerateSpeechFile(MSTranslateService.MSTLogon(ref result), "one", "de", Local("direct.mp3"), ref result);
            Assert.Equal(File.ReadAllBytes(Local("direct.mp3")), File.ReadAllBytes(Local("one.txt.mp3")));
        }

        [Fact]
        public void TranslateDocumentOfAFileWithoutExtension()
        {
            File.WriteAllText(Srv("notes"), "notes");
            string result = "";
            var service = Login();
            service.ExtensionFunc1("cyvavo.x.salt", "cyvavo.y.salt", "client", "secret", "", ref result);
            // A name without an extension still gets "_de.txt" appended.
            service.TranslateDocument(Local("x.txt"), "/notes", "", "de", ref result);
            Assert.Matches(@"^\[\w*>de\] notes$", File.ReadAllText(Local("notes_de.txt")));
        }

        [Fact]
        public void GetLastServerErrorTellsTheLastFailure()
        {
            var service = Login();
            string result = "", message = "", code = "";
            // A .bin document is refused, and GetLastServerError returns the same message without
            // the err tags.
            service.ExtractVoiceFromDocument("/three.bin", local, "de", ref result);
            Assert.StartsWith("<err>Only text files", result);
            service.GetLastServerError(ref message, ref code);
            Assert.Equal("Only text files will be supported, please try to extract the text first.", message);
        }

        [Fact]
        public void ExtensionFunc1SetsTheTranslatorCredentialsMSTLogonUses()
        {
            var service = Login();
            string result = "";
            // Empty credentials make MSTLogon fail, and passing "client" and "secret" afterwards
            // restores a working logon.
            service.ExtensionFunc1("cyvavo.x.salt", "cyvavo.y.salt", "", "", "", ref result);
            MSTranslateService.MSTLogon(ref result);
            Assert.StartsWith("<err>", result);
            service.ExtensionFunc1("cyvavo.x.salt", "cyvavo.y.salt", "client", "secret", "", ref result);
            Assert.StartsWith("Bearer ", MSTranslateService.MSTLogon(ref result));
            Assert.Equal("<okay/>", result);
        }
    }
}
