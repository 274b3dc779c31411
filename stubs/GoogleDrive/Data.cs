// Stand-in for the data classes of the Google Drive v2 client library (not served as a package):
// only the members GoogleDriveService reads or sets, as JSON objects of the Drive v2 API.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v2.Data
{
    /// <summary>
    /// Only the JSON fields listed are mapped. In the real Drive v2 library, File has many more
    /// fields, and it and the other data classes implement IDirectResponseSchema with an ETag,
    /// which these classes do not.
    /// </summary>
    public class File
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("title")] public virtual string Title { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("mimeType")] public virtual string MimeType { get; set; }
        [JsonProperty("fileExtension")] public virtual string FileExtension { get; set; }
        [JsonProperty("fileSize")] public virtual long? FileSize { get; set; }
        [JsonProperty("editable")] public virtual bool? Editable { get; set; }
        [JsonProperty("createdDate")] public virtual DateTime? CreatedDate { get; set; }
        [JsonProperty("modifiedDate")] public virtual DateTime? ModifiedDate { get; set; }
        [JsonProperty("modifiedByMeDate")] public virtual DateTime? ModifiedByMeDate { get; set; }
        [JsonProperty("alternateLink")] public virtual string AlternateLink { get; set; }
        [JsonProperty("downloadUrl")] public virtual string DownloadUrl { get; set; }
        [JsonProperty("thumbnailLink")] public virtual string ThumbnailLink { get; set; }
        [JsonProperty("exportLinks")] public virtual IDictionary<string, string> ExportLinks { get; set; }
        [JsonProperty("parents")] public virtual IList<ParentReference> Parents { get; set; }
    }

    public class FileList
    {
        [JsonProperty("items")] public virtual IList<File> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class ParentReference
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("isRoot")] public virtual bool? IsRoot { get; set; }
    }

    public class Property
    {
        [JsonProperty("key")] public virtual string Key { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
        [JsonProperty("visibility")] public virtual string Visibility { get; set; }
    }

    public class About
    {
        [JsonProperty("name")] public virtual string Name { get; set; }
        [JsonProperty("quotaBytesUsed")] public virtual long? QuotaBytesUsed { get; set; }
        [JsonProperty("rootFolderId")] public virtual string RootFolderId { get; set; }
    }
}
