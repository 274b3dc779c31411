/*
 * Serves a client, through COM, a WebDAV drive: listing, uploading, downloading, creating,
 * renaming, moving and deleting entries, with every answer returned as an XML-like fragment such
 * as <d>…</d>, <fi …>, <okay/>, <cancelled/> or <err>…</err>. Login must run first. It opens the
 * CloudStorage connection in davService and loads the per-user folder cache and the list of
 * encrypted ids. Shutdown uploads that list and, when caching is on, saves the cache. Listings are
 * cached in folderMap for FOLDER_DELAY seconds under path-like ids, and changing operations drop
 * the affected folder's entry so the next GetFolder reloads it. Transfers run on worker threads
 * while the calling thread polls a UserState for a cancel from the progress window; optional
 * password encryption passes through temp files, with passwords kept per entry or for the whole
 * session, and remote text documents can also be translated or turned into mp3 speech through
 * MSTranslateService.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Drawing;
using System.Timers;
using Microsoft.Win32;

using mydaodriveservice;
using log4net;
using AppLimit.CloudComputing.SharpBox;
using NAudio.Wave;

using ralvebexwdservice.Resources;
using cyvavo;

namespace ralvebexwdservice{
	/// <summary>
	/// WebDAV File Access Implementation
	/// </summary>
	[Guid(WebDavService.ClassId)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class WebDavService : ReferenceCountedObject, IMyDaoDriveService
	{
        /// <summary>
        /// COM class identifier bound by the Guid attribute; clients that registered or create the
        /// server by this value no longer find it if it changes.
        /// </summary>
        internal const string ClassId = "821D5D01-DBCA-46F2-AD02-0701EB14FD45";
		
        /// <summary>
        /// Byte thresholds: 51200 is 50 × 1024 and 1048576 is 1024 × 1024.
        /// </summary>
        public const uint PROGRESS_LIMIT = 51200;
        public const uint PROGRESS_LIMIT_DOWNLOAD = 1048576;

        /// <summary>
        /// When a reduction is requested, files larger than 256000 bytes are re-encoded by
        /// ReduceImageQuality before upload; smaller ones go up unchanged.
        /// </summary>
        private const uint IMAGE_REDUCTION_LIMIT = 256000;

        /// <summary>
        /// Connection settings captured by Login; the login dialog may overwrite them, and the
        /// folder cache file name is built from loginUser.
        /// </summary>
        private string loginUser = null;
        private string loginPassword = null;
        private string proxyserver = null;
        private string serverURL = null;
        private string displayName = null;

        private static readonly ILog logger = LogManager.GetLogger(typeof(WebDavService));

        /// <summary>
        /// Status fragments placed in result strings; callers and this class compare against them
        /// literally, so the exact text matters.
        /// </summary>
        private const string RESULT_OKAY = "<okay/>";
        private const string META_DATA_ENCRYPT = "encrypt";
        private const string STATUS_CANCELLED = "<cancelled/>";
        /// <summary>
        /// Milliseconds the background refresher waits between folder reloads.
        /// </summary>
        private const short CACHE_REFRESH_DELAY = 2500;
        /// <summary>
        /// Transfers of more than 256000 bytes get a progress window; smaller ones run without one.
        /// </summary>
        private const uint SHOW_PROGRESS_LIMIT = 256000;

        /// <summary>
        /// maps folder-ids to CacheItems
        /// </summary>
        private ConcurrentDictionary<string, CacheItem> folderMap = new ConcurrentDictionary<string, CacheItem>();
        /// <summary>
        /// maps entry-ids to owning-folder-ids
        /// </summary>
        private ConcurrentDictionary<string, string> entryToFolderMap = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// associate Encryption state with entry
        /// </summary>
        private ConcurrentDictionary<string, string> entryToPasswordMap = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// general password 
        /// </summary>
        private string passwordForAllEncryption = "";
        /// <summary>
        /// Session-wide decryption password, set when the user ticks apply-to-further in a
        /// get-password dialog; it is kept apart from the encryption password so each direction is
        /// remembered on its own.
        /// </summary>
        private string passwordForAllDecryption = "";

        /// <summary>
        /// DAV root id
        /// </summary>
        private readonly string DAV_ROOT = @"/";
        
        /// <summary>
        /// Seconds a cached listing stays valid: GetFolderInternal answers from folderMap while the
        /// entry is younger than FOLDER_DELAY.
        /// </summary>
        private int ROOT_FOLDER_DELAY = 30;
        private int FOLDER_DELAY = 60;

        /// <summary>
        /// Environment variables in these paths are expanded at the point of use; the trailing
        /// backslash lets file names be appended directly.
        /// </summary>
        private string APP_TEMP_DIR = @"%AppData%\RalveBex Drive\";
        private string LOCAL_APP_TEMP_DIR = @"%LocalAppData%\RalveBex Drive\";
        /// <summary>
        /// Name of the file in the WebDAV root that stores the serialized encryptedFiles list;
        /// GetFolderInternal hides it from listings.
        /// </summary>
        private const string ENCRYPT_META_FILE = ".dao.meta.img";
        
        /// <summary>
        /// Text returned by GetLastServerError; the translation, voice and unsupported-feature
        /// paths set the message.
        /// </summary>
        private string lastServerErrorMessage = "";
        private string lastServerErrorCode = "";
        /// <summary>
        /// The refresher pauses by calling Wait on this task with the token from
        /// cacheRefresherCancelToken, which Shutdown cancels.
        /// </summary>
        private Task cacheRefresherTask = null;
        private bool useCacheRefresh = true;
        private CancellationTokenSource cacheRefresherCancelToken = null;

        /// <summary>
        /// WebDAV connection opened in Login; every remote call goes through it, so those methods
        /// need a completed Login.
        /// </summary>
        private CloudStorage davService = null;

        /// <summary>
        /// Ids of entries marked as encrypted. It decides the encr attribute in listings and
        /// whether downloads ask for a password, and it survives sessions by being uploaded in
        /// Shutdown and read back in Login.
        /// </summary>
        private List<string> encryptedFiles = new List<string>();

        /// <summary>
        /// Called during registration to register the class as a local COM server; an error is
        /// printed and rethrown so the registration fails instead of half completing.
        /// </summary>
        [ComRegisterFunction]
        [EditorBrowsable( EditorBrowsableState.Never ) ]
        public static void Register(Type t)
        {
            try {
                COMHelper.RegasmRegisterLocalServer(t);
            } catch (Exception e) {
                System.Console.WriteLine(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Registration counterpart of Register, with the same print-and-rethrow handling.
        /// </summary>
        [ComUnregisterFunction]
        [EditorBrowsable( EditorBrowsableState.Never ) ]
        public static void Unregister(Type t)
        {
            try {
                COMHelper.RegasmUnregisterLocalServer(t);
            } catch (Exception e) {
                System.Console.WriteLine(e.Message);
                throw e;
            }
        }
        
        /// <summary>
        /// Configures log4net from the application's XML configuration and applies the UI culture
        /// named by the Language value under the current user's software key; a missing or empty
        /// value keeps the thread's culture. Visual styles are enabled for the WinForms dialogs
        /// shown later.
        /// </summary>
        public WebDavService() : base()
        {
            log4net.Config.XmlConfigurator.Configure();
            logger.Debug("WebDav Service started...");

            string selectedLanguage = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\RalveBex\docs", "Language", null);
            if (selectedLanguage != null && selectedLanguage.Length > 0)
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(selectedLanguage);
            }
            
            // Created up front so Shutdown can cancel it even when no refresh ever started.
            cacheRefresherCancelToken = new CancellationTokenSource();
            
            Application.EnableVisualStyles();
        }

        ~WebDavService()
        {
        }
        /// <summary>
        /// Loads the folderMap that Shutdown serialized to &lt;AppData
        /// folder&gt;&lt;user&gt;_wd_f.img. A file younger than five whole days is loaded, and an
        /// older one is deleted. It returns false only when reading or deleting throws; a missing
        /// file still returns true.
        /// </summary>
        private bool ReadCache()
        {
            string appDataDir = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
        	// Each login user gets their own cache file, so switching accounts does not mix
        	// listings.
        	string folderMapFile = appDataDir+ loginUser+ @"_wd_f.img";

            FileInfo file = new FileInfo(folderMapFile);
            try
            {
                if (file.Exists)
                {
                    var elapsedTime = DateTime.Now - file.LastWriteTime;
                    // TimeSpan.Days counts whole days, so an age of 4 days 23 hours still loads
                    // while an age of exactly 5 days deletes the file.
                    if (elapsedTime.Days < 5)
                    {
                        // Replaces the in-memory map as a whole, so it must run before any listing
                        // is cached; Login calls it right after connecting.
                        folderMap = FileSerializer.Deserialize<ConcurrentDictionary<string, CacheItem>>(folderMapFile);
                        logger.Debug("Read cache successfully...");
                    }
                    else
                    {
                        // A stale image is removed so it is not checked again at the next login.
                        file.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Cannot read cache image\n"+ex.Message);
                return false;
                
            }

            return true;
        }
        /// <summary>
        /// Ends a session. It uploads the encrypted-id list, stops the cache refresher and, when
        /// caching is on, writes folderMap to disk for ReadCache to pick up next time.
        /// </summary>
        public void Shutdown()
        {
            if (encryptedFiles.Count > 0)
            {
                // The list is serialized to a temp file and uploaded into the root under
                // ENCRYPT_META_FILE through the alternate-name parameter, unencrypted and
                // unreduced, so ReadEncryptedFileList can read it without a password. An empty
                // list is not uploaded, so an earlier file on the server stays as it was.
                string localPath = Path.GetTempFileName();
                string result = "";

                FileSerializer.Serialize(localPath, encryptedFiles);
                CopyDocumentToRemoteInternal(localPath, "", ENCRYPT_META_FILE ,"", false, false, 0, ref result);
            }

            // The 200 ms sleep gives the refresher time to see the cancellation before folderMap
            // is serialized.
            cacheRefresherCancelToken.Cancel();
            Thread.Sleep(200);

            if (useCacheRefresh)
            {
                string appDataDir = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
                string folderMapFile = appDataDir + loginUser + @"_wd_f.img";
                FileSerializer.Serialize(folderMapFile, folderMap);
                logger.Debug("Cache written...");
            }
        }
        
        /// <summary>
        /// Opens the WebDAV session. On success status is the &lt;user&gt; fragment from GetAbout.
        /// It is &lt;cancelled/&gt; when the dialog is cancelled or the display name or server URL
        /// ends up empty, and &lt;err&gt;…&lt;/err&gt; when anything throws. The dialog appears
        /// when showDialog is set or no server URL was passed, and its values replace the passed
        /// ones even before the cancel check.
        /// </summary>
        public void Login(string user, string password, string proxyserver, string name, string serverURL, bool caching, bool showDialog, ref string status)
        {
            loginUser = user;
            loginPassword = password;
            this.proxyserver = proxyserver;
            displayName = name;
            this.serverURL = serverURL;
            status = "";

            string about = "";
            string folder = DAV_ROOT;
            // caching decides both whether ReadCache runs here and whether Shutdown writes the
            // cache.
            useCacheRefresh = caching;
            FormWDUserData frmLogon = null;

            UserState userState = new UserState();

            // A progress window runs on its own thread for the whole login; the finally block
            // stops it on every exit, including the early cancel returns.
            ProgressPlayer waiter = new ProgressPlayer(userState, "RalveBex Drive",
                ST.ESTABLISH_LOGIN, ST.WAIT_FOR_LOGIN, "", true, 0, logger);
            Thread waiterThread = new Thread(new ThreadStart(waiter.CreateProgress));
            waiterThread.Start();

            Thread modalFormThread = null;

            try {
                // get userid and password to be used when accessing webdav
                #region "credentials"

                if (showDialog || serverURL.Length == 0)
                {
                    // reset access requested. Show login screen
                    // if the user didn't cancel the dialog reset the access data
                    frmLogon = new FormWDUserData(user, password, name, serverURL);

                    // Application.Run blocks until the dialog closes; no owner form is passed.
                    Application.Run(frmLogon); //don't propagate owner

                    this.loginUser = frmLogon.User;
                    this.loginPassword = frmLogon.Password;
                    this.displayName = frmLogon.DisplayName;
                    this.serverURL = frmLogon.ServerURL;

                    if (frmLogon.Cancelled)
                    {
                        status = STATUS_CANCELLED;
                        return;
                    }
                }

                // Checked after the dialog, so empty values typed there also end as cancelled.
                if (displayName.Length == 0 || this.serverURL.Length==0 )
                {
                    status = STATUS_CANCELLED;
                    return;
                }

                #endregion

                // Builds a WebDav configuration for the server URL and opens the storage with the
                // user's credentials; a failure to open throws and lands in the catch as <err>.
                davService = new CloudStorage();
                var config = CloudStorage.GetCloudConfigurationEasy(nSupportedCloudConfigurations.WebDav, new Uri( this.serverURL ));
                var credentials = new AppLimit.CloudComputing.SharpBox.StorageProvider.GenericNetworkCredentials();
                credentials.UserName = this.loginUser;
                credentials.Password = this.loginPassword;
                
                davService.Open(config, credentials);

                //create root folder
                GetAbout(ref about);
                // Cache, encrypted list and root listing load only on a non-cancelled result.
                // ReadCache runs before GetRootFolder so a fresh cache can answer the root
                // request.
                if (about != STATUS_CANCELLED)
                {
                    if (useCacheRefresh) ReadCache();
                    ReadEncryptedFileList();
                    GetRootFolder(ref folder);
                }
                status = about;
            }catch (Exception ex)
            {
                logger.Fatal("Failed to login " + user+" proxy="+proxyserver, ex);
                status = "<err>" + ex.Message + "</err>";
            }
            finally
            {
                if (modalFormThread != null)  modalFormThread.Abort();
                waiter.Stop();
                waiterThread.Abort();
            }

        }
        /// <summary>
        /// Walks the cached subfolder ids of folderId depth first, reloading each one with
        /// GetFolderInternal and recursing into it, with CACHE_REFRESH_DELAY pauses around each
        /// step. The folder must already be in folderMap, because the indexer throws otherwise.
        /// Task.Wait with the token throws OperationCanceledException once Shutdown cancels, which
        /// ends the walk at any depth.
        /// </summary>
        private void ThrRefreshCachedFolderMap(ref string folderId, ref CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return;

            CacheItem item = folderMap[folderId];
            var folders = item.Folders;
            if (folders == null || ct.IsCancellationRequested)
            {
                cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);
                return;
            }
            string folderList = "";
            string result = "";
            foreach (var subFolder in folders)
            {
                // Copied to a local so it can be passed by ref into the recursive call.
                var id = subFolder;
                if (ct.IsCancellationRequested) return;
                logger.Debug("Cache: Start refreshing folder=" + id);
                
                // The reload goes through the normal listing path, so each refreshed folder also
                // replaces its own folderMap entry.
                GetFolderInternal(id, folderList, true, ref result);
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);
                ThrRefreshCachedFolderMap(ref id, ref ct);
                cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);

                logger.Debug("Cache: End refreshing folder=" + id);
            }
        }
        public void GetProfile(ref string quota, ref string rights)
        {
        }
        /// <summary>
        /// Builds the &lt;user&gt; fragment with name, user, password and server attributes, each
        /// XML-encoded, and also returns it. Thread abort and authentication errors give
        /// &lt;cancelled/&gt;, and an unresolvable host gives &lt;err&gt; at once. Other failures,
        /// such as XMLEncode throwing on a null field, are retried, and the fifth one is logged and
        /// returned as &lt;err&gt;.
        /// </summary>
        private string GetAbout(ref string status)
        {
            status = "<user ";

            int attempts = 0;
            while (true)
            {
                try
                {
                    status += "name=\"" + XMLEncode(displayName) + "\" ";
                    status += "user=\"" + XMLEncode(loginUser) + "\" ";
                    status += "password=\"" + XMLEncode(loginPassword) + "\" ";
                    status += "server=\"" + XMLEncode(serverURL) + "\">";

                    status += "</user>";
                    return status;
                }
                catch (ThreadAbortException )
                {
                    status = STATUS_CANCELLED;
                    return status;
                }
                catch (AuthenticationException )
                {
                    status = STATUS_CANCELLED;
                    return status;
                }
                catch (Exception ex)
                {
                    // Name-resolution failures are not retried.
                    if (ex.Message.StartsWith("The remote name could not be resolved")) {
                        status = "<err>" + ex.Message + "</err>";
                        return status;
                    }
    				// attempts++ compares before incrementing, so failures one to four pass and
    				// the fifth ends the loop.
    				if (attempts++ > 3)
    				{
                        Thread.Sleep(150);
                        logger.Fatal("Failed to get about", ex);
                        status = "<err>" + ex.Message + "</err>";
                        return status;
                    }
                }
            }
        }

        private bool ReLogin()
        {
            return true;
        }

        /// <summary>
        /// Public entry point for listings; the cached answer is allowed.
        /// </summary>
        public void GetFolder(string folderId, string folderPath, ref string result)
        {
            GetFolderInternal(folderId, folderPath, false, ref result);
        }

        /// <summary>
        /// Returns a &lt;d&gt; fragment listing the children of folderId, each as &lt;fo&gt; or
        /// &lt;fi&gt; with id, title t, size sz, creation cr, uri, an optional encr and update time
        /// up. A cached listing younger than FOLDER_DELAY is returned as it is; an older one is
        /// dropped and reloaded. A successful read is stored in folderMap; on failure the result is
        /// &lt;err&gt; and nothing is cached.
        /// </summary>
        private void GetFolderInternal(string folderId, string folderPath, bool useCacheConnection, ref string result)
        {

            Uri uri = null;
            // An empty id means the root, so both forms share one cache entry.
            if (folderId.Length == 0)
            {
                folderId = DAV_ROOT;
            }
            // mark start time
            DateTime start = DateTime.Now;

            if (folderMap.ContainsKey(folderId))
            {
      			CacheItem item = folderMap[folderId];
                TimeSpan age = DateTime.Now - item.Modified;
     			// Example: a listing cached 45 s ago is served, because 45 < 60; one cached 65 s
     			// ago is removed and read again.
     			if (age.TotalSeconds < FOLDER_DELAY)
    			{
                    // If not expired just answer using last result
                    result = item.Content;
                    logger.Debug("From CACHE " + folderPath + " id=" + folderId);
                    return;
                }
                // The expired entry is removed before the reload, so a failed read cannot leave
                // stale content behind.
                RemoveCacheEntry(folderId);
            }

            result = "<d>";
            
            logger.Debug("------------------------------- directory begin -------------------------------------------------");
            string suffix;
            bool isFolder = false;
            try
            {
                List<string> folders = new List<string>();
                
                

                ICloudDirectoryEntry baseFolder = davService.GetFolder(folderId);
                foreach (ICloudFileSystemEntry folderItem in baseFolder)
                {
                    // The hidden encrypted-list file is left out so the user never sees or edits
                    // it.
                    if (folderItem.Name.Equals(ENCRYPT_META_FILE)) continue;
                    isFolder = false;
                
                    if (folderItem is ICloudDirectoryEntry)
                    {
                        result += "<fo ";
                        suffix = "</fo>";
                        isFolder = true;
                    }
                    else
                    {
                        result += "<fi ";
                        suffix = "</fi>";
                    }
                    
                    // Ids are normalized full paths, so they also serve as cache keys and as
                    // encryptedFiles entries.
                    string id = GetEntryId(folderItem);
                    result += "id=\"" + XMLEncode(id) + "\" ";
                    result += "t=\"" + XMLEncode(folderItem.Name) + "\" ";
                    result += "ro=\"false\" ";
                    result += "for=\"\" ";
                    result += "sz=\"" + folderItem.Length + "\" ";
                    DateTime modified = folderItem.Modified.ToLocalTime();
                    // yyyyMMddHHmmss gives 14 digits in local time, year first; cr and up both
                    // come from Modified.
                    result += "cr=\"" + modified.ToString("yyyyMMddHHmmss") + "\" ";
                    uri = davService.GetFileSystemObjectUrl(folderItem.Name, folderItem.Parent );
                    // Folder uris end in a slash and file uris do not.
                    if (isFolder) result += "uri=\"" + uri.AbsoluteUri + "/\" ";
                    else result += "uri=\"" + uri.AbsoluteUri + "\" ";
                    DateTime lastMod = folderItem.Modified.ToLocalTime();

                    // The encr attribute comes only from the local encryptedFiles list, not from
                    // anything stored on the server.
                    if (encryptedFiles.Contains(id))
                    {
                        result += "encr=\"1\" ";
                    }

                    result += "up=\"" + lastMod.ToString("yyyyMMddHHmmss") + "\">";

                    result += suffix;
                    logger.Debug("\tfolderItem=" + folderItem.Name + " " + lastMod.ToString("yyyy.MM.dd HH:mm:ss"));
                }
                result += "</d>";
                logger.Debug("------------------------------- directory end -------------------------------------------------");

                // Removing and then calling AddOrUpdate makes the new item replace any entry that
                // a concurrent read stored in the meantime.
                if (folderMap.ContainsKey(folderId)) RemoveCacheEntry(folderId);
                
                // Modified is the local read time that drives expiry, and ModifiedRemote is the
                // server folder's time.
                CacheItem cacheItem = new CacheItem(DateTime.Now, baseFolder.Modified.ToLocalTime(), result, folders);
                folderMap.AddOrUpdate(folderId, cacheItem, (key, oldValue) => cacheItem);


                TimeSpan elapsedTime = DateTime.Now - start;
                logger.Info("Read " + folderPath + " in " + elapsedTime.TotalSeconds.ToString() + " sec (" + folderId + ")");
                logger.Debug("folder=" + result);
            }
            catch (Exception ex1)
            {
                logger.Fatal("Failed to get " + folderPath+" id="+folderId, ex1);
                result = "<err>Failed to get " + folderPath + " id=" +  folderId+ "</err>";
            }
            logger.Debug("Finished reading folder id="+ folderId);
        }
        /// <summary>
        /// Root listing; it shares the cache entry keyed by the root id.
        /// </summary>
        public void GetRootFolder(ref string result)
        {
            GetFolder(DAV_ROOT, DAV_ROOT, ref result);
        }
        /// <summary>
        /// Escapes the five XML special characters for attribute values. &amp; goes first so the
        /// entities added later are not escaped again: a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c. A
        /// null value throws.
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
        /// Uploads localPath as a new version of fileId and returns a &lt;fi&gt; fragment. A
        /// missing id, a missing file or a size over CheckMaxUploadSize ends the call early, and a
        /// fileId not found remotely turns into a copy into its parent folder. Encryption and image
        /// reduction produce temp files that the finally block removes. The upload runs on a worker
        /// thread that the user can cancel from the progress window.
        /// </summary>
        public void UpdateDocument(string localPath, string fileId, bool encrypted, int reduction, ref string result)
        {

            string parentFolderVersion = "";
            string encryptPassword = "";
            string reducedImageFile = null;

            logger.Debug("Updating file=" + localPath + " fileId=" + fileId);

            // Ids are paths, so an empty one cannot name a file.
            if (fileId == "")
            {
                logger.Error("Cannot update id missing");
                result = "<err>Document Id missing</err>";
                return;
            }

            if (!File.Exists(localPath))
            {
                result = "<err>File not existing</err>";
                return;
            }

            var info = new FileInfo(localPath);
            // Limits depend on the extension; the file_too_large fragment tells the caller why
            // nothing was sent.
            if (!CheckMaxUploadSize(info.Extension, info.Length))
            {
                result = "<file_too_large/>";
                return;
            }


            result = "<fi ";
            Stream copyToStream = null;
            string tmpEncryptedFile = "";
            string parentFolderId = "";
            string entryStatus = "";
            bool encryptCanceled = false;


            try
            {
                string fileName = "";
                // The parent comes from the id's path text, so it resolves even when the file
                // itself no longer exists.
                ICloudDirectoryEntry parentFolder = GetParentFolder(fileId, ref fileName);
                parentFolderId = GetEntryId(parentFolder);

                var fileToUpdate = GetEntryById(fileId, ref entryStatus);
                // GetEntryById returns null both for a missing file and for a lookup error; both
                // lead to a fresh copy.
                if (fileToUpdate == null)
                {
                    // new file -> that's an copy instead of update
                    CopyDocumentToRemote(localPath, parentFolderId, encrypted, reduction, ref result);
                    return;
                }
                // Only files over 256000 bytes are reduced. ReduceImageQuality returns null for
                // files without a matching encoder, and the original is then used.
                if (reduction > 0 && info.Length > IMAGE_REDUCTION_LIMIT)
                {
                    reducedImageFile = ReduceImageQuality(reduction, info);
                }
                // Document exists -> create new version
                if (passwordForAllEncryption.Length > 0)
                {
                    // The session-wide password wins over one stored for this entry, and either
                    // one forces encryption even if the caller passed false.
                    encryptPassword = passwordForAllEncryption;
                    encrypted = true;
                }else if (entryToPasswordMap.ContainsKey(fileId))
                {
                    encryptPassword = entryToPasswordMap[fileId];
                    encrypted = true;
                }
                if (encrypted)
                {
                    //create crypted Stream
                    if (encryptPassword.Length == 0)
                    {
                        // With no known password the user is asked. Cancelling uploads the plain
                        // file and reports encr="0", and ticking apply-to-further keeps the
                        // password for all later encryptions.
                        var frmPassword = new FormSetPassword(localPath, null, true);
                        Application.Run(frmPassword); //don't propagate owner

                        if (frmPassword.Cancelled)
                        {
                            encryptCanceled = true;
                            encrypted = false;
                        }
                        else
                        {
                            encryptPassword = frmPassword.Password;
                            if (frmPassword.ApplyPasswordToFurther) passwordForAllEncryption = frmPassword.Password;
                        }
                    }

                    if (!encryptCanceled)
                    {
                        // Encryption writes a finished ciphertext to a temp file before the
                        // upload. The source is the reduced image when one exists.
                        tmpEncryptedFile = Path.GetTempFileName();
                        
                        string sourceFile = localPath;
                        if (reducedImageFile != null) sourceFile = reducedImageFile;

                        using (var localFile = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (var tmpFile = File.OpenWrite(tmpEncryptedFile))
                            {
                                Cryptography.EncryptStream<RijndaelManaged>(localFile, tmpFile, encryptPassword, ref entryStatus);
                            }
                        }
                        // The ciphertext is reopened for reading only after its writer is
                        // disposed, so all encrypted data has been written.
                        copyToStream = File.OpenRead(tmpEncryptedFile);
                    }
                }
                // Non-encrypted stream will be used
                if (copyToStream == null)
                {
                    // Without encryption, the reduced image or the original is opened shared for
                    // reading.
                    if (reducedImageFile == null)
                        copyToStream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                    else 
                        copyToStream = new FileStream(reducedImageFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                //copy in background, show progress
                ProgressPlayer waiter = null;
                Thread waiterThread = null;

                UserState userState = new UserState();
                // The threshold uses the original size, even when a smaller reduced image is
                // uploaded.
                if (info.Length > SHOW_PROGRESS_LIMIT)
                {
                    waiter = new ProgressPlayer(userState, ST.UPDATING,
                            info.Name, ST.FROM + StringUtil.TruncateFileName(localPath, 50), "", true, 0, logger);
                    waiterThread = new Thread(new ThreadStart(waiter.CreateProgress));
                    waiterThread.Start();
                }
                
                bool isFinished = false;
                Exception copyError = null;
                // The upload runs on its own thread so this thread can poll every 250 ms for a
                // cancel. Errors come back through copyError and are rethrown after the wait.
                Thread copyToInternetThread = new Thread(() => {
                    try { fileToUpdate = davService.UploadFile(copyToStream, fileToUpdate.Name, fileToUpdate.Parent); }
                    catch (Exception e) { copyError = e; }
                    Volatile.Write(ref isFinished, true);
                });
                copyToInternetThread.Start();

                // The cancel flag lives in the shared UserState that the progress window sets.
                while (!userState.isCancelled && !Volatile.Read(ref isFinished))
                {
                    Thread.Sleep(250);
                }

                // Once the loop exits, the upload thread is aborted whether it finished or the
                // user cancelled.
                copyToInternetThread.Abort();
                //stop waiter anyhow
                if (waiter != null)
                {
                    waiter.Stop();
                    waiterThread.Abort();
                }

                //check for cancel
                if (userState.isCancelled)
                {
                    logger.Warn("Cancelled copy file to *REMOTE*, file=" + localPath);
                    result = STATUS_CANCELLED;
                    return;
                }
                // Rethrowing here routes upload errors into the catch, which reports them as
                // <err>.
                if (copyError != null) throw copyError;
                var docId = GetEntryId(fileToUpdate);
                Uri uri = davService.GetFileSystemObjectUrl(fileToUpdate.Name, fileToUpdate.Parent);
                result += "id=\"" + XMLEncode(docId) + "\" ";
                result += "uri=\"" + uri.AbsoluteUri + "\" ";
                // encr shows the final decision; it is 0 when the password dialog was cancelled.
                result += "encr=\"" + (encrypted ? "1" : "0") + "\" ";

                DateTime modified = fileToUpdate.Modified.ToLocalTime();
                result += "up=\"" + modified.ToString("yyyyMMddHHmmss") + "\">";
                result += "</fi>";

                // A successful encrypted upload records the id in encryptedFiles. Unless a
                // session-wide password is set, it also stores this password so later downloads
                // can decrypt without asking.
                if (encrypted && !encryptCanceled)
                {
                    if (!encryptedFiles.Contains(docId))
                    {
                        encryptedFiles.Add(docId);
                    }
                    if (passwordForAllEncryption.Length == 0)
                        entryToPasswordMap.AddOrUpdate(docId, encryptPassword, (key, oldValue) => encryptPassword );
                }
                // Drops the parent's cached listing so the next GetFolder shows the new size and
                // time.
                RefreshFolder(parentFolderId); 

                logger.Debug("Copied to REMOTE file="+ info.Name +" result=" + result);
            }catch (Exception ex1)
            {
                logger.Fatal("Failed to update file to *REMOTE*, folder "+parentFolderVersion, ex1);
                result = "<err>" + ex1.Message + "</err>";
            }
            finally
            {
                // The stream is closed before the temp files are deleted, since an open handle
                // would make File.Delete fail.
                if (copyToStream != null) copyToStream.Close();
                // remove temporary created files
                if (tmpEncryptedFile.Length > 0)
                {
                    File.Delete(tmpEncryptedFile);
                }
                if (reducedImageFile != null)
                {
                    File.Delete(reducedImageFile);
                }
           }
        }

        /// <summary>
        /// Public upload into a folder that keeps the local file name.
        /// </summary>
        public void CopyDocumentToRemote(string localPath, string parentFolderId, bool encrypted, int reduction, ref string result)
        {
            CopyDocumentToRemoteInternal(localPath, parentFolderId, null, null, false, encrypted, reduction, ref result);
        }

        /// <summary>
        /// Uploads localPath into parentFolderId and returns a &lt;fi&gt; fragment.
        /// alternateFileName, when set, replaces the local name on the server; Shutdown uses it to
        /// write ENCRYPT_META_FILE. A zero-byte file goes to CreateFile instead. The password comes
        /// from the session-wide one or a dialog; there is no per-entry lookup because the file is
        /// new.
        /// </summary>
        private void CopyDocumentToRemoteInternal(string localPath, string parentFolderId, string alternateFileName, string forcedFileExtension, bool doOCR, bool encrypted, int reduction, ref string result)
        {
            string parentFolderVersion = parentFolderId;
            string reducedImageFile = null;
            string password = "";

            logger.Debug("Copying to REMOTE file=" + localPath + " FolderId=" + parentFolderVersion);

            if (!File.Exists(localPath))
            {
                result = "<err>File not existing</err>";
                return;
            }

            var fileInfo = new FileInfo(localPath);
            // Reduction is decided before the empty-file check, but a zero-byte file never exceeds
            // the limit, so it is never reduced.
            if (reduction > 0 && fileInfo.Length > IMAGE_REDUCTION_LIMIT)
            {
                reducedImageFile = ReduceImageQuality(reduction, fileInfo);
            }


            result = "<fi ";
            // Empty files are created from the template by CreateFile, which writes its own
            // result; the local file name is passed where CreateFile expects a path.
            if (fileInfo.Length == 0)
            {
                CreateFile(fileInfo.Name, parentFolderId, encrypted, ref result);
                return;
            }
            // Null, empty and root ids all become the root id.
            if (string.IsNullOrEmpty(parentFolderId) || parentFolderId == DAV_ROOT) parentFolderId = DAV_ROOT;

            Stream copyToStream = null;
            string tmpEncryptedFile = "" ;
            bool encryptCanceled = false;

            try
            {
                // Unlike UpdateDocument, no stored per-entry password is consulted here.
                if (encrypted)
                {
                    if (passwordForAllEncryption.Length == 0)
                    {
                        var frmPassword = new FormSetPassword( localPath , null, true);
                        Application.Run(frmPassword); //don't propagate owner

                        if (frmPassword.Cancelled)
                        {
                            encryptCanceled = true;
                            encrypted = false;
                        }
                        else
                        {
                            password = frmPassword.Password;
                            if (frmPassword.ApplyPasswordToFurther) passwordForAllEncryption = frmPassword.Password;

                        }
                    }else password = passwordForAllEncryption;

                    if (!encryptCanceled)
                    {
                        // As in UpdateDocument, the ciphertext is written to a temp file first and
                        // then reopened for the upload.
                        tmpEncryptedFile = Path.GetTempFileName();
                        string cryptoResult = "";
                        string sourceFile = localPath;
                        if (reducedImageFile != null) sourceFile = reducedImageFile;
                        using (var localFile = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (var tmpFile = File.OpenWrite(tmpEncryptedFile))
                            {
    							Cryptography.EncryptStream<RijndaelManaged>(localFile, tmpFile, password, ref cryptoResult);
    	                    }
                        }
                        copyToStream = File.OpenRead(tmpEncryptedFile);
                    }
                }

                // Non-encrypted stream will be used
                if (copyToStream==null)
                {
                    if (reducedImageFile == null)
                        copyToStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                    else
                        copyToStream = new FileStream(reducedImageFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                //get parent
                var parentFolder = davService.GetFolder(parentFolderId);
                // Checked after the stream is opened; the finally block still closes it on this
                // return.
                if (parentFolder == null)
                {
                    result = "<err>Folder not existing on remote site</err>";
                    logger.Fatal("Getting folder object on WebDAV side failed, folderId="+parentFolder);
                    return;
                }

                ICloudFileSystemEntry file = null;

                //copy in background, show progress
                ProgressPlayer waiter = null;
                Thread waiterThread = null;

                UserState userState = new UserState();

                if (fileInfo.Length > SHOW_PROGRESS_LIMIT)
                {
                    waiter = new ProgressPlayer(userState, ST.UPDATING,
                            fileInfo.Name, ST.FROM + StringUtil.TruncateFileName(localPath, 50), "", true, 0, logger);
                    waiterThread = new Thread(new ThreadStart(waiter.CreateProgress));
                    waiterThread.Start();
                }
                
                bool isFinished = false;
                Exception copyError = null;
                Thread copyToInternetThread = new Thread(() => {
                    try
                    {
                        // The alternate name, when given, becomes the remote name; otherwise the
                        // local file name is used.
                        if (string.IsNullOrEmpty(alternateFileName)) file = davService.UploadFile(copyToStream, fileInfo.Name, parentFolder);
                        else file = davService.UploadFile(copyToStream, alternateFileName, parentFolder);
                    }
                    catch (Exception e) { copyError = e; }
                    Volatile.Write(ref isFinished, true);
                });
                copyToInternetThread.Start();

                // Same polling scheme as UpdateDocument: 250 ms sleeps until the upload finishes
                // or the user cancels.
                while (!userState.isCancelled && !Volatile.Read(ref isFinished))
                {
                    Thread.Sleep(250);
                }

                copyToInternetThread.Abort();
                //stop waiter anyhow
                if (waiter != null)
                {
                    waiter.Stop();
                    waiterThread.Abort();
                }

                //check for cancel
                if (userState.isCancelled)
                {
                    logger.Warn("Cancelled copy file to *REMOTE*, file=" + localPath);
                    result = STATUS_CANCELLED;
                    return;
                }
                if (copyError != null) throw copyError;

                var docId = GetEntryId(file);
                Uri uri = davService.GetFileSystemObjectUrl(file.Name, file.Parent);
                result += "id=\"" + XMLEncode(docId) + "\" ";
                result += "uri=\"" + uri.AbsoluteUri + "\" ";
                result += "encr=\"" + (encrypted ? "1" : "0") + "\" ";
                
                DateTime modified = file.Modified.ToLocalTime();
                result += "up=\"" + modified.ToString("yyyyMMddHHmmss") + "\">";
                result += "</fi>";
                // The same encryption bookkeeping as in UpdateDocument, keyed by the new id.
                if (encrypted && !encryptCanceled)
                {
                    if (!encryptedFiles.Contains(docId))
                    {
                        encryptedFiles.Add(docId) ;
                    }
                    if (passwordForAllEncryption.Length == 0 )entryToPasswordMap.AddOrUpdate(docId, password, (key, oldValue) => password);
                }
                // Invalidates the parent listing so the new file shows up at the next read.
                RemoveCacheEntry(parentFolderId);

                logger.Debug("Copied to REMOTE file="+ fileInfo.Name +" result=" + result);
            }catch (Exception ex1)
            {
                logger.Fatal("Failed to copy file to *REMOTE*, folder "+parentFolderVersion , ex1);
                result = "<err>" + ex1.Message + "</err>";
            }
            finally
            {
                if (copyToStream != null) copyToStream.Close();
            }
            
            // Only the reduced image is deleted here, after the stream on it was closed in the
            // finally block.
            if (reducedImageFile != null)
            {
                File.Delete(reducedImageFile);
            }
        }


        /// <summary>
        /// Translates a remote text document and opens the result. The entry is downloaded to a
        /// temp file and read in 4000-character blocks. Each non-blank block goes to MSTTranslate,
        /// and its reply, or the error text, lands in its own numbered temp file. These are joined
        /// and copied next to localPath as &lt;title&gt;_&lt;language&gt;.txt, then opened with the
        /// associated program.
        /// </summary>
        public void TranslateDocument(string localPath, string entryId, string folderId, string language, ref string result)
        { 
            string status = "";
            string translateResult;
            string sourceFile = Path.GetTempFileName();

            result = RESULT_OKAY;

            FileInfo fileInfo = null;
            try
            {
                // CopyDocumentToLocal decrypts the download if needed, and its status carries the
                // title that GetDocumentTitle reads.
                CopyDocumentToLocal(sourceFile, entryId, ref status);

                if (!status.StartsWith("<err>"))
                {
                    StringBuilder buffer = new StringBuilder();
                    char[] charData = new char[4000];
                    int charCount = 4000;

                    string fileName = GetDocumentTitle(status);
                    string tempPath = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
                    // Colons and slashes are stripped from the current time so it fits in a file
                    // name; the Guid keeps parallel runs apart.
                    string idstr = DateTime.Now.ToString().Replace(":", "").Replace("/", "");
                    string translationFile = tempPath + Guid.NewGuid().ToString() + "_" + idstr;
                    string sourceText;

                    List<string> tmpTranslationFiles = new List<string>();
                    fileInfo = new FileInfo(sourceFile);

                    string logonResult = "";
                    using (var reader = new StreamReader(sourceFile))
                    {
                        int tmpTranslFileId = 0;
                        // One token from the logon serves every block.
                        string token = MSTranslateService.MSTLogon(ref logonResult);
                        if (logonResult != RESULT_OKAY)
                        {
                            logger.Error("Failed to translate file " + localPath + " error=" + logonResult);
                            result = "<err>failed to call translation service</err>";
                            return;
                        }
                        // The loop ends after a read returns 0 characters; that last pass appends
                        // nothing.
                        while (charCount > 0)
                        {
                            charCount = reader.Read(charData, 0, 4000);
                            buffer.Append(charData, 0, charCount);

                            sourceText = buffer.ToString();

                            // A leading NUL character is treated as an empty file and stops the
                            // loop.
                            if (sourceText.StartsWith("\0", StringComparison.Ordinal))
                            {
                                //EMPTY FILE...
                                break;
                            }

                            // Whitespace-only text stays in the buffer and is sent together with
                            // the next block.
                            if (sourceText == "" || sourceText.Trim() == "")
                            {
                                //translate all but skip empty buffer
                            }
                            else
                            {
                                // The buffer is cleared before the call so each block is
                                // translated once.
                                buffer.Remove(0, buffer.Length);
                                string tmpTranslFilename = translationFile + "_" + tmpTranslFileId.ToString() + ".txt";

                                translateResult = MSTranslateService.MSTTranslate(token, sourceText, null, language, ref logonResult);
                                if (logonResult != RESULT_OKAY)
                                {
                                    translateResult = logonResult;
                                }

                                using (var wfile = new StreamWriter(tmpTranslFilename))
                                {
                                    wfile.Write(translateResult);
                                }
                                logger.Debug("Translated " + sourceText + " in lang=" + language);

                                tmpTranslationFiles.Add(tmpTranslFilename);
                                tmpTranslFileId++;
                                Thread.Sleep(100);
                            }

                        }
                        //build translation file
                        String[] inputFiles  = tmpTranslationFiles.ToArray();
                        // The joined output goes to a temp file before the final copy.
                        string tmpFinished = translationFile + "_" + language + ".txt";

                        var stream = File.Create(tmpFinished);
                        AppendFiles(inputFiles, stream);
                        stream.Close();
 
                        //save file
                        FileInfo fi = new FileInfo(localPath);
                        // The output lands in the folder of localPath but is named after the
                        // remote title, not after localPath.
                        string sfinalname = fi.DirectoryName;
                        if (!sfinalname.EndsWith(@"\")) sfinalname += @"\";
                        fileInfo = new FileInfo(fileName);
                        fileName = Path.GetFileNameWithoutExtension(fileInfo.Name);

                        sfinalname = sfinalname + fileName + "_" + language;
                        string finalname = sfinalname + ".txt";

                        // Picks a free name: for title report.docx and language de it tries
                        // report_de.txt, then report_de.1.txt, report_de.2.txt and so on up to
                        // 9998.
                        int i = 0;
                        while (++i < 9999)
                        {
                            if (File.Exists(finalname))
                            {
                                finalname = sfinalname + "." + i.ToString() + ".txt";
                            }
                            else break;
                        }

                        logger.Info("Translated file " + finalname);
                        File.Copy(tmpFinished, finalname, true);
                        DeleteFiles(inputFiles);
                        // Process.Start with a file path opens it in the program associated with
                        // .txt.
                        Process.Start(finalname);

                        stream.Close();
                    }
                }
                else
                {
                    logger.Error("Cannot translate document id=" + entryId + " not found.");
                    result="<err>Document is not existing</err>";
                    lastServerErrorMessage="Document is not existing.";
                }

            }
            catch (Exception e1)
            {
                logger.Fatal("Cannot translate document id=" + entryId + " not found.", e1);
                result = "<err>" + e1.Message + "</err>";
           }
        }

        /// <summary>
        /// Invalidation is the only refresh: the next GetFolder reloads from the server.
        /// </summary>
        private void RefreshFolder(string folderId)
        {
            RemoveCacheEntry(folderId);
        }

        /// <summary>
        /// Returns an error on every call and records the message for GetLastServerError.
        /// </summary>
        public void ExtractTextFromDocument(string localPath, string folderId, ref string result)
        {
            var fileInfo = new FileInfo(localPath);
            result = "<err>Functionality is not supported</err>";
            lastServerErrorMessage = "Functionality is not supported.";
        }

        /// <summary>
        /// Two-letter ISO code of the default input language in upper case, for example DE for a
        /// German keyboard layout.
        /// </summary>
        private string GetDefaultLanguage()
        {
            var inputLanguage = InputLanguage.DefaultInputLanguage;
            return inputLanguage.Culture.TwoLetterISOLanguageName.ToUpper();
        }

        public void ExtractVoiceFromDocument(string entryId, string folder, string language, ref string result)
        { 
            string status = "";
            string sourceText;
            string sourceFile = Path.GetTempFileName();

            result = RESULT_OKAY;

            FileInfo fileInfo = null;
            try
            {
                // The name check needs the entry, so it is fetched before anything is downloaded.
                var docinfo = GetEntryById(entryId, ref status);
                if (docinfo == null)
                {
                    result = "<err>File not existing on remote site</err>";
                    logger.Fatal("Getting file object on wd side failed, fileId="+entryId);
                    return;
                }
                // The extension check ignores case, so NOTES.TXT passes.
                if (!docinfo.Name.ToLower().EndsWith(".txt") )
                {
                    result = "<err>Only text files will be supported, please try to extract the text first</err>";
                    lastServerErrorMessage = "Only text files will be supported, please try to extract the text first.";
                    return;
                }
                CopyDocumentToLocal(sourceFile, entryId, ref status);

                if (!status.StartsWith("<err>"))
                {
                     // try to determine language from filename
                    if (language == "")
                    {
                        // Without a language, the last three characters of the base name are
                        // tried: notes_de.txt gives notes_de, whose tail _de yields de. Names of
                        // three characters or fewer, or without the underscore, leave it empty.
                        var fi = new FileInfo(docinfo.Name);
                        var fileName = fi.Name.Replace(fi.Extension, "");
                        if (fileName.Length > 3)
                        {
                            fileName = fileName.Substring(fileName.Length - 3);
                            if (fileName.StartsWith("_"))
                            {
                                language = fileName.Substring(1, 2);
                            }
                        }                       
                    }

                    var tempPath = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
                    string idstr = DateTime.Now.ToString().Replace(":", "").Replace("/", "");

                    var tmpFile = tempPath + docinfo.Name +"__"+idstr+"__.txt";
                    string voiceTranslationFile = tempPath + docinfo.Name + "_" + idstr;
                    // The writer is opened before the read loop and closed after it; it produces
                    // the cleaned copy that the second pass reads.
                    var wfile = new StreamWriter(tmpFile);

                    using (var reader = new StreamReader(sourceFile))
                    {
                        char[] charCache = null;
                        string buffered = null;
                        
                        while (reader.Peek() >= 0)
                        {
                            charCache = new char[1024];
                            int read = reader.Read(charCache, 0, charCache.Length);
                            buffered = new string(charCache, 0, read);

                            // Cleans each block: CRLF runs and other whitespace shrink to one
                            // space, hyphen runs to one hyphen, underscores are removed and
                            // trailing whitespace is cut, so the speech service gets plain running
                            // text.
                            buffered = Regex.Replace(buffered, @"\r\n+", " ");
                            buffered = Regex.Replace(buffered, @"\s+", " ");
                            buffered = Regex.Replace(buffered, @"-+", "-");
                            sourceText = buffered.Replace("_", "");
                            sourceText = sourceText.TrimEnd(null);
                            if (sourceText.Length>0)
                            {
                                wfile.Write(sourceText);
                            }
                        }
                    }
                    wfile.Close();                        
 
                    // Second pass: 1800-character blocks feed the speech service.
                    StringBuilder buffer = new StringBuilder();
                    char[] charData = new char[1800];
                    int charCount = 1800;

                    List<string> tmpTranslationFiles = new List<string>();
                    fileInfo = new FileInfo(sourceFile);

                    string logonResult = "";
                    using (var reader = new StreamReader(tmpFile))
                    {
                        int tmpTranslFileId = 0;

                        // A failed logon returns before any speech file is generated.
                        string token = MSTranslateService.MSTLogon(ref logonResult);
                        if (logonResult != RESULT_OKAY)
                        {
                            logger.Error("Failed to extract voice from " + docinfo.Name + " error=" + logonResult);
                            result = "<err>failed to call extract voice service, logon failed</err>";
                            lastServerErrorMessage = logonResult;
                            return;
                        }

                        while (charCount > 0)
                        {
                            charCount = reader.Read(charData, 0, 1800);
                            buffer.Append(charData, 0, charCount);

                            sourceText = buffer.ToString();

                            if (sourceText.StartsWith("\0", StringComparison.Ordinal))
                            {
                                //EMPTY FILE...
                                break;
                            }

                            if (sourceText == "" || sourceText.Trim() == "")
                            {
                                //translate all but skip empty buffer
                            }
                            else
                            {
                                buffer.Remove(0, buffer.Length);
                                string tmpTranslFilename = voiceTranslationFile + "_" + tmpTranslFileId.ToString() + ".mp3";

                                MSTranslateService.MSTGenerateSpeechFile(token, sourceText, language, tmpTranslFilename, ref logonResult);

                                if (logonResult != RESULT_OKAY)
                                {
                                    logger.Error("Failed to extract voice from " + docinfo.Name + ", error=" + logonResult);
                                    result = "<err>failed to call extract voice, translation service problem</err>";
                                    lastServerErrorMessage = logonResult;
                                    return;
                                }
                                logger.Debug("Extracted voice "+sourceText+" in lang="+language);

                                // Pauses of 500 and 100 ms space out consecutive speech requests.
                                Thread.Sleep(500);

                                tmpTranslationFiles.Add(tmpTranslFilename);
                                tmpTranslFileId++;

                                Thread.Sleep(100);
                            }
                        }
                        //collect files
                        String[] inputFiles  = tmpTranslationFiles.ToArray();
                        // The joined audio goes to voiceTranslationFile + .mp3, which the copy
                        // below reads.
                        var stream = File.Create( voiceTranslationFile + ".mp3");
                        AppendMp3Files(inputFiles, stream);
                        stream.Close();
 
                        //save file
                        var sfinalname = folder;
                        if (!sfinalname.EndsWith(@"\")) sfinalname += @"\";
                        sfinalname += docinfo.Name;
                        // Example: notes_de.txt becomes notes_de.txt.mp3, then notes_de.txt.1.mp3
                        // if that file exists.
                        string finalname = sfinalname + ".mp3";

                        int i = 0;
                        while (++i < 9999)
                        {
                            if (File.Exists(finalname))
                            {
                                finalname = sfinalname + "." + i.ToString() + ".mp3";
                            }
                            else break;
                        }

                        logger.Info("Translated file " + finalname);
                        voiceTranslationFile += ".mp3";
                        logger.Info("Generated voice file " + voiceTranslationFile);
                        File.Copy(voiceTranslationFile, finalname, true);
                        DeleteFiles(inputFiles);
                        Process.Start(finalname);

                        stream.Close();
                    }
                }
                else
                {
                    logger.Error("Cannot translate document id=" + entryId + " not found.");
                    result="<err>Document is not existing</err>";
                    lastServerErrorMessage="Document is not existing.";
                }

            }
            catch (Exception e1)
            {
                logger.Fatal("Cannot translate document id=" + entryId + " not found.", e1);
                result = "<err>" + e1.Message + "</err>";
           }
        }

        /// <summary>
        /// Deletes each file in order. The try wraps the whole loop, so the first failure is logged
        /// and the remaining files stay.
        /// </summary>
        protected void DeleteFiles(string[] files)
        {
            try
            {
                foreach (var file in files)
                {
                    File.Delete(file);
                }
            }
            catch (Exception thr)
            {
                logger.Fatal("Failed to delete file "+thr.Message, thr);
            }
        }
        
        /// <summary>
        /// Concatenates the input files byte for byte into output in 32 KB reads, skipping empty
        /// files. output is flushed after each write and left open for the caller.
        /// </summary>
        protected void  AppendFiles(String[] inputFiles, Stream output)
        {
            foreach (string inputFilePath in inputFiles)
            {
                var inputFile = new FileInfo(inputFilePath);
                if (inputFile.Length == 0) continue;

                var inputStream = System.IO.File.Open(inputFile.FullName, FileMode.Open, FileAccess.Read);
                
                var buffer = new byte[32768];

                while (true)
                {
                    int bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                    if (bytesRead > 0)
                    {
                        output.Write(buffer, 0, bytesRead);
                        output.Flush();
                    }
                    else
                    {
                        break;
                    }
                }
                inputStream.Close();
            }            
        }

        /// <summary>
        /// Joins mp3 files frame by frame. An ID3v2 tag is copied only while output is still empty,
        /// so at most one tag leads the result; later files contribute only their frames. output
        /// must support Position.
        /// </summary>
        protected void AppendMp3Files(String[] inputFiles, Stream output)
        {
            foreach (string inputFilePath in inputFiles)
            {
                var inputFile = new FileInfo(inputFilePath);
                if (inputFile.Length == 0) continue;

                var mp3Reader = new Mp3FileReader(inputFilePath);
                // write the id3 tag of the first file only
                if (output.Position == 0 && mp3Reader.Id3v2Tag != null)
                {
                    output.Write(mp3Reader.Id3v2Tag.RawData, 0, mp3Reader.Id3v2Tag.RawData.Length);
                }

                Mp3Frame frame;
                while ((frame = mp3Reader.ReadNextFrame()) != null)
                {
                    output.Write(frame.RawData, 0, frame.RawData.Length);
                }
                mp3Reader.Dispose();
            }
        }

        /// <summary>
        /// Downloads fileId to localPath, decrypting when the entry is known to be encrypted, and
        /// returns a &lt;fi&gt; fragment with id, title t and encr. Password order: one stored for
        /// the entry, then the session-wide decryption password for listed entries, then a dialog.
        /// An empty password from the dialog downloads the raw bytes with encr="0". A cancel from
        /// the progress window gives &lt;cancelled/&gt;, and failures give &lt;err&gt;.
        /// </summary>
        public void CopyDocumentToLocal(string localPath, string fileId, ref string status)
        {
            logger.Debug("Copying to LOCAL file="+localPath+" entryId=" +fileId);

            status = "<fi ";

            FileInfo info = new FileInfo(localPath);
            try
            {
                string _result = "";

                ICloudFileSystemEntry file = GetEntryById(fileId, ref _result);

                if (file == null)
                {
                    status = "<err>File not existing on remote site</err>";
                    logger.Fatal("Getting file object on WebDAV side failed, fileId="+fileId);
                    return;
                }

                bool doDecryption = false;
                var decryptPassword = "";

                // An entry with a stored password is decrypted even when it is not in
                // encryptedFiles.
                if (entryToPasswordMap.ContainsKey(fileId))
                {
                    decryptPassword = entryToPasswordMap[fileId];
                    doDecryption = true;
                }
                else
                {
                    if (encryptedFiles.Contains(fileId))
                    {
                        
                        if (passwordForAllDecryption.Length>0)
                        {
                            doDecryption = true;
                            decryptPassword = passwordForAllDecryption;
                        }
                        else
                        {
                            var frmPassword = new FormGetPassword(localPath, null, true);
                            Application.Run(frmPassword); //don't propagate owner

                            // Cancelling the dialog leaves doDecryption false, so the raw bytes
                            // are downloaded.
                            if (!frmPassword.Cancelled)
                            {
                                if (frmPassword.Password.Length > 0)
                                {
                                    doDecryption = true;

                                    // The password is kept either for every later decryption or
                                    // just for this entry.
                                    if (frmPassword.ApplyPasswordToFurther ) passwordForAllDecryption = frmPassword.Password;
                                    else entryToPasswordMap.AddOrUpdate(fileId, frmPassword.Password, (key, oldValue) => frmPassword.Password);
                                    
                                    decryptPassword = frmPassword.Password ;
                                }
                                else
                                {
                                    doDecryption = false;
                                }
                            }
                        }
                    }
                }


                string fname = "";
                // DownloadFile takes a name and a parent, so the id is split again here.
                ICloudDirectoryEntry parent = GetParentFolder(fileId, ref fname);

                //copy in background, show progress
                ProgressPlayer progress = null;
                Thread waiterThread = null;

                UserState userState = new UserState();
                // The threshold uses the remote size.
                if (file.Length > SHOW_PROGRESS_LIMIT)
                {
                    progress = new ProgressPlayer(userState, ST.DOWNLOADING,
                            info.Name, ST.TO + StringUtil.TruncateFileName(localPath, 50), "", true, 0, logger);
                    waiterThread = new Thread(new ThreadStart(progress.CreateProgress));
                    waiterThread.Start();
                }

                bool isFinished = false;
                Exception copyError = null;
                // Worker thread: plain files stream straight into localPath, while encrypted ones
                // download to a temp file first and are then decrypted into localPath. isFinished
                // is set on errors too, so the polling loop always ends.
                Thread copyToLocalThread = new Thread(() =>
                {
                    try
                    {
                        if (!doDecryption)
                        {
                            using (var localFile = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                            {
                                davService.DownloadFile(fname, parent, localFile);
                            }
                            Volatile.Write(ref isFinished, true);

                        }else
                        {
                            string tmpEncryptedFile = Path.GetTempFileName();
                            using (var tmpFile = new FileStream(tmpEncryptedFile, FileMode.OpenOrCreate, FileAccess.Write))
                            {
                                davService.DownloadFile( fname, parent, tmpFile);
                            }
                            using (var localFile = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                            {
                                using (var tmpFile = new FileStream(tmpEncryptedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    Cryptography.DecryptStream<RijndaelManaged>(tmpFile, localFile, decryptPassword, ref _result);
                                }
                            }
                            Volatile.Write(ref isFinished, true);
                        }
                    }
                    catch (Exception e) { copyError = e; Volatile.Write(ref isFinished, true); }
                });
                copyToLocalThread.Start();

                while (!userState.isCancelled && !Volatile.Read(ref isFinished))
                {
                    Thread.Sleep(250);
                }

                // As for uploads, the worker is aborted once polling ends.
                copyToLocalThread.Abort();
                //stop waiter anyhow
                if (progress != null)
                {
                    progress.Stop();
                    waiterThread.Abort();
                }

                //check for cancel
                if (userState.isCancelled)
                {
                    logger.Warn("Cancelled copy file to *REMOTE*, file=" + localPath);
                    status = STATUS_CANCELLED;
                    return;
                }
                if (copyError != null) throw copyError;
                logger.Info("Finished writing content to LOCAL file="+localPath);

                status += "id=\"" + XMLEncode(fileId) + "\" ";
                status += "t=\"" + XMLEncode(file.Name) + "\" ";
                // encr tells the caller whether decryption ran; pencr is written as 0 in every
                // case.
                status += "encr=\"" + (doDecryption ? "1" : "0") + "\" ";
				status += "pencr=\"0\">";
				status += "</fi>";

            }
            catch (Exception ex1)
            {
                logger.Fatal("Failed to copy document ID=" + fileId+ " to "+ localPath, ex1);
                status = "<err>" + ex1.Message + "</err>";
            }
        }

        /// <summary>
        /// Upload limits in bytes by extension, which includes the dot and ignores case. .htm,
        /// .html, .txt, .rtf, .doc and .swf must stay under 500 × 1024 = 512000. .ods, .tsv, .csv,
        /// .xls and .tab must stay under 1024000, and .pps and .ppf under 10240000. Anything else
        /// may reach 10 × 1024³ = 10737418240. The first three groups use &gt;= and the default
        /// uses &gt;, so a file of exactly the limit fails only in the first three groups.
        /// </summary>
        private bool CheckMaxUploadSize( string ext, long size)
        {
            var validUpload = true;

            switch (ext.ToLower()){
                case ".htm":
                case ".html":
                case ".txt":
                case ".rtf":
                case ".doc":
                case ".swf":
                    if (size >= 500 * 1024) validUpload = false;
                    break;
                case ".ods":
                case ".tsv":
                case ".csv":
                case ".xls":
                case ".tab":
                    if (size >= 1000 * 1024) validUpload = false;
                    break; 
                case ".pps":
                case ".ppf":	
                    if (size >= 10000 * 1024) validUpload = false;
                    break; 
                default:
                    // The L suffix makes the product long; as an int, 10737418240 would not fit.
                    if (size > 10 * 1024 * 1024 * 1024L) validUpload = false;
                    break; 
            }
            return validUpload;
        }
        /// <summary>
        /// Ids are the storage's full cloud path with repeated slashes collapsed: ///docs//a.txt
        /// becomes /docs/a.txt.
        /// </summary>
        private string GetEntryId(ICloudFileSystemEntry entry)
        {
            string fullEntryPath = CloudStorage.GetFullCloudPath(entry);
            fullEntryPath = fullEntryPath.Replace("///", "/");
            fullEntryPath = fullEntryPath.Replace("//", "/");
            return fullEntryPath;
        }

        /// <summary>
        /// Creates folderName under folderId and returns a &lt;fo&gt; fragment. A new folder inside
        /// a folder listed in encryptedFiles is listed too and reported as encr="1". The parent's
        /// cached listing is dropped; an empty folderId passes null as the parent and invalidates
        /// the root entry.
        /// </summary>
        public void CreateFolder(string folderName, string folderId, ref string result)
        {
            result = "<fo ";
            bool encrypted = false;
            try
            {
                ICloudDirectoryEntry parentFolder = null;
                if (!String.IsNullOrEmpty(folderId))
                {
                    parentFolder = davService.GetFolder(folderId, false);
                }
                ICloudDirectoryEntry newFolder = davService.CreateFolder(folderName, parentFolder);
                
                var newFolderId = GetEntryId(newFolder);

                // Encrypted state is inherited by id through encryptedFiles, not through anything
                // stored on the server.
                if (encryptedFiles.Contains(folderId))
                {
                    encrypted = true;
                    encryptedFiles.Add(newFolderId);
                }

                Uri uri = davService.GetFileSystemObjectUrl(newFolder.Name, newFolder.Parent);
                result += "id=\"" + XMLEncode(newFolderId) + "\" ";
                result += "uri=\"" + uri.AbsoluteUri + "\" ";
                result += "encr=\"" + (encrypted ? "1" : "0")+"\" ";
                
                DateTime modified = newFolder.Modified.ToLocalTime();
                result += "up=\"" + modified.ToString("yyyyMMddHHmmss") + "\">";
                result += "</fo>";
                RemoveCacheEntry(folderId);
            }catch (Exception ex1)
            {
                logger.Fatal("Failed to create folder with name="+folderName, ex1);
                result = "<err>" + ex1.Message + "</err>";
            }
        }

        /// <summary>
        /// Creates a file on the server by uploading the template $$$.txt from the local app data
        /// folder under the name of localPath. When encryption is requested, the password is asked
        /// for and stored, either session-wide or for this id, and the id joins encryptedFiles; the
        /// uploaded content is the template in both cases. A missing template is only logged before
        /// the upload is tried.
        /// </summary>
        public void CreateFile(string localPath, string folderId, bool encrypted, ref string result)
        {
            var fileInfo = new FileInfo(localPath);
            var tempLocation = System.Environment.ExpandEnvironmentVariables(LOCAL_APP_TEMP_DIR);
            // The template name is appended to the expanded local app data folder.
            tempLocation += "$$$.txt";
            if (!File.Exists(tempLocation))
            {
                logger.Fatal("Empty template files missing, file=" + tempLocation);
            }
            result = "<fi ";

            try
            {
                ICloudDirectoryEntry parentFolder = null;
                if (String.IsNullOrEmpty(folderId))
                {
                    folderId = DAV_ROOT;
                }
                parentFolder = davService.GetFolder(folderId, false);
                // This overload takes a local file path, the parent and the remote name.
                var resFile = davService.UploadFile(tempLocation, parentFolder, fileInfo.Name);
				var resFileId = GetEntryId(resFile);

                FormSetPassword frmPassword = null;
                if (encrypted)
                {
                    if (passwordForAllEncryption.Length == 0)
                    {
                        frmPassword = new FormSetPassword(localPath, null, true);
                        Application.Run(frmPassword); //don't propagate owner
                        
                        if (frmPassword.Cancelled)
                        {
                            encrypted = false;
                        }
                        else
                        {
                            if (frmPassword.ApplyPasswordToFurther) passwordForAllEncryption = frmPassword.Password;
                            else entryToPasswordMap.AddOrUpdate(resFileId, frmPassword.Password, (key, oldValue) => frmPassword.Password);
                        }
                    }
                }
                Uri uri = davService.GetFileSystemObjectUrl(resFile.Name, resFile.Parent);
                result += "id=\"" + XMLEncode(resFileId) + "\" ";
                result += "uri=\"" + uri.AbsoluteUri + "\" ";
                result += "encr=\"" + (encrypted ? "1" : "0") + "\" ";
                
                DateTime modified = resFile.Modified.ToLocalTime();
                result += "up=\"" + modified.ToString("yyyyMMddHHmmss") + "\">";
                result += "</fi>";
                RemoveCacheEntry(folderId);

                if (encrypted)
                {
                	if (!encryptedFiles.Contains(resFileId))
                	{
                    	encryptedFiles.Add(resFileId);
                	}
				}

                logger.Info("Created file="+localPath+" within / result="+result);
            }catch (Exception ex1)
            {
                logger.Fatal("Failed to create file with name="+localPath, ex1);
                result = "<err>" + ex1.Message + "</err>";
            }
        }

        /// <summary>
        /// Deletes an entry and clears its stored password, its encryptedFiles entry and the parent
        /// listing. Empty ids and the root are refused. An id that cannot be found is logged and
        /// still returns &lt;okay/&gt;. On an exception, the cache entry keyed by the id itself is
        /// dropped.
        /// </summary>
        public void DeleteEntry(string entryId, ref string result)
        {
            logger.Debug("Deleting file id=" + entryId);
            string entryStatus = "";

            result = RESULT_OKAY;

            if (entryId == "")
            {
                logger.Error("Delete Entry failed, Document Id missing");
                result = "<err>Document Id missing</err>";
                return;
            }else if (entryId == DAV_ROOT)
            {
                logger.Error("Cannot delete root folder");
                result = "<err>Cannot delete root folder</err>";
                return;
            }

            ICloudFileSystemEntry file = GetEntryById(entryId, ref entryStatus);
            if (file==null)
            {
                logger.Warn("Failed to delete entry  id=" + entryId);
                return;
            }
            try
            {
                // A false return from the storage is reported as <err> without touching the cache
                // or the encryption state.
                if (!davService.DeleteFileSystemEntry(file))
                {
                    logger.Error("Deletion of " + entryId + " failed");
                    result = "<err>Deletion of " + entryId + " failed</err>";
                    return;
                }
                
                string name = "";
                // The parent is derived from the deleted entry's path text, which still works
                // after the entry is gone.
                ICloudDirectoryEntry parent = GetParentFolder(entryId, ref name);
                var folderId = GetEntryId(parent);
                if (entryToPasswordMap.ContainsKey(entryId))
                {
                    var removedPassword = "";
                    entryToPasswordMap.TryRemove(entryId, out removedPassword);
                }
                if (encryptedFiles.Contains(entryId)) encryptedFiles.Remove(entryId);

                RemoveCacheEntry(folderId);
                logger.Debug("Deleted entryId="+entryId+" folderId="+folderId);
            }
            catch(Exception e1)
            {
                RemoveCacheEntry(entryId);
                logger.Fatal("Failed to delete entry id="+entryId, e1);
                result = "<err>" + e1.Message + "</err>";
            }
        }

        /// <summary>
        /// Renames an entry and returns a &lt;fo&gt; or &lt;fi&gt; fragment with the new id.
        /// Because ids are paths, the stored password and the encryptedFiles entry move from the
        /// old id to the new one: renaming /docs/a.txt to b.txt re-keys them to /docs/b.txt. The
        /// listing of folderId is dropped.
        /// </summary>
        public void RenameEntry(string newName, string entryId, string folderId, string localPath, ref string result)
        {
            if (entryId == "")  
            {
                logger.Error("Rename failed, Document Id missing");
                result = "<err>Document Id missing</err>";
                return;
            }

            try
            {
                string entryStatus = "";
                var file = GetEntryById(entryId, ref entryStatus);
                if (file == null)
                {
                    result = "<err>File not existing on remote site</err>";
                    logger.Fatal("Getting file object on wd side failed, fileId=" + entryId);
                    return;
                }

                // A false return from the storage ends the call as <err> before any state is
                // changed.
                if ( !davService.RenameFileSystemEntry(file, newName ) )
                {
                    logger.Error("Failed to rename document docId=" + entryId);
                    result = "<err>Failed to rename document docId=" + entryId + "</err>";
                    return;
                }

                bool encrypted = false; 
                bool isFolder = false;

				// The new id is read from the entry object after the rename.
				var docId = GetEntryId(file);
                Uri uri = davService.GetFileSystemObjectUrl(file.Name, file.Parent);
                
				if (file is ICloudDirectoryEntry)
				{
                    result = "<fo ";
                    isFolder = true;
                }
                else result = "<fi ";

                // Removing and adding again moves the password to the new id key.
                if (entryToPasswordMap.ContainsKey(entryId))
                {
                    encrypted = true;
                    var removedPassword = "";
                    entryToPasswordMap.TryRemove(entryId, out removedPassword);
                    entryToPasswordMap.AddOrUpdate(docId, removedPassword, (key, oldValue) => removedPassword);
                }
                if (encryptedFiles.Contains(entryId))
                {
                    encrypted = true;

                    encryptedFiles.Remove(entryId);
                    if (!encryptedFiles.Contains(docId)) encryptedFiles.Add(docId);
                }

                result += "id=\"" + XMLEncode(docId) + "\" ";
                if (isFolder) result += "uri=\"" + uri.AbsoluteUri + "/\" ";
                else result += "uri=\"" + uri.AbsoluteUri + "\" ";
                result += "encr=\"" + (encrypted ? "1" : "0") + "\" ";
                
                DateTime modified = file.Modified.ToLocalTime();
                result += "up=\"" + modified.ToString("yyyyMMddHHmmss") + "\">";
                
				if (file is ICloudDirectoryEntry) result += "</fo>";
				else result += "</fi>";

                logger.Debug("Renamed docId=" + entryId+" newTitle="+newName);

                RemoveCacheEntry(folderId);
            }
            catch (Exception ex1)
            {
                logger.Fatal("Failed to rename document docId=" + entryId, ex1);
                result = "<err>" + ex1.Message + "</err>";
            }
            finally
            {
            }

        }

        /// <summary>
        /// Moves an entry into destFolderId, returns a fragment for its new location and re-keys
        /// the password and encrypted state as RenameEntry does. Empty folder ids mean the root.
        /// Both the source and destination listings are invalidated, and lookup failures return the
        /// status text from GetEntryById.
        /// </summary>
        public void MoveEntry(string sourceId, string sourceFolderId,
                                        string destFolderId, ref string result)
        {
            if (sourceId == "")
            { 
                logger.Error("Move failed, File Id missing");
                result = "<err>Source Id missing</err>";
                return;
            }

            if (destFolderId == "") destFolderId = DAV_ROOT;
            if (sourceFolderId == "") sourceFolderId = DAV_ROOT;

            logger.Debug("Moving sourceId=" + sourceId + " destId=" + destFolderId);

            try
            {
                string sourceStatus = "";
                var file = GetEntryById(sourceId, ref sourceStatus);
                if (file == null)
                {
                    logger.Error("Failed to move entry (1) sourceId=" + sourceId);
                    result = sourceStatus;
                    return;
                }

                string destStatus = "";
                var destFolder = GetEntryById(destFolderId, ref destStatus);
                // The destination must resolve to a directory.
                if (destFolder == null || !(destFolder is ICloudDirectoryEntry))
                {
                    logger.Error("Failed to move entry (2) destFolderId=" + destFolderId);
                    result = destStatus;
                    return;
                }
                if ( !davService.MoveFileSystemEntry(file, (ICloudDirectoryEntry) destFolder) )
                {
                    logger.Error("Failed to move entry (3) sourceId="+sourceId);
                    result = "<err>Failed to move entry sourceId=" + XMLEncode(sourceId) + "</err>";
                    return;
                }

                bool encrypted = false;
				bool isFolder = false;

                // Computed after the move, so the id reflects the new location.
                var docId = GetEntryId(file);
                Uri uri = davService.GetFileSystemObjectUrl(file.Name, file.Parent);

                if (entryToPasswordMap.ContainsKey(sourceId))
                {
                    encrypted = true;
                    var removedPassword = "";
                    entryToPasswordMap.TryRemove(sourceId, out removedPassword);
                    entryToPasswordMap.AddOrUpdate(docId, removedPassword, (key, oldValue) => removedPassword);
                }
                if (encryptedFiles.Contains(sourceId))
                {
                    encrypted = true;
                    encryptedFiles.Remove(sourceId);
                    if (!encryptedFiles.Contains(docId)) encryptedFiles.Add(docId);
                }


       			if (file is ICloudDirectoryEntry)
    			{
                    result = "<fo ";
                    isFolder = true;
                }
                else result = "<fi ";

                result += "id=\"" + XMLEncode(docId) + "\" ";
                if (isFolder) result += "uri=\"" + uri.AbsoluteUri + "/\" ";
                else result += "uri=\"" + uri.AbsoluteUri + "\" ";
                result += "encr=\"" + (encrypted ? "1" : "0") + "\" ";
                
                DateTime modified = file.Modified.ToLocalTime();
                result += "up=\"" + modified.ToString("yyyyMMddHHmmss") + "\">";
                if (file is ICloudDirectoryEntry) result += "</fo>";
                else result += "</fi>";

                logger.Debug("Moved sourceId=" + sourceId+" destFolderId="+destFolderId);
                RemoveCacheEntry(sourceFolderId);
                RemoveCacheEntry(destFolderId);
            }
            catch (Exception ex1)
            {
                logger.Fatal("Failed to move entry sourceId=" + sourceId, ex1);
                result = "<err>" + ex1.Message + "</err>";
            }
         }

        /// <summary>
        /// Returns the message and code kept in the error fields.
        /// </summary>
        public void GetLastServerError(ref string message, ref string code)
        {
            message = lastServerErrorMessage;
            code = lastServerErrorCode;
        }
        /// <summary>
        /// Hands p1 to p4 to static settings of Cryptography and MSTranslateService; p5 and result
        /// are not touched.
        /// </summary>
        public void ExtensionFunc1(string p1, string p2, string p3, string p4, string p5, ref string result)
        {
	        cyvavo.Cryptography.SetX(p1);
	        cyvavo.Cryptography.SetY(p2);
	        cyvavo.MSTranslateService.CLIENT_ID = p3;
	        cyvavo.MSTranslateService.CLIENT_SECRET = p4;
        }
        public void ExtensionFunc2(string p1, string p2, string p3, string p4, string p5, ref string result)
        {
        	// open for enhancements
        }
        public void ExtensionFunc3(string p1, string p2, string p3, string p4, string p5, ref string result)
        {
        	// open for enhancements
        }
        private enum FileExtensionsForCopyToRemote
        {
            doc,
            docx,
            htm,
            html,
            pptx,
            xls,
            xlsx,
            rtf,
            txt
        }
        public void CacheBehavior(bool enabled)
        {
        }
        /// <summary>
        /// Deletes every .img file in the app data folder, which includes the per-user folder
        /// caches written by Shutdown; a missing folder makes GetFiles throw.
        /// </summary>
        public void ClearCache()
        {
            // find image file and remove
            string appDataDir = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
            string[] files = Directory.GetFiles(appDataDir, "*.img");
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }
        private enum CacheOperation
        {
            update,
            create,
            delete
        }
        /// <summary>
        /// One cached listing. Modified is the local time it was stored and drives expiry,
        /// ModifiedRemote is the server folder's time, Content is the &lt;d&gt; fragment returned
        /// to callers and Folders holds the subfolder ids walked by the refresher. It is
        /// serializable so the whole folderMap can be written by FileSerializer.
        /// </summary>
        [Serializable()]
        private class CacheItem
        {
            private DateTime modified;
            private string content;
            private List<string> folders;
            private DateTime modifiedRemote;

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
                set { folders = value;}
            }
        }
        /// <summary>
        /// Drops the cached listing for folderId, treating an empty id as the root. Locking the
        /// item serializes removals of the same entry; a failed TryRemove means another thread
        /// removed it first and is only logged.
        /// </summary>
        private void RemoveCacheEntry(string folderId)
        {
            if (folderId == "") folderId = DAV_ROOT;
            CacheItem removedItem = null;
            CacheItem item = null;
            if (folderMap.ContainsKey(folderId))
            {
                item = folderMap[folderId];
                lock (item)
                {
                    if (!folderMap.TryRemove(folderId, out removedItem))
                    {
                        logger.Error("Cache: cannot remove id = " + folderId);
                    }
                }
            }
        }

        /// <summary>
        /// Appends a listing fragment to a cached folder without a reload. The closing &lt;/d&gt;
        /// is replaced by result and then added again, so &lt;d&gt;&lt;fi…&gt;&lt;/fi&gt;&lt;/d&gt;
        /// plus &lt;fo…&gt;&lt;/fo&gt; becomes
        /// &lt;d&gt;&lt;fi…&gt;&lt;/fi&gt;&lt;fo…&gt;&lt;/fo&gt;&lt;/d&gt;. Resetting Modified
        /// keeps the entry fresh for another FOLDER_DELAY, and folders that are not cached are left
        /// alone.
        /// </summary>
        private void UpdateFolderMap(string folderId, string result, DateTime updated)
        {
            if (folderMap.ContainsKey(folderId))
            {
                // only update list -> secure operation
                CacheItem item = folderMap[folderId];
                item.Content = item.Content.Replace("</d>", result);
                item.Content += "</d>";
                // update last modified time
                item.Modified = DateTime.Now;
                item.ModifiedRemote = updated;
            }
        }
        /// <summary>
        /// Returns the text after the last %3A, a URL-encoded colon: abc%3A123 gives 123. A marker
        /// at position 0 or at the very end, or no marker at all, returns the input unchanged; null
        /// throws.
        /// </summary>
        public static string DocumentId(string documentUri)
        {
            if (documentUri == null)
            {
                throw new ArgumentNullException("documentUri");
            }

            int prefixIndex = documentUri.LastIndexOf("%3A");
            if (prefixIndex > 0)
            {
                prefixIndex += 3;
                if (prefixIndex < documentUri.Length)
                {
                    return documentUri.Substring(prefixIndex);
                }
            }

            return documentUri;
        }
		/// <summary>
		/// With encrypted true, the user confirms decryption. The file is downloaded, decrypted
		/// with the session-wide, stored or prompted password in that order, uploaded in place
		/// under the same name, and removed from the password map and encryptedFiles, giving
		/// &lt;okay encr="0"/&gt;. Declining gives &lt;cancelled/&gt;. With encrypted false, the id
		/// is only added to encryptedFiles, giving &lt;okay encr="1"/&gt;.
		/// </summary>
		public void ToggleEncryption(string entryId, bool encrypted, ref string result)
		{
			// switch to encrypt/decrypt operation
			result = "<okay ";
			string status = "";

			if (encrypted)
			{
				FormGetPassword pwform = null;
				// Yes runs the decryption; No and Cancel both end in <cancelled/>.
				DialogResult dres = MessageBox.Show(ST.FILE_IS_ENCRYPTED, ST.FILE_ENCRYPTION, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
				if (dres == DialogResult.Yes)
				{
					// read back file and decrypt
					string passwd = "";
					// This order puts the session-wide password before the per-entry one, the
					// reverse of CopyDocumentToLocal.
					if (passwordForAllDecryption.Length > 0)
					{
						passwd = passwordForAllDecryption;
					}else if (entryToPasswordMap.ContainsKey(entryId))
					{
						passwd = entryToPasswordMap[entryId];
					}
					else
					{
						pwform = new FormGetPassword(entryId, null, true);
						System.Windows.Forms.Application.Run(pwform);
						if (!pwform.Cancelled)
						{ 
							if (pwform.ApplyPasswordToFurther)
							{
								passwordForAllDecryption = pwform.Password;
							}
							passwd = pwform.Password;
						}else
						{
							MessageBox.Show( ST.FILE_DECRYPT_CANCELLED, ST.FILE_DECRYPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
							result = STATUS_CANCELLED;
							return;
						}
					}

					// The entry is fetched only after the password is known, so a cancelled dialog
					// never reaches the server.
					ICloudFileSystemEntry file = GetEntryById(entryId, ref status);
					if (file == null)
    				{
    					result = "<err>File not found, id=+"+entryId+"</err>";
     					return;
    				}

                    // create local file
                    var localPath = Path.GetTempFileName();

                    // download
                    string fileName = "";
                    ICloudDirectoryEntry parent = GetParentFolder(entryId, ref fileName);
                    using (var localFile = new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
             			// Downloads into one temp file, decrypts into a second, then uploads the
             			// second over the original name.
             			davService.DownloadFile( fileName , parent, localFile);
        			}

                    // decrypt
                    var tmpDecryptedFile = Path.GetTempFileName();
                    var tmpStream = System.IO.File.Create(tmpDecryptedFile);                   
                    using (var localFile = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        Cryptography.DecryptStream<RijndaelManaged>(localFile, tmpStream, passwd, ref status);
                    }
                    // decrypted copy

                    file = davService.UploadFile( tmpDecryptedFile, file.Parent, file.Name );
					string removedPassword = "";
                    entryToPasswordMap.TryRemove(entryId, out removedPassword); 
                    encryptedFiles.Remove(entryId);

					// result started as "<okay " and gets the encr attribute and the closing here.
					result += "encr=\"0\"/>"; 
           		}
		           else
				{
					MessageBox.Show( ST.FILE_ENCRYPT_CANCELLED, ST.FILE_ENCRYPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
					result = STATUS_CANCELLED;
				}
           	}else
           	{
				result += "encr=\"1\"/>";

           		// Only the list changes; nothing is uploaded here.
           		if (!encryptedFiles.Contains(entryId)) encryptedFiles.Add(entryId);
           	}
		}

        /// <summary>
        /// Returns true when the entry's encrypt attribute parses as true. When the file has no
        /// attribute and the parent is not the root, a true parent attribute is copied onto a
        /// non-empty file id through SetEncryption. Boolean.Parse accepts the True and False text
        /// that SetEncryption writes.
        /// </summary>
        private bool VerifyEncryption(string fileId, string parentId)
        {
			string value = "";

			// The file's own attribute is checked first; the parent is consulted only when the
			// file has none.
			if (fileId != "" && HasFileEa(fileId, META_DATA_ENCRYPT, ref value) )
			{
            	if (Boolean.Parse(value))
            	{
                	return true;
            	}
			}else if (parentId != "" && parentId != DAV_ROOT)
			{
				// check for parent																				
            	if (HasFileEa(parentId, META_DATA_ENCRYPT, ref value))
				{
            		if (Boolean.Parse(value) && !string.IsNullOrEmpty(fileId))
					{
						// new file within -> apply state
						string result = "";
						SetEncryption(fileId, true, ref result);
						return true;
					}
				}
			}
			
			return false;
		}

		/// <summary>
		/// Writes state as True or False under the encrypt attribute, updating it when present and
		/// adding it otherwise; only a failed update changes result to &lt;err&gt;.
		/// </summary>
		public void SetEncryption(string entryId, bool state, ref string result)
		{
			string value = "";
			
			result = RESULT_OKAY;
			if (HasFileEa(entryId, META_DATA_ENCRYPT, ref value) )
			{
    			if (!UpdateFileEa(entryId, META_DATA_ENCRYPT,state.ToString()))
        		{
            		result = "<err>Failed to set extended attribute</err>";
        		}
			}else
			{
				AddFileEa(entryId, META_DATA_ENCRYPT, state.ToString());
			}
		}
        public bool UpdateFileEa(string fileId, string key, string newValue)
        {
        	try
        	{
			}
        	catch (Exception e)
        	{
        		logger.Error("Cannot add extended attribute to file="+fileId, e);
        		return false;
        	}
        	return true;
        }
        /// <summary>
        /// get file Extended Attribute
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool HasFileEa(string fileId, string key, ref string value)
        {
        	// Cleared first so callers never read a value left from an earlier call.
        	value = "";
        	try
        	{
        	}catch (Exception) 
        	{              
                return false;
            }
            return true;
        }
        public bool AddFileEa(string fileId, string key, string value)
        {
            return false;
        }
        /// <summary>
        /// After asking for a password, encrypts a local file to &lt;name&gt;_encrypt&lt;ext&gt; in
        /// the same folder: C:\a\plan.pdf becomes C:\a\plan_encrypt.pdf. The ciphertext passes
        /// through a temp file that is copied over any existing target and then deleted. Cancelling
        /// the dialog leaves everything untouched.
        /// </summary>
        public void EncryptFile(string localPath, ref string result)
        {
            var frmPassword = new FormSetPassword(localPath, null, false);
            Application.Run(frmPassword); //don't propagate owner

            if (!frmPassword.Cancelled)
            {
                var tmpEncryptedFile = Path.GetTempFileName();

                string _result = "";


                using (var localFile = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var tmpFile = File.OpenWrite(tmpEncryptedFile))
                    {
						Cryptography.EncryptStream<RijndaelManaged>(localFile, tmpFile, frmPassword.Password , ref _result);
                    }
                }
                FileInfo fi = new FileInfo(localPath);



                string encryptedCopy = fi.DirectoryName + @"\" + Path.GetFileNameWithoutExtension( fi.Name) + @"_encrypt" + fi.Extension;
                File.Copy(tmpEncryptedFile, encryptedCopy, true);
                File.Delete(tmpEncryptedFile);
            }
        }

        /// <summary>
        /// Mirror of EncryptFile: the decrypted copy goes to &lt;name&gt;_decrypt&lt;ext&gt; next
        /// to the source.
        /// </summary>
        public void DecryptFile(string localPath, ref string result)
        {
            var frmPassword = new FormGetPassword(localPath, null, false);
            Application.Run(frmPassword); //don't propagate owner

            string _result = "";
            if (!frmPassword.Cancelled)
            {
                var tmpDecryptedFile = Path.GetTempFileName();
                using (var localFile = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var tmpFile = File.OpenWrite(tmpDecryptedFile))
                    {
						Cryptography.DecryptStream<RijndaelManaged>(localFile , tmpFile, frmPassword.Password, ref _result);
                    }
                }
                FileInfo fi = new FileInfo(localPath);
                string decryptedCopy = fi.DirectoryName + @"\" + Path.GetFileNameWithoutExtension(fi.Name) + @"_decrypt" + fi.Extension;
                File.Copy(tmpDecryptedFile, decryptedCopy, true);
                File.Delete(tmpDecryptedFile);
            }
        }

        /// <summary>
        /// Not supported; the caller always gets &lt;err&gt;.
        /// </summary>
        public void OpenURL(string fileId, bool showInBrowser, ref string result)
        {
            result = "<err>Not implemented</err>";
        }

        /// <summary>
        /// Reads the t attribute from a status fragment and reverses its XML encoding, so
        /// t="x&amp;amp;y.txt" gives x&amp;y.txt; it returns null when no t=" is present.
        /// </summary>
        private static string GetDocumentTitle(string result)
        {
            string val = null;
            int pos = result.IndexOf("t=\"");
            if (pos < 0) return val;
            int pos1 = result.IndexOf("\"", pos + 4);
            val = WebUtility.HtmlDecode(result.Substring(pos + 3, pos1 - pos - 3));
            return val;
        }

        /// <summary>
        /// Binding port 0 on loopback lets the system choose a free port, which is read back before
        /// the listener stops; the port is only known to be free at that moment.
        /// </summary>
        private static int GetRandomUnusedPort()
        {
            TcpListener l = new TcpListener( IPAddress.Loopback,0 );
            try
            {
                l.Start();
                return ( ( IPEndPoint ) l.LocalEndpoint ).Port;
            } finally
            {
                l.Stop();
            }
        }

        /// <summary>
        /// Looks up the file extension registered for a MIME type under
        /// HKEY_CLASSES_ROOT\MIME\Database\Content Type, for example .png for image/png when it is
        /// registered; otherwise it returns an empty string.
        /// </summary>
        private static string GetDefaultExtension(string mimeType)
        {
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type\" + mimeType, false);
            object value = key != null ? key.GetValue("Extension", null) : null;
            return value != null ? value.ToString() : string.Empty;
        }
        /// <summary>
        /// Splits an id path into parent folder and name: /docs/report.txt gives the name
        /// report.txt and the parent /docs, and /docs/ gives the name docs and the root. An id
        /// without any slash makes Substring throw.
        /// </summary>
        private ICloudDirectoryEntry GetParentFolder(string id, ref string name)
        {
            string workId = id;
            // A trailing slash is trimmed first so folder ids split the same way as file ids.
            if (workId.EndsWith("/")) workId = workId.Substring(0,workId.Length-1);
            int pos = workId.LastIndexOf('/');
            name = workId.Substring(pos + 1);
            string parentId = workId.Substring(0, pos);
            // Repeated slashes in the parent are collapsed to match the form GetEntryId produces.
            parentId = parentId.Replace("//", "/");

            if (string.IsNullOrEmpty(parentId)) parentId = DAV_ROOT;

            return davService.GetFolder(parentId);
        }

        /// <summary>
        /// Resolves an id to an entry: the root id maps to the storage root, and anything else to a
        /// name looked up in its parent. result is &lt;okay/&gt; on success and
        /// &lt;err&gt;…&lt;/err&gt; when nothing is found or a call throws; in those cases null is
        /// returned.
        /// </summary>
        private ICloudFileSystemEntry GetEntryById(string id, ref string result)
        {
            result = RESULT_OKAY;
            ICloudFileSystemEntry found = null;
			try
			{
                string entryName = "";
                
                // The root has no parent to split off, so it is answered directly.
                if (id == DAV_ROOT )
                {
					return davService.GetRoot();
                }
                ICloudDirectoryEntry parent = GetParentFolder(id, ref entryName);
                found = davService.GetFileSystemObject(entryName, parent);
                if (found == null)
                {
                    result = "<err>Failed to get document=" + id +"</err>";
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to get document="+id, e);
                result= "<err>" + e.Message + "</err>";
                found = null;
            }
            return found;
		}

        /// <summary>
        /// Copies stream into file in 2048-byte reads and reports percent done: with fileSize
        /// 10000, 4096 bytes read gives 40.96, shown as 40. The step is set to 100 at the end, and
        /// file is flushed and closed here, so the caller must not use it afterwards.
        /// </summary>
        private void WriteContentToFile(FileStream file, Stream stream, UInt64 fileSize, UserState userState)
        {
            int bufferSize = 2048;
            int readyRead = 0;
            

            byte[] chunks = new byte[bufferSize];
            int b_recv = 0;
            float step = 0;
            do {
                readyRead = stream.Read(chunks, 0, bufferSize);
                file.Write(chunks, 0, readyRead);
                // Progress is only reported when a progress window is attached.
                if (userState != null && userState.progress != null) {
                    b_recv += readyRead;
                    step = ((float)b_recv / (float)fileSize) * 100;
                    userState.progress.SetStep((int)step);
                }
            } while (readyRead > 0);

            //set to max
            if (userState != null && userState.progress != null) {
                userState.progress.SetStep(100);
            }

            // We must make sure that the FileStream gets saved before we continue!
            file.Flush();
            file.Close();
        }

        /// <summary>
        /// Thumbnails are not offered; callers get &lt;cancelled/&gt;.
        /// </summary>
        public void GetThumbnail(string id, string localPath, ref string result)
        {
            result = STATUS_CANCELLED; //Thumbnails not supported
       }
        
        /// <summary>
        /// Downloads /.dao.meta.img, the root id plus ENCRYPT_META_FILE, and replaces
        /// encryptedFiles with its contents. The list is replaced only when the download status
        /// starts with &lt;fi; a missing file or unreadable content leaves the current list as it
        /// is.
        /// </summary>
        private void ReadEncryptedFileList()
        {
            string sourceFile = Path.GetTempFileName();

            string status = "";

            CopyDocumentToLocal(sourceFile, DAV_ROOT + ENCRYPT_META_FILE, ref status);

            if (status.StartsWith("<fi"))
            {
                try
                {
                    encryptedFiles = FileSerializer.Deserialize<List<string>>(sourceFile);
                    logger.Debug("Read encrypted file list successfully...");
                }
                catch (Exception ex)
                {
                    logger.Error("Cannot read encrypted file list\n" + ex.Message);
                }
            }
        }
        /// <summary>
        /// Re-encodes an image at the given quality into a temp file and returns its path. The
        /// encoder is picked by the MIME type of the extension. With no match, or on any error,
        /// null is returned and callers upload the original; reduction goes straight in as the
        /// quality value.
        /// </summary>
        private static string ReduceImageQuality( int reduction, FileInfo fileInfo)
        {
            try
            {
                string localPath = null;

                long quality = reduction;
                ImageCodecInfo imageEncoder = GetEncoder(MimeHelper.MimeType(fileInfo.Extension));
                if (imageEncoder != null)
                {
                    // Create an Encoder object based on the GUID

                    // for the Quality parameter category.
                    localPath = Path.GetTempFileName();
                    Bitmap image = new Bitmap(fileInfo.FullName);
                    System.Drawing.Imaging.Encoder myEncoder =
                        System.Drawing.Imaging.Encoder.Quality;

                    // Create an EncoderParameters object.
                    // An EncoderParameters object has an array of EncoderParameter
                    // objects. In this case, there is only one
                    // EncoderParameter object in the array.
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);

                    // The quality is passed as a long, the type the Quality encoder parameter
                    // takes.
                    EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, quality);
                    myEncoderParameters.Param[0] = myEncoderParameter;
                    image.Save(localPath, imageEncoder, myEncoderParameters);
                    image.Dispose();
                }
                return localPath;
            }
            catch (Exception e)
            {
                logger.Error("Cannot reduce image quality, \n" + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns the first codec whose MimeType equals mimeType exactly, or null.
        /// </summary>
        private static ImageCodecInfo GetEncoder(string mimeType)
        {
            ImageCodecInfo[] codecInfos = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codecInfo in codecInfos)
            {
                if (codecInfo.MimeType == mimeType)
                {
                    return codecInfo;
                }
            }

            return null;

        }
    }
}
