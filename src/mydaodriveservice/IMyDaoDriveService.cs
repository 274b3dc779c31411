/*
 * Declares the COM interface through which a client drives one drive service. Its Guid fixes the
 * IID, which ClassFactory.CreateInstance matches against the requested riid. ComVisible(true) is
 * how Example picks it out among a class's interfaces. Keep the member order: COM clients call
 * through vtable slots in declaration order, so inserting or moving a method shifts every later
 * slot.
 */
using System;
using System.Runtime.InteropServices;

namespace mydaodriveservice
{
    /// <summary>
    /// The COM interface that the client calls on each drive service. Results come back in the ref
    /// strings: "&lt;okay/&gt;", "&lt;err&gt;text&lt;/err&gt;", "&lt;cancelled/&gt;" or a listing.
    /// </summary>
    [Guid("3F1C5A2E-7B4D-4E8A-9C61-2D5B8E0A4F17")]
    [ComVisible(true)]
    public interface IMyDaoDriveService
    {
        void Login(string user, string password, string proxyserver, string name, string designation, bool caching, bool showDialog, ref string status);
        void Shutdown();
        /// <summary>
        /// Fills two results at once, quota and rights, instead of one result string.
        /// </summary>
        void GetProfile(ref string quota, ref string rights);
        void GetRootFolder(ref string result);
        void GetFolder(string folderId, string folderPath, ref string result);
        /// <summary>
        /// In the Example client a left-out bool argument becomes false and a left-out int becomes
        /// 0, as it falls back to the type's default value converted through its text.
        /// </summary>
        void UpdateDocument(string localPath, string fileId, bool encrypted, int reduction, ref string result);
        void CopyDocumentToRemote(string localPath, string parentFolderId, bool encrypted, int reduction, ref string result);
        void CopyDocumentToLocal(string localPath, string fileId, ref string status);
        void TranslateDocument(string localPath, string entryId, string folderId, string language, ref string result);
        void ExtractTextFromDocument(string localPath, string folderId, ref string result);
        void ExtractVoiceFromDocument(string entryId, string folder, string language, ref string result);
        void CreateFolder(string folderName, string folderId, ref string result);
        void CreateFile(string localPath, string folderId, bool encrypted, ref string result);
        void DeleteEntry(string entryId, ref string result);
        void RenameEntry(string newName, string entryId, string folderId, string localPath, ref string result);
        void MoveEntry(string sourceId, string sourceFolderId, string destFolderId, ref string result);
        void GetLastServerError(ref string message, ref string code);
        /// <summary>
        /// Each takes five string arguments; the Example client passes "" for any that are left
        /// out.
        /// </summary>
        void ExtensionFunc1(string p1, string p2, string p3, string p4, string p5, ref string result);
        void ExtensionFunc2(string p1, string p2, string p3, string p4, string p5, ref string result);
        void ExtensionFunc3(string p1, string p2, string p3, string p4, string p5, ref string result);
        void CacheBehavior(bool enabled);
        void ClearCache();
        void ToggleEncryption(string entryId, bool encrypted, ref string result);
        void SetEncryption(string entryId, bool state, ref string result);
        void EncryptFile(string localPath, ref string result);
        void DecryptFile(string localPath, ref string result);
        void OpenURL(string fileId, bool showInBrowser, ref string result);
        void GetThumbnail(string entryId, string localPath, ref string result);
    }
}
