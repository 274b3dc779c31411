// Stand-in for the Google Drive v2 client library (not served as a package): the service and the
// requests GoogleDriveService calls. DriveService is a Google.Apis BaseClientService, so the real
// Google.Apis requests, ResumableUpload and MediaDownloader send them. The environment variable
// DRIVE_BASE_URI, read here, points the service at another address (the Drive stand-in server).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Google.Apis.Discovery;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using File = Google.Apis.Drive.v2.Data.File;

namespace Google.Apis.Drive.v2
{
    public class DriveService : BaseClientService
    {
        private const string DefaultRootUri = "https://www.googleapis.com/";

        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
            Parents = new ParentsResource(this);
            Properties = new PropertiesResource(this);
            About = new AboutResource(this);
        }

        public class Scope
        {
            public static string Drive = "https://www.googleapis.com/auth/drive";
            public static string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }

        internal static string RootUri
        {
            get
            {
                // Unlike the real DriveService, this one reads DRIVE_BASE_URI every time the
                // address is needed. If it is unset or empty, the default is used. A value without
                // a final slash gets one, so BaseUri is the value, a slash, then drive/v2/.
                string uri = Environment.GetEnvironmentVariable("DRIVE_BASE_URI");
                if (string.IsNullOrEmpty(uri))
                    return DefaultRootUri;
                return uri.EndsWith("/") ? uri : uri + "/";
            }
        }

        public override string Name { get { return "drive"; } }
        public override string BasePath { get { return "drive/v2/"; } }
        public override string BaseUri { get { return RootUri + BasePath; } }
        public override IList<string> Features { get { return new string[0]; } }

        public virtual FilesResource Files { get; private set; }
        public virtual ParentsResource Parents { get; private set; }
        public virtual PropertiesResource Properties { get; private set; }
        public virtual AboutResource About { get; private set; }
    }

    /// <summary>
    /// A Drive API call: the method's path below BaseUri and its JSON body. Its parameters are the
    /// properties marked with RequestParameter, registered here for Google.Apis to fill in.
    /// </summary>
    public class DriveRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string methodName;
        private readonly string httpMethod;
        private readonly string restPath;
        private readonly object body;

        public DriveRequest(IClientService service, string methodName, string httpMethod, string restPath, object body) : base(service)
        {
            this.methodName = methodName;
            this.httpMethod = httpMethod;
            this.restPath = restPath;
            this.body = body;
            InitParameters();
        }

        public override string MethodName { get { return methodName; } }
        public override string HttpMethod { get { return httpMethod; } }
        public override string RestPath { get { return restPath; } }

        protected override object GetBody()
        {
            return body;
        }

        /// <summary>
        /// Here the parameters are found by reflection, one per RequestParameter property, with
        /// path parameters required and query parameters optional. The real Drive requests list
        /// theirs one by one and also register the standard query parameters such as alt, fields
        /// and quotaUser, which this stub does not.
        /// </summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                RequestParameterAttribute attribute = CustomAttributeExtensions.GetCustomAttribute<RequestParameterAttribute>(property);
                if (attribute != null)
                {
                    RequestParameters.Add(attribute.Name, new Parameter
                    {
                        Name = attribute.Name,
                        IsRequired = attribute.Type == RequestParameterType.Path,
                        ParameterType = attribute.Type == RequestParameterType.Path ? "path" : "query"
                    });
                }
            }
        }
    }

    public class FilesResource
    {
        private const string UploadPath = "/upload/drive/v2/files";
        private readonly IClientService service;

        public FilesResource(IClientService service)
        {
            this.service = service;
        }

        public virtual GetRequest Get(string fileId) { return new GetRequest(service, fileId); }
        public virtual ListRequest List() { return new ListRequest(service); }
        public virtual InsertRequest Insert(File body) { return new InsertRequest(service, body); }
        public virtual UpdateRequest Update(File body, string fileId) { return new UpdateRequest(service, body, fileId); }
        public virtual TrashRequest Trash(string fileId) { return new TrashRequest(service, fileId); }

        public virtual InsertMediaUpload Insert(File body, Stream stream, string contentType)
        {
            return new InsertMediaUpload(service, body, stream, contentType);
        }

        public virtual UpdateMediaUpload Update(File body, string fileId, Stream stream, string contentType)
        {
            return new UpdateMediaUpload(service, body, fileId, stream, contentType);
        }

        public class GetRequest : DriveRequest<File>
        {
            public GetRequest(IClientService service, string fileId) : base(service, "get", "GET", "files/{fileId}", null) { FileId = fileId; }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
        }

        public class ListRequest : DriveRequest<FileList>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "files", null) { }
            [RequestParameter("q", RequestParameterType.Query)] public virtual string Q { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
        }

        public class InsertRequest : DriveRequest<File>
        {
            public InsertRequest(IClientService service, File body) : base(service, "insert", "POST", "files", body) { }
            [RequestParameter("convert", RequestParameterType.Query)] public virtual bool? Convert { get; set; }
        }

        public class UpdateRequest : DriveRequest<File>
        {
            public UpdateRequest(IClientService service, File body, string fileId) : base(service, "update", "PUT", "files/{fileId}", body) { FileId = fileId; }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
            [RequestParameter("convert", RequestParameterType.Query)] public virtual bool? Convert { get; set; }
            [RequestParameter("setModifiedDate", RequestParameterType.Query)] public virtual bool? SetModifiedDate { get; set; }
        }

        public class TrashRequest : DriveRequest<File>
        {
            public TrashRequest(IClientService service, string fileId) : base(service, "trash", "POST", "files/{fileId}/trash", null) { FileId = fileId; }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
        }

        /// <summary>
        /// Uploads a new file's content with its metadata through Google.Apis' resumable upload.
        /// </summary>
        public class InsertMediaUpload : ResumableUpload<File, File>
        {
            public InsertMediaUpload(IClientService service, File body, Stream stream, string contentType)
                : base(service, UploadPath, "POST", stream, contentType)
            {
                Body = body;
            }
            /// <summary>
            /// Only these query parameters exist here. The real insert upload offers more, such as
            /// ocrLanguage, pinned and visibility.
            /// </summary>
            [RequestParameter("convert", RequestParameterType.Query)] public virtual bool? Convert { get; set; }
            [RequestParameter("ocr", RequestParameterType.Query)] public virtual bool? Ocr { get; set; }
        }

        /// <summary>
        /// Uploads new content, and metadata, for an existing file.
        /// </summary>
        public class UpdateMediaUpload : ResumableUpload<File, File>
        {
            public UpdateMediaUpload(IClientService service, File body, string fileId, Stream stream, string contentType)
                : base(service, UploadPath + "/{fileId}", "PUT", stream, contentType)
            {
                Body = body;
                FileId = fileId;
            }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
            /// <summary>
            /// Only these query parameters exist here. The real update upload also has others, such
            /// as addParents, removeParents, ocr and pinned.
            /// </summary>
            [RequestParameter("convert", RequestParameterType.Query)] public virtual bool? Convert { get; set; }
            [RequestParameter("newRevision", RequestParameterType.Query)] public virtual bool? NewRevision { get; set; }
            [RequestParameter("setModifiedDate", RequestParameterType.Query)] public virtual bool? SetModifiedDate { get; set; }
        }
    }

    public class ParentsResource
    {
        private readonly IClientService service;

        public ParentsResource(IClientService service)
        {
            this.service = service;
        }

        public virtual DeleteRequest Delete(string fileId, string parentId) { return new DeleteRequest(service, fileId, parentId); }
        public virtual InsertRequest Insert(ParentReference body, string fileId) { return new InsertRequest(service, body, fileId); }

        public class DeleteRequest : DriveRequest<string>
        {
            public DeleteRequest(IClientService service, string fileId, string parentId) : base(service, "parents.delete", "DELETE", "files/{fileId}/parents/{parentId}", null)
            {
                FileId = fileId;
                ParentId = parentId;
            }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
            [RequestParameter("parentId", RequestParameterType.Path)] public virtual string ParentId { get; private set; }
        }

        public class InsertRequest : DriveRequest<ParentReference>
        {
            public InsertRequest(IClientService service, ParentReference body, string fileId) : base(service, "parents.insert", "POST", "files/{fileId}/parents", body) { FileId = fileId; }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
        }
    }

    public class PropertiesResource
    {
        private readonly IClientService service;

        public PropertiesResource(IClientService service)
        {
            this.service = service;
        }

        public virtual GetRequest Get(string fileId, string propertyKey) { return new GetRequest(service, fileId, propertyKey); }
        public virtual InsertRequest Insert(Property body, string fileId) { return new InsertRequest(service, body, fileId); }
        public virtual UpdateRequest Update(Property body, string fileId, string propertyKey) { return new UpdateRequest(service, body, fileId, propertyKey); }

        public class GetRequest : DriveRequest<Property>
        {
            public GetRequest(IClientService service, string fileId, string propertyKey) : base(service, "properties.get", "GET", "files/{fileId}/properties/{propertyKey}", null)
            {
                FileId = fileId;
                PropertyKey = propertyKey;
            }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
            [RequestParameter("propertyKey", RequestParameterType.Path)] public virtual string PropertyKey { get; private set; }
            [RequestParameter("visibility", RequestParameterType.Query)] public virtual string Visibility { get; set; }
        }

        public class InsertRequest : DriveRequest<Property>
        {
            public InsertRequest(IClientService service, Property body, string fileId) : base(service, "properties.insert", "POST", "files/{fileId}/properties", body) { FileId = fileId; }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
        }

        public class UpdateRequest : DriveRequest<Property>
        {
            public UpdateRequest(IClientService service, Property body, string fileId, string propertyKey) : base(service, "properties.update", "PUT", "files/{fileId}/properties/{propertyKey}", body)
            {
                FileId = fileId;
                PropertyKey = propertyKey;
            }
            [RequestParameter("fileId", RequestParameterType.Path)] public virtual string FileId { get; private set; }
            [RequestParameter("propertyKey", RequestParameterType.Path)] public virtual string PropertyKey { get; private set; }
            [RequestParameter("visibility", RequestParameterType.Query)] public virtual string Visibility { get; set; }
        }
    }

    public class AboutResource
    {
        private readonly IClientService service;

        public AboutResource(IClientService service)
        {
            this.service = service;
        }

        public virtual GetRequest Get() { return new GetRequest(service); }

        public class GetRequest : DriveRequest<About>
        {
            public GetRequest(IClientService service) : base(service, "about.get", "GET", "about", null) { }
        }
    }
}
