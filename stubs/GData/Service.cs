// Stand-in for the Google Data client's Service: every request goes to the in-process Documents
// List stand-in (Account). URLs are read for their path and query, never fetched.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Google.GData.Documents;

namespace Google.GData.Client
{
    public class Service
    {
        internal GDataCredentials Credentials { get; private set; }
        public GDataRequestFactory RequestFactory { get; private set; }

        /// <summary>
        /// Internal here and built from credentials, whereas the client library's Service has a
        /// public constructor taking an application name, with Credentials set afterwards.
        /// </summary>
        internal Service(GDataCredentials credentials)
        {
            Credentials = credentials;
            RequestFactory = new GDataGAuthRequestFactory();
        }

        private T Run<T>(Func<Account, T> operation)
        {
            return Account.Run(Credentials, operation);
        }

        private static Stream Xml(string xml)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(xml));
        }

        internal static byte[] ReadAll(Stream stream)
        {
            MemoryStream content = new MemoryStream();
            stream.CopyTo(content);
            return content.ToArray();
        }

        /// <summary>The metadata feed, the changes feed, or an entry's content (exported when asked).</summary>
        public Stream Query(Uri uri)
        {
            Route route = new Route(uri);
            return Run(a =>
            {
                if (route.Is("feeds", "metadata", "default"))
                    return Xml(a.Metadata());
                if (route.Is("feeds", "default", "private", "changes"))
                    return Xml(a.Changes(long.Parse(route.Param("start-index") ?? "1")));
                if (!route.Is("feeds", "download", null))
                    throw route.Unknown();
                StoredEntry e = a.Find(route[2]);
                return new MemoryStream(Conversions.Export(a.Content(e), e.ContentType, route.Param("exportFormat")));
            });
        }

        public AtomEntry Get(string uri)
        {
            Route route = new Route(new Uri(uri));
            if (!route.Is("feeds", "default", "private", "full", null))
                throw route.Unknown();
            return Run(a => a.ToEntry(a.Find(route[4]), this));
        }

        internal List<DocumentEntry> Contents(Uri feed)
        {
            Route route = new Route(feed);
            if (!route.Is("feeds", "default", "private", "full", null, "contents"))
                throw route.Unknown();
            return Run(a => a.Children(route[4]).Select(e => a.ToEntry(e, this)).ToList());
        }

        /// <summary>Uploads new content into a folder's feed.</summary>
        public AtomEntry Insert(Uri uri, Stream stream, string contentType, string slug)
        {
            Route route = new Route(uri);
            byte[] content = ReadAll(stream);
            return Run(a => a.ToEntry(a.Upload(route.Folder(), route, slug, contentType, content), this));
        }

        /// <summary>Replaces an entry's content through its edit-media URL.</summary>
        public AtomEntry Update(Uri uri, Stream stream, string contentType, string slug)
        {
            Route route = new Route(uri);
            if (!route.Is("feeds", "default", "media", null))
                throw route.Unknown();
            byte[] content = ReadAll(stream);
            return Run(a => a.ToEntry(a.Replace(route[3], contentType, content), this));
        }

        /// <summary>Creates an empty entry of the entry's kind category (a file without one).</summary>
        public Stream EntrySend(Uri uri, AtomEntry entry, GDataRequestType type)
        {
            // The request type is ignored, so every call creates a new empty entry, unlike the
            // client library, which sends the entry with the HTTP method that type names.
            Route route = new Route(uri);
            AtomCategory category = entry.Categories.Find(c => c != null && c.Scheme.Content == Account.KIND_SCHEME);
            string kind = category == null ? "file" : category.Term.Substring(category.Term.IndexOf('#') + 1);
            return Run(a => Xml(Account.EntryXml(a.Create(route.Folder(), kind, entry.Title.Text, entry.Content.Type ?? "", new byte[0])).ToString()));
        }

        internal AtomEntry Update(AtomEntry entry)
        {
            return Run(a => a.ToEntry(a.Rename(((DocumentEntry)entry).ResourceId, entry.Title.Text), this));
        }

        internal void Delete(AtomEntry entry)
        {
            Run(a => { a.Trash(((DocumentEntry)entry).ResourceId); return 0; });
        }

        internal DocumentEntry AddParent(Uri feed, AtomId id)
        {
            Route route = new Route(feed);
            if (!route.Is("feeds", "default", "private", "full", null, "contents"))
                throw route.Unknown();
            string resourceId = Uri.UnescapeDataString(id.Content);
            resourceId = resourceId.Substring(resourceId.LastIndexOf('/') + 1);
            return Run(a => a.ToEntry(a.AddParent(route[4], resourceId), this));
        }

        internal void RemoveParent(Uri uri)
        {
            Route route = new Route(uri);
            if (!route.Is("feeds", "default", "private", "full", null, "contents", null))
                throw route.Unknown();
            Run(a => { a.RemoveParent(route[4], route[6]); return 0; });
        }
    }

    /// <summary>The path parts (unescaped, so ids read folder:abc) and query of a request URL.</summary>
    internal class Route
    {
        private readonly Uri uri;
        private readonly string[] parts;
        private readonly Dictionary<string, string> query = new Dictionary<string, string>();

        public Route(Uri uri)
        {
            this.uri = uri;
            parts = Uri.UnescapeDataString(uri.AbsolutePath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                int i = pair.IndexOf('=');
                if (i > 0)
                    query[Uri.UnescapeDataString(pair.Substring(0, i))] = Uri.UnescapeDataString(pair.Substring(i + 1));
            }
        }

        public string this[int index]
        {
            get { return parts[index]; }
        }

        public string Param(string name)
        {
            string value;
            return query.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>True when the path has these parts; null stands for any one part.</summary>
        public bool Is(params string[] pattern)
        {
            return parts.Length == pattern.Length && pattern.Where((p, i) => p != null && p != parts[i]).Count() == 0;
        }

        /// <summary>The folder of a feed URL ending .../full/{folder}/contents, or null for .../full.</summary>
        public string Folder()
        {
            int full = Array.IndexOf(parts, "full");
            if (full >= 0 && parts.Length == full + 1)
                return null;
            if (full >= 0 && parts.Length == full + 3 && parts[full + 2] == "contents")
                return parts[full + 1];
            throw Unknown();
        }

        public GDataRequestException Unknown()
        {
            return new GDataRequestException(400, "InvalidUri", "Unknown request " + uri.AbsoluteUri);
        }
    }
}
