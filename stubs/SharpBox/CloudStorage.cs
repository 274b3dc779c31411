// Stands in for AppLimit.CloudComputing.SharpBox (no package is served): only the members
// WebDavService calls, as a small WebDAV client over HTTP with basic authentication
// (PROPFIND, GET, PUT, MKCOL, DELETE, MOVE). Entries carry name, parent, length and modified time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using AppLimit.CloudComputing.SharpBox.StorageProvider;

namespace AppLimit.CloudComputing.SharpBox.StorageProvider
{
    public class GenericNetworkCredentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}

namespace AppLimit.CloudComputing.SharpBox
{
    public enum nSupportedCloudConfigurations { WebDav }

    public interface ICloudStorageConfiguration
    {
        Uri ServiceLocator { get; }
    }

    public interface ICloudFileSystemEntry
    {
        string Name { get; }
        long Length { get; }
        DateTime Modified { get; }
        ICloudDirectoryEntry Parent { get; }
    }

    /// <summary>A folder; enumerating it lists its entries (read from the server on first use).</summary>
    public interface ICloudDirectoryEntry : ICloudFileSystemEntry, IEnumerable<ICloudFileSystemEntry>
    {
    }

    internal class DavConfiguration : ICloudStorageConfiguration
    {
        public Uri ServiceLocator { get; set; }
    }

    internal class DavEntry : ICloudFileSystemEntry
    {
        public string Name { get; set; }
        public long Length { get; set; }
        public DateTime Modified { get; set; }
        public ICloudDirectoryEntry Parent { get; set; }
    }

    internal class DavFolder : DavEntry, ICloudDirectoryEntry
    {
        internal CloudStorage Storage;
        internal List<ICloudFileSystemEntry> Children;

        public IEnumerator<ICloudFileSystemEntry> GetEnumerator()
        {
            if (Children == null) Storage.Load(this);
            return Children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CloudStorage
    {
        private string baseUrl;
        private string authorization;

        public static ICloudStorageConfiguration GetCloudConfigurationEasy(nSupportedCloudConfigurations configuration, Uri serviceLocator)
        {
            return new DavConfiguration { ServiceLocator = serviceLocator };
        }

        /// <summary>The entry's path from the root, "/" for the root.</summary>
        public static string GetFullCloudPath(ICloudFileSystemEntry entry)
        {
            if (entry.Parent == null) return "/";
            return GetFullCloudPath(entry.Parent).TrimEnd('/') + "/" + entry.Name;
        }

        /// <summary>Keeps the server and the credentials and reads the root, so the server refuses wrong credentials here.</summary>
        public void Open(ICloudStorageConfiguration configuration, GenericNetworkCredentials credentials)
        {
            baseUrl = configuration.ServiceLocator.AbsoluteUri.TrimEnd('/');
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.UserName + ":" + credentials.Password));
            GetFolder("/", false);
        }

        public ICloudDirectoryEntry GetRoot()
        {
            return new DavFolder { Name = "", Storage = this };
        }

        public ICloudDirectoryEntry GetFolder(string path)
        {
            return GetFolder(path, true);
        }

        /// <summary>The folder at path; with loadEntries its entries are listed now. Throws if it is missing or no folder.</summary>
        public ICloudDirectoryEntry GetFolder(string path, bool loadEntries)
        {
            DavFolder folder = (DavFolder)GetRoot();
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                folder = new DavFolder { Name = name, Parent = folder, Storage = this };
            var entries = Propfind(folder, loadEntries ? "1" : "0");
            if (!(entries[0] is DavFolder)) throw new IOException("Not a folder: " + path);
            folder.Modified = entries[0].Modified;
            if (loadEntries) folder.Children = entries.Skip(1).ToList();
            return folder;
        }

        internal void Load(DavFolder folder)
        {
            folder.Children = Propfind(folder, "1").Skip(1).ToList();
        }

        public ICloudFileSystemEntry GetFileSystemObject(string name, ICloudDirectoryEntry parent)
        {
            return parent.FirstOrDefault(e => e.Name == name);
        }

        public Uri GetFileSystemObjectUrl(string name, ICloudDirectoryEntry parent)
        {
            return new Uri(Url(GetFullCloudPath(parent).TrimEnd('/') + "/" + name));
        }

        public void DownloadFile(string name, ICloudDirectoryEntry parent, Stream target)
        {
            using (var response = Send("GET", GetFileSystemObjectUrl(name, parent).AbsoluteUri, null, null))
            using (var body = response.GetResponseStream())
            {
                body.CopyTo(target);
            }
        }

        public ICloudFileSystemEntry UploadFile(string localPath, ICloudDirectoryEntry parent, string name)
        {
            using (var content = File.OpenRead(localPath))
            {
                return UploadFile(content, name, parent);
            }
        }

        public ICloudFileSystemEntry UploadFile(Stream content, string name, ICloudDirectoryEntry parent)
        {
            parent = parent ?? GetRoot();
            Send("PUT", GetFileSystemObjectUrl(name, parent).AbsoluteUri, null, content).Close();
            return Stat(name, parent);
        }

        public ICloudDirectoryEntry CreateFolder(string name, ICloudDirectoryEntry parent)
        {
            parent = parent ?? GetRoot();
            Send("MKCOL", GetFileSystemObjectUrl(name, parent).AbsoluteUri, null, null).Close();
            return (ICloudDirectoryEntry)Stat(name, parent);
        }

        public bool DeleteFileSystemEntry(ICloudFileSystemEntry entry)
        {
            return Try(() => Send("DELETE", Url(GetFullCloudPath(entry)), null, null).Close(), entry.Parent);
        }

        /// <summary>Renames on the server; the entry then carries the new name.</summary>
        public bool RenameFileSystemEntry(ICloudFileSystemEntry entry, string newName)
        {
            var destination = GetFileSystemObjectUrl(newName, entry.Parent).AbsoluteUri;
            if (!Try(() => Send("MOVE", Url(GetFullCloudPath(entry)), destination, null).Close(), entry.Parent)) return false;
            ((DavEntry)entry).Name = newName;
            return true;
        }

        /// <summary>Moves into the folder on the server; the entry then has that folder as parent.</summary>
        public bool MoveFileSystemEntry(ICloudFileSystemEntry entry, ICloudDirectoryEntry newParent)
        {
            var destination = GetFileSystemObjectUrl(entry.Name, newParent).AbsoluteUri;
            if (!Try(() => Send("MOVE", Url(GetFullCloudPath(entry)), destination, null).Close(), entry.Parent)) return false;
            ((DavFolder)newParent).Children = null;
            ((DavEntry)entry).Parent = newParent;
            return true;
        }

        private ICloudFileSystemEntry Stat(string name, ICloudDirectoryEntry parent)
        {
            ((DavFolder)parent).Children = null;
            var entry = (DavEntry)Propfind(new DavEntry { Name = name, Parent = parent }, "0").First();
            entry.Parent = parent;
            return entry;
        }

        private static bool Try(Action request, ICloudDirectoryEntry parent)
        {
            try
            {
                request();
                if (parent != null) ((DavFolder)parent).Children = null;
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        private string Url(string path)
        {
            return baseUrl + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>PROPFIND of the entry's path: the entry itself first, then (depth 1) its entries with the folder as parent.</summary>
        private List<ICloudFileSystemEntry> Propfind(DavEntry target, string depth)
        {
            var url = new Uri(Url(GetFullCloudPath(target)));
            var doc = new XmlDocument();
            using (var response = Send("PROPFIND", url.AbsoluteUri, null, null, depth))
            using (var body = response.GetResponseStream())
            {
                doc.Load(body);
            }
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("D", "DAV:");
            string selfPath = Uri.UnescapeDataString(url.AbsolutePath).TrimEnd('/');
            var entries = new List<ICloudFileSystemEntry>();
            foreach (XmlNode node in doc.SelectNodes("//D:response", ns))
            {
                string path = Uri.UnescapeDataString(new Uri(url, node.SelectSingleNode("D:href", ns).InnerText).AbsolutePath).TrimEnd('/');
                bool isSelf = path == selfPath;
                DavEntry entry = node.SelectSingleNode(".//D:resourcetype/D:collection", ns) != null
                    ? new DavFolder { Storage = this } : new DavEntry();
                entry.Name = isSelf ? target.Name : path.Substring(path.LastIndexOf('/') + 1);
                entry.Parent = isSelf ? target.Parent : target as DavFolder;
                var length = node.SelectSingleNode(".//D:getcontentlength", ns);
                if (length != null) entry.Length = long.Parse(length.InnerText, CultureInfo.InvariantCulture);
                var modified = node.SelectSingleNode(".//D:getlastmodified", ns);
                if (modified != null)
                    entry.Modified = DateTime.Parse(modified.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                if (isSelf) entries.Insert(0, entry);
                else entries.Add(entry);
            }
            return entries;
        }

        private HttpWebResponse Send(string method, string url, string destination, Stream content, string depth = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers["Authorization"] = authorization;
            if (depth != null) request.Headers["Depth"] = depth;
            if (destination != null) request.Headers["Destination"] = destination;
            if (content != null)
            {
                request.AllowWriteStreamBuffering = false;
                request.ContentLength = content.Length - content.Position;
                using (var body = request.GetRequestStream())
                {
                    content.CopyTo(body);
                }
            }
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
