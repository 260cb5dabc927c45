// Stand-in for the Google Data .NET client (Google.GData.Client), which NuGet does not serve.
// Only the members GogDocSync calls. Requests are not sent anywhere: Service hands them to the
// in-process Documents List stand-in (Account), which keeps each account in a folder.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;

namespace Google.GData.Client
{
    public class GDataCredentials
    {
        public string Username { get; private set; }
        public string Password { get; private set; }

        public GDataCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    public class RequestSettings
    {
        public GDataCredentials Credentials { get; private set; }
        public bool AutoPaging { get; set; }
        public int PageSize { get; set; }

        /// <summary>
        /// The application name is dropped here, while the library's RequestSettings keeps it as
        /// its Application.
        /// </summary>
        public RequestSettings(string applicationName, GDataCredentials credentials)
        {
            Credentials = credentials;
        }
    }

    public class ClientLoginAuthenticator
    {
        internal GDataCredentials Credentials { get; private set; }

        /// <summary>
        /// Only the user name and password are kept. The application and service names are dropped,
        /// and no ClientLogin token is requested, unlike the library's authenticator, which signs
        /// in with the ClientLogin service.
        /// </summary>
        public ClientLoginAuthenticator(string applicationName, string serviceName, string username, string password)
        {
            Credentials = new GDataCredentials(username, password);
        }
    }

    public static class ServiceNames
    {
        public const string Documents = "writely";
    }

    public class GDataRequestFactory
    {
        public List<string> CustomHeaders { get; private set; }

        public GDataRequestFactory()
        {
            CustomHeaders = new List<string>();
        }
    }

    public class GDataGAuthRequestFactory : GDataRequestFactory
    {
        public int ProtocolMajor { get; set; }
        public IWebProxy Proxy { get; set; }
    }

    public enum GDataRequestType
    {
        Insert
    }

    /// <summary>
    /// A refusal of the service. Response holds the error body with its code and internalReason.
    /// </summary>
    public class GDataRequestException : Exception
    {
        public WebResponse Response { get; private set; }

        /// <summary>
        /// The library's exception carries the HTTP response of a failed request. Here nothing is
        /// sent, and Response is an error body built from the given code and reason.
        /// </summary>
        internal GDataRequestException(int status, string code, string reason)
            : base("Execution of request failed (" + status + "): " + reason)
        {
            Response = new ErrorResponse("<errors xmlns=\"http://schemas.google.com/g/2005\"><error><domain>GData</domain><code>"
                + code + "</code><internalReason>" + WebUtility.HtmlEncode(reason) + "</internalReason></error></errors>");
        }

        private class ErrorResponse : WebResponse
        {
            private readonly byte[] body;

            public ErrorResponse(string body)
            {
                this.body = Encoding.UTF8.GetBytes(body);
            }

            public override Stream GetResponseStream()
            {
                return new MemoryStream(body);
            }
        }
    }

    public static class Utilities
    {
        public static string DecodedValue(string value)
        {
            return WebUtility.HtmlDecode(value);
        }
    }

    public static class HttpUtility
    {
        public static string UrlEncode(string value)
        {
            return UrlEncode(value, Encoding.UTF8);
        }

        public static string UrlEncode(string value, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(value);
            return Encoding.ASCII.GetString(WebUtility.UrlEncodeToBytes(bytes, 0, bytes.Length));
        }
    }

    public class AtomUri
    {
        public string Content { get; set; }

        public AtomUri(string content)
        {
            Content = content;
        }

        public override string ToString()
        {
            return Content;
        }
    }

    public class AtomId : AtomUri
    {
        public AtomId(string content) : base(content)
        {
        }
    }

    public class AtomLink
    {
        public string Rel { get; set; }
        public AtomUri HRef { get; set; }

        public AtomLink(string link)
        {
            HRef = new AtomUri(link);
        }
    }

    public class AtomCategory
    {
        public string Term { get; private set; }
        public AtomUri Scheme { get; private set; }
        public string Label { get; set; }

        public AtomCategory(string term, AtomUri scheme)
        {
            Term = term;
            Scheme = scheme;
        }
    }

    public enum AtomTextConstructElementType
    {
        Title
    }

    public class AtomTextConstruct
    {
        public string Text { get; set; }

        /// <summary>
        /// The element type is ignored here, while in the library it names the XML element the text
        /// is written as.
        /// </summary>
        public AtomTextConstruct(AtomTextConstructElementType elementType, string text)
        {
            Text = text;
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public class AtomContent
    {
        public string Type { get; set; }
        public AtomUri Src { get; set; }

        public string AbsoluteUri
        {
            get { return Src.Content; }
        }
    }

    public class MediaFileSource
    {
        public string FilePath { get; private set; }
        public string ContentType { get; private set; }

        public MediaFileSource(string fileName, string contentType)
        {
            FilePath = fileName;
            ContentType = contentType;
        }
    }

    public class AtomEntry
    {
        internal Service Service { get; set; }
        public AtomId Id { get; set; }
        public AtomTextConstruct Title { get; set; }
        public AtomContent Content { get; private set; }
        public List<AtomCategory> Categories { get; private set; }
        public List<AtomLink> Links { get; private set; }
        public DateTime Published { get; set; }
        public DateTime Updated { get; set; }
        public string Etag { get; set; }
        public MediaFileSource MediaSource { get; set; }

        public AtomEntry()
        {
            Title = new AtomTextConstruct(AtomTextConstructElementType.Title, "");
            Content = new AtomContent();
            Categories = new List<AtomCategory>();
            Links = new List<AtomLink>();
        }

        internal AtomLink Link(string rel)
        {
            return Links.Find(l => l.Rel == rel);
        }

        public AtomUri AlternateUri
        {
            get { AtomLink link = Link("alternate"); return link == null ? null : link.HRef; }
        }

        /// <summary>Moves the entry to the trash.</summary>
        public void Delete()
        {
            Service.Delete(this);
        }

        /// <summary>Sends the changed title; returns the entry as the service now holds it.</summary>
        public AtomEntry Update()
        {
            return Service.Update(this);
        }
    }

    public class Feed<T>
    {
        public IEnumerable<T> Entries { get; private set; }

        internal Feed(IEnumerable<T> entries)
        {
            Entries = entries;
        }
    }

    public delegate void AsyncOperationCompletedEventHandler(object sender, AsyncOperationCompletedEventArgs e);
    public delegate void AsyncOperationProgressEventHandler(object sender, AsyncOperationProgressEventArgs e);

    public class AsyncOperationCompletedEventArgs : AsyncCompletedEventArgs
    {
        public AtomEntry Entry { get; private set; }
        public Stream ResponseStream { get; private set; }

        internal AsyncOperationCompletedEventArgs(AtomEntry entry, Stream response, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            Entry = entry;
            ResponseStream = response;
        }
    }

    public class AsyncOperationProgressEventArgs : ProgressChangedEventArgs
    {
        internal AsyncOperationProgressEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
        }
    }
}
