// Stand-in for the Google Data client's Documents List classes (Google.Documents,
// Google.GData.Documents, Google.GData.Extensions): only the members GogDocSync calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.GData.Client;
using Google.GData.Documents;

namespace Google.GData.Extensions
{
    public class QuotaBytesUsed
    {
        public long IntegerValue { get; private set; }

        public ulong UnsignedLongValue
        {
            get { return (ulong)IntegerValue; }
        }

        public QuotaBytesUsed(long value)
        {
            IntegerValue = value;
        }
    }
}

namespace Google.GData.Documents
{
    public class DocumentEntry : AtomEntry
    {
        public string ResourceId { get; internal set; }
        public Google.GData.Extensions.QuotaBytesUsed QuotaUsed { get; internal set; }

        public AtomEntry AtomEntry
        {
            get { return this; }
        }

        public AtomUri MediaUri
        {
            get { AtomLink link = Link("edit-media"); return link == null ? null : link.HRef; }
        }

        public List<AtomLink> ParentFolders
        {
            get { return Links.FindAll(l => l.Rel == Account.PARENT_REL); }
        }

        private bool IsKind(string kind)
        {
            return Categories.Exists(c => c != null && c.Term == Account.KIND_TERM + kind);
        }

        public bool IsFolder { get { return IsKind("folder"); } }
        public bool IsDocument { get { return IsKind("document"); } }
        public bool IsSpreadsheet { get { return IsKind("spreadsheet"); } }
        public bool IsPresentation { get { return IsKind("presentation"); } }
        public bool IsPDF { get { return IsKind("pdf"); } }
        public bool IsDrawing { get { return IsKind("drawing"); } }
    }
}

namespace Google.Documents
{
    public class Document
    {
        public enum DocumentType
        {
            Unknown,
            Document,
            Spreadsheet,
            Presentation,
            PDF,
            Folder,
            Drawing
        }

        /// <summary>Export formats; the name is the exportFormat value.</summary>
        public enum DownloadType
        {
            doc,
            docx,
            odt,
            rtf,
            txt,
            html,
            xls,
            ods,
            csv,
            tsv,
            ppt,
            swf,
            pdf
        }

        public Document()
        {
            DocumentEntry = new DocumentEntry();
        }

        public DocumentEntry DocumentEntry { get; internal set; }
        /// <summary>
        /// Type is a plain property here, left at Unknown unless a caller sets it; in the client
        /// library it is read from the entry's kind category.
        /// </summary>
        public DocumentType Type { get; set; }

        public AtomEntry AtomEntry
        {
            get { return DocumentEntry; }
        }

        public string Title
        {
            get { return DocumentEntry.Title.Text; }
            set { DocumentEntry.Title.Text = value; }
        }

        public MediaFileSource MediaSource
        {
            get { return DocumentEntry.MediaSource; }
            set { DocumentEntry.MediaSource = value; }
        }

        public string ResourceId
        {
            get { return DocumentEntry.ResourceId; }
        }

        public List<string> ParentFolders
        {
            get { return DocumentEntry.ParentFolders.ConvertAll(l => l.HRef.Content); }
        }

        /// <summary>The account owns all its entries.</summary>
        public bool ReadOnly
        {
            get { return false; }
        }

        public DateTime Updated
        {
            get { return DocumentEntry.Updated; }
        }

        public string ETag
        {
            get { return DocumentEntry.Etag; }
        }
    }

    public class DocumentsRequest
    {
        public Service Service { get; private set; }

        public DocumentsRequest(RequestSettings settings)
        {
            Service = new Service(settings.Credentials);
        }

        /// <summary>A folder's contents feed.</summary>
        public Feed<T> Get<T>(Uri uri) where T : Document, new()
        {
            return new Feed<T>(Service.Contents(uri).Select(e => new T { DocumentEntry = e }).ToList());
        }

        public Stream Download(Document document, Document.DownloadType type, string baseDomain, int sheetNumber)
        {
            return Service.Query(new Uri(document.DocumentEntry.Content.Src.Content + "?exportFormat=" + type));
        }

        /// <summary>Adds the folder of the contents feed to the parents of the document's entry.</summary>
        public Document Insert(Uri feedUri, Document document)
        {
            return new Document { DocumentEntry = Service.AddParent(feedUri, document.DocumentEntry.Id) };
        }

        /// <summary>Removes an entry from a folder (folder contents URL of the entry).</summary>
        public void Delete(Uri uri, string etag)
        {
            // The etag is ignored here, so the removal happens whatever the entry's current
            // version; the client library sends it so that a stale etag makes the request fail.
            Service.RemoveParent(uri);
        }
    }
}
