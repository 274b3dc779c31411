/*
 * Exposes a Google Drive v2 account to COM clients through IMyDaoDriveService. Login authorizes,
 * creates two DriveService objects and lists the root. After that, callers list folders, upload,
 * download, rename, move, trash, translate or voice documents, and receive small XML status
 * strings (fi, fo, d, okay, cancelled or err elements) through ref parameters. Folder listings are
 * cached per folder id in folderMap; most mutating calls evict the affected folder, a background
 * task started by Login re-lists the cached tree, and Shutdown writes the map to a per-user file
 * that ReadCache loads at the next login. Encryption is tracked by a public Drive property named
 * by META_DATA_ENCRYPT, with passwords taken from entryToPasswordMap, from session-wide passwords
 * or from a dialog, and content passed through Cryptography with RijndaelManaged. The Drive
 * operations need a completed Login first, because driveService is created there.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Download;
using Google.Apis.Upload;
using Microsoft.Win32;
using cyvavo;
using NAudio.Wave;
using mitebex.Resources;
using File = Google.Apis.Drive.v2.Data.File;


namespace mitebex {
	/// <summary>
	/// Registered as a COM class with no generated class interface, so clients reach the object
	/// only through IMyDaoDriveService.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("E080B09B-5D96-4588-9E50-0CE1DD7F3ABE")]
	public class GoogleDriveService : ReferenceCountedObject, mydaodriveservice.IMyDaoDriveService {

		/// <summary>
		/// Must hold the same value as the Guid attribute on the class; the two strings have to be
		/// changed together.
		/// </summary>
		internal const string ClassId = "E080B09B-5D96-4588-9E50-0CE1DD7F3ABE";

		/// <summary>
		/// Passed as ApplicationName to both DriveService instances that Login creates.
		/// </summary>
		private const string RALVEBEX_DRIVE_RELEASE = "RalveBex Drive 2.5.3";

		public const uint PROGRESS_LIMIT = 51200;
		public const uint PROGRESS_LIMIT_DOWNLOAD = 1048576;
		/// <summary>
		/// Byte size above which UpdateDocument and CopyDocumentToRemoteInternal call
		/// ReduceImageQuality, and only when reduction is greater than 0; e.g. a 300000-byte photo
		/// with reduction 60 is re-encoded, while a 200000-byte one is sent unchanged.
		/// </summary>
		private const uint IMAGE_REDUCTION_LIMIT = 256000;
		/// <summary>
		/// Success status written into ref results; the translation and voice paths also compare
		/// the translation service's authInformation against it.
		/// </summary>
		private const string RESULT_OKAY = "<okay/>";
		/// <summary>
		/// Key of the public Drive property that flags an entry or folder as encrypted; its value
		/// is written with bool.ToString, so it is True or False, and read back with bool.Parse.
		/// </summary>
		private const string META_DATA_ENCRYPT = "encrypt";
		/// <summary>
		/// Returned when the user cancels a progress window or a dialog; Login also compares
		/// GetAbout's status with it to stop before listing.
		/// </summary>
		private const string STATUS_CANCELLED = "<cancelled/>";
		/// <summary>
		/// Milliseconds the cache refresher pauses before its first pass and around each folder it
		/// re-lists.
		/// </summary>
		private const short CACHE_REFRESH_DELAY = 2500;
		/// <summary>
		/// Uploads and downloads larger than this many bytes get a ProgressPlayer window polled for
		/// cancellation; smaller ones block on the task with no window.
		/// </summary>
		private const uint SHOW_PROGRESS_LIMIT = 256000;
		private enum CacheOperation { update, create, delete }
		private enum FileExtensionsForCopyToRemote { doc, docx, htm, html, pptx, xls, xlsx, rtf, txt }

		/// <summary>
		/// Shared by all instances; its configuration is loaded by the constructor.
		/// </summary>
		static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(GoogleDriveService));

		/// <summary>
		/// Both scopes are requested in every authorization, so the consent covers the whole Drive
		/// and not only the files this program creates.
		/// </summary>
		static readonly string[] Scopes = { DriveService.Scope.DriveFile, DriveService.Scope.Drive };

		/// <summary>
		/// One cached folder listing: Content is the d element built by GetFolderInternal, Modified
		/// is when it was built and drives the FOLDER_DELAY expiry, and Folders holds the child
		/// folder ids the refresher descends into. Marked Serializable so that Shutdown can write
		/// the whole folderMap to disk and ReadCache can load it again.
		/// </summary>
		[Serializable()]
		private class CacheItem {
			private DateTime modified;
			private string content;
			private List<string> folders;
			private DateTime modifiedRemote;
			public CacheItem(DateTime mod, DateTime modRemote, string cont, List<string> folderList) {
				modified = mod;
				content = cont;
				folders = folderList;
				modifiedRemote = modRemote;
			}
			public DateTime Modified {
				get { return modified; }
				set { modified = value; }
			}
			public DateTime ModifiedRemote {
				get { return modifiedRemote; }
				set { modifiedRemote = value; }
			}
			public string Content {
				get { return content; }
				set { content = value; }
			}
			public List<string> Folders {
				get { return folders; }
				set { folders = value; }
			}
		}
		/// <summary>
		/// Called by registration tools through ComRegisterFunction; the message is printed to the
		/// console and the exception rethrown, so registration fails instead of continuing
		/// silently.
		/// </summary>
		[ComRegisterFunction]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void Register(Type t) {
			try {
				COMHelper.RegasmRegisterLocalServer(t);
			} catch (Exception e) {
				Console.WriteLine(e.Message);
				throw e;
			}
		}

		/// <summary>
		/// Counterpart of Register for unregistration, with the same print-and-rethrow handling.
		/// </summary>
		[ComUnregisterFunction]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void Unregister(Type t) {
			try {
				COMHelper.RegasmUnregisterLocalServer(t);
			} catch (Exception e) {
				Console.WriteLine(e.Message);
				throw e;
			}
		}
		/// <summary>
		/// Set by Login; also names the cache image file, so calling Shutdown before Login writes a
		/// file named only _gdrive_f.img.
		/// </summary>
		private string user = null;
		private string password = null;
		private string proxyserver = null;
		/// <summary>
		/// driveService serves every user-triggered call, while driveServiceCache, built on the
		/// same credential, is used only when GetFolderInternal is called with useCacheConnection
		/// set, which only the refresher does.
		/// </summary>
		private DriveService driveService = null;
		private DriveService driveServiceCache = null;
		/// <summary>
		/// Folder id to cached listing, with the key root for the root folder; a
		/// ConcurrentDictionary because the refresher task and COM calls use it at the same time.
		/// ReadCache replaces the whole instance.
		/// </summary>
		private ConcurrentDictionary<string, CacheItem> folderMap = new ConcurrentDictionary<string, CacheItem>();
		private ConcurrentDictionary<string, string> entryToFolderMap = new ConcurrentDictionary<string, string>();
		/// <summary>
		/// Per-entry passwords entered in this session, kept only in memory; filled when the user
		/// does not apply a password to further files, and cleared for an entry by DeleteEntry and
		/// by the decrypting branch of ToggleEncryption.
		/// </summary>
		private ConcurrentDictionary<string, string> entryToPasswordMap = new ConcurrentDictionary<string, string>();
		/// <summary>
		/// Session-wide passwords; an empty string means none chosen. One is set once the user
		/// ticks ApplyPasswordToFurther, after which the matching dialogs are skipped. Encryption
		/// and decryption passwords are kept apart.
		/// </summary>
		private string passwordForAllEncryption = "";
		private string passwordForAllDecryption = "";

		/// <summary>
		/// Drive's alias for the user's root folder; empty folder ids are mapped to it throughout.
		/// </summary>
		private readonly string DOCS_ROOT = "root";

		private int ROOT_FOLDER_DELAY = 30;
		/// <summary>
		/// Seconds a cached listing is served before GetFolderInternal drops it and asks Drive
		/// again.
		/// </summary>
		private int FOLDER_DELAY = 20;
		/// <summary>
		/// Environment variables are expanded on each use; the folder holds client_secrets.json,
		/// the per-user cache image and the temporary files of translation and voice generation.
		/// </summary>
		private string APP_TEMP_DIR = "%AppData%\\RalveBex Drive\\";
		private string LOCAL_APP_TEMP_DIR = "%LocalAppData%\\RalveBex Drive\\";
		private string authCode = null;
		private string changeStamp = "";
		private readonly string CACHE_KEY = "$$CACHE$$";
		private bool doneProgress = false;
		private string serviceName = "Test Service";
		private string lastServerErrorMessage = "";
		private string lastServerErrorCode = "";
		private Task cacheRefresherTask = null;
		/// <summary>
		/// Copied from Login's caching argument; it gates ReadCache, the refresher task and the
		/// cache write in Shutdown.
		/// </summary>
		private bool useCacheRefresh = true;
		/// <summary>
		/// Created by the constructor and cancelled by Shutdown; its token is the only way the
		/// refresher loop stops.
		/// </summary>
		private CancellationTokenSource cacheRefresherCancelToken = null;
		/// <summary>
		/// Folders are told apart from files by this MIME type alone, in listings, deletion,
		/// renaming and moving.
		/// </summary>
		private string DRIVE_FOLDER_MIME_TYPE = "application/vnd.google-apps.folder";
		private string DRIVE_FILE_MIME_TYPE = "application/vnd.google-apps.file";
		private string DRIVE_DOCUMENT_MIME_TYPE = "application/vnd.google-apps.document";
		private string DRIVE_SPREADSHEET_MIME_TYPE = "application/vnd.google-apps.spreadsheet";
		private string DRIVE_DRAWING_MIME_TYPE = "application/vnd.google-apps.drawing";
		private string DRIVE_PRESENTATION_MIME_TYPE = "application/vnd.google-apps.presentation";
		private string DRIVE_DOCX_MIME_TYPE = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

		// constructor/destructor
		public GoogleDriveService() {
			// Reads log4net settings from the application configuration each time an instance is
			// built.
			log4net.Config.XmlConfigurator.Configure();
			logger.Debug("Google Drive Service started...");
			// An optional Language value in the current user's registry key, e.g. de-DE, sets the
			// UI culture for the strings shown later; it applies only to the thread running the
			// constructor, and a missing or empty value keeps the default.
			string language = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\RalveBex\\docs", "Language", null);
			if (language != null && language.Length > 0) {
				System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(language);
			}
			// Must exist before Login, because Login builds the refresher's TaskFactory from this
			// source's token.
			cacheRefresherCancelToken = new CancellationTokenSource();
			System.Windows.Forms.Application.EnableVisualStyles();
		}
		~GoogleDriveService() {
		}
		/// <summary>
		/// Replaces folderMap with the image Shutdown wrote, if the file is under five whole days
		/// old; TimeSpan.Days truncates, so a file 4 days 23 hours old is read and one 5 days 1
		/// hour old is deleted. A failure is logged and returns false, and because the assignment
		/// never happens the current map stays in place.
		/// </summary>
		private bool ReadCache() {
			string folderName = System.Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
			string fileName = folderName + user + "_gdrive_f.img";
			FileInfo fi = new FileInfo(fileName);
			try {
				if (fi.Exists) {

					if ((DateTime.Now-fi.LastWriteTime).Days<5) {
						folderMap = FileSerializer.Deserialize<ConcurrentDictionary<string, CacheItem>>(fileName);
						logger.Debug("Read cache successfully...");
					} else {
						fi.Delete();
					}
				}
			} catch (Exception e) {
				logger.Error("Cannot read cache image\n" + e.Message);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Cancels the refresher, gives it 200 ms to notice, then writes folderMap to the same
		/// per-user file ReadCache reads; the write happens only with caching enabled.
		/// </summary>
		public void Shutdown() {
			cacheRefresherCancelToken.Cancel();
			Thread.Sleep(200);
			if (useCacheRefresh) {
				string folderName = System.Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
				string fileName = folderName + user + "_gdrive_f.img";
				FileSerializer.Serialize(fileName, folderMap);
				logger.Debug("Cache written...");
			}
		}
		/// <summary>
		/// Authorizes, creates the services, checks the account with GetAbout and lists the root,
		/// all on loginThread, while the calling thread polls every 100 ms until that thread sets
		/// isFinished or the user cancels the progress window. status receives whatever loginStatus
		/// holds at that point: GetAbout's user element, STATUS_CANCELLED, an err element, or a
		/// partial value if the user cancelled early. An exception reaching the outer catch gives
		/// an err element instead.
		/// </summary>
		public void Login(string user, string password, string proxyserver, string name, string designation, bool caching, bool showDialog, ref string status) {
			UserCredential credential = null;
			string loginIdPath = null;
			this.user = user;
			this.password = password;
			this.proxyserver = proxyserver;
			status = "";
			string loginStatus = "";
			string rootListing = "";
			FileInfo fileInfo;
			string folderToStart = DOCS_ROOT;
			bool isFinished = false;
			useCacheRefresh = caching;

			UserState state = new UserState();
			// The progress window runs on its own thread so it stays responsive while this thread
			// blocks in the polling loop; it is stopped and aborted in finally on every path.
			ProgressPlayer progress = new ProgressPlayer(state, "RalveBex Drive", ST.ESTABLISH_LOGIN, ST.WAIT_FOR_LOGIN, "", true, 0, logger);
			Thread threadShowProgress = new Thread(progress.CreateProgress);
			threadShowProgress.Start();

			Thread loginThread = null;
			CreateOwnProjectForm dlg = new CreateOwnProjectForm();
			dlg.Show();
			try {
				// A client_secrets.json in the app data folder takes precedence; without it the
				// ClientSecrets built in LogonStatic are used.
				loginIdPath = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR) + "client_secrets.json";
				fileInfo = new FileInfo(loginIdPath);

				// Authorization failures surface as AggregateException from Wait and end the
				// thread with loginStatus set to STATUS_CANCELLED. isFinished has to be set on
				// each exit, or the polling loop below would end only by user cancellation.
				loginThread = new Thread(() => {
					if(fileInfo.Exists) {
						Task<UserCredential> t = LogonWithClientSecrets(loginIdPath);
						try {
							t.Wait();
							credential = t.Result;
						} catch(AggregateException ae) {
							logger.Error("Failed to logon", ae);
							loginStatus = STATUS_CANCELLED;
							isFinished = true;
							return;
						}
					} else {
						Task<UserCredential> t = LogonStatic();
						try {
							t.Wait();
							credential = t.Result;
						} catch(AggregateException ae) {
							logger.Error("Failed to logon", ae);
							loginStatus = STATUS_CANCELLED;
							isFinished = true;
							return;
						}
					}

					driveService = new DriveService(new Google.Apis.Services.BaseClientService.Initializer() {
						HttpClientInitializer = credential,
						ApplicationName = RALVEBEX_DRIVE_RELEASE
					});
					driveServiceCache = new DriveService(new Google.Apis.Services.BaseClientService.Initializer() {
						HttpClientInitializer = credential,
						ApplicationName = RALVEBEX_DRIVE_RELEASE
					});

					// GetAbout fills loginStatus in place; on cancellation nothing else runs,
					// otherwise the cache image is read and the root listing built, and
					// rootListing later decides whether the refresher starts.
					GetAbout(ref loginStatus);
					if(loginStatus == STATUS_CANCELLED) isFinished = true;
					else {
						if(useCacheRefresh) ReadCache();
						GetRootFolder(ref rootListing);
					}
					isFinished = true;
				});
				loginThread.Start();
				// Polling keeps this COM call synchronous; state is shared with the
				// ProgressPlayer, which is where isCancelled comes from.
				while(!state.isCancelled && !isFinished) {
					Thread.Sleep(100);
				}
				status = loginStatus;
				// The refresher starts only with caching on, no cancellation, and a successful
				// root listing, recognised by its leading d element rather than an err element.
				if(!state.isCancelled && useCacheRefresh && rootListing.StartsWith("<d>")) {
					// The TaskFactory is passed as the task's state object so the lambda can read
					// the cancellation token back from it.
					TaskFactory taskFactory = new TaskFactory(cacheRefresherCancelToken.Token);
					cacheRefresherTask = taskFactory.StartNew((factory) => {
						CancellationToken ct = (factory as TaskFactory).CancellationToken;
						// Throws OperationCanceledException if Shutdown cancels during the first
						// pause, which ends the task.
						Task.Delay(CACHE_REFRESH_DELAY).Wait(ct);
						// Walks the cached tree from root again and again until cancelled;
						// folderToStart stays root for every pass.
						while(true) {
							if(ct.IsCancellationRequested) return;
							ThrRefreshCachedFolderMap(ref folderToStart, ref ct);
						}
					}
					, taskFactory, TaskCreationOptions.LongRunning);
				}

			} catch (Exception e) {
				logger.Fatal("Failed to login " + user + " proxy=" + proxyserver, e);
				status = "<err>" + e.Message + "</err>";
			} finally {
				// Abort ends a login thread still blocked in authorization when the user
				// cancelled; the progress window is torn down on every path.
				if(loginThread != null) loginThread.Abort();
				progress.Stop();
				threadShowProgress.Abort();
			}
		}

		/// <summary>
		/// Runs synchronously despite being async: .Result blocks inside the method, so the
		/// returned task is already complete. Both logon methods use the same user key "user" with
		/// the broker.
		/// </summary>
		private async Task<UserCredential> LogonStatic() {

			ClientSecrets clientSecrets = new ClientSecrets { ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com", ClientSecret = "YOUR_CLIENT_SECRET" };
			return GoogleWebAuthorizationBroker.AuthorizeAsync( clientSecrets, Scopes, "user", CancellationToken.None ).Result;

		}
		/// <summary>
		/// Authorizes with the client secrets stored in the given file.
		/// </summary>
		/// <param name="loginIdPath"></param>
		private async Task<UserCredential> LogonWithClientSecrets(string loginIdPath) {
			
				// GoogleClientSecrets.Load reads the JSON from the open stream, and because
				// .Result blocks inside the using block, the stream stays open until authorization
				// has finished.
				using (var stream = new FileStream(loginIdPath, FileMode.Open, FileAccess.Read)) {
					UserCredential credential =
						GoogleWebAuthorizationBroker.AuthorizeAsync(
						GoogleClientSecrets.Load(stream).Secrets,
						Scopes,
						"user",
						CancellationToken.None).Result;
					return credential;
				}
			
		}
		/// <summary>
		/// Depth-first re-listing of the cached tree. For each child id recorded in the folder's
		/// CacheItem, it calls GetFolderInternal on the cache connection, which rebuilds that
		/// child's entry and its Folders list, then recurses into the child. Cancellation is
		/// checked before each step. cacheRefresherTask is the task running this code, so Wait on
		/// it cannot return early; each call acts as a CACHE_REFRESH_DELAY pause that throws
		/// OperationCanceledException once ct is cancelled.
		/// </summary>
		private void ThrRefreshCachedFolderMap(ref string folderId, ref CancellationToken ct) {
			if(ct.IsCancellationRequested) return;
			// The indexer requires folderId to be in folderMap at this moment; root comes from
			// Login's listing and children from GetFolderInternal in the loop below.
			CacheItem c = folderMap[folderId];
			List<string> childFolders = c.Folders;
			// A folder without recorded children costs one pause, then the caller moves on to its
			// next sibling.
			if(childFolders == null || ct.IsCancellationRequested) {
				cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);
				return;
			}
			string r = "";
			foreach(var f in childFolders) {
				string folder = f;
				if(ct.IsCancellationRequested) return;
				logger.Debug("Cache: Start refreshing folder=" + folder);
				// Cached entries younger than FOLDER_DELAY are returned unchanged, so only expired
				// listings cause a Drive request here; the result string r is discarded.
				GetFolderInternal(folder, "", true, ref r);
				if(ct.IsCancellationRequested) break;
				cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);
				ThrRefreshCachedFolderMap(ref folder, ref ct);
				cacheRefresherTask.Wait(CACHE_REFRESH_DELAY, ct);
				logger.Debug("Cache: End refreshing folder=" + folder);
			}
		}
		public void GetProfile(ref string quota, ref string rights) {
		}
		/// <summary>
		/// Builds a user element with name, quotaBytesUsed, rootFolderId and auth attributes into
		/// status and returns it. Authentication and thread-abort failures give STATUS_CANCELLED,
		/// and an unresolvable host name returns an err element at once. Any other error is retried
		/// immediately until retries++ &gt; 3 holds; counting from 0, that is the fifth failure,
		/// after which the method sleeps 150 ms and returns an err element.
		/// </summary>
		private string GetAbout(ref string status) {
			status = "<user ";
			int retries = 0;
			for(; ; ) {
				try {
					About about = driveService.About.Get().Execute();
					status += "name=\"" + about.Name + "\" ";
					status += "quotaBytesUsed=\"" + about.QuotaBytesUsed + "\" ";
					status += "rootFolderId=\"" + about.RootFolderId + "\" ";
					status += "auth=\"" + authCode + "\">";
					status += "</user>";
					return status;
				} catch(System.Threading.ThreadAbortException e) {
					status = STATUS_CANCELLED;
					return status;
				} catch(System.Security.Authentication.AuthenticationException e) {
					status = STATUS_CANCELLED;
					return status;
				} catch (Exception e) {
					if(e.Message.StartsWith("The remote name could not be resolved")) {
						status = "<err>" + e.Message + "</err>";
						return status;
					}
					if(retries++>3) {
						System.Threading.Thread.Sleep(150);
						logger.Fatal("Failed to get about", e);
						status = "<err>"+e.Message+"</err>";
						return status; 
					}
				}
			}
		}

		private bool ReLogin() {
			return true;
		}
		/// <summary>
		/// Foreground entry point: GetFolderInternal on driveService.
		/// </summary>
		public void GetFolder(string folderId, string folderPath, ref string result) {
			GetFolderInternal(folderId, folderPath, false, ref result);
		}
		/// <summary>
		/// Returns a d element holding one fo or fi element per child, with id, t, ro, for, sz, cr,
		/// uri and up attributes; cr and up are local times formatted yyyyMMddHHmmss. A listing
		/// younger than FOLDER_DELAY seconds is returned from folderMap; an older one is evicted
		/// and rebuilt. All result pages are collected before the XML is built. The new listing and
		/// its child folder ids are then stored, and any failure yields an err element without
		/// caching anything.
		/// </summary>
		private void GetFolderInternal(string folderId, string folderPath, bool useCacheConnection, ref string result) {
			if(folderId.Length == 0) {
				folderId = DOCS_ROOT;
			}

			DateTime start = DateTime.Now;
			CacheItem c;
			if(folderMap.TryGetValue(folderId, out c)) {
				TimeSpan ts = DateTime.Now - c.Modified;
				// With FOLDER_DELAY at 20, a listing built 15 s ago is served from memory, while
				// one built 25 s ago is removed and requested again.
				if(ts.TotalSeconds < FOLDER_DELAY) {
					result = c.Content;
					logger.Debug("From CACHE " + folderPath + " id=" + folderId);
					return;
				} else {
					RemoveCacheEntry(folderId);
				}
			}
			result = "<d>";
			logger.Debug("------------------------------- directory begin -------------------------------------------------");
			string tag, itemId;
			try {
				List<string> folders = new List<string>();
				List<Google.Apis.Drive.v2.Data.File> items = new List<Google.Apis.Drive.v2.Data.File>();
				FilesResource.ListRequest request = null;
				if(useCacheConnection)
					request = driveServiceCache.Files.List();
				else
					request = driveService.Files.List();

				request.Q = "'" + folderId + "' in parents and trashed = false and hidden = false";
				
				// Paging loop: an empty NextPageToken marks the last page. A failing page is
				// rethrown to the outer catch, so a partial listing is never cached.
				do {
					try {
						FileList children = request.Execute();
						items.AddRange(children.Items);
						request.PageToken = children.NextPageToken;
					} catch (Exception e) {
						logger.Error("Gog Drive failure", e);
						request.PageToken = null;
						throw e;
					}
				} while (!String.IsNullOrEmpty(request.PageToken));
				if(items.Count > 0) {
					logger.Debug("\n");
					logger.Debug("Listing content of folder=" + folderPath + " id=" + folderId);
					bool isFile;
					foreach(var item in items) {
						isFile = true;
						itemId = item.Id;
						// Only the folder MIME type produces an fo element; every other item,
						// Google-native documents included, becomes an fi element.
						if(item.MimeType == DRIVE_FOLDER_MIME_TYPE) {
							//must be folder
							result += "<fo ";
							tag = "</fo>";
							folders.Add(itemId);
							isFile = false;
						} else {
							result += "<fi ";
							tag = "</fi>";
						}
						result += "id=\"" + itemId + "\" ";
						if(isFile) {
							// FileInfo is used here only to split the extension off the title.
							FileInfo fi = new FileInfo(item.Title);
							// Titles without an extension get one for the local side: first from
							// MapGMimeTypeToExt, then from the Windows MIME registry, and .docx as
							// a last resort; e.g. a Google spreadsheet titled Budget is listed as
							// Budget.xlsx. Only the listed title changes, not the Drive entry.
							if(fi.Extension == "") {
								String ext = MapGMimeTypeToExt(item.MimeType);
								if(ext == "") {
									ext = GetDefaultExtension(item.MimeType);
									if(ext == "") ext = ".docx";
								}
								result += "t=\"" + item.Title + ext + "\" ";
							} else {
								result += "t=\"" + item.Title + "\" ";
								// th set to true marks image types for GetThumbnail. Titles that
								// received an extension above never get it.
								if(SupportThumbnail(fi.Extension)) {
									result += "th=\"true\" ";
								}
							}
						} else {
							result += "t=\"" + item.Title + "\" ";
						}
						// ro is filled from item.Editable.
						result += "ro=\"" + item.Editable + "\" ";
						result += "for=\"" + item.MimeType + "\" ";
						// A null FileSize, as Google-native documents have, concatenates as an
						// empty string.
						result += "sz=\"" + item.FileSize + "\" ";
						// .Value on a missing CreatedDate or ModifiedDate throws, which turns the
						// whole listing into an err element.
						DateTime updateTime = item.CreatedDate.Value.ToLocalTime();
						result += "cr=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\" ";
						// PrepareUrl escapes & so the link is valid inside the attribute.
						result += "uri=\"" + PrepareUrl(item.AlternateLink) + "\" ";
						updateTime = item.ModifiedDate.Value.ToLocalTime();
						result += "up=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\">";
						result += tag;

						logger.Debug("\tfolderItem=" + item.Title + " " + updateTime.ToString("yyyy.MM.dd HH:mm:ss"));
					}
				}
				result += "</d>";
				logger.Debug("------------------------------- directory end -------------------------------------------------");
				// The old entry is removed under its lock in RemoveCacheEntry before the new item
				// is stored, so readers see either the old or the new listing.
				if(folderMap.ContainsKey(folderId)) RemoveCacheEntry(folderId);
				// Both times are stamped now; Folders lets the refresher descend into this
				// folder's subfolders.
				CacheItem cacheItem = new CacheItem(DateTime.Now, DateTime.Now, result, folders);
				folderMap.AddOrUpdate(folderId, cacheItem, (key, oldValue) => cacheItem);

				TimeSpan processTimeSpan = DateTime.Now - start;
				logger.Info("Read " + folderPath + " in " + processTimeSpan.TotalSeconds +" sec ("+folderId+")");
				logger.Debug("folder=" + result);
			} catch (Exception e) {
				logger.Fatal("Failed to get " + folderPath + " id=" + folderId, e);
				result = "<err>Failed to get " + folderPath + " id=" + folderId + "</err>";
			}
			logger.Debug("Finished reading folder id=" + folderId);
		}
		/// <summary>
		/// Goes through the foreground path, so the result is also cached under the key root.
		/// </summary>
		public void GetRootFolder(ref string result) {

			GetFolder(DOCS_ROOT, "/", ref result);
		}
		/// <summary>
		/// &amp; is replaced first so the ampersands of the entities inserted afterwards are not
		/// escaped again; e.g. a&lt;b &amp; c becomes a&amp;lt;b &amp;amp; c.
		/// </summary>
		private string XMLEncode(string value) {
			return value.Replace("&", "&amp;").Replace("'", "&apos;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
		}
		/// <summary>
		/// Uploads localPath as a new revision of fileId and returns an fi element with id, uri,
		/// up, encr and for, or file_too_large, STATUS_CANCELLED or an err element. It checks the
		/// size limit, may re-encode a large image, decides whether to encrypt, writes a temp copy
		/// through Cryptography if so, and sends it with a resumable upload. The stream and temp
		/// files are released in finally. The returned id can differ from fileId when an encrypted
		/// upload replaces the entry.
		/// </summary>
		public void UpdateDocument(string localPath, string fileId, bool encrypted, int reduction, ref string result) {
			string createFormat = "";
			string parentId = "";
			string googleCreateFormat = "";
			string password = "";
			string reducedFile = null;
			logger.Debug("Updating file=" + localPath + " fileId=" + fileId);
			if(fileId == "") {
				logger.Error("Cannot update id missing");
				result = "<err>Document Id missing</err>";
				return;
			}
			if(!System.IO.File.Exists(localPath)) {
				result = "<err>File not existing</err>";
				return;
			}
			FileInfo fi = new FileInfo(localPath);
			// Limits depend on the extension; see CheckMaxUploadSize.
			if(!CheckMaxUploadSize(fi.Extension, fi.Length)) {
				result = "<file_too_large/>";
				return;
			}
			if(reduction > 0 && fi.Length > IMAGE_REDUCTION_LIMIT) {
				// reducedFile stays null when no encoder matches the extension or re-encoding
				// fails, and the original file is sent instead.
				reducedFile = ReduceImageQuality(reduction, fi);
			}

			// createFormat becomes the MIME type the upload is labelled with; convert is
			// MapExportFormat's verdict on whether Drive should convert the upload.
			bool convert = MimeHelper.MapExportFormat(fi.Extension, ref createFormat, ref googleCreateFormat);
			result = "<fi ";
			Stream myfileStream = null;
			bool isEncrypted = false;
			string encryptedFile = "";
			try {
				string entryStatus = "";
				File body = GetEntryById(fileId, ref entryStatus);
				if(body == null) {
					result = "<err>File not existing on remote site</err>";
					logger.Fatal("Getting file object on gog side failed, fileId=" + fileId);
					return;
				}
				string currentParentId = GetParentId(body);
				FormSetPassword pwForm = null;
				// Password lookup order: a password remembered for this entry; then, if the entry
				// or its non-root parent is flagged, the session-wide encryption password; and
				// only then a dialog. Cancelling the dialog uploads plain content.
				if(entryToPasswordMap.ContainsKey(fileId)) {
					password = entryToPasswordMap[fileId];
					isEncrypted = true;
				} else {
					// VerifyEncryption also copies an encrypted parent's flag onto this entry.
					bool wantToBeEncrypted = VerifyEncryption(fileId, currentParentId);
					if(wantToBeEncrypted) {
						if(passwordForAllEncryption.Length > 0) {
							password = passwordForAllEncryption;
							isEncrypted = true;
						} else {
							pwForm = new FormSetPassword(localPath, null, true);
							Application.Run(pwForm);
							if(!pwForm.Cancelled) {
								isEncrypted = true;
								if(pwForm.ApplyPasswordToFurther)
									passwordForAllEncryption = pwForm.Password;
								else {
									entryToPasswordMap.AddOrUpdate(fileId, pwForm.Password, (key, oldValue) => pwForm.Password);
								}
								password = pwForm.Password;
							}
						}
					}
				}


				if(isEncrypted) {
					// Cipher text must not be converted by Drive, so conversion is switched off.
					convert = false;
					// GetTempFileName creates an empty file that receives the cipher output; it is
					// deleted in finally.
					encryptedFile = System.IO.Path.GetTempFileName();
					string selectedFile = localPath;
					// When a reduced image exists, it is what gets encrypted.
					if(reducedFile != null) selectedFile = reducedFile;
					using(FileStream input = new System.IO.FileStream(selectedFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
						using(Stream output = System.IO.File.OpenWrite(encryptedFile)) {
							Cryptography.EncryptStream<RijndaelManaged>(input, output, password, ref entryStatus);
						}
					}
					myfileStream = System.IO.File.OpenRead(encryptedFile);
				} else {
					if(reducedFile == null)
						myfileStream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
					else
						myfileStream = new System.IO.FileStream(reducedFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				}
				// A zero-length stream is replaced by a single space byte, so the upload always
				// carries at least one byte.
				if(myfileStream.Length == 0) {
					myfileStream.Close();
					myfileStream = new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes(" "));
					logger.Warn("Copy document to remote, empty document found");
				}
				// For encrypted content whose remote MIME type differs from createFormat, the old
				// entry is trashed and a new one is inserted with the same title and parent, typed
				// createFormat, flagged encrypted and re-read. From here on, fileId names the new
				// entry.
				if(isEncrypted && body.MimeType != createFormat) {
					// proper MimeType
					// create a destination Document to get new document format
					string title = body.Title;
					entryStatus = "";
					parentId = GetParentId(body);
					// DeleteEntry moves the old entry to the trash and evicts its parent's
					// listing.
					DeleteEntry(fileId, ref entryStatus);
					body = new File();
					body.Title = title;
					body.Description = title;
					body.MimeType = createFormat;
					if(!string.IsNullOrEmpty(parentId)) {
						body.Parents = new List<ParentReference>() { new ParentReference() { Id = parentId } };
					}
					FilesResource.InsertRequest r = driveService.Files.Insert(body);
					r.Convert = false;
					body = r.Execute();
					fileId = body.Id;
					AddFileEa(fileId, META_DATA_ENCRYPT, true.ToString());
					body = GetEntryById(fileId, ref entryStatus);
				} else if(body.MimeType != createFormat && !isEncrypted) {
					// save as original Format
					logger.Debug("Different mime types local=" + createFormat + " remote=" + body.MimeType);
					// Plain uploads simply relabel the existing entry with the local MIME type
					// before sending.
					body.MimeType = createFormat;
				}
				FilesResource.UpdateMediaUpload uReq = driveService.Files.Update(body, fileId, myfileStream, body.MimeType);
				// Each update is kept as a new revision, and because SetModifiedDate is true, the
				// entry's modified date becomes the local time taken here.
				uReq.NewRevision = true;
				uReq.Convert = convert;
				DateTime now = DateTime.Now;
				body.ModifiedDate = now;
				uReq.SetModifiedDate = true;
				logger.Info("START_UPDATE_REMOTE: FILE=" + fi.Name + " MIME=" + body.MimeType + "UPDATETIME=" + now.ToString());

				UserState state = new UserState();
				ProgressPlayer progress = null;
				Thread threadShowProgress = null;

				// The window decision uses the original file's length, while the progress total is
				// the stream length, which differs for reduced or encrypted copies. Uploads are
				// then sent in 524288-byte chunks.
				if(fi.Length > SHOW_PROGRESS_LIMIT) {
					progress = new ProgressPlayer(state, ST.UPDATING, fi.Name, ST.FROM+StringUtil.TruncateFileName(localPath,50), "", false, myfileStream.Length, logger);
					uReq.ChunkSize = 524288;
					uReq.ProgressChanged += progress.UploadProgressChanged;
					uReq.ResponseReceived += progress.ResponseReceived;
				}

				CancellationTokenSource cancelToken = new CancellationTokenSource();

				// The upload runs asynchronously so this thread can poll for cancellation every
				// 250 ms; without a window it simply waits for the task.
				Task<IUploadProgress> uploadTask = uReq.UploadAsync(cancelToken.Token);

				if(progress != null) {
					threadShowProgress = new Thread(progress.CreateProgress);
					threadShowProgress.Start();
					while(!uploadTask.IsCompleted) {
						uploadTask.Wait(250);
						if(state.isCancelled) {
							cancelToken.Cancel();
							break;
						}
					}
					progress.Stop();
					threadShowProgress.Abort();
				} else {
					uploadTask.Wait();
				}
				if(state.isCancelled) {
					logger.Warn("Cancelled copy file to *REMOTE*, folder " + parentId, uploadTask.Exception);
					result = STATUS_CANCELLED;
					return;
				}
				// A faulted task is reported as an err element carrying the aggregate exception's
				// message.
				if(uploadTask.Exception != null) {
					logger.Fatal("Failed to copy file to *REMOTE*, folder " + parentId, uploadTask.Exception);
					result = "<err>" + uploadTask.Exception.Message + "</err>";
					return;
				}

				// ResponseBody is the Drive file after the upload; the XML is built from it, so id
				// reflects any replacement made above.
				File fileCreated = uReq.ResponseBody;
				logger.Info("END_UPDATE_REMOTE: FILE=" + fi.Name + " MIME=" + fileCreated.MimeType );
				fileId = fileCreated.Id;
				result += "id=\"" + fileCreated.Id + "\" ";
				result += "uri=\"" + PrepareUrl(fileCreated.AlternateLink) + "\" ";
				DateTime updateTime = fileCreated.ModifiedDate.Value.ToLocalTime();
				result += "up=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\" ";
				result += "encr=\"" + (isEncrypted?"1":"0") + "\" ";
				result += "for=\"" + fileCreated.MimeType + "\">";
				result += "</fi>";
				if(fileCreated.MimeType != createFormat) {
					logger.Debug("MimeType different after creation, file=" + fi.Name + " google=" + fileCreated.MimeType + " self=" + createFormat);
				}
				System.Threading.Thread.Sleep(100);

				// The parent's listing is evicted so the next GetFolder shows the new modified
				// date.
				parentId = GetParentId(fileCreated);

				RefreshFolder(parentId);
				logger.Debug("Copied to REMOTE file=" + fi.Name + " result=" + result);
				return;
			} catch(Exception e) {
				logger.Fatal("Failed to update file to *REMOTE*, folder " + parentId, e);
				result = "<err>" + e.Message + "</err>";
			} finally {
				if(myfileStream != null) {
					myfileStream.Close();
				}
				if(isEncrypted && encryptedFile.Length > 0) {
					System.IO.File.Delete(encryptedFile);
				}
				if(reducedFile != null) {
					System.IO.File.Delete(reducedFile);
				}
			}
		}
		/// <summary>
		/// COM entry point: uploads a new file into parentFolderId under its own name, with no OCR
		/// and no forced extension.
		/// </summary>
		public void CopyDocumentToRemote( string localPath, string parentFolderId, bool encrypted, int reduction, ref string result ) {
			CopyDocumentToRemoteInternal( localPath, parentFolderId, null, null, false, encrypted, reduction, ref result );
		}
		/// <summary>
		/// Inserts localPath as a new Drive file in parentFolderId and returns an fi element with
		/// id, uri, up, encr and for. alternateFileName overrides the title, forcedFileExtension
		/// overrides the extension that selects the MIME type, and doOCR becomes Drive's Ocr flag.
		/// Empty local files are created through CreateFile instead. When encryption is requested,
		/// the content is sent as a password-encrypted temp copy; a cancelled dialog uploads plain
		/// content and reports encr as 0.
		/// </summary>
		private void CopyDocumentToRemoteInternal( string localPath, string parentFolderId, string alternateFileName, string forcedFileExtension, bool doOCR, bool encrypted, int reduction, ref string result ) {
			string createFormat = "";
			string fileId;
			string folderId = parentFolderId;

			logger.Debug("Copying to REMOTE file=" + localPath + " FolderId=" + folderId);
			if(!System.IO.File.Exists(localPath)) {
				result = "<err>File not existing</err>";
				return;
			}
			FileInfo fi = new FileInfo(localPath);
			bool convert = false;
			if(forcedFileExtension == null || forcedFileExtension == "")
				convert = MimeHelper.MapCreateFormat(fi.Extension, ref createFormat);
			else
				convert = MimeHelper.MapCreateFormat(forcedFileExtension, ref createFormat);

			// Conversion is off for every upload through this method; MapCreateFormat is still
			// needed because it fills createFormat, the MIME type sent with the upload.
			convert = false;

			string reducedFile = null;
			if(reduction > 0 && fi.Length > IMAGE_REDUCTION_LIMIT) {
				reducedFile = ReduceImageQuality(reduction, fi);
			}
			result = "<fi ";

			// Zero-byte files never reach the upload code; CreateFile creates the entry and
			// overwrites result.
			if(fi.Length == 0) {
				CreateFile(fi.Name, folderId, encrypted, ref result);
				return;
			}

			Stream myfileStream = null;
			string encryptedFile = "";
			bool noEncrypt = false;
			string password = "";

			try {
				if(encrypted) {
					// The session-wide password is used when set; otherwise a dialog asks, and its
					// password becomes session-wide only if ApplyPasswordToFurther is ticked.
					if(passwordForAllEncryption.Length == 0) {
						FormSetPassword pwForm = new FormSetPassword(localPath, null, true);
						Application.Run(pwForm);
						if(pwForm.Cancelled) {
							noEncrypt = true;
							encrypted = false;
						} else {
							password = pwForm.Password;
							if(pwForm.ApplyPasswordToFurther) passwordForAllEncryption = pwForm.Password;
						}
					} else password = passwordForAllEncryption;
					if(!noEncrypt) {
						encryptedFile = System.IO.Path.GetTempFileName();
						string cryptoResult = "";
						string selectedFile = localPath;
						if(reducedFile != null) selectedFile = reducedFile;
						using(FileStream input = new System.IO.FileStream(selectedFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
							using(Stream output = System.IO.File.OpenWrite( encryptedFile )) {
								Cryptography.EncryptStream<RijndaelManaged>(input, output, password, ref cryptoResult);
							}
						}
						myfileStream = System.IO.File.OpenRead(encryptedFile);
						convert = false;
					}
				}
				// myfileStream is still null when no encryption took place, including after a
				// cancelled dialog.
				if (myfileStream==null) {
					if(reducedFile == null)
						myfileStream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
					else
						myfileStream = new System.IO.FileStream(reducedFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				}
				if(myfileStream.Length == 0) {
					myfileStream = new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes(" "));
					logger.Warn("Copy document to remote, empty document found");
				}
				// An empty folder id means root.
				if(folderId == "") folderId = DOCS_ROOT;
				File body = new File();
				if(alternateFileName == null || alternateFileName.Length == 0) {
					body.Title = fi.Name;
					body.Description = fi.Name;
				} else {
					body.Title = alternateFileName;
					body.Description = alternateFileName;
				}
				body.MimeType = createFormat;
				if(!String.IsNullOrEmpty(folderId)) {
					body.Parents = new List<ParentReference>() { new ParentReference() { Id = folderId } };
				}
				FilesResource.InsertMediaUpload insertRequest = driveService.Files.Insert(body, myfileStream, createFormat);
				insertRequest.Convert = convert;
				// Ocr is true only on the path from ExtractTextFromDocument.
				insertRequest.Ocr = doOCR;
				logger.Info("START_COPY_TO_REMOTE: FILE=" + fi.Name + " MIME=" + body.MimeType);

				UserState state = new UserState();
				ProgressPlayer progress = null;
				Thread threadShowProgress = null;

				if(fi.Length > SHOW_PROGRESS_LIMIT) {
					insertRequest.ChunkSize = 524288;
					progress = new ProgressPlayer(state, ST.UPDATING, fi.Name, ST.FROM+StringUtil.TruncateFileName(localPath,50), "", false, myfileStream.Length, logger);
					insertRequest.ProgressChanged += progress.UploadProgressChanged;
					insertRequest.ResponseReceived += progress.ResponseReceived;
				}

				CancellationTokenSource cancelToken = new CancellationTokenSource();

				Task<IUploadProgress> uploadTask = insertRequest.UploadAsync(cancelToken.Token);
				
				if(progress != null) {
					threadShowProgress = new Thread(progress.CreateProgress);
					threadShowProgress.Start();
					while(!uploadTask.IsCompleted) {
						uploadTask.Wait(250);
						if(state.isCancelled) {
							cancelToken.Cancel();
							break;
						}
					}
					progress.Stop();
					threadShowProgress.Abort();
				} else {
					uploadTask.Wait();
				}
				if(state.isCancelled) {
					logger.Warn("Cancelled copy file to *REMOTE*, folder " + folderId, uploadTask.Exception);
					result = STATUS_CANCELLED;
					return;
				}
				if(uploadTask.Exception != null) {
					logger.Fatal("Failed to copy file to *REMOTE*, folder " + folderId, uploadTask.Exception);
					result = "<err>" + uploadTask.Exception.Message + "</err>";
					return;
				}

				File fileCreated = insertRequest.ResponseBody;
				logger.Info("END_COPY_TO_REMOTE: FILE=" + fi.Name + " MIME=" + fileCreated.MimeType);
				fileId = fileCreated.Id;
				result += "id=\"" + fileCreated.Id + "\" ";
				result += "uri=\"" + PrepareUrl(fileCreated.AlternateLink) + "\" ";
				DateTime updateTime = fileCreated.ModifiedDate.Value.ToLocalTime();
				result += "up=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\" ";
				result += "encr=\"" + (encrypted?"1":"0") + "\" ";
				result += "for=\"" + fileCreated.MimeType + "\">";
				result += "</fi>";
				if(fileCreated.MimeType != createFormat) {
					logger.Debug("MimeType different after creation, file=" + fi.Name + " google=" + fileCreated.MimeType + " self=" + createFormat);
				}
				// Evicts the listing under the caller's folder id; RemoveCacheEntry maps an empty
				// id to root.
				RemoveCacheEntry(parentFolderId);
				// A per-file password is remembered only when no session-wide one exists, and the
				// entry is flagged so later downloads know to decrypt.
				if(encrypted && !noEncrypt) {
					if(passwordForAllEncryption.Length == 0) {
						entryToPasswordMap.AddOrUpdate(fileId, password, (key, oldValue) => password);
					}
					AddFileEa(fileId, META_DATA_ENCRYPT, true.ToString());
				}
				logger.Debug("Copied to REMOTE file=" + fi.Name + " result=" + result);
				return;
			} catch (Exception e) {
				logger.Fatal("Failed to copy file to *REMOTE*, folder " + folderId, e);
				result = "<err>" + e.Message + "</err>";
			} finally {
				if(myfileStream != null) myfileStream.Close();
				if(encryptedFile.Length > 0) {
					System.IO.File.Delete(encryptedFile);
				}
				if(reducedFile != null) {
					System.IO.File.Delete(reducedFile);
				}
			}
		}
		/// <summary>
		/// Exports entryId as plain text and decrypts it when a password is found. It then
		/// translates the text in 4000-character pieces into numbered temp files, joins them,
		/// copies the result next to localPath as the file name plus _language.txt, and opens it
		/// with its associated program. result stays RESULT_OKAY on success. Failures give an err
		/// element, and several of them also set lastServerErrorMessage for GetLastServerError.
		/// </summary>
		public void TranslateDocument(string localPath, string entryId, string folderId, string language, ref string result) {
			string entryStatus = "";
			result = RESULT_OKAY;
			string piece;
			FileInfo fi = null;
			try {
				File file = GetEntryById(entryId, ref entryStatus);
				if(file != null) {
					string pathBase = System.Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
					// Colons and slashes are removed because the timestamp string becomes part of a Windows
					// file name.
					string uniqueKey = DateTime.Now.ToString().Replace(":", "").Replace("/", "");
					// Temp names join title, timestamp key and suffix; e.g. a title Notes.docx
					// gives cached content Notes.docx__key__.txt and pieces Notes.docx_key_0.txt,
					// Notes.docx_key_1.txt and so on.
					string titleName = Path.GetFileName(file.Title);
					string cachedContentFile = pathBase + titleName + "__" + uniqueKey + "__.txt";
					string translatedFileBase = pathBase + titleName + "_" + uniqueKey;
					fi = new FileInfo(file.Title);
					string fileNameBase = Path.GetFileNameWithoutExtension(fi.Name);
					// Forcing text/plain makes GetDocumentContent use that export link; an entry
					// without one falls back to its download URL, and only the absence of any URL
					// returns false.
					if(!GetDocumentContent(file, cachedContentFile, "text/plain", ref entryStatus)) {
						result = "<err>Only documents can be used supporting text export, please try to extract the text first in a separate text file</err>";
						lastServerErrorMessage = "Only documents can be used supporting text export, please try to extract the text first in a separate text file";
						return;
					}
					string hasEncrVal = "";
					string password = "";
					bool passwordOkay = false;


					FormGetPassword pwForm = null;
					// A password remembered for the entry comes first; then, if the entry is
					// flagged True, the session-wide decryption password or a dialog. Without a
					// password, the downloaded text is used as is.
					if(entryToPasswordMap.ContainsKey(entryId)) {
						password = entryToPasswordMap[entryId];
						passwordOkay = true;
					} else {
						if(HasFileEa(entryId, META_DATA_ENCRYPT, ref hasEncrVal)) {
							if(bool.Parse(hasEncrVal)) {
								if(passwordForAllDecryption.Length > 0) {
									password = passwordForAllDecryption;
									passwordOkay = true;
								} else {
									pwForm = new FormGetPassword(cachedContentFile, null, true);
									System.Windows.Forms.Application.Run(pwForm);
									if(!pwForm.Cancelled) {
										passwordOkay = true;
										if(pwForm.ApplyPasswordToFurther)
											passwordForAllDecryption = pwForm.Password;
										else {
											entryToPasswordMap.AddOrUpdate(entryId, pwForm.Password, (key, oldValue) => pwForm.Password);
										}
										password = pwForm.Password;
									}
								}
							}
						}
					}
					if(passwordOkay) {
						// Decryption goes to a temp file that is then copied back over the cached
						// content file, so the reading code below always uses one path.
						string decryptedFile = System.IO.Path.GetTempFileName();

						using(FileStream output = new System.IO.FileStream(decryptedFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
							using(FileStream input = new System.IO.FileStream(cachedContentFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
								Cryptography.DecryptStream<RijndaelManaged>(input, output, password, ref entryStatus);
							}
						}
						
						using(FileStream output = new System.IO.FileStream(cachedContentFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
							using(FileStream input = new System.IO.FileStream(decryptedFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
								input.CopyTo(output);
							}
						}
					}

					StringBuilder sb = new StringBuilder();
					char[] buffer = new char[4000];
					// numRead starts at the buffer length so the loop is entered; at end of file
					// Read returns 0, piece is empty, continue skips it, and the loop condition
					// ends the loop.
					int numRead = buffer.Length;
					List<string> listOfTransFiles = new List<string>();
					fi = new FileInfo(cachedContentFile);

					string authInformation = "";
					using(StreamReader sr = new StreamReader(cachedContentFile)) {
						int outputCounter = 0;
						string accessToken = MSTranslateService.MSTLogon(ref authInformation);
						if(authInformation != RESULT_OKAY) {
							logger.Error("Failed to translate file " + localPath + " error="+authInformation);
							result = "<err>failed to call translation service</err>";
							return;
						}
						while(numRead > 0) {
							numRead = sr.Read(buffer, 0, 4000);
							sb.Append(buffer, 0, numRead);
							piece = sb.ToString();
							// A piece starting with a NUL character stops reading.
							if(piece.StartsWith("\0", StringComparison.Ordinal)) {
								break;
							}
							// A whitespace-only piece is not cleared from the StringBuilder, so it
							// is sent together with the next read; e.g. 4000 spaces followed by
							// 4000 characters of text go out as one 8000-character piece.
							if(piece == "" || piece.Trim() == "") continue;

							sb.Remove(0, sb.Length);
							string translatedFileName = (translatedFileBase + "_" + outputCounter.ToString() + ".txt");
							// On a translation error, the error text is written in place of that
							// piece, so the joined file shows which parts failed.
							string translatedValue = MSTranslateService.MSTTranslate(accessToken, piece, null, language, ref authInformation);
							if(authInformation != RESULT_OKAY) {
								translatedValue = authInformation;
							}

							using(StreamWriter writer = new StreamWriter(translatedFileName)) {
								writer.Write(translatedValue);
							}
							logger.Debug("Translated " + piece + " in lang=" + language);

							listOfTransFiles.Add(translatedFileName);
							outputCounter++;
							System.Threading.Thread.Sleep(100);
						}
					}
					string[] inputFiles = listOfTransFiles.ToArray();
					// Pieces are joined in list order, which is reading order.
					string outFileName = translatedFileBase + "_" + language + ".txt";
					using(FileStream output = System.IO.File.Create(outFileName)) {
						AppendFiles(inputFiles, output);
					}
					FileInfo outFileInfo = new FileInfo(localPath);
					string targetFileBase = outFileInfo.DirectoryName;
					if(!targetFileBase.EndsWith("\\")) targetFileBase += "\\";
					targetFileBase += fileNameBase+"_" + language;
					string targetFileName = targetFileBase + ".txt";
					int cnt = 0;
					// Avoids overwriting: if Notes_fr.txt exists, Notes_fr.1.txt, Notes_fr.2.txt
					// and so on are tried. The loop stops after the name .9999 is assigned without
					// checking it, and File.Copy overwrites it.
					while(cnt++ < 9999) {
						if(System.IO.File.Exists(targetFileName)) {
							targetFileName = targetFileBase + "." + cnt.ToString() + ".txt";
						} else {
							break;
						}

					}
					logger.Info("Translated file " + targetFileName);
					System.IO.File.Copy(outFileName, targetFileName, true);
					DeleteFiles(inputFiles);
					// Opens the result with the program registered for .txt files.
					System.Diagnostics.Process.Start(targetFileName);
				} else {
					logger.Error("Cannot translate document id=" + entryId + " not found.");
					result = "<err>Document is not existing</err>";
					lastServerErrorMessage = "Document is not existing.";
					return;
				}
			} catch(Exception e) {
				logger.Fatal("Cannot translate document id=" + entryId + " not found.", e);
				result = "<err>"+e.Message+"</err>";
				return;
			}
			return;
		}
		/// <summary>
		/// Variant of TranslateDocument that accepts only Google Docs documents and fetches the
		/// text itself. The download URL, or else the text/plain export link, is requested with an
		/// HttpWebRequest, and the response is written to the cached content file. From the
		/// password lookup on, the steps match TranslateDocument.
		/// </summary>
		public void TranslateDocument_org(string localPath, string entryId, string folderId, string language, ref string result) {
			string entryStatus = "";
			result = RESULT_OKAY;

			string piece;
			FileInfo fi = null;
			try {
				File file = GetEntryById(entryId, ref entryStatus);
				if(file != null) {
					if(file.MimeType != DRIVE_DOCUMENT_MIME_TYPE) {
						result = "<err>Only documents will be supported, please try to extract the text first</err>";
						lastServerErrorMessage = "Only documents will be supported, please try to extract the text first.";
						return;
					}
					string pathBase = System.Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
					string uniqueKey = DateTime.Now.ToString().Replace(":", "");
					string titleName = Path.GetFileName(file.Title);
					string cachedContentFile = pathBase + titleName + "__" + uniqueKey + "__.txt";
					string translatedFileBase = pathBase + titleName + "_" + uniqueKey;
					fi = new FileInfo(file.Title);
					string fileNameBase = Path.GetFileNameWithoutExtension(fi.Name);
					Stream stream = null;
					string downloadUrl = file.DownloadUrl;
						if(String.IsNullOrEmpty(downloadUrl)) {
							if(file.ExportLinks.ContainsKey("text/plain"))
								downloadUrl = file.ExportLinks["text/plain"];
							else {
								logger.Error("Failed to get the correct export format for " + localPath);
								result = "<err>failed extract text from " + localPath + "</err>";
								return;
							}
						}

						HttpWebRequest downloadWebReq = (HttpWebRequest)WebRequest.Create(new Uri(downloadUrl));
						HttpWebResponse downloadResponse = (HttpWebResponse)downloadWebReq.GetResponse();
						if(downloadResponse.StatusCode == HttpStatusCode.OK) {
							stream = downloadResponse.GetResponseStream();
						} else {
							logger.Error("Failed to download file " + localPath + " error=" + downloadResponse.StatusDescription);
							result = "<err>failed to open file " + downloadResponse.StatusDescription + "</err>";
							return;
						}
						if(stream == null) {
							logger.Error("Failed to open file " + localPath);
							result = "<err>failed to open file " + localPath + "</err>";
							return;
						}
						System.IO.FileStream fs = System.IO.File.Create(cachedContentFile);
						stream.CopyTo(fs);
						stream.Flush();
						fs.Flush();
						stream.Close();
						fs.Close();

					string hasEncrVal = "";
					string password = "";
					bool passwordOkay = false;


					FormGetPassword pwForm = null;
					if(entryToPasswordMap.ContainsKey(entryId)) {
						password = entryToPasswordMap[entryId];
						passwordOkay = true;
					} else {
						if(HasFileEa(entryId, META_DATA_ENCRYPT, ref hasEncrVal)) {
							if(bool.Parse(hasEncrVal)) {
								if(passwordForAllDecryption.Length > 0) {
									password = passwordForAllDecryption;
									passwordOkay = true;
								} else {
									pwForm = new FormGetPassword(cachedContentFile, null, true);
									System.Windows.Forms.Application.Run(pwForm);
									if(!pwForm.Cancelled) {
										passwordOkay = true;
										if(pwForm.ApplyPasswordToFurther)
											passwordForAllDecryption = pwForm.Password;
										else {
											entryToPasswordMap.AddOrUpdate(entryId, pwForm.Password, (key, oldValue) => pwForm.Password);
										}
										password = pwForm.Password;
									}
								}
							}
						}
					}
					if(passwordOkay) {
						string decryptedFile = System.IO.Path.GetTempFileName();

						using(FileStream output = new System.IO.FileStream(decryptedFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
							using(FileStream input = new System.IO.FileStream(cachedContentFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
								Cryptography.DecryptStream<RijndaelManaged>(input, output, password, ref entryStatus);
							}
						}
						
						using(FileStream output = new System.IO.FileStream(cachedContentFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
							using(FileStream input = new System.IO.FileStream(decryptedFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
								input.CopyTo(output);
							}
						}
					}

					StringBuilder sb = new StringBuilder();
					char[] buffer = new char[4000];
					int numRead = buffer.Length;
					List<string> listOfTransFiles = new List<string>();
					fi = new FileInfo(cachedContentFile);

					string authInformation = "";
					using(StreamReader sr = new StreamReader(cachedContentFile)) {
						int outputCounter = 0;
						string accessToken = MSTranslateService.MSTLogon(ref authInformation);
						if(authInformation != RESULT_OKAY) {
							logger.Error("Failed to translate file " + localPath + " error=" + authInformation);
							result = "<err>failed to call translation service</err>";
							return;
						}
						while(numRead > 0) {
							numRead = sr.Read(buffer, 0, 4000);
							sb.Append(buffer, 0, numRead);
							piece = sb.ToString();
							if(piece.StartsWith("\0")) {
								break;
							}
							if(piece == "" || piece.Trim() == "") continue;

							sb.Remove(0, sb.Length);
							string translatedFileName = (translatedFileBase + "_" + outputCounter.ToString() + ".txt");
							string translatedValue = MSTranslateService.MSTTranslate(accessToken, piece, null, language, ref authInformation);
							if(authInformation != RESULT_OKAY) {
								translatedValue = authInformation;
							}

							using(StreamWriter writer = new StreamWriter(translatedFileName)) {
								writer.Write(translatedValue);
							}
							logger.Debug("Translated " + piece + " in lang=" + language);

							listOfTransFiles.Add(translatedFileName);
							outputCounter++;
							System.Threading.Thread.Sleep(100);
						}
					}
					string[] inputFiles = listOfTransFiles.ToArray();
					string outFileName = translatedFileBase + "_" + language + ".txt";
					using(FileStream output = System.IO.File.Create(outFileName)) {
						AppendFiles(inputFiles, output);
					}
					FileInfo outFileInfo = new FileInfo(localPath);
					string targetFileBase = outFileInfo.DirectoryName;
					if(!targetFileBase.EndsWith("\\")) targetFileBase += "\\";
					targetFileBase += fileNameBase+"_" + language;
					string targetFileName = targetFileBase + ".txt";
					int cnt = 0;
					while(cnt++ < 9999) {
						if(System.IO.File.Exists(targetFileName)) {
							targetFileName = targetFileBase + "." + cnt.ToString() + ".txt";
						} else {
							break;
						}

					}
					logger.Info("Translated file " + targetFileName);
					System.IO.File.Copy(outFileName, targetFileName, true);
					DeleteFiles(inputFiles);
					System.Diagnostics.Process.Start(targetFileName);
				} else {
					logger.Error("Cannot translate document id=" + entryId + " not found.");
					result = "<err>Document is not existing</err>";
					lastServerErrorMessage = "Document is not existing.";
					return;
				}
			} catch(Exception e) {
				logger.Fatal("Cannot translate document id=" + entryId + " not found.", e);
				result = "<err>"+e.Message+"</err>";
				return;
			}
			return;
		}
		/// <summary>
		/// Evicts one folder's cached listing; an empty id and root both evict the root listing.
		/// </summary>
		private void RefreshFolder(string folderId) {
			string newFolderId = folderId;
			if(folderId == DOCS_ROOT || folderId.Length == 0) newFolderId = DOCS_ROOT;
			RemoveCacheEntry(newFolderId);
		}
		/// <summary>
		/// Uploads a JPG, PNG, GIF or PDF with Drive's OCR flag so the text arrives as a new entry
		/// in folderId. The extension comparison is case-sensitive, so photo.JPG is rejected. The
		/// copy in the temp folder carries .docx after its name, e.g. scan.pdf becomes
		/// scan.pdf.docx, which is the Drive title, while forcedFileExtension keeps the MIME type
		/// chosen from the original extension.
		/// </summary>
		public void ExtractTextFromDocument(string localPath, string folderId, ref string result) {
			FileInfo fi = new FileInfo(localPath);
			if(fi.Extension != ".jpg" && fi.Extension != ".png" && fi.Extension != ".gif" && fi.Extension != ".pdf") {
				result = "<err>File Type is not supported</err>";
				lastServerErrorMessage = "Only documents of type JPG, PNG, GIF or PDF will be supported.";
				return;
			}
			string tempFile = Path.GetTempPath() + fi.Name + ".docx";
			System.IO.File.Copy(localPath, tempFile, true);

			CopyDocumentToRemoteInternal(tempFile, folderId, "", fi.Extension, true, false, 0, ref result);
		}
		/// <summary>
		/// Two-letter upper-case code of the default input language, e.g. EN for an English input
		/// language.
		/// </summary>
		private string GetDefaultLanguage() {
			System.Windows.Forms.InputLanguage lang = System.Windows.Forms.InputLanguage.DefaultInputLanguage;
			return lang.Culture.TwoLetterISOLanguageName.ToUpper();
		}
		/// <summary>
		/// Turns a document's text into one MP3 that is written to folder and opened. It downloads
		/// the text, decrypts it if a password is found, cleans it, and sends 1800-character pieces
		/// to MSTranslateService.MSTGenerateSpeechFile. The piece files are then joined frame by
		/// frame and copied out. Unlike translation, a failing piece aborts the whole run with an
		/// err element and lastServerErrorMessage set.
		/// </summary>
		public void ExtractVoiceFromDocument(string entryId, string folder, string language, ref string result) {
			string entryStatus = "";
			result = RESULT_OKAY;

			string piece;
			FileInfo fi = null;
			try {
				File file = GetEntryById(entryId, ref entryStatus);
				if(file != null) {
					string pathBase = System.Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
					string uniqueKey = DateTime.Now.ToString().Replace(":", "").Replace("/", "");
					string titleName = Path.GetFileName(file.Title);
					string cleanedContentFile = pathBase + titleName + "_" + uniqueKey + ".txt";
					string cachedContentFile = pathBase + titleName + "_" + uniqueKey + ".txt~";
					string speechFileBase = pathBase + titleName + "_" + uniqueKey;
					fi = new FileInfo(file.Title);
					string fileNameBase = Path.GetFileNameWithoutExtension(fi.Name);

					// Without an explicit language, a title ending in an underscore and two
					// letters supplies one: report_de.txt gives de, while report.txt or a base
					// name of three characters or fewer leaves it empty.
					if(language == "") {
						FileInfo fiLang = new FileInfo(file.Title);
						string fileNameLang = Path.GetFileNameWithoutExtension(fiLang.Name);
						if(fileNameLang.Length > 3) {
							fileNameLang = fileNameLang.Substring(fileNameLang.Length - 3);
							if(fileNameLang.StartsWith("_")) {
								language = fileNameLang.Substring(1, 2);
							}
						}
					}

					Stream stream = null;
					// The download URL comes first, and the text/plain export link is used when
					// there is none; the response body becomes the .txt~ file.
					string downloadUrl = file.DownloadUrl;
						if(String.IsNullOrEmpty(downloadUrl)) {
							if(file.ExportLinks.ContainsKey("text/plain"))
								downloadUrl = file.ExportLinks["text/plain"];
							else {
								logger.Error("Only text files will be supported, failed to get the correct export format for " + file.Title);
								result = "<err>Only text files will be supported, failed extract text from " + file.Title + "</err>";
								return;
							}
						}

						HttpWebRequest downloadWebReq = (HttpWebRequest)WebRequest.Create(new Uri(downloadUrl));
						HttpWebResponse downloadResponse = (HttpWebResponse)downloadWebReq.GetResponse();
						if(downloadResponse.StatusCode == HttpStatusCode.OK) {
							stream = downloadResponse.GetResponseStream();
						} else {
							logger.Error("Failed to extract voice from " + file.Title + " error=" + downloadResponse.StatusDescription);
							result = "<err>failed to open file " + downloadResponse.StatusDescription + "</err>";
							return;
						}
						if(stream == null) {
							logger.Error("Failed to open file " + file.Title);
							result = "<err>failed to open file " + file.Title + "</err>";
							return;
						}
						System.IO.FileStream fs = System.IO.File.Create(cachedContentFile);
						stream.CopyTo(fs);
						stream.Flush();
						fs.Flush();
						stream.Close();
						fs.Close();

					string hasEncrVal = "";
					string password = "";
					bool passwordOkay = false;


					FormGetPassword pwForm = null;
					if(entryToPasswordMap.ContainsKey(entryId)) {
						password = entryToPasswordMap[entryId];
						passwordOkay = true;
					} else {
						if(HasFileEa(entryId, META_DATA_ENCRYPT, ref hasEncrVal)) {
							if(bool.Parse(hasEncrVal)) {
								if(passwordForAllDecryption.Length > 0) {
									password = passwordForAllDecryption;
									passwordOkay = true;
								} else {
									pwForm = new FormGetPassword(cachedContentFile, null, true);
									System.Windows.Forms.Application.Run(pwForm);
									if(!pwForm.Cancelled) {
										passwordOkay = true;
										if(pwForm.ApplyPasswordToFurther)
											passwordForAllDecryption = pwForm.Password;
										else {
											entryToPasswordMap.AddOrUpdate(entryId, pwForm.Password, (key, oldValue) => pwForm.Password);
										}
										password = pwForm.Password;
									}
								}
							}
						}
					}
					if(passwordOkay) {
						string decryptedFile = System.IO.Path.GetTempFileName();

						using(FileStream output = new System.IO.FileStream(decryptedFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
							using(FileStream input = new System.IO.FileStream(cachedContentFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
								Cryptography.DecryptStream<RijndaelManaged>(input, output, password, ref entryStatus);
							}
						}
						
						using(FileStream output = new System.IO.FileStream(cachedContentFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
							using(FileStream input = new System.IO.FileStream(decryptedFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
								input.CopyTo(output);
							}
						}
					}

					// The text is cleaned in 1024-character chunks: whitespace runs become one
					// space, hyphen runs one hyphen, underscores are dropped, and the final chunk
					// is trimmed at its end; e.g. a, two line breaks, two spaces, b -- c_d becomes
					// a b - cd. Chunks are cleaned separately, so a space run split across two
					// chunks leaves two spaces.
					StreamWriter sw = new StreamWriter(cleanedContentFile);
					using(StreamReader sr = new StreamReader(cachedContentFile)) {
						char[] chunk = null;
						string cleaned;
						while(sr.Peek() >=0) {
							chunk = new char[1024];
							int read = sr.Read(chunk, 0, chunk.Length);
							cleaned = new string(chunk, 0, read);
							cleaned = Regex.Replace(cleaned, @"\r\n+", " ");
							cleaned = Regex.Replace(cleaned, @"\s+", " ");
							cleaned = Regex.Replace(cleaned, @"-+", @"-");
							piece = cleaned.Replace("_", "");
							if(sr.Peek() < 0) piece = piece.TrimEnd();
							if(piece.Length>0) {
								sw.Write(piece);
							}
							 
						}
					}
					sw.Close();

					StringBuilder sb = new StringBuilder();
					// Pieces of 1800 characters here, against 4000 for translation, with the same
					// carry-over of whitespace-only reads.
					char[] buffer = new char[1800];
					int numRead = buffer.Length;
					List<string> listOfTransFiles = new List<string>();
					fi = new FileInfo(cleanedContentFile);

					string authInformation = "";
					using(StreamReader srRead = new StreamReader(cleanedContentFile)) {
						int outputCounter = 0;
						string accessToken = MSTranslateService.MSTLogon(ref authInformation);
						if(authInformation != RESULT_OKAY) {
							logger.Error("Failed to extract voice from " + file.Title + " error=" + authInformation);
							result = "<err>failed to call extract voice service, logon failed</err>";
							lastServerErrorMessage = authInformation;
							return;
						}
						while(numRead > 0) {
							numRead = srRead.Read(buffer, 0, 1800);
							sb.Append(buffer, 0, numRead);
							piece = sb.ToString();
							if(piece.StartsWith("\0", StringComparison.Ordinal)) {
								break;
							}
							if(piece == "" || piece.Trim() == "") continue;

							sb.Remove(0, sb.Length);
							string speechPieceFile = (speechFileBase + "_" + outputCounter.ToString() + ".mp3");
							MSTranslateService.MSTGenerateSpeechFile(accessToken, piece, language, speechPieceFile, ref authInformation);
							if(authInformation != RESULT_OKAY) {
								logger.Error("Failed to extract voice from " + file.Title+", error="+authInformation);
								result = "<err>failed to call extract voice, translation service problem</err>";
								lastServerErrorMessage = authInformation;
								return;
							}

							logger.Debug("Extracted voice " + piece + " in lang=" + language);

							// Each piece is followed by 600 ms of pauses in total before the next
							// request.
							Thread.Sleep(500);
							listOfTransFiles.Add(speechPieceFile);
							outputCounter++;

							System.Threading.Thread.Sleep(100);
						}

						string[] inputFiles = listOfTransFiles.ToArray();
						using(FileStream output = System.IO.File.Create(speechFileBase+".mp3")) {
							// AppendMp3Files copies the MPEG frames of all pieces in order and
							// keeps a single leading ID3 tag.
							AppendMp3Files(inputFiles, output);
						}
						// The target name has no language suffix: report_de.txt becomes
						// report_de.mp3, numbered .1, .2 and so on when taken, as with
						// translation.
						string targetFileBase = folder;
						if(!targetFileBase.EndsWith("\\")) targetFileBase += "\\";
						targetFileBase += fileNameBase;
						string targetFileName = targetFileBase + ".mp3";
						int cnt = 0;
						while(cnt++ < 9999) {
							if(System.IO.File.Exists(targetFileName)) {
								targetFileName = targetFileBase + "." + cnt.ToString() + ".mp3";
							} else {
								break;
							}
						}
						logger.Info("Translated file " + targetFileName);
						speechFileBase += ".mp3";
						logger.Info("Generated voice file " + speechFileBase);

						System.IO.File.Copy(speechFileBase, targetFileName, true);
						DeleteFiles(inputFiles);
						System.Diagnostics.Process.Start(targetFileName);
					}
				} else {
					logger.Error("Cannot generate voice file, entry=" + entryId + " not found.");
					result = "<err>Document is not existing</err>";
					lastServerErrorMessage = "Document is not existing.";
					return;
				}
			} catch(Exception e) {
				logger.Fatal("Failed to generate voice file id=" + entryId, e);
				result = "<err>"+e.Message+"</err>";
				return;
			} 
		}
		/// <summary>
		/// The first failing delete ends the loop and is only logged, so the files after it in the
		/// array remain.
		/// </summary>
		protected void DeleteFiles(string[] files) {
			try {
				foreach(string f in files) {
					System.IO.File.Delete(f);
				}
			} catch(Exception e) {
				logger.Fatal("Failed to delete file "+e.Message, e);
			}
		}
		/// <summary>
		/// Concatenates the files' bytes in array order into output through a 32768-byte buffer,
		/// skipping zero-length files; output is flushed after every block and left open for the
		/// caller.
		/// </summary>
		protected void AppendFiles(string[] inputFiles, Stream output) {
			foreach(string inputFile in inputFiles) {
				FileInfo fi = new FileInfo(inputFile);
				if(fi.Length == 0) continue;
				using(FileStream fs = System.IO.File.Open(fi.FullName, FileMode.Open, FileAccess.Read)) {
					byte[] buffer = new byte[32768];
					while(true) {
						var read = fs.Read(buffer, 0, buffer.Length);
						if(read <= 0) {
							break;
						}
						output.Write(buffer, 0, read);
						output.Flush();
					}
				}
			}
		}
		/// <summary>
		/// Joins MP3 files by copying raw frames through NAudio's Mp3FileReader rather than bytes,
		/// so per-file ID3 tags are not placed between frames. An ID3v2 tag is written only while
		/// output is still at position 0, that is, from the first non-empty file if it has one.
		/// Empty files are skipped.
		/// </summary>
		protected void AppendMp3Files(string[] inputFiles, Stream output) {
			foreach(string inputFile in inputFiles) {
				FileInfo fi = new FileInfo(inputFile);
				if(fi.Length == 0) continue;
				using(var mp3 = new Mp3FileReader(inputFile)) {
					if(output.Position == 0 && mp3.Id3v2Tag != null) {
						output.Write(mp3.Id3v2Tag.RawData, 0, mp3.Id3v2Tag.RawData.Length);
					}
					Mp3Frame rawFrame;
					while((rawFrame = mp3.ReadNextFrame()) != null) {
						output.Write(rawFrame.RawData, 0, rawFrame.RawData.Length);
					}
				}
			}
		}
		/// <summary>
		/// Downloads fileId to localPath and returns an fi element with id, encr and pencr, where
		/// pencr is 1 only when the non-root parent folder is flagged True. Encrypted entries are
		/// downloaded to a temp file and decrypted into localPath. If the password dialog for a
		/// flagged entry is cancelled or returns an empty password, the content is written as
		/// downloaded and encr is 0. Download failures return GetDocumentContent's status.
		/// </summary>
		public void CopyDocumentToLocal(string localPath, string fileId, ref string status) {
			logger.Debug("Copying to LOCAL file=" + localPath + " entryId=" + fileId );
			status = "<fi ";

			try {
				string entryStatus="";
				string encrVal="";
				bool isEncrypted = false;
				string password = "";
				FormGetPassword pwForm = null;
				File body = GetEntryById(fileId, ref entryStatus);
				if(body != null) {
					if(entryToPasswordMap.ContainsKey(fileId)) {
						password = entryToPasswordMap[fileId];
						isEncrypted = true;
					} else {
						if(HasFileEa(fileId, META_DATA_ENCRYPT, ref encrVal)) {
							if(bool.Parse(encrVal)) {
								if(passwordForAllDecryption.Length > 0) {
									password = passwordForAllDecryption;
									isEncrypted = true;
								} else {
									pwForm = new FormGetPassword( localPath, null, true );
									System.Windows.Forms.Application.Run(pwForm);
									if(!pwForm.Cancelled) {
										if(pwForm.Password.Length > 0) {
											isEncrypted = true;
											if(pwForm.ApplyPasswordToFurther)
												passwordForAllDecryption = pwForm.Password;
											else {
												entryToPasswordMap.AddOrUpdate(fileId, pwForm.Password, (key, oldValue) => pwForm.Password);
											}
											password = pwForm.Password;
										} else {
											isEncrypted = false;
										}
									}
								}
							}
						}
					}
					string copyStatus = "";
					if(!isEncrypted) {
						// With no forced format, GetDocumentContent picks the export type for
						// Google-native documents from localPath's extension.
						if(!GetDocumentContent(body, localPath, null, ref copyStatus)) {
							status = copyStatus;
							return;
						}
					} else {
						string tempPath = System.IO.Path.GetTempFileName();
						string cryptoResult = "";
						if(!GetDocumentContent(body, tempPath, null, ref copyStatus)) {
							status = copyStatus;
							return;
						}
						// Create truncates an existing local file, so none of its old bytes remain.
						using(FileStream output = new System.IO.FileStream(localPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
							using(FileStream input = new System.IO.FileStream(tempPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
								Cryptography.DecryptStream<RijndaelManaged>(input, output, password, ref cryptoResult);
							}
						}
					}
					logger.Info("Finished writing content to LOCAL file=" + localPath);
					status += "id=\"" + body.Id + "\" ";
					status += "encr=\"" + (isEncrypted?"1":"0") + "\" ";
					string parentFolderId = GetParentId(body);
					// Root is never checked for the flag, so entries directly in root always
					// report pencr as 0.
					if(parentFolderId != DOCS_ROOT) {
						
						if(HasFileEa(parentFolderId, META_DATA_ENCRYPT, ref encrVal)) {
							if(bool.Parse(encrVal))
								status += "pencr=\"1\"";
							else status += "pencr=\"0\"";
						}
						else status += "pencr=\"0\"";
					} else status += "pencr=\"0\"";
					status += "></fi>";
					return;
				} else {
					logger.Error("Failed to get document with Id=" + fileId );
					status = entryStatus;
					return;
				}
			} catch (Exception e) {
				logger.Fatal("Failed to copy document ID=" + fileId + " to "+localPath, e);
				status = "<err>"+e.Message+"</err>";
				return;
			}
		}
		/// <summary>
		/// Byte limits by extension, compared in lower case: 512000 for the web, text, rtf, doc and
		/// swf group, 1024000 for the table formats, 10240000 for pps and ppf, and 10737418240 (10
		/// GiB) otherwise. The first three use &gt;= and the default uses &gt;, so a .TXT of
		/// exactly 512000 bytes is rejected, while any other file of exactly 10737418240 bytes
		/// passes.
		/// </summary>
		private bool CheckMaxUploadSize(string ext, long size) {
			bool valid = true;
			switch(ext.ToLower()) {
				case ".htm":
				case ".html":
				case ".txt":
				case ".rtf":
				case ".doc":
				case ".swf":
					if(size >= 512000) valid = false;
					break;
				case ".ods":
				case ".tsv":
				case ".csv":
				case ".xls":
				case ".tab":
					if(size >= 1024000) valid = false;
					break;
				case ".pps":
				case ".ppf":
					if(size >= 10240000) valid = false;
					break;
				default:
					if(size > 10737418240) valid = false;
					break;
			}
			return valid;
		}
		/// <summary>
		/// Creates a folder under folderId, with no parent reference sent when folderId is empty,
		/// and returns an fo element with id, uri, encr and up, or an err element. The parent's
		/// listing is evicted.
		/// </summary>
		public void CreateFolder( string folderName, string folderId, ref string result ) {
			result = "<fo ";
			bool encrypted = false;
			try {
				File body = new File();
				body.Title = folderName;
				body.Description = folderName;
				body.MimeType = DRIVE_FOLDER_MIME_TYPE;
				if(!String.IsNullOrEmpty(folderId)) {
					body.Parents = new List<ParentReference>() { new ParentReference() { Id = folderId } };
				}

				FilesResource.InsertRequest request = driveService.Files.Insert(body);
				File file = request.Execute();
				// The new folder has no flag of its own, so VerifyEncryption checks the parent
				// and, if it is flagged True, sets the flag on the new folder and reports encr as
				// 1.
				if(VerifyEncryption(file.Id, folderId)) {
					encrypted = true;
				}
				result += "id=\"" + file.Id + "\" ";
				result += "uri=\"" + PrepareUrl( file.AlternateLink ) + "\" ";
				result += "encr=\"" + (encrypted?"1":"0") + "\" ";
				DateTime updateTime = file.ModifiedDate.Value.ToLocalTime();
				result += "up=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\">";
				result += "</fo>";
				System.Threading.Thread.Sleep(100);
				RemoveCacheEntry(folderId);
				logger.Info("Created folder=" + folderName + " within / result=" + result);
			} catch (Exception e) {
				logger.Fatal("Failed to create folder with name="+folderName, e);
				result = "<err>" + e.Message + "</err>";
			}
		}
		/// <summary>
		/// Creates an empty Drive entry named after localPath's file name in folderId, typed by the
		/// extension. Unencrypted entries use the Google-native type when MapExportFormat gives one
		/// and are created with its convert setting. For encryption a password is chosen, by dialog
		/// unless a session-wide one exists; a cancelled dialog or a failed flag write leaves the
		/// entry unencrypted. No content is uploaded. Returns an fi element with id, uri, up, encr
		/// and for.
		/// </summary>
		public void CreateFile( string localPath, string folderId, bool encrypted, ref string result ) {
			FileInfo fi = new FileInfo(localPath);
			string createFormat = "";
			string encryptionStatus = "";
			string googleCreateFormat = "";
			bool convert = MimeHelper.MapExportFormat(fi.Extension, ref createFormat, ref googleCreateFormat);
			if(encrypted) {
				convert = false;
			} else {
				if(VerifyEncryption("", folderId)) {
					convert = false;
					encrypted = true;
				}
			}
			// Encrypted entries are typed with createFormat, never with the Google-native type.
			if(encrypted) {
				googleCreateFormat = null;
			}
			result = "<fi ";
			try {
				File body = new File();
				body.Title = fi.Name;
				body.Description = fi.Name;
				if(String.IsNullOrEmpty(googleCreateFormat)) {
					googleCreateFormat = createFormat;
				}
				body.MimeType = googleCreateFormat;
				if(!String.IsNullOrEmpty(folderId)) {
					body.Parents = new List<ParentReference>() { new ParentReference() { Id = folderId } };
				}
				FilesResource.InsertRequest request = driveService.Files.Insert(body);
				request.Convert = convert;
				File file = request.Execute();

				FormSetPassword pwForm = null;
				if(encrypted) {
					if(passwordForAllEncryption.Length == 0) {
						pwForm = new FormSetPassword( localPath, null, true );
						Application.Run(pwForm);
						if(pwForm.Cancelled) {
							encrypted = false;
						} else {

							SetEncryption(file.Id, true, ref encryptionStatus);
							if(encryptionStatus != RESULT_OKAY) encrypted = false;
							else {
								if(pwForm.ApplyPasswordToFurther)
									passwordForAllEncryption = pwForm.Password;
								else {
									entryToPasswordMap.AddOrUpdate(file.Id, pwForm.Password, (key, oldValue) => pwForm.Password);
								}
							}
						}
					} else {
						SetEncryption(file.Id, true, ref encryptionStatus);
						if(encryptionStatus!=RESULT_OKAY) encrypted = false; 
					}
				}

				result += "id=\"" + file.Id + "\" ";
				result += "uri=\"" + PrepareUrl(file.AlternateLink) + "\" ";
				DateTime updateTime = file.ModifiedDate.Value.ToLocalTime();
				result += "up=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\" ";
				result += "encr=\"" + (encrypted?"1":"0") + "\" ";
				result += "for=\"" + file.MimeType + "\">";
				result += "</fi>";
				if(file.MimeType != createFormat) {
					logger.Debug("MimeType different after creation, file=" + fi.Name + " googleDrive=" + file.MimeType + " self=" + createFormat);
				}
				if(encrypted) {
					AddFileEa(file.Id, META_DATA_ENCRYPT, true.ToString());
				}
				RemoveCacheEntry(folderId);
				logger.Info("Created file=" + localPath + " within / result=" + result);
			} catch (Exception e) {
				logger.Fatal("Failed to create file with name="+localPath, e);
				result = "<err>"+e.Message+"</err>";
			}
		}
		/// <summary>
		/// Moves an entry to the Drive trash, forgets its remembered password and evicts its
		/// parent's listing. Empty ids and root are refused with an err element. An id that cannot
		/// be fetched leaves result at RESULT_OKAY and only logs a warning. A failing trash call
		/// evicts the entry's own listing and returns an err element.
		/// </summary>
		public void DeleteEntry(string entryId, ref string result ) {
			logger.Debug("Deleting file id=" + entryId);
			string folderId = "";
			string entryStatus = "";
			result = RESULT_OKAY;
			if( entryId == "") {
				logger.Error("Delete Entry failed, Document Id missing");
				result = "<err>Document Id missing</err>";
				return;
			}
			if(entryId == DOCS_ROOT) {
				logger.Error("Cannot delete root folder");
				result = "<err>Cannot delete root folder</err>";
				return;
			}
			try {
				bool isFolder = true;
				File file = GetEntryById(entryId, ref entryStatus);
				if(file == null) {
					logger.Warn("Failed to delete entry  id=" + entryId);
					return;
				}
				if(file.MimeType != DRIVE_FOLDER_MIME_TYPE) isFolder = false;
				folderId = GetParentId(file);
				// Trash rather than permanent deletion, so the entry can still be restored from
				// Drive's trash.
				driveService.Files.Trash(entryId).Execute();
				string pw;
				if(entryToPasswordMap.ContainsKey(entryId)) {
					pw = "";
					entryToPasswordMap.TryRemove(entryId, out pw);
				}
				RemoveCacheEntry(folderId);
				logger.Debug("Deleted entryId=" + entryId+" folderId="+folderId);
				return;
			} catch (Exception e) {
				RemoveCacheEntry(entryId);
				logger.Fatal("Failed to delete entry id="+entryId, e);
				result = "<err>" + e.Message + "</err>";
			}
		}
		/// <summary>
		/// Renames a file or folder in place by updating Title and Description through a metadata
		/// update. For files, the new extension also sets FileExtension, and MapExportFormat
		/// decides Convert. encr reflects only whether a password for the entry was remembered in
		/// this session. The listing of folderId, as passed by the caller, is evicted.
		/// </summary>
		public void RenameEntry(string newName, string entryId, string folderId, string localPath, ref string result ) {
			if(entryId == "") {
				logger.Error("Rename failed, Document Id missing");
				result = "<err>Document Id missing</err>";
				return;
			}
			string entryStatus;
			string createFormat;
			string googleCreateFormat;
			Stream myfileStream = null;
			try {
				entryStatus = "";
				createFormat = "";
				googleCreateFormat = "";
				myfileStream = null;
				File body = GetEntryById(entryId, ref entryStatus); 
				if(body == null) {
					logger.Error("Failed to rename document docId=" + entryId);
					result = entryStatus;
					return;
				}
				bool convert = false;
				if(body.MimeType != DRIVE_FOLDER_MIME_TYPE) {
					FileInfo fi = new FileInfo(newName);
					convert = MimeHelper.MapExportFormat(fi.Extension, ref createFormat, ref googleCreateFormat);
					body.Title = newName;
					body.Description = newName;
					body.FileExtension = fi.Extension;
				} else {
					body.Title = newName;
					body.Description = newName;
					myfileStream = null;
				}
				File file;
				if(myfileStream== null) {
					FilesResource.UpdateRequest request = driveService.Files.Update(body, entryId);
					if(body.MimeType != DRIVE_FOLDER_MIME_TYPE) request.Convert = convert;
					file = request.Execute();
				} else {
					FilesResource.UpdateMediaUpload iRequestMedia = driveService.Files.Update(body, entryId, myfileStream, createFormat);
					iRequestMedia.Convert = convert;
					iRequestMedia.Upload();
					file = iRequestMedia.ResponseBody;
				}
				if(myfileStream!=null) myfileStream.Close();
				if(file.MimeType == DRIVE_FOLDER_MIME_TYPE) result = "<fo ";
				else result = "<fi ";
				bool encrypted = false;
				if(entryToPasswordMap.ContainsKey(entryId)) {
					encrypted = true;
				}
				result += "id=\"" + file.Id + "\" ";
				result += "uri=\"" + PrepareUrl(file.AlternateLink) + "\" ";
				result += "encr=\"" + (encrypted?"1":"0") + "\" ";
				DateTime updateTime = file.ModifiedDate.Value.ToLocalTime();
				result += "up=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\">";
				if(file.MimeType == DRIVE_FOLDER_MIME_TYPE) result += "</fo>";
				else result += "</fi>";
				RemoveCacheEntry(folderId);
				logger.Debug("Renamed docId="+entryId+" newTitle="+newName);
				return;
			} catch (Exception e) {
				logger.Fatal("Failed to rename document docId=" + entryId, e);
				result = "<err>"+e.Message+"</err>";
			} finally {
			}
			return;
		}
		/// <summary>
		/// Escapes only &amp; for use inside an XML attribute, e.g. a=1&amp;b=2 becomes
		/// a=1&amp;amp;b=2; a null url throws.
		/// </summary>
		private string PrepareUrl(string url) {
			return url.Replace("&","&amp;");
		}
		/// <summary>
		/// Percent-encodes colons, e.g. a:b becomes a%3Ab; DocumentId cuts at the last %3A.
		/// </summary>
		private string EncodeId(string id) {
			return id.Replace(":", "%3A");
		}
		/// <summary>
		/// Moves an entry by replacing one parent reference: sourceFolderId is removed and
		/// destFolderId inserted, with empty ids meaning root. A non-root destination must exist.
		/// The entry is then re-read and returned as an fo or fi element with id, t, ro, for, cr,
		/// uri and up, and the listings of both folders are evicted.
		/// </summary>
		public void MoveEntry(string sourceId, string sourceFolderId, string destFolderId, ref string result ) {
			if(sourceId == "") {
				logger.Error("Move failed, File Id missing");
				result = "<err>Source Id missing</err>";
				return;
			}
			if(destFolderId == "") destFolderId = DOCS_ROOT;
			if(sourceFolderId == "") sourceFolderId = DOCS_ROOT;

			logger.Debug("Moving sourceId="+sourceId+" destId="+destFolderId);
			try {
				string entryStatus = "";
				File entry = GetEntryById(sourceId, ref entryStatus);
				if(entry == null) {
					logger.Error("Failed to move entry (1) sourceId=" + sourceId);
					result = entryStatus;
					return;
				}
				File fileDestination;
				if(destFolderId != DOCS_ROOT) {
					fileDestination = GetEntryById(destFolderId, ref entryStatus);
					if(fileDestination == null) {
						logger.Error("Failed to move entry (2) sourceId=" + sourceId);
						result = entryStatus;
						return;
					}
				}
				// The delete runs before the insert; if the insert fails, the entry has already
				// lost the source parent without being placed under the destination. Any other
				// parents it has are untouched.
				driveService.Parents.Delete(sourceId, sourceFolderId).Execute();
				// Now, insert a new ParentReference for the file based on its fileId.
				var newParent = new ParentReference();
				newParent.Id = destFolderId;
				driveService.Parents.Insert(newParent, sourceId).Execute();
				System.Threading.Thread.Sleep(100);
				File file = GetEntryById(sourceId, ref entryStatus);
				bool isFolder = false;
				if(file.MimeType == DRIVE_FOLDER_MIME_TYPE ) {
					isFolder = true;
					result = "<fo ";
				}
				else result = "<fi ";
				result += "id=\"" + file.Id + "\" ";
				result += "t=\"" + file.Title + "\" ";
				result += "ro=\"" + file.Editable + "\" ";
				result += "for=\"" + file.MimeType + "\" ";
				DateTime updateTime = file.CreatedDate.Value.ToLocalTime();
				result += "cr=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\" ";
				result += "uri=\"" + PrepareUrl(file.AlternateLink) + "\" ";
				updateTime = file.ModifiedDate.Value.ToLocalTime();
				result += "up=\"" + updateTime.ToString("yyyyMMddHHmmss") + "\">";
				if(isFolder) result += "</fo>";
				else result += "</fi>";

				RefreshFolder(sourceFolderId);

				string sourceListing = "";
				int attempts = 0;
				// Up to three re-listings of the source folder, 100 ms apart, each after evicting
				// its cached listing so Drive is asked again; the loop ends as soon as the moved
				// id is absent, and that listing stays cached.
				while(attempts < 3) {
					GetFolder(sourceFolderId, sourceFolderId, ref sourceListing);
					if(sourceListing.Contains(sourceId)) {
						logger.Warn("Entry=" + sourceId + " should *NOT* exists anymore in folder=" + sourceFolderId);
						System.Threading.Thread.Sleep(100);
						RefreshFolder(sourceFolderId);
						attempts++;
					} else {
						break;
					}
				}

				RefreshFolder(destFolderId);
				logger.Debug("Moved sourceId="+sourceId+" destFolderId="+destFolderId);
				return;
			} catch (Exception e) {
				logger.Fatal("Failed to move entry sourceId=" + sourceId, e);
				result = "<err>"+e.Message+"</err>";
			}
		}
		/// <summary>
		/// Returns the last message stored by the translation, voice and text-extraction paths; it
		/// is never cleared between calls.
		/// </summary>
		public void GetLastServerError(ref string message, ref string code) {
			message = lastServerErrorMessage;
			code = lastServerErrorCode;
		}

		/// <summary>
		/// Hands p1 and p2 to Cryptography.SetX and SetY, and stores p3 and p4 in
		/// MSTranslateService's static CLIENT_ID and CLIENT_SECRET, which are therefore shared by
		/// every instance in the process.
		/// </summary>
		public void ExtensionFunc1(string p1, string p2, string p3, string p4, string p5, ref string result) {
			Cryptography.SetX( p1 );
			Cryptography.SetY( p2 );
			MSTranslateService.CLIENT_ID = p3;
			MSTranslateService.CLIENT_SECRET = p4;
		}

		public void ExtensionFunc2(string p1, string p2, string p3, string p4, string p5, ref string result) {
		}

		public void ExtensionFunc3(string p1, string p2, string p3, string p4, string p5, ref string result) {
		}
		public void CacheBehavior(bool enabled) {
		}
		/// <summary>
		/// Deletes every .img file in the app data folder, so the cache images of all users go, not
		/// only the current one; the in-memory folderMap is untouched.
		/// </summary>
		public void ClearCache() {
			string folderName = System.Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
			string[] fileNames = Directory.GetFiles(folderName, "*.img");
			foreach(var fileName in fileNames) {
				System.IO.File.Delete(fileName);
			}
		}
		/// <summary>
		/// Removes a folder's listing, with an empty id meaning root; a missing id does nothing.
		/// The CacheItem is locked with Monitor around the removal, and the lock is released in
		/// finally only if it was taken.
		/// </summary>
		private void RemoveCacheEntry(string folderId) {
			if(folderId == "") folderId = DOCS_ROOT;
			CacheItem removedItem = null;
			CacheItem c = null;
			if(folderMap.TryGetValue(folderId, out c)) {
				bool lockTaken = false;
				try {
					Monitor.Enter(c, ref lockTaken);
					if(!folderMap.TryRemove(folderId, out removedItem)) {
						logger.Error("Cache: cannot remove id = " + folderId);
					}
				} finally {
					if(lockTaken) {
						Monitor.Exit(c);
					}
				}
			}
		}
		/// <summary>
		/// Returns the text after the last %3A, or the whole string when the marker is absent, at
		/// index 0, or at the very end: abc%3Adef gives def, while %3Adef and abc%3A come back
		/// unchanged. Null throws ArgumentNullException.
		/// </summary>
		public static string DocumentId(string documentUri) {
			if(documentUri == null) {
				throw new ArgumentNullException("documentUri");
			}

			int docIdMarkerStart = documentUri.LastIndexOf("%3A");
			if(docIdMarkerStart > 0) {
				docIdMarkerStart += 3; // skip marker
				if(docIdMarkerStart < documentUri.Length) {
					// Return from <docId marker> to the end of the string.
					return documentUri.Substring(docIdMarkerStart);
				}
			}

			// Unable to parse document URI or extract document id.
			return documentUri;
		}
		/// <summary>
		/// Flips an entry's encryption flag. If the flag is absent or False, it becomes True and
		/// the result is an okay element with encr 1; the content is not touched. If it is True and
		/// the user confirms, a password is found, the content is downloaded, decrypted into a temp
		/// file and uploaded as a new converted revision, the flag is set False, the remembered
		/// password is dropped, and encr 0 is reported. Declining, or cancelling the dialog, yields
		/// STATUS_CANCELLED.
		/// </summary>
		public void ToggleEncryption(string entryId, bool encrypted, ref string result) {
			result = "<okay ";
			string hasEncrValue = "";
			if(HasFileEa(entryId, META_DATA_ENCRYPT, ref hasEncrValue)) {
				if(bool.Parse(hasEncrValue)) {
					FormGetPassword pwForm = null;
					var answer = MessageBox.Show(ST.FILE_IS_ENCRYPTED, ST.FILE_ENCRYPTION, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
					if(answer == DialogResult.Yes) {
						string password = "";
						// Here the session-wide decryption password wins over a remembered one,
						// the reverse of the order used in the download paths.
						if(passwordForAllDecryption.Length > 0) {
							password = passwordForAllDecryption;
						} else
						if(entryToPasswordMap.ContainsKey(entryId)) {
							password = entryToPasswordMap[entryId];
						} else {
							pwForm = new FormGetPassword( entryId, null, true );
							Application.Run(pwForm);
							if(!pwForm.Cancelled) {
								if(pwForm.ApplyPasswordToFurther) {
									passwordForAllDecryption = pwForm.Password;
								}
								password = pwForm.Password;
							} else {
								MessageBox.Show(ST.FILE_DECRYPT_CANCELLED, ST.FILE_DECRYPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
								result = STATUS_CANCELLED;
								return;
							}
						}
						File src = GetEntryById(entryId, ref result);
						if(src == null) {
							result = "<err>File not found, id=+" + entryId + "</err>";
							return;
						}

						String entryStatus = "";
						string encryptedFile = Path.GetTempFileName();
						// OpenDocumentContent returns an open HTTP response stream, whose body is
						// first copied into a temp file.
						Stream stream = OpenDocumentContent(src, encryptedFile, ref entryStatus);
						if(stream == null) {
							result = entryStatus;
							return;
						}
						// The temp file from GetTempFileName starts empty, so OpenOrCreate leaves
						// no stale bytes behind the copied body.
						using(FileStream output = new System.IO.FileStream(encryptedFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
							stream.CopyTo(output);
							stream.Flush();
							output.Flush();
						}

						string decryptedFile = Path.GetTempFileName();

						using(FileStream output = System.IO.File.Create(decryptedFile)) {
							using(FileStream input = new System.IO.FileStream(encryptedFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
								Cryptography.DecryptStream<RijndaelManaged>(input, output, password, ref entryStatus);
							}
						}
						FilesResource.UpdateMediaUpload uReq = driveService.Files.Update(src, entryId, System.IO.File.Open(decryptedFile, FileMode.Open), src.MimeType);
						uReq.NewRevision = true;
						uReq.Convert = true;
						uReq.Upload();

						SetEncryption(entryId, false, ref entryStatus);
						string res = "";

							entryToPasswordMap.TryRemove(entryId, out res);
						// GetEntryById above has set result to "<okay/>", so the element is written whole.
						result = "<okay encr=\"0\"/>";
					} else {
						MessageBox.Show(ST.FILE_ENCRYPT_CANCELLED, ST.FILE_ENCRYPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
						result = STATUS_CANCELLED;
						return;
					}
				} else {
					if(!UpdateFileEa( entryId, META_DATA_ENCRYPT, true.ToString() )) {
						result = "<err>Failed to set extended attribute</err>";
						return;
					}
					result += "encr=\"1\"/>";
				}
			} else {
				if(!AddFileEa( entryId, META_DATA_ENCRYPT, true.ToString() )) {
					result = "<err>Failed to set extended attribute</err>";
					return;
				}
				result += "encr=\"1\"/>";
			}
		}
		/// <summary>
		/// Re-uploads an entry's content as an encrypted new entry: it downloads to a temp file,
		/// decrypting if a password is known, then inserts that file under the same parent and
		/// title with encryption on, and confirms with a message box. The original entry is not
		/// removed here.
		/// </summary>
		private void ToggleContentToEncryptedContent(string entryId, ref string status) {

			string tempFile = Path.GetTempFileName();
			CopyDocumentToLocal(tempFile, entryId, ref status);
			// Both steps signal success with a status starting with an fi element; anything else,
			// such as an err element or STATUS_CANCELLED, ends the method with that status.
			if(status.StartsWith("<fi")) {
				File file = GetEntryById(entryId, ref status);
				if(file == null) {
					status = "<err>File not found, id=+" + entryId + "</err>";
					return;
				}
				string parentId = GetParentId(file);
				CopyDocumentToRemoteInternal(tempFile, parentId, file.Title, null, false, true, 0, ref status);
				if(status.StartsWith("<fi")) {
					MessageBox.Show(ST.FILE_ENCRYPTION_ENABLED, ST.FILE_ENCRYPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}
		/// <summary>
		/// Decides whether content for fileId should be encrypted. An entry's own flag decides when
		/// present: True gives true, and False gives false without looking at the parent. Only when
		/// the entry has no flag and the parent is neither empty nor root does a parent flagged
		/// True count; the flag is then copied onto the entry through SetEncryption and true is
		/// returned, provided fileId is not empty. bool.Parse throws on values other than True or
		/// False, ignoring case.
		/// </summary>
		private bool VerifyEncryption(string fileId, string parentId) {

			string hasEncrValue = "";
			if(fileId != "" && HasFileEa(fileId, META_DATA_ENCRYPT, ref hasEncrValue)) {
				if(bool.Parse(hasEncrValue)) {
					return true;
				}
			} else if(parentId != "" && parentId != DOCS_ROOT) {
				if(HasFileEa(parentId, META_DATA_ENCRYPT, ref hasEncrValue)) {
					if(bool.Parse(hasEncrValue) && !String.IsNullOrEmpty( fileId )) {
						string res = "";
						SetEncryption(fileId, true, ref res);
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Writes the flag as True or False, updating an existing property and inserting one
		/// otherwise; result is RESULT_OKAY unless the update of an existing property fails.
		/// </summary>
		public void SetEncryption(string entryId, bool state, ref string result) {
			string resultEx = "";
			result = RESULT_OKAY;
			if(HasFileEa(entryId, META_DATA_ENCRYPT, ref resultEx)) {
				if(!UpdateFileEa(entryId, META_DATA_ENCRYPT, state.ToString())) {
					result = "<err>Failed to set extended attribute</err>";
					return;
				}
					
			} else {
				AddFileEa(entryId, META_DATA_ENCRYPT, state.ToString());
			}
		}
		#region Extended attributes
		/// <summary>
		/// Reads the property first, so a property Drive cannot return makes Get throw and the
		/// method return false; otherwise the value is replaced with the PUBLIC visibility that
		/// HasFileEa and AddFileEa also use.
		/// </summary>
		public bool UpdateFileEa(string fileId, String key, String newValue) {
			try {
				PropertiesResource.GetRequest req = driveService.Properties.Get(fileId, key);
				req.Visibility = "PUBLIC";
				Property prop = req.Execute();
				if(prop == null) 
					return false;
				Property modifiedProperty = new Property();
				modifiedProperty.Key = key;
				modifiedProperty.Value = newValue;
				modifiedProperty.Visibility = "PUBLIC";
				PropertiesResource.UpdateRequest updated = driveService.Properties.Update(modifiedProperty, fileId, key);
				updated.Visibility = "PUBLIC";
				updated.Execute();
				return true;
			} catch (Exception e) {
				logger.Error("Cannot add extended attribute to file=" + fileId, e);
				return false;
			}
		}
		/// <summary>
		/// value is reset to empty and filled only on success. Every failure, a missing property
		/// included, returns false and is logged at Info level, so network errors also read as no
		/// flag.
		/// </summary>
		public bool HasFileEa( string fileId, String key, ref string value ) {
			value = "";
			try {
				PropertiesResource.GetRequest req = driveService.Properties.Get(fileId, key);
				req.Visibility = "PUBLIC";
				Property prop = req.Execute();
				if(prop == null) 
					return false;
				value = prop.Value;
				return true;
			} catch (Exception e) {
				logger.Info("Found no extended attribute, file=" + fileId);
				return false;
			}
		}

		/// <summary>
		/// Inserts a new PUBLIC property; a failing insert is logged and returns false.
		/// </summary>
		public bool AddFileEa(string fileId, String key, String value) {
			Property newProperty = new Property();
			newProperty.Key = key;
			newProperty.Value = value;
			newProperty.Visibility = "PUBLIC";
			try {
			driveService.Properties.Insert(newProperty, fileId).Execute();
				return true;
			} catch (Exception e) {
				logger.Error("Cannot add extended attribute to file=" + fileId, e);
				return false;
			}
		}
		#endregion Extended attributes
		/// <summary>
		/// Downloads a Drive entry to localPath with MediaDownloader, returning true on success and
		/// false otherwise, with an err element or STATUS_CANCELLED in result. The generic file
		/// type needs its download URL. Google-native types, the docx type or a forced format use
		/// an export link, chosen for the forced format or for the MIME type MapExportFormat
		/// derives from localPath's extension. When that link is missing, the fallback is the first
		/// export link or the download URL. Every other type uses its download URL.
		/// </summary>
		private bool GetDocumentContent(File doc, string localPath, string forceExportFormat, ref string result) {
			result = RESULT_OKAY;
			FileInfo fi = new FileInfo(localPath);
			string downloadUrl = doc.DownloadUrl;
			string createFormat = ""; 
			string googleCreateFormat = "";
			if(doc.MimeType == DRIVE_FILE_MIME_TYPE) {
				// simple file
				if(downloadUrl == "") {
					logger.Fatal("Failed to get the content for " + localPath + " download URL is empty" );
					result = "<err>No download or export URL found for file " + localPath + "</err>";
					return false;
				}
			} else if(doc.MimeType == DRIVE_DOCUMENT_MIME_TYPE || doc.MimeType == DRIVE_SPREADSHEET_MIME_TYPE || doc.MimeType == DRIVE_DRAWING_MIME_TYPE || doc.MimeType == DRIVE_PRESENTATION_MIME_TYPE || doc.MimeType == DRIVE_DOCX_MIME_TYPE || forceExportFormat!=null) {
				try {
					if(forceExportFormat!=null) {
						createFormat = forceExportFormat;
					} else if(!MimeHelper.MapExportFormat(fi.Extension, ref createFormat, ref googleCreateFormat)) {
						logger.Error("Failed to get the correct export format for " + localPath);
					}
					// A missing key throws KeyNotFoundException, which selects the fallback below;
					// e.g. a Google-native type that offers no export for the extension's MIME
					// type.
					downloadUrl = doc.ExportLinks[createFormat];
					logger.Info("Writing file "+localPath + " with createFormat=" + createFormat+" using URL="+downloadUrl);
				} catch (Exception e) {
					if(forceExportFormat == null && doc.ExportLinks!=null && doc.ExportLinks.Count>0) {
						ICollection<string> keyList = doc.ExportLinks.Values;
						// Each value is an export URL; the loop takes the first one.
						foreach(string key in keyList) {
							logger.Error("Failed to get the correct export format for " + localPath+" using "+ key);
							downloadUrl = key;
							break;
						}
					} else {
						if(doc.DownloadUrl.Length > 0) {
							downloadUrl = doc.DownloadUrl;
						} else {
							downloadUrl = "";
						}
					}
				}
			}
			// An empty URL ends in an err element without creating localPath.
			if(downloadUrl.Length > 0) {
				var downloader = new MediaDownloader(driveService);

				// FileMode.Create truncates any existing localPath before the first byte arrives.
				using(var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write)) {

					logger.Info("START_COPY_TO_LOCAL: FILE=" + fi.Name);

					UserState state = new UserState();
					ProgressPlayer progress = null;
					Thread threadShowProgress = null;
					
					// A null FileSize gives a progress window without a size. Sizes above
					// SHOW_PROGRESS_LIMIT get a window fed by DownloadProgressChanged, and smaller
					// downloads get no window.
					if(doc.FileSize == null) {
						progress = new ProgressPlayer(state, ST.DOWNLOADING, fi.Name, ST.TO+StringUtil.TruncateFileName(localPath, 50), "", true, 0, logger);
					} else if(doc.FileSize > SHOW_PROGRESS_LIMIT) {
						progress = new ProgressPlayer(state, ST.DOWNLOADING, fi.Name, ST.TO+StringUtil.TruncateFileName(localPath, 50), "", false, (long)doc.FileSize, logger);
						downloader.ProgressChanged += progress.DownloadProgressChanged;
					}
					CancellationTokenSource cancelToken = new CancellationTokenSource();

					Task<IDownloadProgress> downloadTask = downloader.DownloadAsync(downloadUrl, fileStream, cancelToken.Token);

					if(progress != null) {
						threadShowProgress = new Thread(progress.CreateProgress);
						threadShowProgress.Start();
						while(!downloadTask.IsCompleted) {
							downloadTask.Wait(250);
							if(state.isCancelled) {
								cancelToken.Cancel();
								break;
							}
						}						
						
						progress.Stop();
						threadShowProgress.Abort();
					} else {
						downloadTask.Wait();
					}

					// A cancelled download returns false, with the partly written localPath left
					// in place.
					if(state.isCancelled) {
						logger.Warn("Cancelled copy file to *LOCAL*, file=" + localPath, downloadTask.Exception);
						result = STATUS_CANCELLED;
						return false;
					}
					if(downloadTask.Exception != null) {
						logger.Fatal("Failed to copy file to *LOCAL*, file " + localPath, downloadTask.Exception);
						result = "<err>" + downloadTask.Exception.Message + "</err>"; 
						return false;
					}
					logger.Info("END_COPY_TO_LOCAL: FILE=" + fi.Name);
				}
				return true;
			} else {
				logger.Error("Failed to download file " + localPath);
				result = "<err>No download or export URL found for file " + localPath + "</err>";
				return false;
			}
		}
		/// <summary>
		/// Synchronous variant of GetDocumentContent without progress or cancellation. It uses the
		/// same URL choice for the generic file type and the four Google-native types, then
		/// MediaDownloader.Download into localPath, and returns true whenever a URL was found.
		/// </summary>
		private bool GetDocumentContent_old2(File doc, string localPath, ref string status) {
			status = RESULT_OKAY;
			FileInfo fi = new FileInfo(localPath);
			string downloadUrl = doc.DownloadUrl;
			string createFormat = "";
			string googleCreateFormat = "";
			if(doc.MimeType == DRIVE_FILE_MIME_TYPE) {
				// simple file
				if(downloadUrl == "") {
					logger.Fatal("Failed to get the content for " + localPath + " download URL is empty");
					status = "<err>No download or export URL found for file " + localPath + "</err>";
					return false;
				}
			} else if(doc.MimeType == DRIVE_DOCUMENT_MIME_TYPE || doc.MimeType == DRIVE_SPREADSHEET_MIME_TYPE || doc.MimeType == DRIVE_DRAWING_MIME_TYPE || doc.MimeType == DRIVE_PRESENTATION_MIME_TYPE) {
				try {
					if(!MimeHelper.MapExportFormat(fi.Extension, ref createFormat, ref googleCreateFormat)) {
						logger.Error("Failed to get the correct export format for " + localPath);
					}
					downloadUrl = doc.ExportLinks[createFormat];
					logger.Info("Writing file " + localPath + " with createFormat=" + createFormat + " using URL=" + downloadUrl);
				} catch (Exception e) {
					if(doc.ExportLinks.Count > 0) {
						ICollection<string> keyList = doc.ExportLinks.Values;
						foreach(string key in keyList) {
							logger.Error("Failed to get the correct export format for " + localPath + " using " + key);
							downloadUrl = key;
							break;
						}
					} else downloadUrl = "";
				}
			}
			if(downloadUrl.Length > 0) {
				var downloader = new MediaDownloader(driveService);

				using(var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write)) {
					IDownloadProgress progress = downloader.Download(downloadUrl, fileStream);
					if(progress.Status == DownloadStatus.Completed) {
						} else {
						}
				}
				return true;
			} else {
				logger.Error("Failed to download file " + localPath);
				status = "<err>No download or export URL found for file " + localPath + "</err>";
				return false;
			}
		}
		/// <summary>
		/// Returns an open response stream for the entry's content, which the caller must close, or
		/// null with status set. The download URL is used when present, else the export link for
		/// the MIME type of localPath's extension, else the first export link. A status other than
		/// 200 gives null, with the description in status.
		/// </summary>
		private Stream OpenDocumentContent(File doc, string localPath, ref string status) {
			status = RESULT_OKAY;
			FileInfo fi = new FileInfo(localPath);
			string createFormat = ""; 
			string googleCreateFormat = "";
			string downloadUrl = doc.DownloadUrl;
			if(String.IsNullOrEmpty(downloadUrl)) {
				try {
					if(!MimeHelper.MapExportFormat(fi.Extension, ref createFormat, ref googleCreateFormat)) {
						logger.Error("Failed to get the correct export format for " + localPath);
					}
					downloadUrl = doc.ExportLinks[createFormat];
					logger.Info("Writing file " + localPath + " with createFormat=" + createFormat + " using URL=" + downloadUrl);
				} catch (Exception e) {
					if(doc.ExportLinks.Count > 0) {
						ICollection<string> keyList = doc.ExportLinks.Values;
						foreach(string key in keyList) {
							logger.Error("Failed to get the correct export format for " + localPath+" using "+ key);
							downloadUrl = key;
							break;
						}
					} else downloadUrl = "";
				}
			}
			if(downloadUrl.Length > 0) {
				HttpWebRequest downloadWebReq = (HttpWebRequest)WebRequest.Create(new Uri(downloadUrl));
				HttpWebResponse downloadResponse = (HttpWebResponse)downloadWebReq.GetResponse();
				if(downloadResponse.StatusCode == HttpStatusCode.OK) {
					return downloadResponse.GetResponseStream();
				} else {
					logger.Error("Failed to download file " + localPath+" error="+downloadResponse.StatusDescription);
					status = "<err>failed to open file " + downloadResponse.StatusDescription + "</err>";
					return null;
				}
			} else {
				logger.Error("Failed to download file " + localPath);
				status = "<err>No download or export URL found for file " + localPath + "</err>";
				return null;
			}
		}
		/// <summary>
		/// Asks for a password and writes the encrypted result beside the file with _encrypt before
		/// the extension, e.g. plan.pdf gives plan_encrypt.pdf, overwriting an earlier copy; the
		/// original stays, and a cancelled dialog does nothing.
		/// </summary>
		public void EncryptFile(string localPath, ref string result) {
			FormSetPassword pwForm = new FormSetPassword( localPath, null, false );
			Application.Run(pwForm);
			if(!pwForm.Cancelled) {
				string tempFile = Path.GetTempFileName();
				string cryptoResult = "";
				using(FileStream input = new System.IO.FileStream(localPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
					using(Stream output = System.IO.File.OpenWrite(tempFile)) {
						Cryptography.EncryptStream<RijndaelManaged>(input, output, pwForm.Password, ref cryptoResult);
					}
				}
				FileInfo origFile = new FileInfo(localPath);
				String encryptedCopy = origFile.DirectoryName + '\\' + Path.GetFileNameWithoutExtension(origFile.Name) + "_encrypt" + origFile.Extension;
				System.IO.File.Copy(tempFile, encryptedCopy, true);
				System.IO.File.Delete(tempFile);
			}
		}
		/// <summary>
		/// Mirror of EncryptFile: the decrypted result is written beside the file with _decrypt
		/// before the extension, e.g. plan.pdf gives plan_decrypt.pdf.
		/// </summary>
		public void DecryptFile(string localPath, ref string result) {
			FormGetPassword pwForm = new FormGetPassword( localPath, null, false );
			Application.Run(pwForm);
			String cryptoResult = "";
			if(!pwForm.Cancelled) {
				string tempFile = Path.GetTempFileName();
				using(FileStream input = new System.IO.FileStream(localPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
					using(Stream output = System.IO.File.OpenWrite(tempFile)) {
						Cryptography.DecryptStream<RijndaelManaged>(input, output, pwForm.Password, ref cryptoResult);
					}
				}
				FileInfo origFile = new FileInfo(localPath);
				String decryptedCopy = origFile.DirectoryName + '\\' + Path.GetFileNameWithoutExtension(origFile.Name) + "_decrypt" + origFile.Extension;
				System.IO.File.Copy(tempFile, decryptedCopy, true);
				System.IO.File.Delete(tempFile);
			}
		}
		public void OpenURL( string fileId, bool showInBrowser, ref string result ) {
			result = "<err>Not implemented</err>";
			return;
		}
		/// <summary>
		/// Binding loopback port 0 lets the operating system choose a free port, which is read and
		/// released at once; another process may take it before the caller binds it.
		/// </summary>
		private static int GetRandomUnusedPort() {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			try {
				listener.Start();
				return ((IPEndPoint)listener.LocalEndpoint).Port;
			} finally {
				listener.Stop();
			}
		}
		/// <summary>
		/// Looks up the Windows MIME database under HKEY_CLASSES_ROOT, MIME\Database\Content Type;
		/// e.g. image/png usually maps to .png. Unknown types or a missing Extension value give an
		/// empty string.
		/// </summary>
		private static string GetDefaultExtension(string mimeType) {
			RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type\" + mimeType, false);
			object value = key != null ? key.GetValue("Extension", null) : null;
			return value != null ? value.ToString() : string.Empty;
		}
		/// <summary>
		/// Extensions for Google-native MIME types, used when a Drive title has none; any other
		/// type gives an empty string, so the caller falls back to the registry.
		/// </summary>
		private static string MapGMimeTypeToExt(string mimeType) {
			switch(mimeType) {
				case "application/vnd.google-apps.document":
					return ".docx";
				case "application/vnd.google-apps.spreadsheet":
					return ".xlsx";
				case "application/vnd.google-apps.drawing":
					return ".jpg";
				case "application/vnd.google-apps.form":
					return ".htm";
				case "application/vnd.google-apps.audio":
					return ".mp3";
				case "application/vnd.google-apps.presentation":
					return ".pptx";
				case "application/vnd.google-apps.script":
					return ".js";
				case "application/vnd.google-apps.video":
					return ".mp4";
				case "application/vnd.google-apps.photo":
					return ".jpg";
				case "application/vnd.google-apps.sites":
					return ".sit";
				case "application/vnd.google-apps.fusiontable":
					return ".fus";
				default:
					return "";
			}
		}
		/// <summary>
		/// Only the first parent counts: it yields root when its IsRoot is true or unknown, and its
		/// id otherwise. An empty or null Parents list makes this throw.
		/// </summary>
		public string GetParentId(Google.Apis.Drive.v2.Data.File doc) {
			if(doc.Parents[0] != null && doc.Parents[0].IsRoot != null) {
				if(doc.Parents[0].IsRoot.Value) return DOCS_ROOT;
				return doc.Parents[0].Id;
			}
			return DOCS_ROOT;
		}
		/// <summary>
		/// Fetches entry metadata on driveService; result gets RESULT_OKAY or an err element with
		/// the message, and the null return on any failure is what callers test for not found.
		/// </summary>
		public Google.Apis.Drive.v2.Data.File GetEntryById(string id, ref string result ) {
			result = RESULT_OKAY;
			Google.Apis.Drive.v2.Data.File df = null;
			try {
				df = driveService.Files.Get(id).Execute();
			} catch (Exception e) {
				logger.Fatal("Failed to get document=" + id, e);
				result = "<err>" + e.Message + "</err>";
				df = null;
			}
			return df;
		}
		/// <summary>
		/// For root or an empty id, only the cached root listing is evicted and true returned. For
		/// other folders, the Drive modified date is set to newTimeStamp through SetModifiedDate,
		/// and false is returned when the folder cannot be fetched; exceptions from the update
		/// itself propagate.
		/// </summary>
		public bool UpdateFolderTime(string folderId, DateTime newTimeStamp) {
			//remote folder changed
			string entryStatus="";
			if(folderId.Length == 0 || folderId == DOCS_ROOT) {
				RemoveCacheEntry(DOCS_ROOT);
				return true;
			}
			Google.Apis.Drive.v2.Data.File df = GetEntryById(folderId, ref entryStatus);
			if(df == null) {
				logger.Fatal("Getting folder object on google drive side failed, folderId=" + folderId);
				return false;
			} else {
				FilesResource.UpdateRequest req = driveService.Files.Update(df, folderId);
				req.SetModifiedDate = true;
				df.ModifiedDate = newTimeStamp;
				df.ModifiedByMeDate = newTimeStamp;
				DateTime oldTime = df.ModifiedDate.Value.ToLocalTime();
				logger.Info("BEFORE Update folder=" + folderId+" modified="+oldTime);
				df = req.Execute();
				DateTime newTime = df.ModifiedDate.Value.ToLocalTime();
				logger.Info("AFTER Update folder=" + folderId + " modified=" + newTime);
				return true;
			}
		}
		/// <summary>
		/// Copies stream into file in 2048-byte reads while reporting percentage steps, then closes
		/// file; it behaves like WriteContentToFile below.
		/// </summary>
		private void WriteContentToFile_not_using_better_stream_copyTo_(FileStream file, Stream stream, ulong fileSize, UserState userState) {
			int chunkSize = 2048;
			int length = 0;
			byte[] buffer = new byte[chunkSize];
			int currentBytes = 0;
			float percentage = 0;
			do {
				length = stream.Read(buffer, 0, chunkSize);
				file.Write(buffer, 0, length);
				if(userState != null && userState.progress != null) {
					currentBytes = currentBytes + length;
					percentage = ((float)currentBytes / (float)fileSize) * 100;
					userState.progress.SetStep((int)percentage);
				}
			} while(length > 0);
			if(userState != null && userState.progress != null) {
				userState.progress.SetStep(100);
			}
			file.Flush();
			file.Close();
		}
		/// <summary>
		/// Appends a createFormat parameter with an empty value, using &amp; when the URL already
		/// has a query: export?id=1 becomes export?id=1&amp;createFormat=, and export becomes
		/// export?createFormat=.
		/// </summary>
		private string BuildDocumentPartialExportUrl(string baseUrl) {
			char separator = '?';
			if(baseUrl.IndexOf('?') != -1) {
				separator = '&';
			}
			return baseUrl + separator + "createFormat=";
		}
		/// <summary>
		/// Copies until Read returns 0, sending the copied percentage of fileSize to
		/// userState.progress when one is attached; e.g. after 4096 of 8192 bytes the step is 50. A
		/// final step of 100 is always sent, the file is flushed and closed, and the source stream
		/// stays open.
		/// </summary>
		private void WriteContentToFile(FileStream file, Stream stream, ulong fileSize, UserState userState) {
			int chunkSize = 2048;
			int read = 0;
			byte[] buffer = new byte[chunkSize];
			int currentBytes = 0;
			float percentage = 0;
			do {
				read = stream.Read(buffer, 0, chunkSize);
				file.Write(buffer, 0, read);
				if(userState != null && userState.progress != null) {
					currentBytes = currentBytes+read;
					percentage = ((float)currentBytes/ (float)fileSize) * 100;
					userState.progress.SetStep((int)percentage);
				}
			} while(read > 0);
			if(userState != null && userState.progress !=null) {
				userState.progress.SetStep(100);
			}
			file.Flush();
			file.Close();
		}
		/// <summary>
		/// Saves the entry's Drive thumbnail to localPath. A null ThumbnailLink throws on Length
		/// and returns an err element, while an entry that cannot be fetched leaves result at
		/// RESULT_OKAY and writes nothing.
		/// </summary>
		public void GetThumbnail(string entryId, string localPath, ref string result) {
			string entryStatus;
			result = RESULT_OKAY;
			try {
				entryStatus = "";
				File doc = GetEntryById(entryId, ref entryStatus);
				if(doc != null && doc.ThumbnailLink.Length>0) {
					var downloader = new MediaDownloader(driveService);
					using(var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write)) {
						var progress = downloader.Download(doc.ThumbnailLink, fileStream);
					}
				}
			} catch(Exception e) {
				logger.Error("Failed to get thumbnail=" + entryId, e);
				result = "<err>" + e.Message + "</err>";
			}
		}
		/// <summary>
		/// Extensions for which listings add th set to true, compared in lower case.
		/// </summary>
		private static bool SupportThumbnail(string extension) {
			switch(extension.ToLower()) {
				case ".jpg":
				case ".jpeg":
				case ".png":
				case ".bmp":
				case ".gif":
				case ".svg":
				case ".psp":
				case ".tif":
				case ".tiff":
					return true;
			}
			return false;
		}
		/// <summary>
		/// Re-encodes an image into a temp file with the GDI+ quality parameter set to reduction,
		/// using the encoder that matches the MIME type MimeHelper gives for the extension. Returns
		/// the temp path, which callers delete in their finally blocks, or null when no encoder
		/// matches or loading or saving fails, in which case callers upload the original.
		/// </summary>
		private static string ReduceImageQuality(int reduction, FileInfo fileInfo) {
			try {
				string reducedFile = null;
				long jpgQual = reduction;
				ImageCodecInfo ici = GetEncoder(MimeHelper.MimeType(fileInfo.Extension));
				if(ici != null) {
					reducedFile = Path.GetTempFileName();
					Bitmap img = new Bitmap(fileInfo.FullName);
					System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;
					EncoderParameters encoderParameters = new EncoderParameters(1);
					// Quality is passed as a long; for JPEG, 0 is the smallest output and 100 the
					// best.
					EncoderParameter encoderParameter = new EncoderParameter(encoder, jpgQual);
					encoderParameters.Param[0] = encoderParameter;
					img.Save(reducedFile, ici, encoderParameters);
				}
				return reducedFile;
			} catch(Exception e) {
				logger.Error("Cannot reduce image quality, \n"+e.Message);
				return null;
			}
		}
		/// <summary>
		/// Finds a codec by MIME type among the encoders the system has installed.
		/// </summary>
		private static ImageCodecInfo GetEncoder(string mimeType) {
			// Exact string comparison against each installed encoder; e.g. image/jpeg finds the
			// JPEG encoder, and a type with no installed encoder gives null.
			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
			foreach(ImageCodecInfo codec in codecs) {
				if(codec.MimeType == mimeType) {
					return codec;
				}
			}
			return null;
		}
	}
}
