// Stand-in for the Google Data client's resumable uploader: reads the media file in chunks on a
// thread of its own, reports progress after each, and hands the content to the in-process
// Documents List stand-in unless cancelled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Google.GData.Documents;

namespace Google.GData.Client.ResumableUpload
{
    public class ResumableUploader
    {
        public const string CreateMediaRelation = "http://schemas.google.com/g/2005#resumable-create-media";
        public const string EditMediaRelation = "http://schemas.google.com/g/2005#resumable-edit-media";
        private const int CHUNK_SIZE = 32768;

        public event AsyncOperationCompletedEventHandler AsyncOperationCompleted;
        public event AsyncOperationProgressEventHandler AsyncOperationProgress;
        private readonly List<object> cancelled = new List<object>();

        /// <summary>Creates an entry in the folder and with the flags of the entry's create-media link.</summary>
        public void InsertAsync(ClientLoginAuthenticator authentication, AtomEntry payload, object userData)
        {
            Start(authentication, payload, userData, CreateMediaRelation);
        }

        /// <summary>Replaces the content of the entry.</summary>
        public void UpdateAsync(ClientLoginAuthenticator authentication, AtomEntry payload, object userData)
        {
            Start(authentication, payload, userData, EditMediaRelation);
        }

        public void CancelAsync(object userData)
        {
            lock (cancelled)
                cancelled.Add(userData);
        }

        private bool IsCancelled(object userData)
        {
            lock (cancelled)
                return cancelled.Contains(userData);
        }

        private void Start(ClientLoginAuthenticator authentication, AtomEntry payload, object userData, string relation)
        {
            Thread worker = new Thread(() => Upload(authentication, payload, userData, relation));
            worker.IsBackground = true;
            worker.Start();
        }

        private void Upload(ClientLoginAuthenticator authentication, AtomEntry payload, object userData, string relation)
        {
            AtomEntry entry = null;
            Stream response = null;
            Exception error = null;
            try
            {
                Route route = new Route(new Uri(payload.Links.FindLast(l => l.Rel == relation).HRef.Content));
                // Chunks are only gathered in memory and handed to the account as a whole once the
                // file is read, whereas the client library sends each chunk to an upload session
                // on the server.
                MemoryStream content = new MemoryStream();
                using (FileStream file = File.OpenRead(payload.MediaSource.FilePath))
                {
                    byte[] buffer = new byte[CHUNK_SIZE];
                    int read;
                    while (!IsCancelled(userData) && (read = file.Read(buffer, 0, CHUNK_SIZE)) > 0)
                    {
                        content.Write(buffer, 0, read);
                        if (AsyncOperationProgress != null)
                            AsyncOperationProgress(this, new AsyncOperationProgressEventArgs((int)(content.Length * 100 / file.Length), userData));
                    }
                }
                if (!IsCancelled(userData))
                {
                    Service service = new Service(authentication.Credentials);
                    string contentType = payload.MediaSource.ContentType;
                    string xml = Account.Run(service.Credentials, a =>
                    {
                        StoredEntry stored = relation == CreateMediaRelation
                            ? a.Upload(route.Folder(), route, payload.Title.Text, contentType, content.ToArray())
                            : a.Replace(((DocumentEntry)payload).ResourceId, contentType, content.ToArray());
                        entry = a.ToEntry(stored, service);
                        return Account.EntryXml(stored).ToString();
                    });
                    response = new MemoryStream(Encoding.UTF8.GetBytes(xml));
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            // Both events are raised on this worker thread, unlike the client library, which posts
            // them through an AsyncOperation to the caller's synchronization context.
            if (AsyncOperationCompleted != null)
                AsyncOperationCompleted(this, new AsyncOperationCompletedEventArgs(entry, response, error, IsCancelled(userData), userData));
        }
    }
}
