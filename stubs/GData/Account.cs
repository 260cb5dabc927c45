// Stand-in for the Documents List API v3 service, which is gone: one account's entries, kept in a
// folder named by the user under GDOCS_STORE (default: gdocs-store in the temp folder), so that
// what one run uploads the next run lists. Sign-in is a plain stand-in: any non-empty password.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Google.GData.Documents;

namespace Google.GData.Client
{
    internal class StoredEntry
    {
        public string Id;
        public string Title;
        public string ContentType;
        public string Etag;
        public List<string> Parents = new List<string>();
        public DateTime Published;
        public DateTime Updated;
        public long Changestamp;
        public long Size;
        public bool Trashed;

        public string Kind
        {
            get { return Id.Substring(0, Id.IndexOf(':')); }
        }
    }

    internal class Account
    {
        public const string FEEDS = "https://docs.google.com/feeds/";
        public const string PARENT_REL = "http://schemas.google.com/docs/2007#parent";
        public const string KIND_SCHEME = "http://schemas.google.com/g/2005#kind";
        public const string KIND_TERM = "http://schemas.google.com/docs/2007#";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        private static readonly XNamespace Docs = "http://schemas.google.com/docs/2007";
        /// <summary>
        /// Every account reports these same three features in its metadata, whoever signs in,
        /// whereas the service listed the features available to the signed-in account.
        /// </summary>
        private static readonly string[] features = { "ocr", "translation", "upload_any" };
        private static readonly object sync = new object();

        private readonly string dir;
        private long changestamp;
        private readonly Dictionary<string, StoredEntry> entries = new Dictionary<string, StoredEntry>();

        /// <summary>
        /// Runs one request on the account: loads it, checks the password, and saves it after. A
        /// store that cannot be opened answers as a service that cannot be reached.
        /// </summary>
        public static T Run<T>(GDataCredentials credentials, Func<Account, T> operation)
        {
            if (string.IsNullOrEmpty(credentials.Password))
                throw new GDataRequestException(401, "InvalidCredentials", "Invalid credentials for " + credentials.Username);
            lock (sync)
            {
                Account account;
                try
                {
                    account = new Account(credentials.Username);
                }
                catch (IOException e)
                {
                    throw new WebException("The service cannot be reached: " + e.Message, WebExceptionStatus.ConnectFailure);
                }
                T result = operation(account);
                account.Save();
                return result;
            }
        }

        private Account(string user)
        {
            string root = Environment.GetEnvironmentVariable("GDOCS_STORE");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "gdocs-store");
            dir = Path.Combine(root, user.Replace('/', '_').Replace('\\', '_'));
            Directory.CreateDirectory(Path.Combine(dir, "content"));
            string index = Path.Combine(dir, "index.xml");
            if (!File.Exists(index))
                return;
            XElement account = XElement.Load(index);
            changestamp = (long)account.Attribute("changestamp");
            foreach (XElement x in account.Elements("entry"))
            {
                StoredEntry e = new StoredEntry
                {
                    Id = (string)x.Attribute("id"),
                    Title = (string)x.Attribute("title"),
                    ContentType = (string)x.Attribute("type"),
                    Etag = (string)x.Attribute("etag"),
                    Published = new DateTime((long)x.Attribute("published"), DateTimeKind.Utc),
                    Updated = new DateTime((long)x.Attribute("updated"), DateTimeKind.Utc),
                    Changestamp = (long)x.Attribute("changestamp"),
                    Size = (long)x.Attribute("size"),
                    Trashed = (bool)x.Attribute("trashed")
                };
                e.Parents.AddRange(x.Elements("parent").Select(p => p.Value));
                entries.Add(e.Id, e);
            }
        }

        private void Save()
        {
            XElement account = new XElement("account", new XAttribute("changestamp", changestamp),
                entries.Values.Select(e => new XElement("entry",
                    new XAttribute("id", e.Id), new XAttribute("title", e.Title),
                    new XAttribute("type", e.ContentType ?? ""), new XAttribute("etag", e.Etag),
                    new XAttribute("published", e.Published.Ticks), new XAttribute("updated", e.Updated.Ticks),
                    new XAttribute("changestamp", e.Changestamp), new XAttribute("size", e.Size),
                    new XAttribute("trashed", e.Trashed),
                    e.Parents.Select(p => new XElement("parent", p)))));
            account.Save(Path.Combine(dir, "index.xml"));
        }

        public StoredEntry Find(string id)
        {
            StoredEntry e;
            if (!entries.TryGetValue(id, out e) || e.Trashed)
                throw new GDataRequestException(404, "ResourceNotFoundException", "Resource not found: " + id);
            return e;
        }

        /// <summary>The parent a folder id stands for: null for the root.</summary>
        private string Folder(string folderId)
        {
            if (folderId == null || folderId == "folder:root")
                return null;
            if (Find(folderId).Kind != "folder")
                throw new GDataRequestException(400, "InvalidEntryException", "Not a folder: " + folderId);
            return folderId;
        }

        public List<StoredEntry> Children(string folderId)
        {
            string parent = Folder(folderId);
            return entries.Values.Where(e => !e.Trashed &&
                (parent == null ? e.Parents.Count == 0 : e.Parents.Contains(parent)))
                .OrderBy(e => e.Published).ToList();
        }

        private void Touch(StoredEntry e)
        {
            e.Updated = DateTime.UtcNow;
            e.Changestamp = ++changestamp;
            e.Etag = "\"" + Guid.NewGuid().ToString("N").Substring(0, 16) + "\"";
        }

        private string ContentPath(StoredEntry e)
        {
            return Path.Combine(dir, "content", e.Id.Replace(':', '_'));
        }

        public byte[] Content(StoredEntry e)
        {
            return File.ReadAllBytes(ContentPath(e));
        }

        private void Write(StoredEntry e, byte[] content)
        {
            File.WriteAllBytes(ContentPath(e), content);
            e.Size = content.Length;
        }

        public StoredEntry Create(string folderId, string kind, string title, string contentType, byte[] content)
        {
            StoredEntry e = new StoredEntry { Id = kind + ":" + Guid.NewGuid().ToString("N"), Title = title, ContentType = contentType };
            string parent = Folder(folderId);
            if (parent != null)
                e.Parents.Add(parent);
            Touch(e);
            e.Published = e.Updated;
            Write(e, content);
            entries.Add(e.Id, e);
            return e;
        }

        /// <summary>
        /// An upload: convert=false keeps a file, ocr=true makes a document of the text read from
        /// the image, else the content type tells the kind. A target language stores the content
        /// translated into it (in the format the translator reads, when it does not read this one).
        /// </summary>
        public StoredEntry Upload(string folderId, Route route, string title, string contentType, byte[] content)
        {
            if (route.Param("ocr") == "true")
                return Create(folderId, "document", title, "text/plain", Encoding.UTF8.GetBytes(Conversions.Ocr(content, contentType)));
            if (route.Param("targetLanguage") != null)
                content = Conversions.Translate(content, ref contentType, route.Param("targetLanguage"));
            string kind = route.Param("convert") == "false" ? "file" : KindOf(contentType);
            return Create(folderId, kind, title, contentType, content);
        }

        public StoredEntry Replace(string id, string contentType, byte[] content)
        {
            StoredEntry e = Find(id);
            e.ContentType = contentType;
            Write(e, content);
            Touch(e);
            return e;
        }

        public StoredEntry Rename(string id, string title)
        {
            StoredEntry e = Find(id);
            e.Title = title;
            Touch(e);
            return e;
        }

        /// <summary>Moves an entry to the trash: out of the feeds, into the trash quota.</summary>
        public void Trash(string id)
        {
            StoredEntry e = Find(id);
            e.Trashed = true;
            Touch(e);
        }

        public StoredEntry AddParent(string folderId, string id)
        {
            StoredEntry e = Find(id);
            string parent = Folder(folderId);
            if (parent != null && !e.Parents.Contains(parent))
                e.Parents.Add(parent);
            Touch(e);
            return e;
        }

        public void RemoveParent(string folderId, string id)
        {
            StoredEntry e = Find(id);
            if (!e.Parents.Remove(folderId))
                throw new GDataRequestException(404, "ResourceNotFoundException", id + " is not in " + folderId);
            Touch(e);
        }

        public static string KindOf(string contentType)
        {
            switch (contentType)
            {
                case "text/plain":
                case "text/html":
                case "application/msword":
                case "application/rtf":
                case "application/vnd.oasis.opendocument.text":
                case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
                    return "document";
                case "text/csv":
                case "text/tab-separated-values":
                case "application/vnd.ms-excel":
                case "application/vnd.oasis.opendocument.spreadsheet":
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    return "spreadsheet";
                case "application/vnd.ms-powerpoint":
                case "application/vnd.openxmlformats-officedocument.presentationml.presentation":
                    return "presentation";
                case "application/pdf":
                    return "pdf";
                default:
                    return "file";
            }
        }

        public static string Escape(string id)
        {
            return id.Replace(":", "%3A");
        }

        private static string ContentSrc(StoredEntry e)
        {
            if (e.Kind == "folder")
                return FEEDS + "default/private/full/" + Escape(e.Id) + "/contents";
            return FEEDS + "download/" + Escape(e.Id);
        }

        private static List<AtomLink> Links(StoredEntry e)
        {
            List<AtomLink> links = new List<AtomLink>();
            links.Add(new AtomLink("https://docs.google.com/" + e.Kind + "/d/" + e.Id.Substring(e.Kind.Length + 1) + "/edit") { Rel = "alternate" });
            foreach (string parent in e.Parents)
                links.Add(new AtomLink(FEEDS + "default/private/full/" + Escape(parent)) { Rel = PARENT_REL });
            links.Add(new AtomLink(FEEDS + "default/private/full/" + Escape(e.Id)) { Rel = "self" });
            links.Add(new AtomLink(FEEDS + "default/media/" + Escape(e.Id)) { Rel = "edit-media" });
            return links;
        }

        public DocumentEntry ToEntry(StoredEntry e, Service service)
        {
            DocumentEntry entry = new DocumentEntry();
            entry.Service = service;
            entry.Id = new AtomId(FEEDS + "id/" + Escape(e.Id));
            entry.ResourceId = e.Id;
            entry.Title.Text = e.Title;
            entry.Published = e.Published.ToLocalTime();
            entry.Updated = e.Updated.ToLocalTime();
            entry.Etag = e.Etag;
            entry.Categories.Add(new AtomCategory(KIND_TERM + e.Kind, new AtomUri(KIND_SCHEME)) { Label = e.Kind });
            entry.Content.Type = e.ContentType;
            entry.Content.Src = new AtomUri(ContentSrc(e));
            entry.Links.AddRange(Links(e));
            entry.QuotaUsed = new Google.GData.Extensions.QuotaBytesUsed(e.Size);
            return entry;
        }

        private static string Stamp(DateTime utc)
        {
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private static object[] Namespaces()
        {
            return new object[] { new XAttribute(XNamespace.Xmlns + "gd", Gd), new XAttribute(XNamespace.Xmlns + "docs", Docs) };
        }

        /// <summary>The entry's Atom XML, with docs:removed once it is in the trash.</summary>
        public static XElement EntryXml(StoredEntry e)
        {
            XElement x = new XElement(Atom + "entry", Namespaces(),
                new XAttribute(Gd + "etag", e.Etag),
                new XElement(Atom + "id", FEEDS + "id/" + Escape(e.Id)),
                new XElement(Atom + "published", Stamp(e.Published)),
                new XElement(Atom + "updated", Stamp(e.Updated)),
                new XElement(Atom + "category", new XAttribute("scheme", KIND_SCHEME),
                    new XAttribute("term", KIND_TERM + e.Kind), new XAttribute("label", e.Kind)),
                new XElement(Atom + "title", e.Title),
                new XElement(Atom + "content", new XAttribute("type", e.ContentType ?? ""), new XAttribute("src", ContentSrc(e))),
                Links(e).Select(l => new XElement(Atom + "link", new XAttribute("rel", l.Rel), new XAttribute("href", l.HRef.Content))),
                new XElement(Gd + "resourceId", e.Id),
                new XElement(Docs + "changestamp", new XAttribute("value", e.Changestamp)),
                new XElement(Gd + "quotaBytesUsed", e.Size));
            if (e.Trashed)
                x.Add(new XElement(Docs + "removed"));
            return x;
        }

        public string Metadata()
        {
            return new XElement(Atom + "entry", Namespaces(),
                new XElement(Atom + "title", "Metadata"),
                new XElement(Gd + "quotaBytesUsed", entries.Values.Sum(e => e.Size)),
                new XElement(Docs + "quotaBytesUsedInTrash", entries.Values.Where(e => e.Trashed).Sum(e => e.Size)),
                new XElement(Docs + "largestChangestamp", new XAttribute("value", changestamp)),
                features.Select(f => new XElement(Docs + "feature", new XElement(Docs + "featureName", f)))).ToString();
        }

        /// <summary>The changes feed: every entry whose last change is at or after start.</summary>
        public string Changes(long start)
        {
            return new XElement(Atom + "feed", Namespaces(),
                new XElement(Atom + "title", "Changes"),
                new XElement(Docs + "largestChangestamp", new XAttribute("value", changestamp)),
                entries.Values.Where(e => e.Changestamp >= start).OrderBy(e => e.Changestamp).Select(EntryXml)).ToString();
        }
    }
}
