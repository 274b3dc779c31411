/*
 * Runs a drive service on Amazon S3 as a COM object. Entry ids have the form bucket + ":\\" + key,
 * with backslashes as separators, and are split into bucket and key before each S3 call. Public
 * operations return small XML strings through a ref result: <d> listings, <fo> and <fi> entries,
 * <okay/>, <cancelled/>, or <err> with a message. Login must run first because it creates the S3
 * clients. Folder listings are cached in folderMap, cleared by writes, saved per user by Shutdown
 * and re-read in the background by a task Login starts. Optional client-side encryption uses
 * dialog-supplied passwords and an "encrypt" user-metadata flag on each object.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using mydaodriveservice;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.IO;
using Amazon.S3.Util;
using cyvavo;
using System.Collections.Concurrent;
using ralvebexs3service.Resources;
using Amazon.Runtime;
using Amazon.S3.Transfer;
using log4net;
using System.Security.Principal;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;
using NAudio.Wave;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;



namespace ralvebexs3service
{
    /// <summary>
    /// COM-visible class with a fixed GUID equal to ClassId; with ClassInterfaceType.None, COM
    /// clients reach it only through the IMyDaoDriveService interface it implements.
    /// </summary>
    [ComVisible(true), Guid("6B8B5802-75A4-4DA6-9AB1-476FDDA4AF43"), ClassInterface(ClassInterfaceType.None)]
    public class S3DriveService : ReferenceCountedObject, IMyDaoDriveService
    {
        /// <summary>
        /// One cached folder listing, keyed in folderMap by folder id. It is Serializable so
        /// FileSerializer can write the whole map to the cache image and read it back. Modified
        /// holds the local time of the read and is what the freshness checks compare against.
        /// Content is the &lt;d&gt; XML returned unchanged on a cache hit. Folders lists the child
        /// ids that the background refresher walks next.
        /// </summary>
        [Serializable()]
        private class CacheItem
        {
            private DateTime modified;
            private string content;
            private List<string> folders;
            private DateTime modifiedRemote;

            /// <summary>
            /// Parameter order differs from field order: local read time, remote write time,
            /// listing XML, child folder ids.
            /// </summary>
            public CacheItem(DateTime mod, DateTime modRemote, string cont, List<string> folderList)
            {
                modified = mod;
                content = cont;
                folders = folderList;
                modifiedRemote = modRemote;
            }
            public DateTime Modified
            {
                get { return modified; }
                set { modified = value; }
            }
            public DateTime ModifiedRemote
            {
                get { return modifiedRemote; }
                set { modifiedRemote = value; }
            }
            public string Content
            {
                get { return content; }
                set { content = value; }
            }
            public List<string> Folders
            {
                get { return folders; }
                set { folders = value; }
            }
        }

        /// <summary>
        /// Must stay equal to the Guid in the class attribute so registration and the class agree.
        /// </summary>
        internal const string ClassId = "6B8B5802-75A4-4DA6-9AB1-476FDDA4AF43"; // GUID of class

        public const UInt32 PROGRESS_LIMIT = 51200; // Do not show graph if under 50K, only checkbox
        public const UInt32 PROGRESS_LIMIT_DOWNLOAD = 1048576;  // Do not show graph if under 1MB, only checkbox

        /// <summary>
        /// UpdateDocument and CopyDocumentToRemote compare this with the local file length: with a
        /// reduction of 60, a 300000-byte image is re-encoded and a 200000-byte one is sent as is.
        /// </summary>
        private const UInt32 IMAGE_REDUCTION_LIMIT = 256000;    // Do not reduce image under 250K

        private static readonly log4net.ILog logger = LogManager.GetLogger(typeof(S3DriveService));
        private enum CacheOperation
        {
            update = 0,
            create = 1,
            delete = 2
        }

        /// <summary>
        /// Also the value MSTranslateService calls leave in their error argument on success; the
        /// translation and voice loops compare against it.
        /// </summary>
        private const string RESULT_OKAY = "<okay/>";
        /// <summary>
        /// Metadata name for the encryption flag. Values are written with bool.ToString(), so
        /// "True" or "False", and read back with bool.Parse.
        /// </summary>
        private const string META_DATA_ENCRYPT = "encrypt";
        private const string STATUS_CANCELLED = "<cancelled/>";
        /// <summary>
        /// Milliseconds: the refresher's initial delay and each pause between folder reads.
        /// </summary>
        private const Int16 CACHE_REFRESH_DELAY = 2500;
        /// <summary>
        /// Bytes. Transfers larger than this get a cancellable progress window; a 300000-byte file
        /// shows one, a 200000-byte file waits without UI.
        /// </summary>
        private const UInt32 SHOW_PROGRESS_LIMIT = 256000;

        /// <summary>
        /// Cache key of the bucket listing. CreateFolder treats this id, or an empty one, as a
        /// request to create a bucket.
        /// </summary>
        private const string ROOT = "root";
        /// <summary>
        /// S3 returns user metadata under this prefix, so HasFileEa looks up the prefix plus the
        /// plain name that the Add calls use.
        /// </summary>
        private const string S3_META_PREFIX = "x-amz-meta-";

        private string loginUser;
        private string loginPassword;
        private string proxyserver;
        private string displayName;
        /// <summary>
        /// Listing cache: "root" for the bucket list, then ids such as "docs:\\" or directory
        /// FullName values. Written by GetRootFolder and GetFolderInternal, cleared by
        /// RemoveCacheEntry, and read by the refresher task at the same time.
        /// </summary>
        private ConcurrentDictionary<string, CacheItem> folderMap;
        private ConcurrentDictionary<string, string> entryToFolderMap;
        /// <summary>
        /// Passwords remembered per entry id for encryption and decryption. This lookup comes
        /// before the metadata flag and before any dialog.
        /// </summary>
        private ConcurrentDictionary<string, string> entryToPasswordMap;
        /// <summary>
        /// When non-empty, used for every later encryption without asking. It is set by a dialog's
        /// ApplyPasswordToFurther choice; passwordForAllDecryption works the same way for
        /// downloads.
        /// </summary>
        private string passwordForAllEncryption;
        private string passwordForAllDecryption;

        private readonly string S3_ROOT;
        /// <summary>
        /// Seconds a cached listing stays fresh: 30 for the bucket list, 60 for folders.
        /// </summary>
        private int ROOT_FOLDER_DELAY;
        private int FOLDER_DELAY;
        /// <summary>
        /// Kept with the %AppData% variable unexpanded and expanded at each use. Holds the cache
        /// image and the temporary translation and speech files.
        /// </summary>
        private string APP_TEMP_DIR;
        private string LOCAL_APP_TEMP_DIR;

        private string changeStamp;

        private readonly string CACHE_KEY;
        private bool doneProgress;
        private string serviceName;

        /// <summary>
        /// Reported by GetLastServerError; set by the translation, voice and error paths.
        /// </summary>
        private string lastServerErrorMessage;
        private string lastServerErrorCode;

        /// <summary>
        /// Background refresher; Login creates it only when caching is on and the root listing
        /// succeeded.
        /// </summary>
        private Task cacheRefresherTask;
        private bool useCacheRefresh;
        private CancellationTokenSource cacheRefresherCancelToken;

        /// <summary>
        /// The background refresher uses its own client (s3ClientCache) so it doesn't share
        /// s3Client with user-driven calls; both are built in Login from the same credentials and
        /// config.
        /// </summary>
        private IAmazonS3 s3Client;
        private IAmazonS3 s3ClientCache;

        private AmazonS3Config s3Config;

        /// <summary>
        /// Called by regasm on registration. The message is printed to the console and the
        /// exception rethrown, so registration fails visibly.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            try
            {
                COMHelper.RegasmRegisterLocalServer(t);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Counterpart to Register for regasm /unregister; failures are printed and rethrown.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            try
            {
                COMHelper.RegasmUnregisterLocalServer(t);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Sets defaults, reads the optional endpoint override, configures logging and UI language,
        /// and creates the cancellation source. It does not connect; Login creates the S3 clients.
        /// </summary>
        public S3DriveService()
        {
            folderMap = new ConcurrentDictionary<string, CacheItem>();
            entryToFolderMap = new ConcurrentDictionary<string, string>();
            entryToPasswordMap = new ConcurrentDictionary<string, string>();
            S3_ROOT = ROOT;
            ROOT_FOLDER_DELAY = 30;
            FOLDER_DELAY = 60;
            APP_TEMP_DIR = "%AppData%\\RalveBex Drive\\";
            LOCAL_APP_TEMP_DIR = "%LocalAppData%\\RalveBex Drive\\";
            changeStamp = "";
            passwordForAllEncryption = "";
            passwordForAllDecryption = "";

            CACHE_KEY = "$$CACHE$$";

            doneProgress = false;
            serviceName = "Test Service";
            lastServerErrorMessage = "";
            lastServerErrorCode = "";

            cacheRefresherTask = null;
            useCacheRefresh = true;
            cacheRefresherCancelToken = null;

            s3Client = null;
            s3ClientCache = null;
            // RALVEBEX_S3_URL points the service at another S3 server (path-style addressing).
            string serviceUrl = Environment.GetEnvironmentVariable("RALVEBEX_S3_URL");
            // Without the variable the default endpoint uses virtual-hosted addressing over http,
            // and OpenURL then produces http links because it follows this scheme.
            s3Config = new AmazonS3Config() { ServiceURL = serviceUrl ?? "http://s3.amazonaws.com", ForcePathStyle = serviceUrl != null };

            // log4net is configured from the application config before the first log line below is
            // written.
            log4net.Config.XmlConfigurator.Configure();
            logger.Debug("Amazon S3 Service started...");

            // A non-empty registry value, such as "de", becomes the UI culture of this thread, so
            // later dialogs and resource strings use it.
            string language = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\RalveBex\\docs", "Language", null);
            if ((language != null) && (language.Length > 0))
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(language);
            }
            // Created here, not in Login, so Shutdown can always cancel even if no refresher was
            // started.
            cacheRefresherCancelToken = new CancellationTokenSource();

            // Enables visual styles before any of the dialogs opened with Application.Run.
            Application.EnableVisualStyles();
        }

        ~S3DriveService()
        {
        }

        /// <summary>
        /// Loads the saved folder map for the current login user. A stale image is deleted and the
        /// empty map stays. Returns false only when reading fails; Login ignores the result.
        /// </summary>
        private bool ReadCache()
        {
            string path = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
            // One image per login user, such as "<user>_s3_f.img" under the expanded application
            // data folder; Shutdown writes the same name.
            string fileName = path + loginUser + "_s3_f.img";

            FileInfo fileInfo = new FileInfo(fileName);
            try
            {
                if (fileInfo.Exists)
                {
                    // 5 days cache
                    if ((DateTime.Now - fileInfo.LastWriteTime).Days < 5)
                    {
                        // TimeSpan.Days truncates: an image written 4 days 23 hours ago gives 4
                        // and is loaded, one written exactly 5 days ago is deleted.
                        folderMap = FileSerializer.Deserialize<ConcurrentDictionary<string, CacheItem>>(fileName);
                        logger.Debug("Read cache successfully...");
                    }
                    else
                    {
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Cannot read cache image\n" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops the refresher and, with caching on, saves folderMap so the next Login can reuse
        /// it.
        /// </summary>
        public void Shutdown()
        {
            cacheRefresherCancelToken.Cancel();
            // Gives the refresher a short moment to see the cancellation before the shared map is
            // serialized.
            System.Threading.Thread.Sleep(200);
            if (useCacheRefresh)
            {
                string path = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
                string fileName = path + loginUser + "_s3_f.img";
                FileSerializer.Serialize(fileName, folderMap);
                logger.Debug("Cache written...");
            }
        }

        /// <summary>
        /// Collects credentials, from the arguments or from the login dialog, and creates the S3
        /// client. It fills status with the user element from GetAbout, then loads the cache and
        /// reads the bucket list. Status becomes &lt;cancelled/&gt; when the dialog is cancelled or
        /// a value is empty, and &lt;err&gt; on a failed root listing or any exception.
        /// </summary>
        public void Login(string user, string password, string proxyserver, string name, string designation, bool caching, bool showDialog, ref string status)
        {
            loginUser = user;
            loginPassword = password;
            this.proxyserver = proxyserver;
            displayName = name;
            status = "";

            FormS3UserData formLogin = null;
            useCacheRefresh = caching;
            try
            {
                // The dialog opens on request or when user or password is missing; its values
                // replace the arguments even when it was cancelled.
                if (showDialog || (loginUser.Length == 0)|| (loginPassword.Length == 0))
                {
                    formLogin = new FormS3UserData(user, password, name);
                    Application.Run(formLogin);
                    loginUser = formLogin.User;
                    loginPassword = formLogin.Password;
                    displayName = formLogin.DisplayName;

                    if (formLogin.Cancelled)
                    {
                        status = STATUS_CANCELLED;
                        return;
                    }
                }
                // Display name is required too; an empty one cancels the login, even though
                // GetAbout could derive one.
                if ((loginUser.Length == 0) || (loginPassword.Length == 0)|| (displayName.Length == 0))
                {
                    status = STATUS_CANCELLED;
                    return;
                }

                UserState state = new UserState();

                // The login user and password are passed as the access key pair to the client;
                // every later S3 call goes through this client.
                s3Client = new AmazonS3Client(loginUser, loginPassword, s3Config);
                GetAbout(ref status);
                if (useCacheRefresh)
                    ReadCache();
                string result = "";

                string folderToStart = S3_ROOT;
                GetRootFolder(ref result);
                if (result.StartsWith("<err"))
                {
                    status = result;
                }
                // The refresher runs only after a successful listing; a "<d>" prefix means
                // GetRootFolder produced a listing rather than an error.
                if (useCacheRefresh && result.StartsWith("<d>"))
                {
                    s3ClientCache = new AmazonS3Client(loginUser, loginPassword, s3Config);
                    // The factory is bound to the shared token and passed as task state, so the
                    // body can get the token without capturing the source.
                    TaskFactory factory = new TaskFactory(cacheRefresherCancelToken.Token);
                    cacheRefresherTask = factory.StartNew(f =>
                    {
                        CancellationToken ct = (f as TaskFactory).CancellationToken;
                        ct.WaitHandle.WaitOne(CACHE_REFRESH_DELAY);   // cacheRefresherTask may not be assigned yet
                        while (true)
                        {
                            if (ct.IsCancellationRequested)
                                return;
                            // Each pass walks the tree from the root. Because GetFolderInternal
                            // serves fresh entries from the cache, a pass only reaches S3 for
                            // entries older than FOLDER_DELAY.
                            ThrRefreshCachedFolderMap(ref folderToStart, ref ct);
                        }
                    }, factory, TaskCreationOptions.LongRunning);
                }
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to login " + user + " proxy=" + proxyserver, e);
                status = "<err>" + e.Message + "</err>";
            }
        }

        /// <summary>
        /// Depth-first walk of the cached tree: for each child id in the entry's Folders, re-read
        /// the folder through the cache client, pause, recurse into it and pause again. It returns
        /// at once when cancellation is requested. An id with no cache entry only pauses, so a walk
        /// skips branches not read yet.
        /// </summary>
        private void ThrRefreshCachedFolderMap(ref string folderId, ref CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return;
            CacheItem cacheItem = null;
            List<string> folders = folderMap.TryGetValue(folderId, out cacheItem) ? cacheItem.Folders : null;   // an entry removed meanwhile waits for its next read
            if (folders == null)
            {
                // Waiting on its own task cannot end in completion, so this is a pause of up to
                // 2500 ms. Cancelling the token ends it early with an OperationCanceledException
                // that stops the task.
                cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);
                return;
            }
            string folderAccess = "";
            string result = "";
            foreach (string folder in folders)
            {
                string subFolder = folder;
                if (ct.IsCancellationRequested)
                    return;
                logger.Debug("Cache: Start refreshing folder=" + subFolder);
                // Uses the separate cache client; folderPath is empty, so log lines show only the
                // id.
                GetFolderInternal(subFolder, folderAccess, true,ref result);
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);
                ThrRefreshCachedFolderMap(ref subFolder, ref ct);
                cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);
                logger.Debug("Cache: End refreshing folder=" + subFolder);
            }
        }

        public void GetProfile(ref string quota, ref string rights)
        {
        }

        /// <summary>
        /// Builds the &lt;user&gt; element (acid, scid, name) from the login values into status.
        /// When no display name is set it derives one from the Windows account. Errors are retried
        /// up to five attempts, except a name-resolution failure, which returns at once.
        /// </summary>
        private string GetAbout(ref string status)
        {
            status = "<user ";
            int cnt = 0;
            while (true)
            {
                try
                {
                    status += "acid=\"" + loginUser + "\" ";
                    status += "scid=\"" + loginPassword + "\" ";
                    if (displayName.Length == 0)
                    {
                        string winUser = WindowsIdentity.GetCurrent().Name;
                        if ( winUser.IndexOf("\\") > -1)
                        {
                            winUser = winUser.Substring(winUser.IndexOf("\\") + 1);
                            winUser += "@AmazonS3";
                            displayName = winUser;
                        }
                        else
                            displayName = Guid.NewGuid().ToString();
                    }
                    status += "name=\"" + displayName + "\" ";
                    status += ">";
                    status += "</user>";
                }
                catch (ThreadAbortException)
                {
                    status = STATUS_CANCELLED;
                }
                catch (AuthenticationException)
                {
                    status = STATUS_CANCELLED;
                }
                catch (Exception e)
                {
                    // An unresolvable host would fail the same way on every retry, so it ends the
                    // loop at once.
                    if (e.Message.StartsWith("The remote name could not be resolved"))
                    {
                        status = "<err>" + e.Message + "</err>";
                        break;
                    }
                    // cnt is compared before the increment: failures at cnt 0 to 3 retry, and the
                    // fifth failure (cnt 4) logs and returns the error.
                    if (cnt++ > 3)
                    {
                        System.Threading.Thread.Sleep(100);
                        logger.Fatal("Failed to get about", e);
                        status = "<err>" + e.Message + "</err>";
                        break;
                    }
                    continue;
                }
                break;
            }
            return status;
        }

        private bool ReLogin()
        {
            return true;
        }

        /// <summary>
        /// Public listing entry point; always reads through the user client, never the refresher's.
        /// </summary>
        public void GetFolder(string folderId, string folderPath, ref string result)
        {
            GetFolderInternal(folderId, folderPath, false, ref result);
        }

        /// <summary>
        /// Returns a folder listing as &lt;d&gt; with one &lt;fo&gt; per subdirectory (id, t, up)
        /// and one &lt;fi&gt; per file (id, t, sz, up), times as local yyyyMMddHHmmss. A cached
        /// copy younger than FOLDER_DELAY is returned unchanged; an older one is dropped and the
        /// folder re-read, then stored with its child ids for the refresher.
        /// </summary>
        private void GetFolderInternal(string folderId, string folderPath, bool useCacheConnection, ref string result)
        {
            string bucket = "";
            string key = "";
            // Split before the id is normalized: "docs" gives bucket "docs" and key "",
            // "docs:\\reports\\" gives bucket "docs" and key "reports\\".
            ExtractBucketAndKey(folderId, ref bucket, ref key);

            DateTime current = DateTime.Now;
            // A bare bucket name becomes "docs:\\", the same form GetRootFolder uses as id, so
            // both reach the same cache key.
            if (!folderId.Contains(":\\"))
                folderId += ":\\";

            if (folderMap.ContainsKey(folderId))
            {
                CacheItem cacheItem = folderMap[folderId];
                TimeSpan diff = DateTime.Now - cacheItem.Modified;
                // With FOLDER_DELAY 60, an entry read 45 s ago is served from cache; one read 75 s
                // ago is removed and read again.
                if (diff.TotalSeconds < FOLDER_DELAY)
                {
                    result = cacheItem.Content;
                    logger.Debug("From CACHE " + folderPath + " bucket=" + bucket + " key=" + folderId);
                    return;
                }
                else
                {
                    RemoveCacheEntry(folderId);
                }
            }
            result = "<d>";
            logger.Debug("------------------------------- directory begin -------------------------------------------------");
            List<string> cacheFolders = null;
            try
            {
                cacheFolders = new List<string>();
                S3DirectoryInfo info = null;
                // An empty key or a lone backslash means the bucket itself, which takes the
                // two-argument directory constructor.
                if ((key.Length == 0) || (key == "\\"))
                {
                    if (useCacheConnection)
                        info = new S3DirectoryInfo(s3ClientCache, bucket);
                    else
                        info = new S3DirectoryInfo(s3Client, bucket);
                }
                else
                {
                    if (useCacheConnection)
                        info = new S3DirectoryInfo(s3ClientCache, bucket, key);
                    else
                        info = new S3DirectoryInfo(s3Client, bucket, key);
                }
                // A missing directory returns an error and leaves nothing in the cache.
                if (!info.Exists)
                {
                    result = "<err>Folder not existing id=" + folderId + "</err>";
                    return;
                }

                // folders
                string endTag = "</fo>";
                logger.Debug("------------------------------- Folders begin -------------------------------------------------");
                foreach (S3DirectoryInfo dirInfo in info.EnumerateDirectories())
                {
                    result += "<fo ";
                    result += "id=\"" + XMLEncode(dirInfo.FullName) + "\" ";
                    // Child ids collected here become this entry's Folders, which
                    // ThrRefreshCachedFolderMap walks next.
                    cacheFolders.Add(dirInfo.FullName);
                    result += "t=\"" + XMLEncode(dirInfo.Name) + "\" ";
                    result += "up=\"" + dirInfo.LastWriteTime.ToLocalTime().ToString("yyyyMMddHHmmss") + "\" ";
                    result += ">";
                    result += endTag;

                    logger.Debug("folder=" + dirInfo.FullName + " updated=" + dirInfo.LastWriteTime.ToLocalTime().ToString("yyyy.MM.dd HH:mm:ss"));

                }
                logger.Debug("------------------------------- Folders end -------------------------------------------------");

                // files
                endTag = "</fi>";
                logger.Debug("------------------------------- Files begin -------------------------------------------------");
                foreach (S3FileInfo fileInfo in info.EnumerateFiles())
                {
                    // Directory entries returned among the files are skipped so they appear only
                    // once, as <fo>.
                    if (fileInfo.Type == FileSystemType.Directory)
                        continue;
                    result += "<fi ";
                    result += "id=\"" + XMLEncode(fileInfo.FullName) + "\" ";
                    result += "t=\"" + XMLEncode(fileInfo.Name) + "\" ";
                    result += "sz=\"" + fileInfo.Length.ToString() + "\" ";
                    result += "up=\"" + fileInfo.LastWriteTime.ToLocalTime().ToString("yyyyMMddHHmmss") + "\" ";
                    result += ">";
                    result += endTag;

                    logger.Debug("file=" + fileInfo.FullName + " updated=" + fileInfo.LastWriteTime.ToLocalTime().ToString("yyyy.MM.dd HH:mm:ss"));

                }
                logger.Debug("------------------------------- Files end -------------------------------------------------");
                result += "</d>";
                // Cache
                CacheItem cacheItem = new CacheItem(DateTime.Now, info.LastWriteTime.ToLocalTime(), result, cacheFolders);
                // AddOrUpdate replaces any entry another thread stored meanwhile with this newer
                // listing.
                folderMap.AddOrUpdate(folderId, cacheItem, delegate (string id, CacheItem oldValue) { return cacheItem; });

                TimeSpan diff = DateTime.Now - current;
                logger.Info("Read " + folderPath + " in " + diff.TotalSeconds + " sec (" + folderId + ")");
                logger.Debug("folder=" + result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to get " + folderPath + " id=" + folderId, e);
                result = "<err>Failed to get " + folderPath + " id=" + folderId + "</err>";
            }
            logger.Debug("Finished reading folder id=" + folderId);
        }

        /// <summary>
        /// Lists all buckets as &lt;fo&gt; entries whose id is name + ":\\". It serves the cached
        /// copy while younger than ROOT_FOLDER_DELAY (30 s) and otherwise re-reads. The bucket ids
        /// are kept as the root entry's Folders so the refresher can walk into each bucket.
        /// </summary>
        public void GetRootFolder(ref string result)
        {
            DateTime current = DateTime.Now;
            string folderId = ROOT;
            if (folderMap.ContainsKey(folderId))
            {
                CacheItem cacheItem = folderMap[folderId];
                TimeSpan diff = DateTime.Now - cacheItem.Modified;
                if (diff.TotalSeconds < ROOT_FOLDER_DELAY)
                {
                    result = cacheItem.Content;
                    logger.Debug("From CACHE / id=" + folderId);
                    return;
                }
                else
                {
                    RemoveCacheEntry(folderId);
                }
            }
            result = "<d>";

            try
            {
                string endTag = "</fo>";
                List<string> cacheFolders = new List<string>();
                // Always uses the user client, including the first call from Login.
                ListBucketsResponse response = s3Client.ListBuckets();
                foreach (S3Bucket bucket in response.Buckets)
                {
                    result += "<fo ";
                    // The trailing ":\\" makes the id directly usable by ExtractBucketAndKey and
                    // GetFolderInternal.
                    result += "id=\"" + bucket.BucketName + ":\\\" ";
                    cacheFolders.Add(bucket.BucketName + ":\\");
                    result += "t=\"" + bucket.BucketName + "\" ";
                    DateTime myDateTime = bucket.CreationDate.ToLocalTime();
                    // Buckets expose only a creation date, so cr and up carry the same value.
                    result += "cr=\"" + myDateTime.ToString("yyyyMMddHHmmss") + "\" ";
                    result += "up=\"" + myDateTime.ToString("yyyyMMddHHmmss") + "\" ";
                    result += ">";
                    result += endTag;

                    logger.Debug("\tbucket=" + bucket.BucketName + " created=" + myDateTime.ToString("yyyy.MM.dd HH:mm:ss"));
                    logger.Debug("\n");
                }
                result += "</d>";
                // Cache
                CacheItem cacheItem = new CacheItem(DateTime.Now, DateTime.Now, result, cacheFolders);
                folderMap.AddOrUpdate(folderId, cacheItem, delegate (string key, CacheItem oldValue) { return cacheItem; });

                TimeSpan diff = DateTime.Now - current;
                logger.Info("Read / in " + diff.TotalSeconds + " sec (" + folderId+")");
                logger.Debug("folder=" + result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to read buckets", e);
                result = "<err>"+ e.Message +"\n</err>";
            }
            logger.Debug("Finished reading buckets");
        }

        /// <summary>
        /// Escapes the five XML special characters for use in quoted attributes. The ampersand goes
        /// first so entities added later are not escaped again: a&amp;b" becomes
        /// a&amp;amp;b&amp;quot;.
        /// </summary>
        private string XMLEncode(string value)
        {
            return value.Replace("&", "&amp;")
                .Replace("'", "&apos;")
                .Replace("\"", "&quot;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        /// <summary>
        /// Uploads new content for an existing object id, optionally after reducing image quality
        /// and encrypting. The password comes from the per-entry map, or, when the object's
        /// metadata says encrypted, from the global password or a dialog. After the upload it reads
        /// back the object's metadata and returns an &lt;fi&gt; entry, re-marks encrypted objects
        /// and clears the parent's cache entry. Temporary reduced and encrypted files are deleted.
        /// </summary>
        public void UpdateDocument(string localPath, string fileId, bool encrypted, Int32 reduction, ref string result)
        {
            string entry = "";
            string reducedImagePath = null;
            logger.Debug("Updating file=" + localPath + " entryId=" + fileId);
            if (fileId == "")
            {
                logger.Error("Cannot update id missing");
                result = "<err>Document Id missing</err>";
            }
            else if (!File.Exists(localPath))
            {
                result = "<err>File not existing</err>";
            }
            else
            {
                FileInfo fileInfo = new FileInfo(localPath);
                // Reduction only for files above IMAGE_REDUCTION_LIMIT; ReduceImageQuality returns
                // null for non-images or failures, and the original file is then used.
                if ((reduction > 0) && (fileInfo.Length > IMAGE_REDUCTION_LIMIT))
                {
                    reducedImagePath = ReduceImageQuality(reduction, fileInfo);
                }
                string bucketName = "";
                string keyName = "";
                string folderName = "";
                string encryptPassword = "";
                // "docs:\\reports\\a.txt" gives parent "docs:\\reports\\", the key whose cache
                // entry is cleared after the upload.
                ExtractParentId(fileId, ref folderName);

                ExtractBucketAndKey(fileId, ref bucketName, ref keyName);

                result = "<fi ";

                try
                {
                    FormSetPassword pwForm = null;
                    bool doEncryption = false;
                    // A remembered password wins over the metadata check, so no extra metadata
                    // request is made for entries already known.
                    if(entryToPasswordMap.ContainsKey(fileId))
                    {
                        encryptPassword = entryToPasswordMap[fileId];
                        doEncryption = true;
                    }
                    else
                    {
                        if(VerifyEncryption(keyName, folderName, bucketName))   // the key, as HasFileEa wants
                        {
                            if (passwordForAllEncryption.Length > 0)
                            {
                                encryptPassword = passwordForAllEncryption;
                                doEncryption = true;
                            }
                            else
                            {
                                // Cancelling this dialog leaves doEncryption false, and the
                                // content is uploaded plain.
                                pwForm = new FormSetPassword(localPath, null, true);
                                Application.Run(pwForm);
                                if (!pwForm.Cancelled)
                                {
                                    doEncryption = true;
                                    // ApplyPasswordToFurther stores the password globally instead
                                    // of per entry, so later files skip the dialog.
                                    if (pwForm.ApplyPasswordToFurther)
                                        passwordForAllEncryption = pwForm.Password;
                                    else
                                        entryToPasswordMap.AddOrUpdate(fileId, pwForm.Password, delegate (string key, string oldValue) { return pwForm.Password; });
                                    encryptPassword = pwForm.Password;
                                }
                            }
                        }
                    }
                    S3FileInfo s3FileInfo = null;
                    Stream encStream = null;
                    string encFile = "";
                    if (doEncryption)
                    {
                        // Encrypted bytes go to a temp file because the upload reads from a stream
                        // it closes itself (AutoCloseStream).
                        encFile = Path.GetTempFileName();
                        string copyFile = localPath;
                        if (reducedImagePath != null)
                            copyFile = reducedImagePath;
                        using (FileStream fs = new FileStream(copyFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (Stream os = File.OpenWrite(encFile))
                            {
                                // Encrypts the reduced copy when one exists, otherwise the local
                                // file.
                                Cryptography.EncryptStream<RijndaelManaged>(fs, os, encryptPassword, ref entry);
                            }
                        }
                        encStream = File.OpenRead(encFile);
                    }
                    else
                    {
                        if (reducedImagePath == null)
                            encStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        else
                            encStream = new FileStream(reducedImagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    // Cleared so only UpdateRemoteFile's outcome is tested below, not what
                    // EncryptStream left in it.
                    entry = "";
                    // The stream is handed over; the upload closes it, so it is not disposed here.
                    UpdateRemoteFile(localPath, bucketName, keyName, encStream, ref entry);
                    // An error or a cancelled upload returns that status as the result; the temp
                    // files are not removed on this path, apart from the reduced image in finally.
                    if ((entry.StartsWith("<err")) || (entry == STATUS_CANCELLED))
                    {
                        result = entry;
                        return;
                    }
                    // A fixed 2 s pause before reading back metadata of the object just uploaded.
                    System.Threading.Thread.Sleep(2000);
                    s3FileInfo = new S3FileInfo(s3Client, bucketName, keyName);
                    // S3 keys use forward slashes; the metadata request needs the same key the
                    // upload wrote.
                    keyName = keyName.Replace("\\", "/");
                    GetObjectMetadataRequest mreq = new GetObjectMetadataRequest()
                    {
                        Key = keyName,
                        BucketName = bucketName
                    };
                    var metrsp = s3Client.GetObjectMetadata(mreq);
                    DateTime lastModified = metrsp.LastModified;

                    string fileName = s3FileInfo.Name;
                    // Keeps only the last path segment: "reports/a.txt" gives "a.txt".
                    int nIndex = fileName.LastIndexOf('/');
                    fileName = fileName.Substring(nIndex + 1);
                    // Ids returned to callers use backslashes again, matching the rest of the id
                    // scheme.
                    string fullName = s3FileInfo.FullName.Replace("/", "\\");

                    result += "id=\"" + XMLEncode(fullName) + "\" ";
                    entry = result;
                    result += "t=\"" + XMLEncode(fileName) + "\" ";
                    result += "encr=\"" + (doEncryption ? "1" : "0") + "\" ";
                    result += "up=\"" + lastModified.ToLocalTime().ToString("yyyyMMddHHmmss") + "\">";
                    result += "</fi>";

                    if (doEncryption)
                    {
                        if(encFile.Length>0)
                            File.Delete(encFile);
                        // A fresh upload carries no user metadata, so the encrypt flag is set
                        // again with a copy-in-place after the upload.
                        UpdateFileEa(keyName, bucketName, META_DATA_ENCRYPT, true.ToString());
                        // The password is remembered under the id built from the uploaded object,
                        // so later downloads decrypt without asking.
                        entryToPasswordMap.AddOrUpdate(fullName, encryptPassword, delegate (string key, string oldValue) { return encryptPassword; });
                    }

                    // The parent listing is dropped so the next read shows the new size and time.
                    RemoveCacheEntry(folderName);

                    logger.Info("Updated file=" + s3FileInfo.FullName + " folder=" + folderName + " result=" + result);

                }
                catch (Exception e)
                {
                    // Cache cleared on failure too, since the object may be partly changed.
                    RemoveCacheEntry(folderName);
                    logger.Fatal("Failed to create file with name=" + fileId, e);
                    result = "<err>" + e.Message + "</err>";
                }
                finally
                {
                    if (reducedImagePath != null)
                    {
                        File.Delete(reducedImagePath);
                    }
                }
            }
        }

        /// <summary>
        /// Uploads a stream to bucket/key with TransferUtility and waits for it. Files over
        /// SHOW_PROGRESS_LIMIT show a progress window whose cancel button cancels the upload. The
        /// outcome is written to result as RESULT_OKAY, STATUS_CANCELLED or an &lt;err&gt; text;
        /// the method itself does not throw for upload failures.
        /// </summary>
        private void UpdateRemoteFile(string localPath, string bucket, string keyPath, Stream stream, ref string result)
        {
            FileInfo fileInfo = new FileInfo(localPath);
            logger.Info("START_UPDATE_REMOTE: FILE=" + fileInfo.Name);
            // Keys are stored with forward slashes; ids use backslashes.
            keyPath = keyPath.Replace("\\", "/");
            UserState userState = new UserState();
            ProgressPlayer player = null;
            Thread playerThread = null;
            // The local file's length decides whether progress is shown, while the window's total
            // comes from the stream, which may be an encrypted or reduced copy.
            if (fileInfo.Length > SHOW_PROGRESS_LIMIT)
            {
                player = new ProgressPlayer(userState, ST.UPDATING, fileInfo.Name, ST.FROM + StringUtil.TruncateFileName(localPath, 50), "", false, stream.Length, logger);
            }
            TransferUtility utility = new TransferUtility(s3Client);
            CancellationTokenSource ct = new CancellationTokenSource();
            // AutoCloseStream closes the caller's stream when the transfer ends; ReducedRedundancy
            // is the storage class for every object uploaded here.
            TransferUtilityUploadRequest uploadRequest = new TransferUtilityUploadRequest
            {
                BucketName = bucket,
                InputStream = stream,
                Key = keyPath,
                AutoCloseStream = true,
                StorageClass = S3StorageClass.ReducedRedundancy,
            };
            if (player != null)
                uploadRequest.UploadProgressEvent += new EventHandler<UploadProgressArgs>(player.UploadProgressChanged);

            // The upload runs asynchronously so this thread can poll for a cancel from the
            // progress window.
            Task task = utility.UploadAsync(uploadRequest, ct.Token);
            if (player != null)
            {
                playerThread = new Thread(new ThreadStart(player.CreateProgress));
                playerThread.Start();
                // Polls every 250 ms; on cancel it signals the token and stops waiting, without
                // waiting for the task to observe it.
                while (!task.IsCompleted)
                {
                    task.Wait(250);
                    if (userState.isCancelled)
                    {
                        ct.Cancel();
                        break;
                    }
                }
                player.Stop();
                // The window runs on its own thread and is stopped first, then the thread is
                // aborted.
                playerThread.Abort();
            }
            else
            {
                // Without a window, Wait rethrows an upload failure as an AggregateException,
                // which reaches the caller's catch rather than the task.Exception branch.
                task.Wait();
            }

            // Cancel is checked before the exception, so a cancelled upload reports <cancelled/>
            // even if the task faulted.
            if (userState.isCancelled)
            {
                logger.Warn("Cancelled copy file to *REMOTE*, file "+ keyPath, task.Exception);
                result = STATUS_CANCELLED;
            }
            else if (task.Exception != null)
            {
                logger.Fatal("Failed to copy file to *REMOTE*, file " + keyPath, task.Exception);
                result = "<err>" + task.Exception.Message + "</err>";
            }
            else
            {
                // Short pause after a successful upload before RESULT_OKAY is returned.
                System.Threading.Thread.Sleep(500);
                logger.Info("END_UPDATE_REMOTE: FILE=" + fileInfo.Name);
                result = RESULT_OKAY;
            }
        }

        /// <summary>
        /// Uploads a local file into a folder id under its own file name, optionally reduced and
        /// encrypted, and returns the new &lt;fi&gt; entry. Encryption asks for a password unless a
        /// global one exists; a cancelled dialog uploads plain. Afterwards it clears the folder's
        /// cache entry, remembers a dialog password and sets the encrypt flag in metadata.
        /// </summary>
        public void CopyDocumentToRemote(string localPath, string folderId, bool doEncryption, Int32 reduction, ref string result)
        {
            if (!File.Exists(localPath))
            {
                result = "<err>File not existing</err>";
            }
            else
            {
                string reducedImagePath = null;
                FileInfo fileInfo = new FileInfo(localPath);
                if ((reduction > 0) && (fileInfo.Length > IMAGE_REDUCTION_LIMIT))
                {
                    reducedImagePath = ReduceImageQuality(reduction, fileInfo);
                }

                string bucketName = "";
                string keyName = "";
                ExtractBucketAndKey(folderId, ref bucketName, ref keyName);

                // Folder "docs:\\reports" gives key "reports\\a.txt"; the bucket root "docs:\\"
                // gives "a.txt", with no separator added to the empty key.
                if ((keyName != "") && !keyName.EndsWith("\\"))
                    keyName += "\\";
                keyName += fileInfo.Name;

                result = "<fi ";
                try
                {
                    // Converted before the upload and the metadata read, which both need S3's
                    // slash form.
                    keyName = keyName.Replace("\\", "/");
                    FormSetPassword pwForm = null;
                    Stream encStream = null;
                    string encFile = "";
                    string entry = "";

                    if (doEncryption)
                    {
                        string encryptPassword = "";
                        bool cancelled = false;
                        // The global password skips the dialog; pwForm stays null on that path.
                        if (passwordForAllEncryption.Length == 0)
                        {
                            pwForm = new FormSetPassword(localPath, null, true);
                            Application.Run(pwForm);
                            if (pwForm.Cancelled)
                            {
                                cancelled = true;
                                doEncryption = false;
                            }
                            else
                            {
                                encryptPassword = pwForm.Password;
                                if (pwForm.ApplyPasswordToFurther)
                                    passwordForAllEncryption = pwForm.Password;
                            }
                        }
                        else
                            encryptPassword = passwordForAllEncryption;
                        // A cancelled dialog already cleared doEncryption, so the plain branch
                        // below opens the file instead.
                        if(!cancelled)
                        {
                            encFile = Path.GetTempFileName();
                            string copyFile = localPath;
                            if (reducedImagePath != null)
                                copyFile = reducedImagePath;
                            using (FileStream fs = new FileStream(copyFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                using (Stream os = File.OpenWrite(encFile))
                                {
                                    Cryptography.EncryptStream<RijndaelManaged>(fs, os, encryptPassword, ref entry);
                                }
                                encStream = File.OpenRead(encFile);
                            }
                        }
                    }
                    // Reached for unencrypted uploads and for cancelled dialogs, which set
                    // doEncryption false.
                    if(!doEncryption)
                    {
                        if (reducedImagePath == null)
                            encStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        else
                            encStream = new FileStream(reducedImagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    entry = "";
                    UpdateRemoteFile(localPath, bucketName, keyName, encStream, ref entry);
                    // Error or cancel from the upload becomes the result, and the temp files are
                    // not deleted on this path.
                    if((entry.StartsWith("<err"))|| (entry== STATUS_CANCELLED))
                    {
                        result = entry;
                        return;
                    }
                    S3FileInfo s3FileInfo = new S3FileInfo(s3Client, bucketName, keyName);

                    keyName = keyName.Replace("\\", "/");
                    GetObjectMetadataRequest mreq = new GetObjectMetadataRequest()
                    {
                        Key = keyName,
                        BucketName = bucketName
                    };
                    var metrsp = s3Client.GetObjectMetadata(mreq);
                    DateTime lastModified = metrsp.LastModified;

                    string fileName = s3FileInfo.Name;
                    int nIndex = fileName.LastIndexOf('/');
                    fileName = fileName.Substring(nIndex + 1);
                    string fullName = s3FileInfo.FullName.Replace("/", "\\");

                    result += "id=\"" + XMLEncode(fullName) + "\" ";
                    result += "t=\"" + XMLEncode(fileName) + "\" ";
                    result += "encr=\"" + (doEncryption ? "1" : "0") + "\" ";
                    result += "up=\"" + lastModified.ToLocalTime().ToString("yyyyMMddHHmmss") + "\">";
                    result += "</fi>";

                    // Clears the cache entry under the folder id exactly as passed, which may
                    // differ from the normalized "bucket:\\" form GetFolderInternal stores.
                    RemoveCacheEntry(folderId);
                    if (doEncryption)
                    {
                        if (encFile.Length > 0)
                            File.Delete(encFile);
                        // Only a per-file password is remembered per entry; the global one already
                        // covers later files.
                        if (passwordForAllEncryption.Length == 0)
                            entryToPasswordMap.AddOrUpdate(fullName, pwForm.Password, delegate (string key, string oldValue) { return pwForm.Password; });
                        // The upload wrote no metadata, so the encrypt flag is set afterwards
                        // through SetEncryption with the new id.
                        SetEncryption(fullName, doEncryption, ref entry);
                    }

                    logger.Info("Created file=" + fileInfo.Name + " folder=" + folderId + "  result=" + result);

                }
                catch (Exception e)
                {
                    logger.Fatal("Failed to create file with name=" + fileInfo.Name, e);
                    result = "<err>" + e.Message + "</err>";
                }
                finally
                {
                    if (reducedImagePath != null)
                    {
                        File.Delete(reducedImagePath);
                    }
                }
            }
        }

        /// <summary>
        /// Uploads with PutObject instead of TransferUtility. The encrypt flag is sent with the
        /// upload as metadata rather than set afterwards. Encrypted content is sent in one call
        /// without progress, and plain content is sent from the file path with an optional progress
        /// window and cancel. No image reduction is done.
        /// </summary>
        public void CopyDocumentToRemote_org(string localPath, string folderId, bool encrypted, ref string result)
        {
            if (!File.Exists(localPath))
            {
                result = "<err>File not existing</err>";
            }
            else
            {
                FileInfo fileInfo = new FileInfo(localPath);

                string bucketName = "";
                string keyName = "";
                ExtractBucketAndKey(folderId, ref bucketName, ref keyName);

                if (!keyName.EndsWith("\\"))
                    keyName += "\\";
                keyName += fileInfo.Name;

                result = "<fi ";
                try
                {
                    keyName = keyName.Replace("\\", "/");
                    PutObjectRequest putRequest = new PutObjectRequest();
                    putRequest.BucketName = bucketName;
                    putRequest.Key = keyName;
                    FormSetPassword pwForm = null;

                    if (encrypted)
                    {
                        string password = "";
                        bool cancelled = false;
                        if (passwordForAllEncryption.Length == 0)
                        {
                            pwForm = new FormSetPassword(localPath, null, true);
                            Application.Run(pwForm);
                            if (pwForm.Cancelled)
                            {
                                cancelled = true;
                                encrypted = false;
                            }
                            else
                            {
                                password = pwForm.Password;
                                if (pwForm.ApplyPasswordToFurther)
                                    passwordForAllEncryption = pwForm.Password;
                            }
                        }
                        else
                            password = passwordForAllEncryption;

                        if (!cancelled)
                        {
                            string encFile = Path.GetTempFileName();
                            string entry = "";
                            using (FileStream fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                using (Stream os = File.OpenWrite(encFile))
                                {
                                    Cryptography.EncryptStream<RijndaelManaged>(fs, os, password, ref entry);
                                    using (Stream input = File.OpenRead(encFile))
                                    {
                                        // The flag travels with the PutObject request, so no
                                        // copy-in-place is needed afterwards.
                                        putRequest.Metadata.Add(META_DATA_ENCRYPT, encrypted.ToString());
                                        putRequest.InputStream = input;
                                        // The encrypted temp file is read while its write stream
                                        // is still open inside the using blocks.
                                        var response = s3Client.PutObject(putRequest);
                                    }
                                }
                            }
                            File.Delete(encFile);
                        }
                    }
                    if(!encrypted)
                    {
                        putRequest.Metadata.Add(META_DATA_ENCRYPT, encrypted.ToString());
                        putRequest.FilePath = localPath;

                        UserState userState = new UserState();
                        ProgressPlayer player = null;
                        Thread playerThread = null;
                        if (fileInfo.Length > SHOW_PROGRESS_LIMIT)
                        {
                            // Plain uploads pass 0 as total, as the request uploads from FilePath
                            // and has no stream length here.
                            player = new ProgressPlayer(userState, "RalveBex Drive - Uploading Amazon S3", fileInfo.Name, "From " + StringUtil.TruncateFileName(localPath, 50), "", true,0 ,logger);
                        }
                        CancellationTokenSource ct = new CancellationTokenSource();

                        Task<PutObjectResponse> task = s3Client.PutObjectAsync(putRequest, ct.Token);
                        if (player != null)
                        {
                            playerThread = new Thread(new ThreadStart(player.CreateProgress));
                            playerThread.Start();
                            while (!task.IsCompleted)
                            {
                                task.Wait(250);
                                if (userState.isCancelled)
                                {
                                    ct.Cancel();
                                    break;
                                }
                            }
                            player.Stop();
                            playerThread.Abort();
                        }
                        else
                        {
                            task.Wait();
                        }

                        if (userState.isCancelled)
                        {
                            logger.Warn("Cancelled copy file to *REMOTE*, folder " + folderId, task.Exception);
                            result = STATUS_CANCELLED;
                            return;
                        }
                        if(task.Exception != null)
                        {
                            logger.Fatal("Failed to copy file to *REMOTE*, folder " + folderId, task.Exception);
                            result = "<err>" + task.Exception.Message + "</err>";
                            return;
                        }
                    }

                    var s3FileInfo = new S3FileInfo(s3Client, bucketName, keyName);

                    string fileName = s3FileInfo.Name;
                    int nIndex = fileName.LastIndexOf('/');
                    fileName = fileName.Substring(nIndex + 1);
                    string fullName = s3FileInfo.FullName.Replace("/", "\\");

                    result += "id=\"" + XMLEncode(fullName) + "\" ";
                    result += "t=\"" + XMLEncode(fileName) + "\" ";
                    result += "encr=\"" + (encrypted ? "1" : "0") + "\" ";
                    result += "up=\"" + s3FileInfo.LastWriteTime.ToLocalTime().ToString("yyyyMMddHHmmss") + "\">";
                    result += "</fi>";

                    RemoveCacheEntry(folderId);
                    // With a global password the map is skipped, since pwForm is null on that
                    // path.
                    if (encrypted && (passwordForAllEncryption.Length == 0))
                    {
                        entryToPasswordMap.AddOrUpdate(fullName, pwForm.Password, delegate (string key, string oldValue) { return pwForm.Password; });
                    }

                    logger.Info("Created file=" + fileInfo.Name + " folder=" + folderId + "  result=" + result);

                }
                catch (Exception e)
                {
                    logger.Fatal("Failed to create file with name=" + fileInfo.Name, e);
                    result = "<err>" + e.Message + "</err>";
                }
            }
        }

        /// <summary>
        /// Translates a stored document: it downloads it to a temp file and sends 4000-character
        /// pieces to MSTranslateService, one part file per piece. The parts are joined and the
        /// result written next to localPath as title_language.txt, then opened with the shell. A
        /// failed piece writes the service's error text in place of the translation. A logon
        /// failure returns an error before any piece is sent.
        /// </summary>
        public void TranslateDocument(string localPath, string entryId, string folderId, string language, ref string result)
        {
            string status = "";
            string documentPath = Path.GetTempFileName();
            result = RESULT_OKAY;
            try
            {
                // Downloads through the normal path, so encrypted documents are decrypted first
                // and may ask for a password.
                CopyDocumentToLocal(documentPath, entryId, ref status);
                if (!status.StartsWith("<err>"))
                {
                    StringBuilder sb = new StringBuilder();
                    // Piece size in characters; a 9000-character document gives pieces of 4000,
                    // 4000 and 1000, then a read of 0 ends the loop.
                    int maxCount = 4000;

                    char[] buffer = new char[maxCount];

                    int size = maxCount;

                    // The title is taken from the t attribute of the <fi> status
                    // CopyDocumentToLocal returned, such as "report.txt".
                    string title = GetDocumentTitle(status);
                    string tempDir = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
                    string timestamp = System.DateTime.Now.ToString().Replace(":", "").Replace("/", "");   // no path separators of a date format

                    // A new GUID plus the time stamp keeps the part file names of concurrent runs
                    // apart.
                    string partFileBase = tempDir + System.Guid.NewGuid().ToString() + "_" + timestamp;

                    string piece;

                    List<string> tempFiles = new List<string>();
                    string lastServerError = "";
                    StreamReader sr = new StreamReader(documentPath);
                    try
                    {
                        int partIndex = 0;

                        // Logon
                        string mstClientToken = MSTranslateService.MSTLogon(ref lastServerError);
                        if (lastServerError != RESULT_OKAY)
                        {
                            logger.Error("Failed to translate file " + localPath + " error=" + lastServerError);
                            result = "<err>failed to call translation service</err>";
                            return;
                        }
                        while (size > 0)
                        {
                            // At end of input Read returns 0, nothing is appended, and the empty
                            // piece leads to the loop's exit test.
                            size = sr.Read(buffer, 0, maxCount);

                            sb.Append(buffer, 0, size);

                            piece = sb.ToString();

                            if (piece.StartsWith("\0", StringComparison.Ordinal))   // ordinal: Mono ignores "\0" in culture comparisons
                            {
                                // We are finished
                                break;
                            }
                            // A whitespace-only piece stays in the builder, because it is cleared
                            // only below, and is sent at the front of the next read.
                            if (piece == "" || piece.Trim() == "")
                            {
                                continue;
                            }
                            // Cleared only once a piece will be sent, so each part holds one
                            // read's worth of text.
                            sb.Remove(0, sb.Length);

                            string partFile = partFileBase + "_" + partIndex.ToString() + ".txt";

                            string translated = MSTranslateService.MSTTranslate(mstClientToken, piece, null, language, ref lastServerError);
                            if (lastServerError != RESULT_OKAY)
                            {
                                // The error text becomes that part's content, so one failed piece
                                // doesn't stop the rest.
                                translated = lastServerError;
                            }
                            using (StreamWriter writer = new StreamWriter(partFile))
                            {
                                writer.Write(translated);
                            }

                            logger.Debug("Translated " + piece + " in lang=" + language);

                            tempFiles.Add(partFile);

                            partIndex++;
                            System.Threading.Thread.Sleep(100);
                        }

                        string[] inputFiles = tempFiles.ToArray();

                        // Joined file named with the language, such as "<guid>_<stamp>_de.txt" in
                        // the temp folder.
                        string destFile = partFileBase + "_" + language + ".txt";
                        FileStream output = System.IO.File.Create(destFile);
                        AppendFiles(inputFiles, output);
                        output.Close();

                        FileInfo fi = new FileInfo(localPath);
                        string dirPart = fi.DirectoryName;
                        if (!dirPart.EndsWith("\\"))
                            dirPart += "\\";
                        fi = new FileInfo(title);
                        // Removes the extension: "report.txt" gives "report", and the output
                        // becomes "report_de.txt" in localPath's directory.
                        title = fi.Name.Replace(fi.Extension, "");
                        dirPart += title + "_" + language;
                        string generatedFile = dirPart + ".txt";
                        int x = 0;
                        // If "report_de.txt" exists, "report_de.1.txt", then ".2" and so on are
                        // tried, up to 9999 attempts.
                        while (x++ < 9999)
                        {
                            if (File.Exists(generatedFile))
                            {
                                generatedFile = dirPart + "." + x.ToString() + ".txt";
                            }
                            else
                            {
                                break;
                            }
                        }
                        logger.Info("Translated file " + generatedFile);
                        File.Copy(destFile, generatedFile, true);
                        DeleteFiles(inputFiles);
                        // Opens the result with the shell's default program for .txt files.
                        System.Diagnostics.Process.Start(generatedFile);
                        output.Close();
                    }
                    finally
                    {
                        if (sr != null) sr.Dispose();
                    }
                }
                else
                {
                    logger.Error("Cannot translate document id=" + entryId + " not found.");
                    result = "<err>Document is not existing</err>";
                    lastServerErrorMessage = "Document is not existing.";
                }
            }
            catch (Exception e)
            {
                logger.Fatal("Cannot translate document id=" + entryId + " not found.", e);
                result = "<err>" + e.Message + "</err>";
            }

        }

        private void RefreshFolder(string folderId)
        {
            RemoveCacheEntry(folderId);
        }

        public void ExtractTextFromDocument(string localPath, string folderId, ref string result)
        {

        }

        /// <summary>
        /// Upper-case two-letter code of the default input language, such as "EN" for an English
        /// keyboard layout.
        /// </summary>
        private string GetDefaultLanguage()
        {
            InputLanguage lang = InputLanguage.DefaultInputLanguage;
            return lang.Culture.TwoLetterISOLanguageName.ToUpper();
        }

        /// <summary>
        /// Turns a stored text file into speech: it checks the extension, downloads and normalizes
        /// whitespace, then sends 1800-character pieces to MSTranslateService. Each piece becomes a
        /// part MP3, the parts are joined into one file under folder and it is opened with the
        /// shell. An empty language is taken from a "_xx" name suffix. Any failed piece aborts with
        /// an error and lastServerErrorMessage set.
        /// </summary>
        public void ExtractVoiceFromDocument(string entryId, string folder, string language, ref string result)
        {
            string status = "";
            string documentPath = Path.GetTempFileName();
            result = RESULT_OKAY;
            string bucketName = "";
            string keyName = "";
            try
            {
                ExtractBucketAndKey(entryId, ref bucketName, ref keyName);

                S3FileInfo s3FileInfo = new S3FileInfo(s3Client, bucketName, keyName);
                // Only proceeds when S3FileInfo reports the extension as "txt"; anything else
                // returns an error without downloading.
                if (s3FileInfo.Extension != "txt")
                {
                    result = "<err>Only text files will be supported, please try to extract the text first</err>";
                    lastServerErrorMessage = "Only text files will be supported, please try to extract the text first.";
                    return;
                }

                CopyDocumentToLocal(documentPath, entryId, ref status);
                if (!status.StartsWith("<err>"))
                {
                    // "notes_de.txt" gives base "notes_de", its last three characters "_de", and
                    // language "de"; names of three or fewer characters, or without the
                    // underscore, keep the empty language.
                    if (language == "")
                    {
                        FileInfo fi = new FileInfo(s3FileInfo.Name);
                        string baseName = fi.Name.Replace(fi.Extension, "");
                        if (baseName.Length > 3)
                        {
                            baseName = baseName.Substring(baseName.Length - 3);
                            if (baseName.StartsWith("_"))
                            {
                                language = baseName.Substring(1, 2);
                            }
                        }
                    }
                    string tempDir = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
                    string timestamp = System.DateTime.Now.ToString().Replace(":", "").Replace("/", "");   // no path separators of a date format

                    // Normalized copy of the text, named after the object plus a time stamp, in
                    // the application temp folder.
                    string docFilePath = tempDir + s3FileInfo.Name + "__" + timestamp + "__.txt";
                    string partFileBase = tempDir + s3FileInfo.Name + "_" + timestamp;

                    using (StreamWriter sw = new StreamWriter(docFilePath))
                    {
                        using (StreamReader sr = new StreamReader(documentPath))
                        {
                            char[] blockbuffer = null;
                            while (!sr.EndOfStream)
                            {
                                // Reads 1024-character blocks; each block is cleaned on its own,
                                // so patterns spanning two blocks are not merged.
                                blockbuffer = new char[1024];
                                int read = sr.Read(blockbuffer, 0, blockbuffer.Length);
                                string block = new string(blockbuffer, 0, read);   // the chars read, without the buffer's \0 padding
                                // Line breaks and other runs of whitespace collapse to single
                                // spaces, runs of dashes to one dash, and underscores are removed
                                // before writing.
                                block = Regex.Replace(block, @"\r\n+", " ");
                                block = Regex.Replace(block, @"\s+", " ");
                                block = Regex.Replace(block, @"-+", "-");
                                string payload = block.Replace("_", "");
                                payload = payload.TrimEnd();
                                if(payload.Length>0)
                                {
                                    sw.Write(payload);
                                }
                            }
                        }
                    }
                    StringBuilder sb = new StringBuilder();
                    // 1800-character pieces: a 9000-character cleaned text gives five part files,
                    // _0.mp3 to _4.mp3.
                    char[] buffer = new char[1800];

                    int size = 1800;

                    List<string> tempFiles = new List<string>();

                    string lastServerError = "";
                    using (StreamReader reader = new StreamReader(docFilePath))
                    {
                        int partIndex = 0;

                        // Logon
                        string mstClientToken = MSTranslateService.MSTLogon(ref lastServerError);
                        if(lastServerError != RESULT_OKAY)
                        {
                            logger.Error("Failed to extract voice from " + s3FileInfo.Name + " error=" + lastServerError);
                            result = "<err>failed to call extract voice service, logon failed</err>";
                            lastServerErrorMessage = lastServerError;
                            return;
                        }
                        while (size > 0)
                        {
                            size = reader.Read(buffer, 0, 1800);

                            sb.Append(buffer, 0, size);

                            string piece = sb.ToString();
                            // Same ordinal end test as in TranslateDocument.
                            if (piece.StartsWith("\0", StringComparison.Ordinal))
                            {
                                // We are finished
                                break;
                            }
                            if (piece == "" || piece.Trim() == "")
                            {
                                continue;
                            }
                            sb.Remove(0, sb.Length);

                            string partFile = partFileBase + "_" + partIndex.ToString() + ".mp3";
                            // Each piece is written straight to its own MP3 file by the service;
                            // the error argument reports the outcome.
                            MSTranslateService.MSTGenerateSpeechFile(mstClientToken, piece, language, partFile, ref lastServerError);
                            if (lastServerError != RESULT_OKAY)
                            {
                                logger.Error("Failed to extract voice from " + s3FileInfo.Name + ", error=" + lastServerError);
                                result = "<err>failed to call extract voice, translation service problem</err>";
                                lastServerErrorMessage = lastServerError;
                                return;
                            }
                   

                            logger.Debug("Extracted voice " + piece + " in lang=" + language);

                            // Wait while speech may happen
                            System.Threading.Thread.Sleep(500);

                            tempFiles.Add(partFile);

                            partIndex++;
                            System.Threading.Thread.Sleep(100);
                        }

                        string[] inputFiles = tempFiles.ToArray();

                        string destFile = partFileBase + ".mp3";
                        FileStream output = System.IO.File.Create(destFile);
                        // Joins frames rather than bytes, so the parts play as one stream with one
                        // leading tag.
                        AppendMp3Files(inputFiles, output);

                        output.Close();

                        string dirPart = folder;
                        if (!dirPart.EndsWith("\\"))
                            dirPart += "\\";
                        dirPart += s3FileInfo.Name;
                        // The output keeps the object name and adds .mp3, for example
                        // "notes_de.txt.mp3" in folder, numbered like the translation output on
                        // collision.
                        string generatedFile = dirPart + ".mp3";
                        int x = 0;
                        while (x++ < 9999)
                        {
                            if (File.Exists(generatedFile))
                            {
                                generatedFile = dirPart + "." + x.ToString() + ".mp3";
                            }
                            else
                            {
                                break;
                            }
                        }
                        logger.Info("Translated file " + generatedFile);
                        logger.Info("Generated voice file " + destFile);
                        File.Copy(destFile, generatedFile, true);
                        DeleteFiles(inputFiles);
                        System.Diagnostics.Process.Start(generatedFile);
                        output.Close();
                    }
                }
                else
                {
                    logger.Error("Cannot translate document id=" + entryId + " not found.");
                    result = "<err>Document is not existing</err>";
                    lastServerErrorMessage = "Document is not existing.";
                }
            }
            catch (Exception e)
            {
                logger.Fatal("Cannot translate document id=" + entryId + " not found.", e);
                result = "<err>" + e.Message + "</err>";
            }

        }
        /// <summary>
        /// Deletes the given files; the try wraps the whole loop, so the first failure is logged
        /// and the remaining files stay.
        /// </summary>
        protected void DeleteFiles(string[] files)
        {
            try
            {
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ioe)
            {
                logger.Fatal("Failed to delete file " + ioe.Message, ioe);
            }
        }

        /// <summary>
        /// Concatenates files into output in array order with a 32 KB buffer; empty files are
        /// skipped.
        /// </summary>
        protected void AppendFiles(string[] inputFiles, Stream output)
        {
            foreach (var inputFile in inputFiles)
            {
                FileInfo f = new FileInfo(inputFile);
                if (f.Length == 0)
                    continue;
                using (var input = System.IO.File.Open(f.FullName, FileMode.Open, FileAccess.Read))
                {
                    var buffer = new byte[32 * 1024];
                    int read;

                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        output.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Joins MP3 files frame by frame with NAudio; empty files are skipped. Only the first
        /// written file's ID3v2 tag is kept, because the tag is written only while output is still
        /// at position 0.
        /// </summary>
        protected void AppendMp3Files(string[] inputFiles, Stream output)
        {
            foreach (string inputFile in inputFiles)
            {
                FileInfo f = new FileInfo(inputFile);
                if (f.Length == 0)
                    continue;

                using (Mp3FileReader reader = new Mp3FileReader(inputFile))
                {
                    // Later inputs find output past position 0, so their tags are dropped and only
                    // audio frames follow.
                    if ((output.Position == 0) && (reader.Id3v2Tag != null))
                    {
                        output.Write(reader.Id3v2Tag.RawData, 0, reader.Id3v2Tag.RawData.Length);
                    }
                    Mp3Frame frame;
                    while ((frame = reader.ReadNextFrame()) != null)
                        output.Write(frame.RawData, 0, frame.RawData.Length);
                }
            }
        }

        /// <summary>
        /// Downloads an object to localPath with TransferUtility, decrypting it when the entry is
        /// known to be encrypted. Files over SHOW_PROGRESS_LIMIT get a cancellable progress window.
        /// On success status is an &lt;fi&gt; entry with id, t, encr and pencr, where pencr comes
        /// from the parent id's encrypt flag. Cancel gives &lt;cancelled/&gt; and failures
        /// &lt;err&gt;.
        /// </summary>
        public void CopyDocumentToLocal(string localPath, string fileId, ref string status)
        {
            logger.Debug("Copying to LOCAL file=" + localPath + " entryId=" + fileId);

            status = "<fi ";
            try
            {
                string bucketName = "";
                string keyName = "";

                ExtractBucketAndKey(fileId, ref bucketName, ref keyName);

                bool doEncrypted = false;
                string decryptPassword = "";
                string encryptValue = "";
                FormGetPassword pwForm = null;

                // Password order: remembered per entry, then, if metadata says encrypted, the
                // global decryption password, then a dialog.
                if (entryToPasswordMap.ContainsKey(fileId))
                {
                    decryptPassword = entryToPasswordMap[fileId];
                    doEncrypted = true;
                }
                else
                {
                    if (HasFileEa(keyName, bucketName, META_DATA_ENCRYPT, ref encryptValue))
                    {
                        if (bool.Parse(encryptValue))
                        {
                            if( passwordForAllDecryption.Length > 0)
                            {
                                decryptPassword = passwordForAllDecryption;
                                doEncrypted = true;
                            }
                            else
                            {
                                pwForm = new FormGetPassword(localPath, null, true);
                                Application.Run(pwForm);
                                if (!pwForm.Cancelled)
                                {
                                    // An empty password, like a cancelled dialog, leaves
                                    // doEncrypted false, and the stored bytes are written to
                                    // localPath unchanged.
                                    if (pwForm.Password.Length > 0)
                                    {
                                        doEncrypted = true;
                                        if (pwForm.ApplyPasswordToFurther)
                                            passwordForAllDecryption = pwForm.Password;
                                        else
                                            entryToPasswordMap.AddOrUpdate(fileId, pwForm.Password, delegate (string key, string oldValue) { return pwForm.Password; });
                                        decryptPassword = pwForm.Password;
                                    }
                                    else
                                    {
                                        doEncrypted = false;
                                    }
                                }
                            }
                        }
                    }
                }

                S3FileInfo s3FileInfo = new S3FileInfo(s3Client, bucketName, keyName);
 
                keyName = keyName.Replace("\\", "/");

                // Encrypted content is downloaded to a temp file first and only the decrypted
                // result is written to localPath.
                string downloadPath = localPath;
                if(doEncrypted)
                {
                    downloadPath = Path.GetTempFileName();
                }

                UserState userState = new UserState();
                ProgressPlayer player = null;
                Thread playerThread = null;
                // The object's size from S3 decides progress, unlike uploads, which use the local
                // file size.
                if (s3FileInfo.Length > SHOW_PROGRESS_LIMIT)
                {
                    player = new ProgressPlayer(userState, ST.DOWNLOADING, s3FileInfo.Name, ST.TO + StringUtil.TruncateFileName(localPath, 50), "", false, s3FileInfo.Length, logger);
                }
                TransferUtility utility = new TransferUtility(s3Client);
                CancellationTokenSource ct = new CancellationTokenSource();
                TransferUtilityDownloadRequest request = new TransferUtilityDownloadRequest
                {
                    BucketName = bucketName,
                    FilePath = downloadPath,
                    Key = keyName
                };
                if (player != null)
                    request.WriteObjectProgressEvent += new EventHandler<WriteObjectProgressArgs>(player.DownloadProgressChanged);

                Task task = utility.DownloadAsync(request, ct.Token);
                if (player != null)
                {
                    playerThread = new Thread(new ThreadStart(player.CreateProgress));
                    playerThread.Start();
                    while (!task.IsCompleted)
                    {
                        task.Wait(250);
                        if (userState.isCancelled)
                        {
                            ct.Cancel();
                            break;
                        }
                    }
                    player.Stop();
                    playerThread.Abort();
                }
                else
                {
                    task.Wait();
                }

                if (userState.isCancelled)
                {
                    logger.Warn("Cancelled copy file to *LOCAL*, file " + keyName, task.Exception);
                    status = STATUS_CANCELLED;
                    return;
                }
                if (task.Exception != null)
                {
                    logger.Fatal("Failed to copy file to *LOCAL*, file " + keyName, task.Exception);
                    status = "<err>" + task.Exception.Message + "</err>";
                    return;
                }
                // Decryption reads the downloaded temp file and writes localPath, replacing any
                // file there.
                if (doEncrypted)
                {
                    string entry = "";
                    using (FileStream fs = File.Create(localPath))
                    {
                        using (FileStream es = new FileStream(downloadPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            Cryptography.DecryptStream<RijndaelManaged>(es, fs, decryptPassword, ref entry);
                        }
                    }
                }
                if (doEncrypted)
                {
                    File.Delete(downloadPath);
                }

                // The id is echoed as given, not rebuilt from S3, so callers get back the id they
                // passed.
                status += "id=\"" + XMLEncode(fileId) + "\" ";
                status += "t=\"" + XMLEncode(s3FileInfo.Name) + "\" ";
                status += "encr=\"" + (doEncrypted ? "1" : "0") + "\" ";  
                string folderId = "";
                // Parent of "docs:\\reports\\a.txt" is "docs:\\reports\\"; HasFileEa is asked
                // about that id, and pencr is "0" when no flag is found.
                ExtractParentId(fileId, ref folderId);
                if (HasFileEa(folderId, bucketName, META_DATA_ENCRYPT, ref encryptValue))
                {
                    if (bool.Parse(encryptValue))
                    {
                        status += "pencr=\"1\"";
                    }
                    else
                        status += "pencr=\"0\"";
                }
                else
                    status += "pencr=\"0\"";

                status += "></fi>";

            }
            catch (Exception e)
            {
                logger.Fatal("Failed to copy file id=" + fileId + " to " + localPath, e);
                status = "<err>" + e.Message + "</err>";
            }
        }

        /// <summary>
        /// Same password handling and status building as CopyDocumentToLocal, but downloads with
        /// S3FileInfo.CopyToLocal, without progress window or cancellation.
        /// </summary>
        public void CopyDocumentToLocal_orginal(string localPath, string fileId, ref string status)
        {
            logger.Debug("Copying to LOCAL file=" + localPath + " entryId=" + fileId);

            status = "<fi ";
            try
            {
                string bucketName = "";
                string keyName = "";

                ExtractBucketAndKey(fileId, ref bucketName, ref keyName);

                bool doEncrypted = false;
                string decryptPassword = "";
                string encryptValue = "";
                FormGetPassword pwForm = null;

                if (entryToPasswordMap.ContainsKey(fileId))
                {
                    decryptPassword = entryToPasswordMap[fileId];
                    doEncrypted = true;
                }
                else
                {
                    if (HasFileEa(keyName, bucketName, META_DATA_ENCRYPT, ref encryptValue))
                    {
                        if (bool.Parse(encryptValue))
                        {
                            if( passwordForAllDecryption.Length > 0)
                            {
                                decryptPassword = passwordForAllDecryption;
                                doEncrypted = true;
                            }
                            else
                            {
                                pwForm = new FormGetPassword(localPath, null, true);
                                Application.Run(pwForm);
                                if (!pwForm.Cancelled)
                                {
                                    if (pwForm.Password.Length > 0)
                                    {
                                        doEncrypted = true;
                                        if (pwForm.ApplyPasswordToFurther)
                                            passwordForAllDecryption = pwForm.Password;
                                        else
                                            entryToPasswordMap.AddOrUpdate(fileId, pwForm.Password, delegate (string key, string oldValue) { return pwForm.Password; });
                                        decryptPassword = pwForm.Password;
                                    }
                                    else
                                    {
                                        doEncrypted = false;
                                    }
                                }
                            }
                        }
                    }
                }

                S3FileInfo s3FileInfo = new S3FileInfo(s3Client, bucketName, keyName);
                if (doEncrypted)
                {
                    string encFile = Path.GetTempFileName();
                    string entry = "";
                    // Encrypted content goes to a temp file and is decrypted into localPath; the
                    // temp file is deleted afterwards.
                    s3FileInfo.CopyToLocal(encFile, true);
                    using (FileStream fs = File.Create(localPath))
                    {
                        using (FileStream es = new FileStream(encFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            Cryptography.DecryptStream<RijndaelManaged>(es, fs, decryptPassword, ref entry);
                        }
                    }
                    File.Delete(encFile);
                }
                else
                {
                    s3FileInfo.CopyToLocal(localPath, true);
                }

                status += "id=\"" + XMLEncode(fileId) + "\" ";
                status += "t=\"" + XMLEncode(s3FileInfo.Name) + "\" ";
                status += "encr=\"" + (doEncrypted ? "1" : "0") + "\" ";  
                string folderId = "";
                ExtractParentId(fileId, ref folderId);
                if (HasFileEa(folderId, bucketName, META_DATA_ENCRYPT, ref encryptValue))
                {
                    if (bool.Parse(encryptValue))
                    {
                        status += "pencr=\"1\"";
                    }
                    else
                        status += "pencr=\"0\"";
                }
                else
                    status += "pencr=\"0\"";

                status += "></fi>";

            }
            catch (Exception e)
            {
                logger.Fatal("Failed to copy file id=" + fileId + " to " + localPath, e);
                status = "<err>"+e.Message+"</err>";
            }
        }

        /// <summary>
        /// Creates a bucket when folderId is "root" or empty, otherwise a directory under the
        /// folder. It returns the &lt;fo&gt; entry and clears the parent's cache entry. If creating
        /// a bucket with the given name fails, a bucket with a generated name is created instead
        /// and the given name is returned as its title.
        /// </summary>
        public void CreateFolder(string folderName, string folderId, ref string result)
        {
            bool isBucketCreate = false;
            bool encryptMode = false;
            string bucketName = "";
            string keyName = "";
            // For buckets, RemoveCacheEntry below clears "root", whether the id was "root" or
            // empty.
            if ((folderId == S3_ROOT)|| (folderId.Length==0))
            {
                isBucketCreate = true;
            }
            else
            {
                ExtractBucketAndKey(folderId, ref bucketName, ref keyName);

                // "docs:\\reports" plus "new" gives key "reports\\new"; at the bucket root the
                // empty key gives "new".
                if (!keyName.EndsWith("\\")&& keyName.Length>0)
                    keyName += "\\";
                keyName += folderName;
            }
            result = "<fo ";
            
            try
            {
                if (isBucketCreate)
                {
                    PutBucketResponse response;
                    try
                    {
                        response = s3Client.PutBucket(new PutBucketRequest { BucketName = folderName });
                        result = CollectBucketDetail(folderName, "", result);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to create folder with name=" + folderName, e);
                        // A new GUID, lower-case with hyphens removed, leaves 32 hexadecimal
                        // characters, a valid bucket name; the other replacements find nothing in
                        // it.
                        string transformedName = System.Guid.NewGuid().ToString();
                        transformedName = transformedName.Trim();
                        transformedName = transformedName.ToLower();
                        transformedName = transformedName.Replace(" ", "");
                        transformedName = transformedName.Replace("_", "");
                        transformedName = transformedName.Replace("\\", "");
                        transformedName = transformedName.Replace("/", "");
                        transformedName = transformedName.Replace("-", "");
                        transformedName = transformedName.Replace("..", "");
                        transformedName = transformedName.ToLower();
                        response = s3Client.PutBucket(new PutBucketRequest { BucketName = transformedName });
                        // The generated name is the id and the folder name the t alias, so the
                        // user still sees the name typed.
                        result = CollectBucketDetail(transformedName, folderName, result);
                    }
                }
                else
                {
                    // S3DirectoryInfo.Create makes the directory marker; FullName and Name then
                    // give the new id and title.
                    S3DirectoryInfo directoryInfo = new S3DirectoryInfo(s3Client, bucketName, keyName);
                    directoryInfo.Create();

                    result += "id=\"" + XMLEncode(directoryInfo.FullName) + "\" ";
                    result += "t=\"" + XMLEncode(directoryInfo.Name) + "\" ";
                    result += "encr=\"" + (encryptMode ? "1" : "0") + "\" ";
                    result += "up=\"" + directoryInfo.LastWriteTime.ToLocalTime().ToString("yyyyMMddHHmmss") + "\">";
                    result += "</fo>";

                }

                RemoveCacheEntry(folderId);
                logger.Info("Created file=" + folderName + " folder=" + folderId + " result=" + result);

            }
            catch (Exception e)
            {
                RemoveCacheEntry(folderId);
                logger.Fatal("Failed to create folder with name=" + folderName, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        /// <summary>
        /// Creates or re-marks an object in a folder with the encrypt flag. An existing object only
        /// gets its flag updated; a new one is put with the flag as metadata. The &lt;fi&gt; entry
        /// is returned and the folder's cache entry cleared. A cancelled password dialog turns
        /// encrypted off.
        /// </summary>
        public void CreateFile(string localPath, string folderId, bool encrypted, ref string result)
        {
           

            if (folderId.Length ==0)
            {
                result = "<err>Use a bucket folder to create a file within</err>";
                return;
            }
            FileInfo fileInfo = new FileInfo(localPath);

            string bucketName = "";
            string keyName = "";
            ExtractBucketAndKey(folderId, ref bucketName, ref keyName);

            if (!keyName.EndsWith("\\") && keyName.Length > 0)
                keyName += "\\";
            keyName += fileInfo.Name;

            result = "<fi ";
            try
            {
                keyName = keyName.Replace("\\", "/");
                PutObjectRequest putRequest = new PutObjectRequest();
                putRequest.BucketName = bucketName;
                putRequest.Key = keyName;
                FormSetPassword pwForm = null;

                // The dialog only supplies a password to remember; no content is encrypted in this
                // method.
                if (encrypted && (passwordForAllEncryption.Length == 0))
                {
                    pwForm = new FormSetPassword(localPath, null, true);
                    Application.Run(pwForm);
                    if (pwForm.Cancelled)
                    {
                        encrypted = false;
                    }
                    else
                    {
                        if (pwForm.ApplyPasswordToFurther)
                            passwordForAllEncryption = pwForm.Password;
                    }
                }

                S3FileInfo s3FileInfo = new S3FileInfo(s3Client, bucketName, keyName);
                // For an existing object only the metadata changes, through the copy-in-place in
                // UpdateFileEa.
                if (s3FileInfo.Exists)
                {
                    UpdateFileEa(keyName, bucketName, META_DATA_ENCRYPT, encrypted.ToString());
                }
                else
                {
                    putRequest.Metadata.Add(META_DATA_ENCRYPT, encrypted.ToString());
                    var response = s3Client.PutObject(putRequest);
                }

                S3FileInfo s3FinalFileInfo = new S3FileInfo(s3Client, bucketName, keyName);

                string fileName = s3FinalFileInfo.Name;
                int nIndex = fileName.LastIndexOf('/');
                fileName = fileName.Substring(nIndex + 1);

                string fullName = s3FinalFileInfo.FullName.Replace("/", "\\");

                result += "id=\"" + XMLEncode(fullName) + "\" ";
                result += "t=\"" + XMLEncode(fileName) + "\" ";
                result += "encr=\"" + (encrypted ? "1" : "0") + "\" ";
                result += "up=\"" + s3FinalFileInfo.LastWriteTime.ToLocalTime().ToString("yyyyMMddHHmmss") + "\">";
                result += "</fi>";

                RemoveCacheEntry(folderId);
                // pwForm is non-null here only on the dialog path, which is when the global
                // password is empty.
                if (encrypted && (passwordForAllEncryption.Length == 0))
                {
                    entryToPasswordMap.AddOrUpdate(fullName, pwForm.Password, delegate (string key, string oldValue) { return pwForm.Password; });
                }


                logger.Info("Created file=" + fileInfo.Name + " folder=" + folderId + "  result=" + result);

            }
            catch (Exception e)
            {
                RemoveCacheEntry(folderId);
                logger.Fatal("Failed to create file with name=" + localPath, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        /// <summary>
        /// Deletes a bucket, directory or file by id. An empty key means the whole bucket, and a
        /// trailing backslash a directory. It then drops the entry's remembered password and clears
        /// the parent's cache entry. Result is &lt;okay/&gt; or &lt;err&gt;.
        /// </summary>
        public void DeleteEntry(string entryId, ref string result)
        {
            logger.Debug("Deleting file id=" + entryId);

            result = RESULT_OKAY;
            if (entryId== "")
            {
                logger.Error("Delete Entry failed, Document Id missing");
                result = "<err>Document Id missing</err>";
            }
            else
            {
                try
                {
                    string bucketName = "";
                    string keyPath = "";
                    string parentId = "";
                    ExtractParentId(entryId, ref parentId);

                    ExtractBucketAndKey(entryId, ref bucketName, ref keyPath);
                    // "docs" or "docs:\\" both give an empty key, so the bucket itself is deleted;
                    // DeleteBucket handles its own result and cache.
                    if(keyPath=="")
                    {
                        DeleteBucket(bucketName, ref result);
                    }
                    else
                    {
                        // Ids ending in a backslash are directories, as returned by the listing's
                        // FullName values.
                        if(entryId.EndsWith("\\"))
                        {
                            S3DirectoryInfo directoryInfo = new S3DirectoryInfo(s3Client, bucketName, keyPath);
                            directoryInfo.Delete();
                        }
                        else
                        {
                            S3FileInfo s3FileInfo = new S3FileInfo(s3Client, bucketName, keyPath);
                            s3FileInfo.Delete();
                        }
                        if (entryToPasswordMap.ContainsKey(entryId))
                        {
                            string x = "";
                            entryToPasswordMap.TryRemove(entryId, out x);
                        }
                        
                        // Parent of "docs:\\reports\\a.txt" is "docs:\\reports\\", whose listing
                        // now lacks the entry.
                        RemoveCacheEntry(parentId);
                        logger.Debug("Deleted file=" + entryId);
                    }
                }
                catch (Exception e)
                {
                    RemoveCacheEntry(entryId);
                    logger.Fatal("Failed to delete file id=" + entryId, e);
                    result = "<err>" + e.Message + "</err>";
                }
            }
        }

        /// <summary>
        /// Dispatches on the id form: a trailing backslash renames a folder or bucket, anything
        /// else a file. folderId and localPath are not used here.
        /// </summary>
        public void RenameEntry(string newName, string entryId, string folderId, string localPath, ref string result)
        {
            logger.Debug("Rename entry id=" + entryId);
            result = RESULT_OKAY;
            if (entryId == "")
            {
                logger.Error("Rename Entry failed, file id missing");
                result = "<err>File Id missing</err>";
            }
            else
            {
                if (entryId.EndsWith("\\"))
                {
                    RenameFolderEntry(newName, entryId, ref result);
                }
                else
                {
                    RenameFileEntry(newName, entryId, ref result);
                }
            }
        }

        /// <summary>
        /// Escapes only ampersands, so the URL can sit inside XML text.
        /// </summary>
        private string PrepareUrl(string url)
        {
            string result = url;
            result = result.Replace("&", "&amp;");
            return result;
        }

        /// <summary>
        /// Moves a file or directory into destFolderId with S3FileInfo/S3DirectoryInfo.MoveTo.
        /// Before moving it clears the cache entries of the destination, the destination's parent
        /// and the source's parent. Result stays unchanged on success; failures write &lt;err&gt;.
        /// </summary>
        public void MoveEntry(string sourceId, string sourceFolderId, string destFolderId, ref string result)
        {
            if (sourceId == "")
            {
                logger.Error("Move failed, File Id missing");
                result = "<err>Source Id missing</err>";
            }
            else
            {
                logger.Debug("Moving sourceId=" + sourceId + " destId=" + destFolderId);

                try
                {
                    string destBucketName = "";
                    string destKeyPath = "";
                    string destFolderIdParent = "";

                    // The destination's parent listing shows the destination folder itself, so it
                    // is cleared along with the destination.
                    ExtractParentId(destFolderId, ref destFolderIdParent);
                    RemoveCacheEntry(destFolderIdParent);
                    RemoveCacheEntry(destFolderId);

                    ExtractBucketAndKey(destFolderId, ref destBucketName, ref destKeyPath);
                    S3DirectoryInfo destS3Dir = new S3DirectoryInfo(s3Client, destBucketName, destKeyPath);

                    string sourceBucketName = "";
                    string sourceKeyPath = "";
                    string sourceParentId = "";
                    ExtractParentId(sourceId, ref sourceParentId);
                    RemoveCacheEntry(sourceParentId);
                    ExtractBucketAndKey(sourceId, ref sourceBucketName, ref sourceKeyPath);
                    // Directories are recognized by a trailing backslash, as in DeleteEntry.
                    if (sourceId.EndsWith("\\"))
                    {
                        RemoveCacheEntry(sourceKeyPath);
                        S3DirectoryInfo sourceDir = new S3DirectoryInfo(s3Client, sourceBucketName, sourceKeyPath);
                        sourceDir.MoveTo(destS3Dir);
                    }
                    else
                    {
                        S3FileInfo sourceFile = new S3FileInfo(s3Client, sourceBucketName, sourceKeyPath);
                        sourceFile.MoveTo(destS3Dir);
                    }

                    logger.Debug("Moved sourceId=" + sourceId + " destFolderId=" + destFolderId);
                }
                catch (Exception e)
                {
                    logger.Fatal("Failed to move entry sourceId=" + sourceId, e);
                    result = "<err>" + e.Message + "</err>";
                }
            }
        }

        /// <summary>
        /// Returns the last stored message and code; they are not cleared by reading.
        /// </summary>
        public void GetLastServerError( ref string message, ref string code)
        {
            message = lastServerErrorMessage;
            code = lastServerErrorCode;
        }

        /// <summary>
        /// Passes the first two parameters to Cryptography.SetX and SetY and the next two to
        /// MSTranslateService's client fields; result is left unchanged.
        /// </summary>
        public void ExtensionFunc1(string p1, string p2, string p3, string p4, string p5, ref string result)
        {
            Cryptography.SetX(p1);
            Cryptography.SetY(p2);
            MSTranslateService.CLIENT_ID = p3;
            MSTranslateService.CLIENT_SECRET = p4;
        }

        /// <summary>
        /// Shows ISOBuilderForm modally with the first two parameters and reports
        /// &lt;cancelled/&gt; or &lt;okay/&gt;.
        /// </summary>
        public void ExtensionFunc2(string p1, string p2, string p3, string p4, string p5, ref string result)
        {
            ISOBuilderForm isoForm = new ISOBuilderForm(p1, p2, logger);
            Application.Run(isoForm);
            if (isoForm.Cancelled)
                result = STATUS_CANCELLED;
            else
                result = RESULT_OKAY;
        }

        public void ExtensionFunc3(string p1, string p2, string p3, string p4, string p5,  ref string result)
        {
        }

        public void CacheBehavior(bool enabled)
        {
        }

        /// <summary>
        /// Deletes every *.img file in the application data folder, including the cache images of
        /// all login users; folderMap in memory is not touched.
        /// </summary>
        public void ClearCache()
        {
            string path = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
            string[] fileNames = Directory.GetFiles(path, "*.img");
            foreach (string cacheFile in fileNames)
            {
                File.Delete(cacheFile);
            }
        }

        /// <summary>
        /// Splits an id at the first ":\\". "docs:\\reports\\a.txt" gives bucket "docs" and key
        /// "reports\\a.txt", "docs:\\" gives key "", and "docs" with no separator is taken as a
        /// bucket name with key "".
        /// </summary>
        public void ExtractBucketAndKey(string folderId, ref string bucket, ref string keyPath)
        {
            int ix = folderId.IndexOf(":\\");
            if (ix < 0)
            {
                bucket = folderId;
                keyPath = "";
            }
            else
            {
                bucket = folderId.Substring(0, ix);
                keyPath = folderId.Substring(ix + 2);
            }
        }

        /// <summary>
        /// Copies input to output with a 32 KB buffer until Read returns 0.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32 * 1024];
            int read;

            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Lists the buckets and builds an &lt;fo&gt; entry for the one named folderName, using
        /// alias as title when given. If the bucket is not in the list, the passed-in result is
        /// returned unchanged.
        /// </summary>
        private string CollectBucketDetail(string folderName,string alias, string result)
        {
            ListBucketsResponse response = s3Client.ListBuckets();
            foreach (S3Bucket bucket in response.Buckets)
            {
                if (bucket.BucketName == folderName)
                {
                    result = "<fo ";
                    // Here the id is the bare bucket name, without the ":\\" used by
                    // GetRootFolder.
                    result += "id=\"" + bucket.BucketName + "\" ";
                    if (alias.Length == 0)
                        result += "t=\"" + bucket.BucketName + "\" ";
                    else
                        result += "t=\"" + XMLEncode(alias) + "\" ";
                    DateTime myDateTime = bucket.CreationDate.ToLocalTime();
                    result += "cr=\"" + myDateTime.ToString("yyyyMMddHHmmss") + "\" ";
                    result += "up=\"" + myDateTime.ToString("yyyyMMddHHmmss") + "\">";
                    result+= "</fo>";
                    break;
                }
            }
            return result;
        }



        /// <summary>
        /// Renames a file within its bucket and directory by moving the object to a new key. A
        /// remembered password moves with it to the new id. Returns the new &lt;fi&gt; entry and
        /// clears the parent's cache entry.
        /// </summary>
        private void RenameFileEntry(string newName, string entryId, ref string result)
        {
            logger.Debug("Rename file id=" + entryId);
            result = "";
            try
            {
                string bucketName = "";
                string oldKeyPath = "";
                string folderId = "";
                ExtractParentId(entryId, ref folderId);
                ExtractBucketAndKey(entryId, ref bucketName, ref oldKeyPath);
                RemoveCacheEntry(oldKeyPath);
                string newKeyPath = "";
                string entryXml = "";
                // "reports\\a.txt" keeps "reports\\" and appends the new name; a top-level "a.txt"
                // finds no backslash (-1), so the new key is just the new name.
                int nIndex = oldKeyPath.LastIndexOf("\\");
                newKeyPath = oldKeyPath.Substring(0, nIndex + 1);
                newKeyPath += newName;

                S3FileInfo info = new S3FileInfo(s3Client, bucketName, oldKeyPath);
                // S3 has no rename; MoveTo copies to the new key and removes the old object.
                info.MoveTo(bucketName, newKeyPath);

                S3FileInfo destFileInfo = new S3FileInfo(s3Client, bucketName, newKeyPath);
                bool isEncrypted = false;
                // encr reports only whether a password was remembered, not the object's metadata
                // flag.
                if (entryToPasswordMap.ContainsKey(entryId))
                {
                    isEncrypted = true;
                    string removedPassword = "";
                    entryToPasswordMap.TryRemove(entryId, out removedPassword);
                    entryToPasswordMap.AddOrUpdate(destFileInfo.FullName, removedPassword, delegate (string key, string oldValue) { return removedPassword; });
                }

                entryXml = "<fi id=\"" + XMLEncode(destFileInfo.FullName) + "\" ";
                entryXml += "t=\"" + XMLEncode(destFileInfo.Name) + "\" ";
                entryXml += "encr=\"" + (isEncrypted ? "1" : "0") + "\" ";   
                entryXml += "up=\"" + destFileInfo.LastWriteTime.ToLocalTime().ToString("yyyyMMddHHmmss") + "\">";
                entryXml += "</fi>";

                result = entryXml;
                RemoveCacheEntry(folderId);
                logger.Debug("Deleted file=" + entryId);

            }
            catch (Exception e)
            {
                logger.Fatal("Failed to delete file id=" + entryId, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        /// <summary>
        /// Renames a bucket by creating newName, moving every directory and file into it, and
        /// deleting the old bucket. Returns the new bucket's &lt;fo&gt; entry and clears the root
        /// listing. Any failure, such as a taken name, gives &lt;err&gt;, and content moved before
        /// the failure stays in the new bucket.
        /// </summary>
        private void RenameBucket(string newName, string bucket, ref string result)
        {
            try
            {
                // The new bucket must exist before anything can be moved into it.
                PutBucketResponse response = s3Client.PutBucket(new PutBucketRequest { BucketName = newName });
                // S3 renames no bucket: the content moves to the new one, then the old one goes
                S3DirectoryInfo oldBucket = new S3DirectoryInfo(s3Client, bucket), newBucket = new S3DirectoryInfo(s3Client, newName);
                foreach (S3DirectoryInfo dirInfo in oldBucket.EnumerateDirectories())
                    dirInfo.MoveTo(newBucket);
                foreach (S3FileInfo fileInfo in oldBucket.EnumerateFiles())
                    fileInfo.MoveTo(newBucket);
                // Deleting the old bucket succeeds only once it is empty, so it comes after both
                // move loops.
                s3Client.DeleteBucket(new DeleteBucketRequest { BucketName = bucket });
                result = CollectBucketDetail(newName, "", result);
                RemoveCacheEntry(S3_ROOT);
            }
            catch (Exception e)
            {
                logger.Error("Failed to rename bucket to new name=" + newName, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        /// <summary>
        /// Deletes a bucket and, on success, clears the cached bucket list so the next root read
        /// omits it. S3 refuses buckets that are not empty, which lands in the &lt;err&gt; result.
        /// </summary>
        private void DeleteBucket(string bucket, ref string result)
        {
            try
            {
                DeleteBucketResponse response = s3Client.DeleteBucket(new DeleteBucketRequest { BucketName = bucket });
                result = RESULT_OKAY;
                RemoveCacheEntry(S3_ROOT);
            }
            catch (Exception e)
            {
                logger.Error("Failed to delete bucket with name=" + bucket, e);
                result = "<err>" + e.Message + "</err>";
            }
        }



        /// <summary>
        /// Renames a directory by creating the new directory beside it, moving its children over
        /// and deleting the old one; an empty key delegates to RenameBucket. Returns the new
        /// &lt;fo&gt; entry and clears the parent's cache entry.
        /// </summary>
        private void RenameFolderEntry(string newName, string entryId,  ref string result)
        {


            logger.Debug("Rename folder id=" + entryId);
            try
            {
                string bucketName = "";
                string keyPath = "";
                string parentId = "";
                ExtractParentId(entryId, ref parentId);
                ExtractBucketAndKey(entryId, ref bucketName, ref keyPath);
                // "docs:\\" or "docs" has an empty key, so the bucket itself is being renamed.
                if (keyPath == "")
                {
                    RenameBucket(newName, bucketName, ref result);
                    return;
                }
                S3DirectoryInfo sourceDirectory = new S3DirectoryInfo(s3Client, bucketName, keyPath);
                RemoveCacheEntry(keyPath);
                string newKeyPath = "";


                string entryXml = "";
                if (keyPath.EndsWith("\\"))     // clean up last slash
                    keyPath = keyPath.Substring(0, keyPath.Length - 1);

                // "old\\" trimmed to "old" has no backslash, giving "new\\"; "reports\\old\\"
                // trimmed to "reports\\old" keeps "reports\\" and gives "reports\\new\\".
                if (keyPath.IndexOf("\\") == -1)
                {
                    newKeyPath = newName + "\\";
                }
                else
                {
                    newKeyPath = keyPath.Substring(0, keyPath.LastIndexOf("\\") + 1);
                    newKeyPath = newKeyPath + newName + "\\";   // added new slash @ end
                }

                S3DirectoryInfo destDirInfo = new S3DirectoryInfo(s3Client, bucketName, newKeyPath);
                // The target directory must exist before MoveTo can move children into it.
                destDirInfo.Create();

                foreach (S3DirectoryInfo dirInfo in sourceDirectory.EnumerateDirectories())
                {
                    dirInfo.MoveTo(destDirInfo);
                }
                foreach (S3FileInfo fileInfo in sourceDirectory.EnumerateFiles())
                {
                    fileInfo.MoveTo(destDirInfo);
                }
                // The old directory is deleted only after all children were moved.
                sourceDirectory.Delete();

                RemoveCacheEntry(parentId);

                entryXml = "<fo id=\"" + XMLEncode(destDirInfo.FullName) + "\" ";
                entryXml += "t=\"" + XMLEncode(destDirInfo.Name) + "\" ";
                entryXml += "up=\"" + destDirInfo.LastWriteTime.ToLocalTime().ToString("yyyyMMddHHmmss") + "\">";
                entryXml += "</fo>";

                result = entryXml;
                logger.Debug("Deleted folder=" + entryId);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to delete folder id=" + entryId, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        /// <summary>
        /// Builds the parent id by dropping the last path segment; a trailing backslash marks a
        /// directory id. "docs:\\reports\\a.txt" splits into three tokens and gives
        /// "docs:\\reports\\". "docs:\\reports\\" splits into four, the last empty, and gives
        /// "docs:\\". Ids directly in a bucket give "docs:\\".
        /// </summary>
        private void ExtractParentId(string folderId, ref string parentId)
        {
            string[] tokens = folderId.Split('\\');
            int skipLastOffset = 2;
            if (!folderId.EndsWith("\\"))
                skipLastOffset = 1;
            string newParent = "";
            // Fewer than three tokens, as in "docs:\\a.txt" or "docs:\\", means the parent is the
            // bucket: the first token plus a backslash.
            if (tokens.Length < 3)
            {
                newParent = tokens[0];
                if (!newParent.EndsWith("\\"))
                    newParent += "\\";
            }
            else
            {
                for (int i = 0; i < (tokens.Length - skipLastOffset); i++)
                {
                    newParent += tokens[i];
                    newParent += "\\";
                }
            }
            parentId = newParent;
        }

        /// <summary>
        /// Drops a folder's cached listing so the next read goes to S3; an empty id means the
        /// bucket list. Missing keys are ignored, and a failed removal is only logged.
        /// </summary>
        private void RemoveCacheEntry(string folderId)
        {
            if (folderId == "")
                folderId = S3_ROOT;
            CacheItem removed = null;
            CacheItem cacheItem = null;

            if (folderMap.ContainsKey(folderId))
            {
                cacheItem = folderMap[folderId];
                // Removal happens under a lock on the cached item, so it doesn't run while another
                // block holds the same lock.
                lock (cacheItem)
                {
                    if (!folderMap.TryRemove(folderId, out removed))
                    {
                        logger.Error("Cache: cannot remove id = " + folderId);
                    }
                }
            }
        }
        /// <summary>
        /// Switches an entry's encryption. If its flag says encrypted, the user confirms, the
        /// content is decrypted and written back plain, and the flag is cleared. Otherwise the flag
        /// is set and EncryptMarkedContent re-uploads the content encrypted. Result is built as
        /// "&lt;okay " plus an encr attribute, or &lt;cancelled/&gt; or &lt;err&gt;.
        /// </summary>
        public void ToggleEncryption(string entryId, bool encrypted, ref string result)
        {
            result = "<okay ";
            string encryptValue = "";
            string bucket = "";
            string keyPath = "";
            ExtractBucketAndKey(entryId, ref bucket, ref keyPath);
            if (HasFileEa(keyPath, bucket, META_DATA_ENCRYPT, ref encryptValue))
            {
                if (bool.Parse(encryptValue))
                {
                    FormGetPassword pwForm = null;
                    // Any answer except Yes, including Cancel, shows the cancelled notice and
                    // returns <cancelled/>.
                    DialogResult r = MessageBox.Show(ST.FILE_IS_ENCRYPTED, ST.FILE_ENCRYPTION, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (r == DialogResult.Yes)
                    {
                        string decryptPassword = "";
                        // Password order here puts the global decryption password before the
                        // per-entry one, the reverse of CopyDocumentToLocal.
                        if (passwordForAllDecryption.Length > 0)
                        {
                            decryptPassword = passwordForAllDecryption;
                        }
                        else if (entryToPasswordMap.ContainsKey(entryId))
                        {
                            decryptPassword = entryToPasswordMap[entryId];
                        }
                        else
                        {
                            pwForm = new FormGetPassword(entryId, null, true);
                            Application.Run(pwForm);
                            if (!pwForm.Cancelled)
                            {
                                if (pwForm.ApplyPasswordToFurther)
                                {
                                    passwordForAllDecryption = pwForm.Password;
                                }
                                decryptPassword = pwForm.Password;
                            }
                            else
                            {
                                MessageBox.Show(ST.FILE_DECRYPT_CANCELLED, ST.FILE_DECRYPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                result = STATUS_CANCELLED;
                                return;
                            }
                        }
                        S3FileInfo info = new S3FileInfo(s3Client, bucket, keyPath);
                        string encFile = Path.GetTempFileName();
                        // The encrypted object is downloaded to a temp file, decrypted into a
                        // second temp file, and that plain file is written back through
                        // S3FileInfo.OpenWrite.
                        info.CopyToLocal(encFile, true);
                        string plainFile = Path.GetTempFileName();
                        FileStream fs = File.Create(plainFile);
                        string entry = "";
                        using (FileStream es = new FileStream(encFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            Cryptography.DecryptStream<RijndaelManaged>(es, fs, decryptPassword, ref entry);
                        }
                        Stream s3Stream = info.OpenWrite();
                        using (FileStream temp = File.Open(plainFile, FileMode.Open))
                            temp.CopyTo(s3Stream);
                        s3Stream.Flush();
                        s3Stream.Close();
                        File.Delete(encFile);
                        File.Delete(plainFile);

                        // Flag cleared after the plain content is back in S3, then the remembered
                        // password is dropped.
                        SetEncryption(entryId, false, ref entry);
                        string x = "";
                        entryToPasswordMap.TryRemove(entryId, out x);
                        result += "encr=\"0\"/>";
                    }
                    else
                    {
                        MessageBox.Show(ST.FILE_DECRYPT_CANCELLED, ST.FILE_DECRYPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        result = STATUS_CANCELLED;
                    }
                }
                else
                {
                    // The flag is set before re-uploading so UpdateDocument's metadata check sees
                    // the object as encrypted and asks for a password.
                    if (!UpdateFileEa(keyPath, bucket, META_DATA_ENCRYPT, true.ToString()))
                    {
                        result = "<err>Failed to set extended attribute</err>";
                    }
                    else
                    {
                        EncryptMarkedContent(entryId, bucket, keyPath, ref result);
                    }
                }
            }
            else
            {
                // An object with no flag is treated like one marked unencrypted.
                if (!UpdateFileEa(keyPath, bucket, META_DATA_ENCRYPT, true.ToString()))
                {
                    result = "<err>Failed to set extended attribute</err>";
                }
                else
                {
                    EncryptMarkedContent(entryId, bucket, keyPath, ref result);
                }

            }
        }

        // The content of a file just marked encrypted is still plain: UpdateDocument encrypts it
        // (asking the password) as the mark asks, or uploads it plain again if the dialog is cancelled.
        // A folder keeps only the mark.
        private void EncryptMarkedContent(string entryId, string bucket, string keyPath, ref string result)
        {
            // Folder ids end in a backslash; no content is re-uploaded for them.
            if (entryId.EndsWith("\\"))
            {
                result += "encr=\"1\"/>";
                return;
            }
            string plainFile = Path.GetTempFileName(), entry = "";
            new S3FileInfo(s3Client, bucket, keyPath).CopyToLocal(plainFile, true);
            UpdateDocument(plainFile, entryId, true, 0, ref entry);
            File.Delete(plainFile);
            // A successful encrypting upload returns encr="1". A plain <fi> means the password
            // dialog was cancelled, and errors or <cancelled/> pass through.
            if (entry.Contains("encr=\"1\""))
                result += "encr=\"1\"/>";
            else
                result = entry.StartsWith("<fi") ? STATUS_CANCELLED : entry;
        }

        /// <summary>
        /// True only for a non-empty key whose encrypt flag parses as true; parentId is not
        /// consulted.
        /// </summary>
        private bool VerifyEncryption(string fileId, string parentId, string bucketId)
        {
            string s3Value = "";
            if ((fileId != "") && HasFileEa(fileId, bucketId, META_DATA_ENCRYPT, ref s3Value))
            {
                if (bool.Parse(s3Value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the encrypt flag on an entry id to "True" or "False"; result is &lt;okay/&gt; or an
        /// &lt;err&gt; when the metadata copy fails.
        /// </summary>
        public void SetEncryption(string entryId, bool state, ref string result)
        {
            result = RESULT_OKAY;
            string bucket = "";
            string keyPath = "";
            ExtractBucketAndKey(entryId, ref bucket, ref keyPath);
            if (!UpdateFileEa(keyPath, bucket, META_DATA_ENCRYPT, state.ToString()))
            {
                result = "<err>Failed to set extended attribute</err>";
            }
        }
        /// <summary>
        /// Sets one user-metadata value by copying the object onto itself. Returns false, after
        /// logging, on any failure such as a missing object.
        /// </summary>
        public bool UpdateFileEa(string fileId, string bucketId, string key, string newValue)
        {
            try
            {
                fileId = fileId.Replace("\\", "/");
                CopyObjectRequest copyRequest = new CopyObjectRequest();
                // With REPLACE, the object's user metadata becomes exactly the pairs in this
                // request, so other user metadata keys are not kept.
                copyRequest.MetadataDirective = S3MetadataDirective.REPLACE;
                copyRequest.SourceBucket = bucketId;
                copyRequest.SourceKey = fileId;
                copyRequest.DestinationBucket = bucketId;
                copyRequest.DestinationKey = fileId;
                copyRequest.Metadata.Add(key, newValue);
                var copyResponse = s3Client.CopyObject(copyRequest);
                return true;
            }
            catch (Exception)
            {
                logger.Error("Cannot add extended attribute to file=" + fileId);
            }
            return false;
        }

        /// <summary>
        /// Reads one user-metadata value of an object. True with the value when present; an absent
        /// key or any failure, such as a missing object, gives false with value "".
        /// </summary>
        public bool HasFileEa(string fileId, string bucketId, string key, ref string value)
        {
            value = "";
            try
            {
                fileId = fileId.Replace("\\", "/");
                GetObjectMetadataRequest mreq = new GetObjectMetadataRequest()
                {
                    Key = fileId,
                    BucketName = bucketId
                   
                };
                var metrsp = s3Client.GetObjectMetadata(mreq);
                // Metadata is looked up under its prefixed name, matching how S3 returns user
                // metadata.
                string data = metrsp.Metadata[S3_META_PREFIX+ key];
                if (data == null)
                    return false;
                value = data;
                return true;
            }
            catch (Exception)
            {
                logger.Info("Found no extended attribute, file=" + fileId);
            }
            return false;
        }

        /// <summary>
        /// Encrypts a local file in place: the dialog supplies the password, the encrypted copy
        /// replaces the file. A cancelled dialog leaves the file untouched; result is not set.
        /// </summary>
        public void EncryptFile(string localPath, ref string result)
        {
            FormSetPassword pwForm = new FormSetPassword(localPath, null, false);
            Application.Run(pwForm);
            string entry = "";
            if (!pwForm.Cancelled)
            {
                string encFile = Path.GetTempFileName();
                using (FileStream fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (Stream os = File.OpenWrite(encFile))
                    {
                        Cryptography.EncryptStream<RijndaelManaged>(fs, os, pwForm.Password, ref entry);
                    }
                }

                // The encrypted temp copy overwrites the original, then the temp file is deleted.
                File.Copy(encFile, localPath, true);
                File.Delete(encFile);

            }
        }
        /// <summary>
        /// Decrypts a local file in place with a dialog password, via a temp file that then
        /// overwrites it; cancelling leaves the file unchanged.
        /// </summary>
        public void DecryptFile(string localPath, ref string result)
        {
            FormGetPassword pwForm = new FormGetPassword(localPath, null, false);
            Application.Run(pwForm);
            if (!pwForm.Cancelled)
            {
                string decryptFile = Path.GetTempFileName();
                string entry = "";
                using (FileStream ds = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (Stream de = File.OpenWrite(decryptFile))
                    {
                        Cryptography.DecryptStream<RijndaelManaged>(ds, de, pwForm.Password, ref entry);
                    }
                }

                File.Copy(decryptFile, localPath, true);
                File.Delete(decryptFile);
            }
        }

        /// <summary>
        /// Returns a presigned GET URL for an object wrapped in &lt;okay&gt;, optionally opening it
        /// in the default browser. The link expires 4320 minutes (three days) after creation;
        /// failures give &lt;err&gt;.
        /// </summary>
        public void OpenURL(string fileId, bool showInBrowser, ref string result)
        {
            string key = "";
            string bucket = "";
            try
            {
                ExtractBucketAndKey(fileId, ref bucket, ref key);
                key = key.Replace("\\", "/");
                string url = s3Client.GetPreSignedURL(new GetPreSignedUrlRequest
                {
                    BucketName = bucket,
                    Key = key,
                    Expires = System.DateTime.Now.AddMinutes(4320),
                    Protocol = s3Config.ServiceURL.StartsWith("https") ? Protocol.HTTPS : Protocol.HTTP   // the URL takes the ServiceURL's scheme
                });
                if (showInBrowser)
                    System.Diagnostics.Process.Start(url);
                result = "<okay>";
                result += url;
                result += "</okay>";
            }
            catch (Exception e)
            {
                logger.Error("Cannot generate Open URL file=" + key, e);
                result = "<err>Cannot generate Open URL</err>";
            }
        }

        /// <summary>
        /// Returns the value of the first t attribute, or null when there is none. In `&lt;fi
        /// id="x" t="report.txt" ...` it finds t=", starts 3 characters later and ends at the next
        /// quote, giving "report.txt".
        /// </summary>
        private static string GetDocumentTitle(string result)
        {
            string title = null;
            int start = result.IndexOf("t=\"");
            if (start < 0)
                return title;
            // Searching from start + 4 skips the opening quote and the title's first character.
            int end = result.IndexOf("\"", start + 4);
            title = result.Substring(start + 3, end - start - 3);
            return title;
        }

        /// <summary>
        /// Always answers &lt;cancelled/&gt;; no thumbnail is produced.
        /// </summary>
        public void GetThumbnail(string id, string localPath, ref string result)
        {
            result = STATUS_CANCELLED;
        }

        /// <summary>
        /// Re-encodes an image with the given quality, such as 60, into a temp file and returns its
        /// path. It returns null when no encoder matches the extension's MIME type, or on any
        /// failure, and callers then send the original file.
        /// </summary>
        private static string ReduceImageQuality(int reduction, FileInfo fileInfo)
        {
            try
            {
                string destinationFilePath = null;
                long quality = reduction;
                // The encoder is chosen by the MIME type of the extension, so the image keeps its
                // format and only quality changes.
                ImageCodecInfo myImageCodecInfo = GetEncoder(MimeHelper.MimeType(fileInfo.Extension));
                if (myImageCodecInfo != null)
                {
                    System.Drawing.Imaging.Encoder myEncoder =System.Drawing.Imaging.Encoder.Quality;
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);
                    EncoderParameter myEncoderParameter;
                    // The temp file is created only when an encoder was found, so a null return
                    // means no file was made.
                    destinationFilePath = Path.GetTempFileName();
                    using (Bitmap img = new Bitmap(fileInfo.FullName))
                    {
                        myEncoderParameter = new EncoderParameter(myEncoder, quality);
                        myEncoderParameters.Param[0] = myEncoderParameter;
                        img.Save(destinationFilePath, myImageCodecInfo, myEncoderParameters);
                    }
                }
                return destinationFilePath;
            }
            catch (Exception ex)
            {
                logger.Error("Cannot reduce image quality, \n" + ex.Message);
            }
            return null;
        }

		/// <summary>
		/// Returns the first installed GDI+ image encoder whose MIME type matches exactly, or null.
		/// </summary>
		private static ImageCodecInfo GetEncoder(string mimeType)
		{
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			foreach( ImageCodecInfo e in encoders)
			{
				if( e.MimeType == mimeType)
				{
					return e;
				}
			}
			return null;
		}
    }
}
