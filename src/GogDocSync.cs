/*
 * Connects to the Google Docs feeds, lists folders as small XML strings, and uploads, downloads,
 * creates, renames, moves and deletes entries; it can also turn files into OCR text, translations
 * or spoken MP3 audio. Login has to run first, because it builds the shared request object that
 * every server call uses. Folder listings are kept in folderMap, and entryToFolderMap records
 * which listing holds each entry. With caching on, both maps are loaded from per-user files at
 * login, patched from the server change feed and written back by Shutdown. Most public operations
 * report through a ref string that holds an XML fragment or a status element such as okay, err or
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

using Google.Documents;
using Google.GData.Client;
using Google.GData.Documents;
using Google.GData.Extensions;
using Google.GData.Client.ResumableUpload;
using System.ComponentModel;
using System.Net;
using System.Xml;
using NAudio.Wave;
using System.IO;
using System.Globalization;
using log4net;

namespace dao4syncgdoc
{
    /// <summary>
    /// Exposed to COM with no generated class interface, so clients reach it only through
    /// IMyDAOGogDataSync. One instance holds the login, the listing caches and the upload
    /// completion flag, and all of its methods share that state.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [GuidAttribute("37BC567A-3D8F-4f23-8082-EA7D21BE314E")]
    public class GogDocSync : IMyDAOGogDataSync
    {
        /// <summary>
        /// One logger is shared by all instances. It is configured in the constructor before the
        /// first message is written.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(GogDocSync));

        /// <summary>
        /// The credentials and proxy are kept after Login because ReLogin rebuilds the request from
        /// them. Each resumable upload also builds its own ClientLoginAuthenticator from the same
        /// user and password.
        /// </summary>
        private string user;
        private string password;
        private string proxyserver;
        /// <summary>
        /// ExtractTextFromDocument sends files below this many bytes in one plain insert. Larger
        /// files go through the resumable uploader with a progress display.
        /// </summary>
        public const uint PROGRESS_LIMIT = 51200;
        /// <summary>
        /// CopyDocumentToLocal shows a progress display only when the entry's QuotaUsed value is at
        /// least this number.
        /// </summary>
        public const uint PROGRESS_LIMIT_DOWNLOAD = 25600;

        /// <summary>
        /// Windows urlmon content sniffing. GetMimeFromFile passes it the first 256 bytes of a
        /// file, and the returned wide string must be freed with Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Auto)]
        private extern static System.UInt32 FindMimeFromData(
                System.UInt32 pBC,
                [MarshalAs(UnmanagedType.LPStr)] System.String pwzUrl,
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 3)] byte[] pBuffer,
                System.UInt32 cbSize,
                [MarshalAs(UnmanagedType.LPStr)] System.String pwzMimeProposed,
                System.UInt32 dwMimeFlags,
                out System.IntPtr ppwzMimeOut,
                System.UInt32 dwReserverd
            );

        List<Document> all = new List<Document>();
        /// <summary>
        /// Built by Login and rebuilt by ReLogin. Every server call dereferences it, so only the
        /// purely local helpers work before Login has run.
        /// </summary>
        DocumentsRequest request = null;
        /// <summary>
        /// The key is a folder resource id in the folder:... form, DOCS_ROOT for the top level, or
        /// CACHE_KEY, whose item carries the saved change stamp instead of a listing. Every other
        /// item holds the listing XML returned to callers, its entry ids, and the Modified time
        /// that the age checks compare against.
        /// </summary>
        Dictionary<string, CacheItem> folderMap = new Dictionary<string, CacheItem>();
        /// <summary>
        /// Maps an entry's resource id to the folderMap key of the listing that contains it. The
        /// change-feed code needs this map to find which listing to patch for deletes and edits,
        /// and it skips entries that are not in it.
        /// </summary>
        Dictionary<string, string> entryToFolderMap = new Dictionary<string, string>();
        /// <summary>
        /// Key for the top-level listing in both maps. UpdateCache maps the parent ids "" and
        /// folder:root to it, and GetParentId returns it for entries without parents.
        /// </summary>
        private readonly string DOCS_ROOT = "$$ROOT$$";
        /// <summary>
        /// Age limit in seconds for serving the cached root listing unchanged. For example, a
        /// listing refreshed 30 s ago is returned as is, while one refreshed 50 s ago triggers a
        /// change-feed check or a reload.
        /// </summary>
        private int ROOT_FOLDER_DELAY = 45;
        /// <summary>
        /// The same age limit, applied by GetFolder to subfolder listings.
        /// </summary>
        private int FOLDER_DELAY = 25;
        /// <summary>
        /// Expanded with Environment.ExpandEnvironmentVariables before each use. Paths are built by
        /// plain concatenation, so the trailing backslash is part of every cache and temporary file
        /// name built from it.
        /// </summary>
        private string APP_TEMP_DIR = "%AppData%\\DAO4Sync Docs Edition\\";
        /// <summary>
        /// CreateFile takes empty.txt from this directory as the upload body for a new unconverted
        /// file.
        /// </summary>
        private string LOCAL_APP_TEMP_DIR = "%LocalAppData%\\DAO4Sync Docs Edition\\";
        /// <summary>
        /// The last change stamp seen, kept as text. UpdateCacheFromChangelog reads changes
        /// starting at this value plus one and moves the stamp forward with each change it reads.
        /// </summary>
        private string changeStamp = "";
        /// <summary>
        /// Reserved folderMap key. Shutdown stores changeStamp under it so the stamp is serialized
        /// inside the folder cache file next to the listings, and ReadCache reads it back from
        /// there.
        /// </summary>
        private readonly string CACHE_KEY = "$$CACHE$$";
        /// <summary>
        /// Completion flag set by OnDoneUpdate and OnDoneCopyToRemote and polled by every resumable
        /// upload. Each upload clears it before starting. Because one field serves all of them,
        /// uploads on one instance have to run one after another.
        /// </summary>
        private bool doneProgress = false;
        /// <summary>
        /// Application name passed to every ClientLoginAuthenticator built for a resumable upload.
        /// </summary>
        private string serviceName = "Test Service";
        /// <summary>
        /// The server reason text extracted by CollectServerError, or a message set directly by
        /// ExtractVoiceFromDocument. Callers read it back together with the code through
        /// GetLastServerError.
        /// </summary>
        private string lastServerErrorMessage = "";
        private string lastServerErrorCode = "";
        /// <summary>
        /// Off until CacheBehavior turns it on. It decides whether Login reads the cache files and
        /// Shutdown writes them, whether listings record entry ids, and whether changes patch
        /// cached listings in place or simply drop them.
        /// </summary>
        private bool useCaching = false;

        /// <summary>
        /// log4net is configured from the application's configuration before the first log call, so
        /// every later message uses the configured appenders.
        /// </summary>
        public GogDocSync()
        {
            log4net.Config.XmlConfigurator.Configure();
            logger.Debug("GDoc Service created...");
        }

        public string GetLastChangeStamp()
        {
            // Reads the account metadata feed and returns the value attribute of the first
            // docs:largestChangestamp element. ReadCache uses it as the starting point whenever no
            // saved stamp is available.
            Uri feedUri = new Uri("https://docs.google.com/feeds/metadata/default");
            string lastFetched = "";

            Stream fetchUnreadStream = request.Service.Query(feedUri);

            // get unread element
            XmlDocument doc = new XmlDocument();
            // Clearing the resolver keeps the parser from fetching any external resource named in
            // the server reply. Every feed parse in this class does the same.
            doc.XmlResolver = null;
            doc.Load(fetchUnreadStream);
            fetchUnreadStream.Close();

            // GetElementsByTagName matches the qualified name as written, so the element is found
            // only under the docs prefix.
            XmlNodeList xmlNodes = doc.GetElementsByTagName("docs:largestChangestamp");
            if (xmlNodes != null)
            {
                lastFetched = xmlNodes[0].Attributes["value"].Value;
            }
            return lastFetched;
        }

        private bool ReadCache()
        {
            // For a user x, the cache files are x_f.img for folderMap and x_e.img for
            // entryToFolderMap, both under the expanded APP_TEMP_DIR. The cache is used only when
            // both files exist.
            string expanded = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
            string cacheFileFolder = expanded + user + "_f.img";
            FileInfo fiFolder = new FileInfo(cacheFileFolder); // check if cache file exists
            string cacheFileEntry = expanded + user + "_e.img";
            FileInfo fiEntry = new FileInfo(cacheFileEntry); // check if cache file exists
            try
            {
                if (fiFolder.Exists && fiEntry.Exists)
                {
                    folderMap = FileSerializer.Deserialize<Dictionary<string, CacheItem>>(cacheFileFolder);
                    entryToFolderMap = FileSerializer.Deserialize<Dictionary<string, string>>(cacheFileEntry);
                    // A saved stamp lets the next change-feed read continue where the last session
                    // stopped. Without one, the current server stamp is taken, so changes made
                    // before now are not replayed into the loaded listings.
                    if (folderMap.ContainsKey(CACHE_KEY))
                    {
                        CacheItem item = folderMap[CACHE_KEY];
                        changeStamp = item.Content;
                    }
                    else
                        changeStamp = GetLastChangeStamp();
                    logger.Debug("Read cache successfully, changeStamp=" + changeStamp);
                }
                else
                {
                    // after init always get the actual change ID
                    changeStamp = GetLastChangeStamp();
                }
            }
            catch (Exception e)
            {
                // load failed proceed without cache    
                logger.Error("Cannot read cache image\n" + e.Message);
                // After a failed load, both maps start empty and the stamp comes from the server.
                // The method returns false only in this case, and an exception thrown by
                // GetLastChangeStamp here leaves the method and reaches Login's handler.
                folderMap = new Dictionary<string, CacheItem>();
                entryToFolderMap = new Dictionary<string, string>();
                changeStamp = GetLastChangeStamp();
                return false;
            }
            return true;
        }

        public void CacheBehavior(bool enabled)
        {
            // This must be called before Login for ReadCache to run there. Shutdown and every
            // cache decision read the flag at the time they run.
            useCaching = enabled;
        }
        
        public void ClearCache()
        {
            // Every .img file in the cache directory is deleted, including the cache files of
            // other users. Directory.GetFiles throws when the directory does not exist. The
            // in-memory maps are untouched, so a later Shutdown with caching on writes them out
            // again.
            string expanded = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
            string[] files = Directory.GetFiles(expanded, "*.img");
            foreach (string file in files)
                File.Delete(file);
        }

        public void Shutdown()
        {
            // Without caching nothing is saved, and the in-memory listings are simply discarded
            // with the instance.
            if (!useCaching)
                return;
            
            // try to read the changelog and set new changeStamp            
            UpdateCacheFromChangelog();

            // store changeStamp to cache
            CacheItem item;
            // The item is changed in place. Its Content is the stamp string rather than listing
            // XML, so it must never be served as a folder listing.
            if (folderMap.ContainsKey(CACHE_KEY))
            {
                item = folderMap[CACHE_KEY];
                item.Content = changeStamp;
            }
            else
            {                
                folderMap.Add(CACHE_KEY, new CacheItem(DateTime.Now, changeStamp, null));
            }

            // finally write Resource Id to folder map
            string expanded = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
            // These are the same two per-user file names that ReadCache checks, so the next login
            // with caching on loads exactly what is written here.
            string cacheFileFolder = expanded + user + "_f.img";   // writing folder map
            string cacheFileEntry = expanded + user + "_e.img";   // writing entry map
            FileSerializer.Serialize(cacheFileFolder, folderMap);
            FileSerializer.Serialize(cacheFileEntry, entryToFolderMap);

            logger.Debug("Cache written, changeStamp=" + changeStamp);
        }
    
        //
        // update cache
        //
        private void UpdateCache(CacheOperation operation, string entryId, string parentId, DocumentEntry entry, string operationResult)
        {
            // Patches one cached listing after a local operation instead of dropping it. The
            // update case rewrites the up and t attributes of the element whose id matches, delete
            // removes that element and its bookkeeping, and create appends operationResult just
            // before the closing tag.
            string folderId = "";
            if (parentId == "" || parentId == "folder:root")
                folderId = DOCS_ROOT;
            else
                folderId = parentId;

            // If the parent listing is not cached, nothing is changed, because the next read of
            // that folder fetches it from the server anyway.
            if (!folderMap.ContainsKey(folderId))
                return; // parent folder not in map no update required

            XmlDocument xmlTemp = new XmlDocument();
            XmlNode xmlLeaf = null;

            switch (operation)
            {
                case CacheOperation.update:
                    // The listing format yyyyMMddHHmmss is used, the same form that GetFolder and
                    // the change-feed code write, so the up values stay comparable as plain
                    // strings.
                    string updated = entry.Updated.ToString("yyyyMMddHHmmss");
                    CacheItem item = folderMap[folderId];
                    xmlTemp.LoadXml(item.Content);
                    // The XPath matches any element carrying that id attribute, whether it is an
                    // fo folder or an fi file element.
                    xmlLeaf = xmlTemp.SelectSingleNode("//*[@id='" + entryId + "']");
                    if (xmlLeaf != null)
                    {
                        xmlLeaf.Attributes["up"].Value = updated;
                        xmlLeaf.Attributes["t"].Value = entry.Title.Text;
                        item.Content = xmlTemp.InnerXml;
                        item.Modified = DateTime.Now;
                    }
                    break;

                case CacheOperation.delete:
                    item = folderMap[folderId];
                    xmlTemp.LoadXml(item.Content);
                    xmlLeaf = xmlTemp.SelectSingleNode("//*[@id='" + entryId + "']");
                    if (xmlLeaf != null)
                    {
                        XmlNode parent = xmlLeaf.ParentNode;
                        parent.RemoveChild(xmlLeaf);
                        item.Content = xmlTemp.InnerXml;
                        item.Modified = DateTime.Now;
                        // The id list and the entry-to-folder mapping are cleaned up together, so
                        // a later create for the same id is not refused as a duplicate.
                        if (item.Entries.Contains(entryId))
                            item.Entries.Remove(entryId);    
                        if (entryToFolderMap.ContainsKey(entryId))
                            entryToFolderMap.Remove(entryId);
                    }
                    break;

                case CacheOperation.create:
                    // An id already mapped to some folder counts as listed and is left alone, so a
                    // listing never receives the same element twice.
                    if (!entryToFolderMap.ContainsKey(entryId))
                    {
                        item = folderMap[folderId];
                        // Every listing ends with the four characters </d>. They are cut off, the
                        // new element is appended, and the tag is restored. For example, <d><fi
                        // ...></fi></d> plus <fo ...></fo> becomes <d><fi ...></fi><fo
                        // ...></fo></d>.
                        string content = item.Content.Remove(item.Content.Length - 4);
                        content += operationResult;
                        content += "</d>";
                        item.Content = content;
                        item.Modified = DateTime.Now;
                        if (!item.Entries.Contains(entryId))
                            item.Entries.Add(entryId);
                        else
                            logger.Error("Cache Update, entry existing entry=" + entryId);
                        // The check at the top of this case guarantees the key is new, so
                        // Dictionary.Add cannot throw on a duplicate here.
                        entryToFolderMap.Add(entryId, folderId);
                    }
                    else
                    {
                        logger.Error("Cache Update, entry existing entry=" + entryId);
                    }
                    break;
            }

            
        }

        //
        // update map from changelog result , used for cache implementation
        //
        private bool UpdateCacheFromChangelog()
        {
            // Reads the server's change feed from just after changeStamp and applies each change
            // to the cached listings. Deletions remove the element, edits to files rewrite the
            // title and time, and new entries are fetched and appended to their parent listing. It
            // returns false if any step throws; changes applied before that point, and the stamp
            // advanced with them, stay in place.
            string resourceId = "";
            string folderId;
            string title = "";
            string published = "";
            string updated = "";
            string alternateUri = "";
            string changeStampNew = "";
            string parentUri = "n/a";
            bool isFolder = false, deleted = false;

            try
            {
                // For example, a stored stamp of 1200 asks for changes from 1201 on, so the last
                // change already applied is not read again. A stamp that is not a number makes
                // int.Parse throw, and the method returns false.
                int value = int.Parse(changeStamp) + 1;
                Uri feedUri = new Uri("https://docs.google.com/feeds/default/private/changes?start-index=" + value);
                logger.Debug("Cache Search with changeStamp="+value);
                Stream fetchUnreadStream = request.Service.Query(feedUri);

                // get changes element
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fetchUnreadStream);
                fetchUnreadStream.Close();

                logger.Debug("Cache Analyzing:\n" + doc.InnerXml);

                XmlNodeList xmlNodes = doc.GetElementsByTagName("entry");
                // GetElementsByTagName returns an empty list rather than null when nothing
                // matches. With no changes, the loop body never runs, but the Modified times below
                // are still renewed.
                if (xmlNodes != null)  // get all entry the last stamp
                {
                    logger.Debug("Cache Analyzing found " + xmlNodes.Count.ToString() + " entries changed");
                    foreach (XmlNode xmlNode in xmlNodes)
                    {
                        // These three values are reset for every change entry before its children
                        // are scanned. The loop then fills in the fields for this entry alone.
                        isFolder = false;
                        deleted = false;
                        parentUri = DOCS_ROOT;
                        // analyze all children, get values
                        foreach (XmlNode child in xmlNode.ChildNodes)
                        {
                            if (child.Name == "gd:resourceId")
                            {
                                resourceId = child.InnerText;
                                // A resource id carries its kind as a prefix, so folder: marks a
                                // folder. That decides between fo and fi elements below.
                                if (resourceId.StartsWith("folder:"))
                                   isFolder = true;
                            }                            
                            else if (child.Name == "title")
                            {
                                title = child.InnerText;
                            }
                            else if (child.Name == "published")
                            {
                                published = child.InnerText;
                            }
                            else if (child.Name == "updated")
                            {
                                updated = child.InnerText;
                            }
                            else if (child.Name == "link")
                            {                                
                                if (child.Attributes["rel"] != null &&
                                    child.Attributes["rel"].Value == "alternate")
                                { // self uri format
                                    alternateUri = child.Attributes["href"].Value;
                                    // The href is later written into a uri attribute of a listing
                                    // element. Ampersands are escaped so the listing stays
                                    // well-formed XML, the same treatment PrepareUrl gives
                                    // elsewhere.
                                    alternateUri = alternateUri.Replace("&", "&amp;");
                                }
                                else if (child.Attributes["rel"] != null &&
                                    child.Attributes["rel"].Value == "http://schemas.google.com/docs/2007#parent")
                                { // parent folder uri format
                                    string parentHref = child.Attributes["href"].Value;
                                    
                                    string parentDocumentId = DocumentId(parentHref);
                                    if (parentDocumentId != null)
                                        parentUri = "folder:" + parentDocumentId;
                                    else
                                        logger.Fatal("Cache Analyzing, cannot extract parent folder id, parentUri=" + parentHref);
                                }
                            }                            
                            else if (child.Name == "docs:changestamp")
                            {
                                if (null != child.Attributes["value"])
                                    changeStampNew = child.Attributes["value"].Value;
                            }
                            else if (child.Name == "docs:removed" || child.Name == "gd:deleted")
                            {
                                deleted = true;
                            }

                        } // for all childs

                        // The stamp moves forward after every entry, so it ends at the stamp of
                        // the last change read. Even an entry skipped below with continue has
                        // already advanced it, so a later run starts past that entry.
                        changeStamp = changeStampNew;

                        // check changes
                        if (deleted)
                        {
                            logger.Debug("Cache DELETE, t=" + title + " id=" + resourceId + " up=" + updated + " cr=" + published);
                            // to find folder via map if available
                            if (entryToFolderMap.ContainsKey(resourceId))
                            {
                                folderId = entryToFolderMap[resourceId];
                                if (folderMap.ContainsKey(folderId))
                                {
                                    CacheItem item = folderMap[folderId];

                                    XmlDocument n = new XmlDocument();
                                    XmlNode xmlLeaf = null;
                                    n.LoadXml(item.Content);
                                    // Only an element of the matching kind is removed: fo for a
                                    // folder id, fi for a file id.
                                    if (isFolder)
                                        xmlLeaf = n.SelectSingleNode("//fo[@id='" + resourceId + "']");
                                    else
                                        xmlLeaf = n.SelectSingleNode("//fi[@id='" + resourceId + "']");

                                    if (xmlLeaf != null)
                                    {
                                        XmlNode parent = xmlLeaf.ParentNode;
                                        parent.RemoveChild(xmlLeaf);
                                        item.Content = n.InnerXml;
                                        item.Modified = DateTime.Now;
                                        item.Entries.Remove(resourceId);
                                        entryToFolderMap.Remove(resourceId);
                                    }
                                }
                            }
                        }
                        else if (!isFolder && published != updated)
                        {
                            logger.Debug("Cache UPDATE, t=" + title + " id=" + resourceId + " up=" + updated + " cr=" + published);
                            if (entryToFolderMap.ContainsKey(resourceId))
                                folderId = entryToFolderMap[resourceId];
                            else
                            {
                                logger.Error("Cache Analyzing failed, found no folder for entry id="+resourceId);
                                // The next change entry is processed; changeStamp has already been
                                // moved past this one.
                                continue;
                            }

                            if (!folderMap.ContainsKey(folderId))
                            {
                                logger.Debug("Cache Analyzing, no folder in cache ignoring");
                                continue;
                            }

                            // guarantee same updated format as lastet change...
                            // all read gets converted, use always DecodedValue()
                            DateTime temp = DateTime.Parse(updated);
                            // The server time is parsed and written in the listing format, so the
                            // comparison below tests the same string shape that the stored up
                            // attribute has.
                            string up = temp.ToString("yyyyMMddHHmmss");
                            CacheItem item = folderMap[folderId];
                            XmlDocument n = new XmlDocument();
                            XmlNode xmlLeaf = null;
                            n.LoadXml(item.Content);
                            xmlLeaf = n.SelectSingleNode("//fi[@id='" + resourceId + "']");
                            if (xmlLeaf != null)
                            {
                                logger.Debug("Cache found a node in cache updating it, id=" + resourceId);
                                xmlLeaf.Attributes["t"].Value = title;
                                if (xmlLeaf.Attributes["up"].Value != up)
                                {
                                    xmlLeaf.Attributes["up"].Value = up;
                                    item.Content = n.InnerXml;
                                }
                                item.Modified = DateTime.Now;
                            }
                            else
                            {
                                logger.Debug("Cache NO node found in cache, id=" + resourceId);
                            }
                        }
                        else if (published == updated /* NEW */)
                        {
                            logger.Debug("Cache CREATE, t=" + title + " id=" + resourceId + " up=" + updated + " cr=" + published);
                            // An entry that is already mapped is already listed, for example one
                            // this session created and UpdateCache recorded. The server's report
                            // of that creation therefore adds no second element.
                            if (!entryToFolderMap.ContainsKey(resourceId))
                            {
                                string alt = "";
                                string content = "";
                                string close = "";
                                // get document reference...
                                DocumentEntry entry;
                                // The change entry alone does not identify the parent listing, so
                                // the full entry is fetched. GetParentId then takes its first
                                // parent link and turns it into the folderMap key.
                                entry = GetEntryById(resourceId, ref alt);
                                if (entry != null)
                                {
                                    folderId = GetParentId(entry);
                                    if (!folderMap.ContainsKey(folderId))
                                    {
                                        logger.Debug("Cache Analyzing, no folder in cache ignoring");
                                        continue;
                                    }

                                    // The new element follows the same attribute layout as the
                                    // listings built in GetFolder, with ro written as false.
                                    if (isFolder)
                                    {
                                        content += "<fo ";
                                        close = "</fo>";
                                    }
                                    else
                                    {
                                        content += "<fi ";
                                        close = "</fi>";
                                    }

                                    // guarantee same updated format as latest change...
                                    // all read gets converted, use always DecodedValue()
                                    DateTime temp = DateTime.Parse(updated);
                                    string up = temp.ToString("yyyyMMddHHmmss");
                                    DateTime temp1 = DateTime.Parse(published);
                                    string cr = temp.ToString("yyyyMMddHHmmss");

                                    content += "id=\"" + resourceId + "\" ";
                                    content += "t=\"" + XMLEncode(title) + "\" ";
                                    content += "ro=\"false\" ";
                                    content += "cr=\"" + cr + "\" ";
                                    content += "uri=\"" + alternateUri + "\" ";
                                    content += "up=\"" + up + "\">";
                                    // leaf content
                                    content += close;

                                    // This is the same tail splice as in UpdateCache: the final
                                    // </d> is removed, the element is appended and the tag is put
                                    // back.
                                    CacheItem item = folderMap[folderId];
                                    string content1 = item.Content.Remove(item.Content.Length - 4);
                                    content1 += content;
                                    content1 += "</d>";
                                    item.Content = content1;
                                    item.Modified = DateTime.Now;
                                    if (!item.Entries.Contains(resourceId))
                                        item.Entries.Add(resourceId);
                                    else
                                        logger.Error("Cache Analyzing, entry existing entry=" + resourceId);
                                    // The entry-to-folder mapping is recorded so that later
                                    // deletes and edits of this entry in the change feed can find
                                    // this listing.
                                    entryToFolderMap.Add(resourceId, folderId);
                                }
                                else
                                {
                                    // Reached when the full entry could not be fetched.
                                    // GetEntryById has already written its failure into alt, which
                                    // is not used further.
                                    logger.Error("Cache Analyzing, entry existing entry=" + resourceId);
                                }
                            }
                        }
                    } // for each entry

                    //
                    // completely update all chache date fields!!!
                    //
                    DateTime now = DateTime.Now;
                    // Renewing every Modified time lets GetFolder and GetRootFolder serve each
                    // cached listing for another FOLDER_DELAY or ROOT_FOLDER_DELAY seconds before
                    // they consult the change feed again.
                    foreach (KeyValuePair<string, CacheItem> pair in folderMap)
                    {
                        CacheItem item = pair.Value;
                        // set last time again!!!!
                        item.Modified = now;
                    }
                }
            }
            catch (Exception e)
            {
                // load failed proceed without cache    
                logger.Error("Cache Analyzing failed", e);
                return false;
            }
            return true;
        }

        //
        // google login
        //
        public void Login(string user, string password, string proxyserver, ref string status)
        {
            // Stores the credentials and builds the shared request with automatic paging at 100
            // entries per page and protocol version 3, routed through the proxy when one is named.
            // With caching on, the cache files are loaded first. The root listing is then read as
            // a connectivity check, and an err from that read becomes the status.
            this.user = user;
            this.password = password;
            this.proxyserver = proxyserver;

            // The status stays okay unless the root read returns an err element or the setup
            // throws.
            status = "<okay/>";

            try
            {
                // setup the credentials & request object
                RequestSettings settings = new RequestSettings("dao_service3",
                                                    new GDataCredentials(user, password));
                settings.AutoPaging = true; // Important!
                settings.PageSize = 100;    // 50 is the default page size
                request = new DocumentsRequest(settings);
                // The cast reaches the request factory shared by the service. The same object
                // later carries the proxy and the If-Match headers that UpdateDocument and
                // RenameEntry add and remove.
                GDataGAuthRequestFactory factory = (GDataGAuthRequestFactory)request.Service.RequestFactory;
                factory.ProtocolMajor = 3; // use version 3.0 of the protocol

                WebProxy myProxy = null;
                // An empty proxy string means a direct connection. Otherwise the proxy is bypassed
                // for local addresses and authenticates with the current Windows user's
                // credentials.
                if (proxyserver.Length > 0)
                {
                    logger.Info("GDoc Service using a proxy server");
                    myProxy = new WebProxy(this.proxyserver, true);
                    myProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    myProxy.UseDefaultCredentials = true;
                    factory.Proxy = myProxy;
                }

                string result="";

                // Loading the cache first lets the GetRootFolder call below serve or patch the
                // saved root listing instead of downloading it again.
                if (useCaching)
                {
                    if (!ReadCache())
                        logger.Error("Failed to read cache");   // should we do login even cache is corrupt????
                }

                // The listing itself is only kept in folderMap here. Callers get the status, not
                // the listing.
                GetRootFolder(ref result);
                if (result.StartsWith("<err>"))
                    status = result;

            }
            catch (Exception e)
            {
                logger.Fatal("Failed to login user=" + user + " proxy=" + proxyserver, e);
                status = "<err>" + e.Message + "</err>";
            }
        }

        /// <summary>
        /// Rebuilds the request with the stored credentials and proxy. GetRootFolder uses it after
        /// a WebException. Unlike Login, it reads no cache and no listing, and it returns false
        /// only when building the request throws.
        /// </summary>
        private bool ReLogin()
        {
            try
            {
                // setup the credentials & request object
                RequestSettings settings = new RequestSettings("GoogleDocumentsSample",
                                                    new GDataCredentials(user, password));
                settings.AutoPaging = true; // Important!
                settings.PageSize = 100;    // 50 is the default page size
                request = new DocumentsRequest(settings);
                GDataGAuthRequestFactory factory = (GDataGAuthRequestFactory)request.Service.RequestFactory;
                factory.ProtocolMajor = 3; // use version 3.0 of the protocol

                if (proxyserver.Length > 0)
                {
                    logger.Info("GDoc Service using a proxy server");
                    WebProxy myProxy = new WebProxy(proxyserver, true);
                    myProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    myProxy.UseDefaultCredentials = true;
                    factory.Proxy = myProxy;
                }
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to relogin user=" + user + " proxy=" + proxyserver, e);
                return false;
            }

            return true;
        }

        //
        // reads the quota from the feed description of the documents feed
        //
        public void GetProfile(ref string quota, ref string rights)
        {
            // Reads the account metadata feed. Quota is bytes used minus bytes in trash; for
            // example, 5000 used and 1200 in trash give "3800". rights joins the text of every
            // docs:featureName element with #, so features a and b give "a#b" and none give "". A
            // missing quota element makes the [0] index throw straight out of this method.
            Uri feedUri = new Uri("https://docs.google.com/feeds/metadata/default");
            string q, trash;
            long res = 0;

            Stream fetchUnreadStream = request.Service.Query(feedUri);            

            // get quota element
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fetchUnreadStream);
            fetchUnreadStream.Close();

            q = doc.GetElementsByTagName("gd:quotaBytesUsed")[0].InnerText;
            trash = doc.GetElementsByTagName("docs:quotaBytesUsedInTrash")[0].InnerText;
            res = long.Parse(q) - long.Parse(trash);

            quota = res.ToString();

            XmlNodeList xmlNodes = doc.GetElementsByTagName("docs:featureName");
            rights = "";
            foreach (XmlNode node in xmlNodes)
            {
                if (rights.Length > 0)
                    rights = rights + "#";
                rights = rights + node.InnerText;
            }
        }

        //
        // reads the root folder and sets the resulting string
        //
        public void GetRootFolder(ref string result)
        {
            // Returns the top-level listing as a d element with one fo or fi child per entry. A
            // cached listing younger than ROOT_FOLDER_DELAY is returned as is. An older one is
            // patched from the change feed when caching is on, and returned if that works; in
            // every other case the listing is rebuilt from the server.
            string docOrFolder;
            string resourceId = "";

            DateTime start = DateTime.Now;

            CacheItem item;
            if (folderMap.ContainsKey(DOCS_ROOT))
            {
                item = folderMap[DOCS_ROOT];
                TimeSpan timeDiff = DateTime.Now - item.Modified;
                if (timeDiff.TotalSeconds < ROOT_FOLDER_DELAY)
                {
                    logger.Debug("CACHE /");
                    result = item.Content;
                    return;
                }
                // guarantee last change stamp is set => readed the change log
                {
                    if (useCaching)
                    {
                        // item is still the live object after this call, because the change-feed
                        // code edits CacheItem objects in place rather than replacing them.
                        if (UpdateCacheFromChangelog())
                        {
                            result = item.Content;
                            return;
                        }
                    }
                    else
                    {
                        // Without caching, a stale listing is removed so that the reload below
                        // stores a fresh one under the same key.
                        folderMap.Remove(DOCS_ROOT);
                    }
                }
            }

            // Both handlers share retry. A WebException relogs in and retries while the counter
            // was below 3 before its increment, so the first three pass. On the fourth, the filter
            // fails but has already raised retry to 4, and the general handler gives up. Other
            // exceptions retry without relogin at counter values 0, 1 and 2 and give up at 3.
            int retry = 0;
            while (true)
            {
                try
                {
                    result = "<d>";
                    Uri feedUri = new Uri("https://docs.google.com/feeds/default/private/full/folder%3Aroot/contents/");
                    Feed<Document> feed = request.Get<Document>(feedUri);

                    List<string> keys = null;
                    if (useCaching)
                        keys = new List<string>();
                
                    foreach (Document entry in feed.Entries)
                    {
                        // Entries with any parent folder are skipped, so the root listing holds
                        // only top-level items.
                        if (entry.ParentFolders.Count == 0)
                        {
                            if (entry.DocumentEntry.IsFolder)
                            {
                                // show folders
                                result += "<fo ";
                                docOrFolder = "</fo>";
                            }
                            else
                            {
                                // show docs
                                result += "<fi ";
                                docOrFolder = "</fi>";
                            }

                            resourceId = entry.ResourceId;
                            result += "id=\"" + resourceId + "\" ";
                            // The title goes through XMLEncode and the link through PrepareUrl so
                            // the attribute values keep the listing parseable. ro is
                            // bool.ToString, so it reads True or False.
                            result += "t=\"" + XMLEncode(entry.Title) + "\" ";
                            result += "ro=\"" + entry.ReadOnly.ToString() + "\" ";
                            result += "cr=\"" + entry.AtomEntry.Published.ToString("yyyyMMddHHmmss") + "\" ";
                            result += "uri=\"" + PrepareUrl(entry.AtomEntry.AlternateUri.Content) + "\" ";
                            result += "up=\"" + entry.Updated.ToString("yyyyMMddHHmmss") + "\">";
                            result += docOrFolder;
                            if (useCaching)
                            {
                                keys.Add(resourceId);
                                // Each listed id is recorded as living at the top level, so later
                                // deletes and edits from the change feed can find this listing.
                                entryToFolderMap[resourceId] = DOCS_ROOT;
                            }
                        }
                    }
                    result += "</d>";

                    logger.Debug("/="+result);

                    if (folderMap.ContainsKey(DOCS_ROOT))
                        folderMap.Remove(DOCS_ROOT);
                    // keys is null when caching is off, so in that case the stored item is built
                    // without an id list.
                    folderMap.Add(DOCS_ROOT, new CacheItem(DateTime.Now, result, keys));

                    TimeSpan diff1 = DateTime.Now - start;
                    logger.Info("Read / in " + diff1.TotalSeconds.ToString() + " sec");
                }
                catch (WebException e) when (retry++ < 3)
                {
                    // this seems caused by re-intialize thru a first folder refresh
                    System.Threading.Thread.Sleep(250);
                    logger.Warn("Failed to read /, doing relogin...", e);
                    if (ReLogin())
                        logger.Info("Relogin okay");
                    else
                        logger.Error("Relogin failed");
                    continue;
                }
                catch (Exception e)
                {
                    if (retry++ > 2)
                    {
                        logger.Fatal("Failed to get root folder three times, giving up...", e);
                        result = "<err>" + e.Message + "</err>";
                        break;
                    }
                    continue;
                }
                break;
            }
        }        

        private string XMLEncode(string Value)
        {
            // Ampersands are replaced first so the entities added by the later replacements are
            // not escaped again. For example, A&B<x> becomes A&amp;B&lt;x&gt;.
            return Value.Replace("&", "&amp;").Replace("'", "&apos;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        //
        // reads a given folder and builds an xml structure with the result
        //
        public void GetFolder(string folderId, string folderPath, ref string result)
        {
            // Same listing format and cache rules as the root, with FOLDER_DELAY as the age limit;
            // the root and an empty id are passed on to GetRootFolder. Every entry of the folder's
            // contents feed is listed, with no parent filter. There is no retry: any failure
            // returns an err element. folderPath only appears in log text.
            if (folderId == "folder:root" || folderId.Length == 0)
            {
                GetRootFolder(ref result);
            }
            else
            {

                DateTime start = DateTime.Now;

                // check cache for folder
                CacheItem item;
                if (folderMap.ContainsKey(folderId))
                {
                    item = folderMap[folderId];
                    TimeSpan timeDiff = DateTime.Now - item.Modified;
                    if (timeDiff.TotalSeconds < FOLDER_DELAY)
                    {
                        result = item.Content;
                        logger.Debug("From CACHE " + folderPath + " id=" + folderId);
                        return;
                    }
                    // guarantee last change stamp is set => readed the change log
                    {
                        if (useCaching)
                        {
                            // As in GetRootFolder, item remains current after the change-feed
                            // update, since that code only edits CacheItem objects in place.
                            if (UpdateCacheFromChangelog())
                            {
                                result = item.Content;
                                return;
                            }
                        }
                        else
                        {
                            folderMap.Remove(folderId);
                        }
                    }
                }

                // result is reset before the request, so a failure replaces it completely with the
                // err element set in the handler.
                result = "<d>";
                try
                {
                    string docOrFolder;

                    Uri feedUri = new Uri("https://docs.google.com/feeds/default/private/full/" + folderId + "/contents");

                    Feed<Document> feed = request.Get<Document>(feedUri);

                    // keep a map folder/content only if caching to do so
                    List<string> keys = null;
                    if (useCaching)
                        keys = new List<string>();

                    foreach (Document entry in feed.Entries)
                    {
                        if (entry.DocumentEntry.IsFolder)
                        {
                            // show folders
                            result += "<fo ";
                            docOrFolder = "</fo>";
                        }
                        else
                        {
                            // show docs
                            result += "<fi ";
                            docOrFolder = "</fi>";
                        }

                        string resourceId = entry.ResourceId;
                        result += "id=\"" + resourceId + "\" ";
                        result += "t=\"" + XMLEncode(entry.Title) + "\" ";
                        result += "ro=\"" + entry.ReadOnly.ToString() + "\" ";
                        result += "cr=\"" + entry.AtomEntry.Published.ToString("yyyyMMddHHmmss") + "\" ";
                        result += "uri=\"" + PrepareUrl(entry.AtomEntry.AlternateUri.Content) + "\" ";
                        result += "up=\"" + entry.Updated.ToString("yyyyMMddHHmmss") + "\">";
                        result += docOrFolder;
                        if (useCaching)
                        {
                            keys.Add(resourceId);
                            // Records that this folder's listing holds the entry, replacing any
                            // older folder stored for the same id.
                            entryToFolderMap[resourceId] = folderId;
                        }
                    }
                    result += "</d>";

                    // Always remove and re-add, otherwise the object will not be serialized properly,
                    // since no actual content change was made!
                    if (folderMap.ContainsKey(folderId))
                        folderMap.Remove(folderId);

                    folderMap.Add(folderId, new CacheItem(DateTime.Now, result, keys));

                    TimeSpan diff1 = DateTime.Now - start;
                    logger.Info("Read " + folderPath + " in " + diff1.TotalSeconds.ToString() + " sec (" + folderId + ")");
                    logger.Debug("folder=" + result);
                }
                catch (Exception e)
                {
                    logger.Fatal("Failed to get " + folderPath + " id=" + folderId, e);
                    result = "<err>" + e.Message + "</err>";
                }
                logger.Debug("Finished reading folder id=" + folderId);
            }
        }

        public string GetParentId(DocumentEntry doc)
        {
            // Only the first parent link is used, so an entry filed in several folders maps to
            // whichever parent the server lists first. For example, an href ending in folder%3Aabc
            // yields folder:abc, the same form that GetFolder uses as a key. An entry without
            // parents yields DOCS_ROOT.
            string parentUri = "";
            List<AtomLink> folders = doc.ParentFolders;
            if (folders.Count > 0)
                parentUri = folders[0].HRef.ToString();
            else
                return DOCS_ROOT;

            int index = parentUri.LastIndexOf("%3A");
            parentUri = parentUri.Substring(index + 3, parentUri.Length - index - 3);
            parentUri = "folder:" + parentUri;
            return parentUri;
        }

        //
        // returns atom document entry for given id
        //
        public DocumentEntry GetEntryById(string id, ref string result)
        {
            // Fetches the full entry by resource id with its colon escaped; for example,
            // document:abc becomes document%3Aabc in the URL. On failure the method returns null
            // and result holds the err element, which callers pass on as their own result. Server
            // errors also fill the last-error fields through CollectServerError.
            result = "<okay/>";
            DocumentEntry docEntry = null;
            try
            {
                string alteredId = id.Replace(":", "%3A");
                docEntry = request.Service.Get("https://docs.google.com/feeds/default/private/full/" + alteredId) as DocumentEntry;
                return docEntry;
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "Failed to get document=" + id, ref result);
                docEntry = null;
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to get document=" + id, e);
                result = "<err>" + e.Message + "</err>";
                docEntry = null;
            }
            return docEntry;
        }

        //
        // update a file on google server
        //
        public void UpdateDocument(string localPath, string documentId, ref string result)
        {
            // Replaces the content of an existing remote file with a local file and returns an fi
            // fragment with id, uri and up. An empty file is sent as one space through a plain
            // update, and anything else goes through the resumable uploader while this thread
            // waits. Requests carry If-Match with the entry's ETag, which the finally block
            // removes from the shared factory.
            string resourceId = "";
            string up = "";
            string last = "";
            bool resetContent = false;

            // An empty id is refused before any file or network access.
            if (documentId == "")
            {
                logger.Error("Cannot update id missing");
                result = "<err>Document Id missing</err>";
                return;
            }
            DateTime start = DateTime.Now;

            result = "<fi ";

            DocumentEntry docEntry = null;
            FileInfo fi = new FileInfo(localPath);

            logger.Debug("Start Updating file=" + fi.Name + " docId=" + documentId);

            AtomCategory category = null;
            Stream stream = null;
            string mime = "";
            string u = "?v=3";
            Document.DownloadType type = new Document.DownloadType();

            // FYI: if category is not set by mimehelper you can
            // directly place a value + schema
            // se mimehelper.MapDocumentType
            if (!MimeHelper.MapDocumentType(fi.Extension, ref type, ref mime, ref category))
            {
                // The extension has no convertible document type. convert=false stops the server
                // from converting the file, and the MIME type comes from the extension table, then
                // from content sniffing, and finally the generic octet-stream type.
                logger.Debug("*NO* content type for " + localPath + " for *UPDATE*");
                u = "?v=3&convert=false";
                mime = MimeHelper.MimeType(fi.Extension);
                if (null == mime)
                {
                    string sniffedMime = GetMimeFromFile(localPath);
                    if (null == sniffedMime)
                    {
                        mime = "application/octet-stream";
                    }
                    else
                    {
                        mime = sniffedMime;
                    }
                }
            }
            else
            {
                // A convertible type over its size limit is refused with file_too_large rather
                // than uploaded. See CheckMaxUploadSize for the limits.
                if (!CheckMaxUploadSize(fi.Extension, fi.Length))
                {
                    result = "<file_too_large/>";
                    return;
                }
            }

            logger.Debug("Update document, before stream open");
            try
            {
                // File.Open with only a mode opens for read and write with no sharing, so a file
                // held open by another program fails here.
                stream = File.Open(localPath, FileMode.Open);
            }
            catch (Exception e)
            {
                // The failure is shown to the user in a message box on this thread before the err
                // result is returned.
                MessageBox.Show("Failed to open file \n" + localPath + "\n\n" + e.Message, "DAO4Sync GDoc Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
                result = "<err>Failed to open file " + localPath + "\n\n" + e.Message + "</err>";
                return;
            }

            logger.Debug("Update document, after stream open");

            // cannot upload empty files 
            if (stream.Length == 0)
            {
                // cannot upload empty files 
                byte[] bytes = Encoding.ASCII.GetBytes(" ");
                stream.Close();
                stream = new MemoryStream(bytes);
                logger.Warn("Update document, empty document found");
                resetContent = true;
            }

            string cmd = "";
            GDataRequestFactory factory = null;
            try
            {
                // The current entry supplies the ETag for If-Match, the media URI and the title.
                // If it cannot be fetched, its err result is returned, and the finally block still
                // closes the stream.
                DocumentEntry old = GetEntryById(documentId, ref last);
                if (old == null)
                {
                    logger.Error("Failed to update file " + fi.Name + " id=" + documentId);
                    result = last;
                    return;
                }

                factory = (GDataRequestFactory)request.Service.RequestFactory;
                // The header goes into the factory's CustomHeaders, which every later request of
                // this service would send, so the finally block has to take it out again.
                cmd = "If-Match: " + old.Etag;
                factory.CustomHeaders.Add(cmd);

                if (GetDocumentType(old) == Document.DocumentType.Unknown)
                    u = "?v=3&convert=false";

                Uri docuri = new Uri(old.MediaUri.ToString() + u);

                // added retry handling...
                int retry = 0;
                while (true)
                {
                    try
                    {
                        if (resetContent)
                        {
                            docEntry = request.Service.Update(docuri, stream, mime, old.Title.Text) as DocumentEntry;
                            System.Threading.Thread.Sleep(1750);
                            resourceId = docEntry.ResourceId;
                            result += "id=\"" + resourceId + "\" ";
                            result += "uri=\"" + PrepareUrl(docEntry.AlternateUri.Content) + "\" ";
                            up = docEntry.Updated.ToString("yyyyMMddHHmmss");
                            last = docEntry.Updated.ToString("HH:mm:ss yyyy.MM.dd");
                            result += "up=\"" + up + "\">";
                            // leaf content
                            result += "</fi>";
                        }
                        else
                        {
                            // The uploader reads the file by path through MediaFileSource, so the
                            // opened stream is closed first. It was opened without sharing and
                            // would otherwise keep the file locked.
                            stream.Close();

                            UserState s = new UserState(fi.Name, fi.ToString(), user, fi);
                            s.StartProgressUpdate(false, logger);

                            ResumableUploader rup = new ResumableUploader();
                            rup.AsyncOperationCompleted +=
                                new AsyncOperationCompletedEventHandler(OnDoneUpdate);
                            rup.AsyncOperationProgress +=
                                new AsyncOperationProgressEventHandler(OnProgress);

                            // The fetched entry itself is uploaded, so the new content goes to
                            // this document. The edit-media link tells the uploader where to open
                            // its session, with u carrying v=3 and, for unconvertible types,
                            // convert=false.
                            old.MediaSource = new MediaFileSource(localPath, mime);
                            Uri fee = new Uri("https://docs.google.com/feeds/upload/create-session/default/private/full" + u);

                            AtomLink edityLink = new AtomLink(fee.AbsoluteUri);
                            edityLink.Rel = ResumableUploader.EditMediaRelation;
                            old.Links.Add(edityLink);

                            ClientLoginAuthenticator a = new ClientLoginAuthenticator(
                                serviceName, ServiceNames.Documents, user, password);

                            // The flag is cleared before the start, so a value left over from an
                            // earlier upload is not mistaken for this upload's completion.
                            doneProgress = false;
                            rup.UpdateAsync(a, old, s);

                            // The poll wakes every 50 ms and ends when the completion handler has
                            // run or when the progress display reports cancellation.
                            while (!doneProgress && !s.isCancelled)
                            {
                                System.Threading.Thread.Sleep(50);
                            }
                            if (s.isCancelled)
                            {
                                rup.CancelAsync(s);
                                s.StopProgress();
                                logger.Debug("cancelled updating file to *REMOTE* " + localPath);
                                result = "<cancelled/>";
                                return;
                            }

                            s.StopProgress();

                            // DocId, DocUri and DocUpdated were filled by OnDoneUpdate from the
                            // server's reply before it set the flag.
                            if (!s.isError)
                            {
                                resourceId = s.DocId;
                                result += "id=\"" + resourceId + "\" ";
                                result += "uri=\"" + PrepareUrl(s.DocUri) + "\" ";
                                result += "up=\"" + s.DocUpdated + "\">";
                                // leaf content
                                result += "</fi>";
                                last = s.DocUpdated;
                            }
                            else
                            {
                                logger.Fatal("Failed to updating file to *REMOTE* " + localPath + "\n" + s.errorDesc);
                                result = "<err>" + s.errorDesc + "</err>";
                                // couldnt insert
                                return;                                
                            }
                        }
                        break;
                    }
                    catch (Exception e)
                    {
                        if (retry++ > 2)
                        {                            
                            logger.Fatal("Failed to update document three times, giving up... file=" + fi.Name);
                            throw (e);
                        }
                        System.Threading.Thread.Sleep(250);
                        logger.Warn("Failed to update document, doing retry... file=" + fi.Name);
                        // On the third attempt the If-Match value becomes *, which matches any
                        // ETag, so a document changed on the server since it was fetched is
                        // overwritten anyway.
                        if (retry == 2)
                        {
                            logger.Warn("Failed to update document, third time with forced etag... file=" + fi.Name);
                            factory.CustomHeaders.Remove(cmd);
                            cmd = "If-Match: *";
                            factory.CustomHeaders.Add(cmd);
                        }
                    }
                }

                // guarantee cache is correct
                {
                    // The parent comes from the entry fetched before the upload. With caching, the
                    // element in that listing is patched; otherwise the listing is dropped and
                    // reloaded on its next read.
                    string parentId = GetParentId(old);
                    if (useCaching)
                    {
                        UpdateCache(CacheOperation.update, resourceId, parentId, old, result);
                    }
                    else
                    {
                        folderMap.Remove(parentId);
                    }
                }

                TimeSpan diff = DateTime.Now - start;
                logger.Info("Updated " + fi.Name + " in " + diff.TotalSeconds.ToString() + " sec, last update:" + last);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "Failed to update file "+fi.Name+" id="+documentId, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to update file " + fi.Name + " id=" + documentId, e);
                result = "<err>" + e.Message + "</err>";
            }
            finally
            {
                // Closes whichever stream is current, the file or the one-space buffer. The header
                // is removed even after an exception, so later requests go out without it.
                stream.Close();
                // be sure etag is removed!!!
                if (null!=factory && "" != cmd)
                    if (!factory.CustomHeaders.Remove(cmd))
                        logger.Error("Failed to remove E-tag " + cmd);
            }
        }
        private void OnProgress(object sender, AsyncOperationProgressEventArgs e)
        {
            // Forwards the uploader's percentage to the progress display held by the UserState
            // passed at start. Uploads started without a display skip that step.
            UserState uToken = e.UserState as UserState;
            if (uToken.progress != null)
                uToken.progress.SetStep(e.ProgressPercentage);

            // hack to give plenty of time to cancel (ie otherwise we have race condition that upload
            // completes before cancel flag can be checked )
            System.Threading.Thread.Sleep(15);
        }

        private void OnDoneUpdate(object sender, AsyncOperationCompletedEventArgs e)
        {
            // Completion handler for resumable uploads that update a document. On success it
            // parses the returned entry: resource id, title, updated time reformatted with the
            // invariant culture to yyyyMMddHHmmss, and the first alternate link. A missing
            // response stream records the error message instead. doneProgress is set last, so the
            // waiting caller sees complete fields.
            if (e.Cancelled)
            {
                doneProgress = true;
            }
            else
            {
                UserState item = e.UserState as UserState;
                if (null == e.ResponseStream)
                {
                    item.errorDesc = e.Error.Message;
                    item.isError = true;
                    logger.Error("GDoc Service failed with " + item.errorDesc);
                }
                else
                {
                    XmlDocument atomDoc = new XmlDocument();
                    atomDoc.XmlResolver = null;
                    atomDoc.Load(e.ResponseStream);
                    string title = atomDoc.GetElementsByTagName("title")[0].InnerText;
                    string id = atomDoc.GetElementsByTagName("gd:resourceId")[0].InnerText;
                    string clientDocUpdated = atomDoc.GetElementsByTagName("updated")[0].InnerText;
                    // The updated text is decoded and parsed with the invariant culture, so the
                    // result does not depend on the machine's regional settings.
                    DateTime time = DateTime.Parse(Utilities.DecodedValue(clientDocUpdated), CultureInfo.InvariantCulture);
                    item.DocId = id;
                    item.DocUpdated = time.ToString("yyyyMMddHHmmss");
                    item.DocTitle = title;
                    XmlNodeList links = atomDoc.GetElementsByTagName("link");
                    foreach (XmlNode link in links)
                    {
                        if (link.Attributes["rel"].Value == "alternate")
                        {
                            item.DocUri = link.Attributes["href"].Value;
                            break;
                        }
                    }
                }
                doneProgress = true;
            }
        }

        private void OnDoneCopyToRemote(object sender, AsyncOperationCompletedEventArgs e)
        {
            // Same parsing as OnDoneUpdate. It is attached to the uploads that create new entries,
            // so those callers read DocId, DocTitle, DocUri and DocUpdated from their UserState.
            if (e.Cancelled)
            {
                doneProgress = true;
            }
            else
            {
                UserState item = e.UserState as UserState;
                if (null == e.ResponseStream)
                {
                    item.errorDesc = e.Error.Message;
                    item.isError = true;
                    logger.Error("GDoc Service failed with " + item.errorDesc);
                }
                else
                {
                    XmlDocument atomDoc = new XmlDocument();
                    atomDoc.XmlResolver = null;
                    atomDoc.Load(e.ResponseStream);
                    string title = atomDoc.GetElementsByTagName("title")[0].InnerText;
                    string id = atomDoc.GetElementsByTagName("gd:resourceId")[0].InnerText;
                    string clientDocUpdated = atomDoc.GetElementsByTagName("updated")[0].InnerText;
                    DateTime time = DateTime.Parse(Utilities.DecodedValue(clientDocUpdated), CultureInfo.InvariantCulture);
                    item.DocId = id;
                    item.DocUpdated = time.ToString("yyyyMMddHHmmss");
                    item.DocTitle = title;
                    XmlNodeList links = atomDoc.GetElementsByTagName("link");
                    foreach (XmlNode link in links)
                    {
                        if (link.Attributes["rel"].Value == "alternate")
                        {
                            item.DocUri = link.Attributes["href"].Value;
                            break;
                        }
                    }
                }
                doneProgress = true;
            }
        }

        //
        // copy a local file to the google server
        //
        public void CopyDocumentToRemote(string localPath, string parentFolderId, ref string result)
        {
            // Uploads a local file as a new entry in a folder and returns its fi fragment. A
            // missing file gives an err, and a zero-length file is created through CreateFile
            // instead. Unlike UpdateDocument, a convertible type too big to convert is uploaded
            // unconverted rather than refused. Files are sent by the resumable uploader; only a
            // stream that reads as empty goes through a plain insert of one space.
            bool makeItEmpty = false;
            string folderId = parentFolderId;
            logger.Debug("Copying to REMOTE file=" + localPath + " FolderId=" + folderId);

            if (!File.Exists(localPath))
            {
                result = "<err>File not existing</err>";
                return;
            }

            result = "<fi ";
            DocumentEntry entry = null;
            FileInfo fi = new FileInfo(localPath);

            if (fi.Length == 0)
            {
                // CreateFile writes its own fragment or err into result, which is returned
                // unchanged.
                CreateFile(fi.Name, folderId, ref result);
                return;
            }

            AtomCategory category = null;
            string conv = "";
            Document.DownloadType type = new Document.DownloadType();
            string mime = "";
            Stream f = null;
            try
            {
                // parse extension and mimeType
                if (!MimeHelper.MapDocumentType(fi.Extension, ref type, ref mime, ref category))
                {
                    logger.Debug("*NO* content type for " + localPath + " when copying to *REMOTE*");
                    conv = "/?convert=false";
                    mime = MimeHelper.MimeType(fi.Extension);
                    if (null == mime)
                    {
                        string sniffedMime = GetMimeFromFile(localPath);
                        if (null == sniffedMime)
                        {
                            mime = "application/octet-stream";
                        }
                        else
                        {
                            mime = sniffedMime;
                        }
                    }
                }
                else
                {
                    if (!CheckMaxUploadSize(fi.Extension, fi.Length))
                    {
                        logger.Warn("file is too large to document type, uploading as *unknown* file (" + localPath + ")");
                        conv = "/?convert=false";
                    }
                }

                // open file
                f = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read);

                // check length (cannot convert or upload "empty" files)
                if (f.Length == 0)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(" ");
                    f = new MemoryStream(bytes);
                    logger.Warn("Copy document to remote, empty document found");
                    makeItEmpty = true;
                }

                // create document entry in specific folder 
                if (folderId == "")
                    folderId = "folder:root";

                string name = fi.Name;

                string resourceId = "";

                if (makeItEmpty)
                {
                    // EncodeId escapes the colon for the URL path; for example, folder:abc becomes
                    // folder%3Aabc.
                    Uri docUpLoadLink = new Uri("https://docs.google.com/feeds/default/private/full/" + EncodeId(folderId) + "/contents" + conv);
                    entry = request.Service.Insert(docUpLoadLink, f, mime, name) as DocumentEntry;
                    resourceId = entry.ResourceId;
                    result += "id=\"" + resourceId + "\" ";
                    result += "t=\"" + XMLEncode(entry.Title.Text) + "\" ";
                    result += "cr=\"" + entry.Published.ToString("yyyyMMddHHmmss") + "\" ";
                    result += "uri=\"" + PrepareUrl(entry.AlternateUri.Content) + "\" ";
                    result += "up=\"" + entry.Updated.ToString("yyyyMMddHHmmss") + "\">";
                    // leaf content
                    result += "</fi>";
                }
                else
                {
                    string base_url;
                    // The label passed to UserState is the user name plus :/ for the top level, or
                    // plus the folder title for a subfolder.
                    if (folderId == "folder:root")
                        base_url = user + ":/";
                    else
                    {
                        // to avoid permission => forbidden exc...
                        string last = "";
                        // Fetching the folder both confirms that it exists and supplies its title.
                        // A missing folder returns its err result before any upload starts.
                        entry = GetEntryById(folderId, ref last);
                        if (entry == null)
                        {
                            logger.Error("Failed to copy file to *REMOTE*, cannot find folder with ID=" + folderId);
                            result = last;
                            return;
                        }
                        base_url = user + ":/" + entry.Title;
                    }

                    UserState s = new UserState(fi.Name, fi.ToString(), base_url, fi);
                    s.StartProgressUpdate(false, logger);

                    ResumableUploader rup = new ResumableUploader();
                    rup.AsyncOperationCompleted +=
                        new AsyncOperationCompletedEventHandler(OnDoneCopyToRemote);
                    rup.AsyncOperationProgress +=
                        new AsyncOperationProgressEventHandler(OnProgress);

                    Document doc = new Document();
                    doc.Title = name;
                    doc.MediaSource = new MediaFileSource(localPath, mime);
                    Uri u;
                    if (folderId != "")
                    {
                        u = new Uri("https://docs.google.com/feeds/upload/create-session/default/private/full/" +
                            EncodeId(folderId) + "/contents" + conv + "");
                    }
                    else
                    {
                        u = new Uri("https://docs.google.com/feeds/upload/create-session/default/private/full" +
                            conv);
                    }

                    AtomLink createLink = new AtomLink(u.AbsoluteUri);
                    createLink.Rel = ResumableUploader.CreateMediaRelation;
                    doc.DocumentEntry.Links.Add(createLink);

                    ClientLoginAuthenticator a = new ClientLoginAuthenticator(
                        serviceName, ServiceNames.Documents, user, password);

                    // As in UpdateDocument, the shared flag is cleared right before the start, and
                    // the loop polls every 50 ms for completion or cancellation.
                    doneProgress = false;
                    rup.InsertAsync(a, doc.DocumentEntry, s);
                    while (!doneProgress && !s.isCancelled)
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                    if (s.isCancelled)
                    {
                        rup.CancelAsync(s);
                        s.StopProgress();
                        logger.Debug("cancelled copy file to *REMOTE*, folder " + folderId);
                        result = "<cancelled/>";
                        return;
                    }
                    s.StopProgress();

                    if (!s.isError)
                    {
                        resourceId = s.DocId;
                        result += "id=\"" + resourceId + "\" ";
                        result += "t=\"" + XMLEncode(s.DocTitle) + "\" ";
                        result += "uri=\"" + PrepareUrl(s.DocUri) + "\" ";
                        // The upload reply has a single updated time, so it serves as both cr and
                        // up.
                        result += "cr=\"" + s.DocUpdated + "\" ";
                        result += "up=\"" + s.DocUpdated + "\">";
                        // leaf content
                        result += "</fi>";
                    }
                    else
                    {
                        logger.Fatal("Failed to copy file to *REMOTE*, folder " + folderId + "\n" + s.errorDesc);
                        result = "<err>" + s.errorDesc + "</err>";
                        // couldnt insert
                        return;
                    }
                }

                // guarantee folder is updated / new entries
                {
                    // With caching, the fragment is appended to the parent listing. Otherwise that
                    // listing is dropped, so the next read shows the new file.
                    if (useCaching)
                    {
                        UpdateCache(CacheOperation.create, resourceId, parentFolderId, null, result);
                    }
                    else
                    {
                        RefreshFolder(folderId);
                    }
                }

                logger.Debug("Copied to REMOTE file=" + fi.Name + " result=" + result);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "failed to copy file to *REMOTE*, folder "+folderId, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to copy file to *REMOTE*, folder " + folderId, e);
                result = "<err>" + e.Message + "</err>";
            }
            finally
            {
                // f is null only when the failure happened before the file was opened.
                if (f != null)
                    f.Close();
            }
        }

        //
        // Translate Document
        //
        public void TranslateDocument(string localPath, string entryId, string folderId, string language, ref string result)  
        {
            // Opens the server's translate page for a document through xdg-open and reports okay
            // once the process has started. The URL is the document's alternate link up to /edit,
            // then translate?id= with the document: prefix removed, a new title and the language.
            // For example, title Report.doc with language de gives the URL-encoded title
            // Report_DE.doc.
            result = "<err>";
            if (result.StartsWith("<err>"))
            {
                DocumentEntry entry;
                string last = "";
                entry = GetEntryById(entryId, ref last);
                // A failed lookup returns with result still holding the err element set at the
                // start.
                if (entry == null)
                    return;

                string alternateUri = entry.AlternateUri.Content;
                int index = alternateUri.IndexOf("/edit");
                alternateUri = alternateUri.Substring(0, index);
                alternateUri += "/translate?id=";
                alternateUri += entry.ResourceId.Replace("document:", "");
                FileInfo localFile = new FileInfo(entry.Title.Text);
                string name = Path.GetFileNameWithoutExtension(localFile.Name);
                name = name + "_" + language.ToUpper() + localFile.Extension;
                name = HttpUtility.UrlEncode(name);
                alternateUri = alternateUri + "&title=" + name;
                alternateUri = alternateUri + "&lang=" + language;
                try
                {
                    // Only the start of the external process is checked, and the root listing is
                    // dropped, because the translated copy appears outside this method.
                    Process.Start("xdg-open", "\"" + alternateUri + "\"");
                    RefreshFolder("");
                    result = "<okay/>";
                }
                catch (Exception e)
                {
                    logger.Error("Failed to translate document " + localPath, e);
                }
            }
        }

        public void TranslateDocumentV3(string localPath, string folderId, string language, ref string result)
        {
            // Uploads a convertible local file with targetLanguage set, named with the language
            // appended. Only okay, cancelled, file_too_large or err is returned, never a listing
            // element. The target folder's cached listing is dropped rather than patched, even
            // with caching on.
            logger.Debug("Copying to REMOTE and TRANSLATE file=" + localPath + " FolderId=" + folderId +" Language=" + language);
            result = "<okay/>";

            DocumentEntry entry = null;
            FileInfo fi = new FileInfo(localPath);

            AtomCategory category = null;
            Document.DownloadType type = new Document.DownloadType();
            string mime = "";
            Stream f = null;
            try
            {
                // parse extension and mimeType
                if (!MimeHelper.MapDocumentType(fi.Extension, ref type, ref mime, ref category))
                {
                    // Files that do not map to a convertible document type are refused before
                    // anything is opened or sent.
                    result = "<err>Arbitrary will not be supported</err>";
                    return;
                }
                else
                {
                    if (!CheckMaxUploadSize(fi.Extension, fi.Length))
                    {
                        result = "<file_too_large/>";
                        return;
                    }

                }

                // open file
                f = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read);

                // check length (cannot convert or upload "empty" files)
                if (f.Length == 0)
                {
                    // An empty file is swapped for a one-space buffer. The upload below still
                    // reads the file by path through MediaFileSource.
                    byte[] bytes = Encoding.ASCII.GetBytes(" ");
                    f.Close();
                    f = new MemoryStream(bytes);
                }

                // create document entry in specific folder 
                if (folderId == "")
                    folderId = "folder:root";

                // For example, Report.doc with language de becomes Report_DE.doc. Replace removes
                // every occurrence of the extension text in the name, not only the last one.
                string name = fi.Name.Replace(fi.Extension, "");
                name = name + "_" + language.ToUpper() + fi.Extension;

                string base_url;
                if (folderId == "folder:root")
                    base_url = user + ":/";
                else
                {
                    // to avoid permission => forbidden exc...
                    string last = "";
                    entry = GetEntryById(folderId, ref last);
                    if (entry == null)
                    {
                        logger.Error("Failed to copy file to *REMOTE*, cannot find folder with ID=" + folderId);
                        result = last;
                        return;
                    }
                    base_url = user + ":/" + entry.Title;
                }

                UserState s = new UserState(fi.Name, fi.ToString(), base_url, fi);
                s.StartProgressUpdate(false, logger);

                ResumableUploader rup = new ResumableUploader();
                rup.AsyncOperationCompleted +=
                    new AsyncOperationCompletedEventHandler(OnDoneCopyToRemote);
                rup.AsyncOperationProgress +=
                    new AsyncOperationProgressEventHandler(OnProgress);

                Document doc = new Document();
                doc.Title = name;
                doc.MediaSource = new MediaFileSource(localPath, mime);
                Uri link = new Uri("https://docs.google.com/feeds/upload/create-session/default/private/full/" + EncodeId( folderId)  + "/contents?targetLanguage=" + language);
                
                AtomLink createLink = new AtomLink(link.AbsoluteUri);
                createLink.Rel = ResumableUploader.CreateMediaRelation;
                doc.DocumentEntry.Links.Add(createLink);

                ClientLoginAuthenticator a = new ClientLoginAuthenticator(
                    serviceName, ServiceNames.Documents, user, password);

                doneProgress = false;
                rup.InsertAsync(a, doc.DocumentEntry, s);
                while (!doneProgress && !s.isCancelled)
                {
                    System.Threading.Thread.Sleep(50);
                }
                if (s.isCancelled)
                {
                    rup.CancelAsync(s);
                    s.StopProgress();
                    logger.Debug("cancelled copy file to *REMOTE*, folder " + folderId);
                    result = "<cancelled/>";
                    return;
                }
                s.StopProgress();

                if (!s.isError)
                {
                    result = "<okay/>";
                }
                else
                {
                    logger.Fatal("Failed to copy file to *REMOTE*, folder Id=" + folderId + "\n" + s.errorDesc);
                    result = "<err>" + s.errorDesc + "</err>";
                    // couldnt insert
                    return;
                }

                // The listing is dropped instead of patched, because this method builds no
                // fragment to append.
                RefreshFolder(folderId);
                logger.Debug("Copied to REMOTE file=" + fi.Name + " result=" + result);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "failed to copy file to *REMOTE*, folder " + folderId, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to copy file to *REMOTE*, folder " + folderId, e);
                result = "<err>" + e.Message + "</err>";
            }
            finally
            {
                if (f != null)
                    f.Close();
            }
        }

        private void RefreshFolder(string folderId)
        {
            // Drops a cached listing so its next read goes to the server. Both "" and folder:root
            // mean the top-level key, and removing a key that is not present does nothing.
            if (folderId == "folder:root" || folderId.Length == 0)
                folderMap.Remove(DOCS_ROOT);
            else
                folderMap.Remove(folderId);
        }

        //
        // ExtractTextFromImage 
        //
        public void ExtractTextFromDocument(string localPath, string folderId, ref string result)
        {
            // Uploads an image or PDF with ocr=true so the server produces a text document named
            // with _as_text.doc; for example, scan.png becomes scan_as_text.doc. The result is
            // okay, cancelled or err, and the folder's cached listing is dropped afterwards.
            logger.Debug("Copying to REMOTE and OCR file=" + localPath + " FolderId=" + folderId);
            result = "<okay/>";

            DocumentEntry entry = null;
            FileInfo fi = new FileInfo(localPath);
            string mime = "";
            Stream f = null;
            try
            {
                // parse extension and mimeType
                // always supported types jpg png gif pdf
                if (fi.Extension != ".jpg" && fi.Extension != ".png" && fi.Extension != ".gif" && fi.Extension != ".pdf")
                {
                    result = "<err>File Type is not supported</err>";
                    return;
                }

                // get mime from file extension
                // it seems content type has to be given manually... ignore empty char warning
                mime = MimeHelper.MimeType(fi.Extension);
                if (null == mime)
                {
                    string sniffedMime = GetMimeFromFile(localPath);
                    if (null == sniffedMime)
                    {
                        mime = "application/octet-stream";
                    }
                    else
                    {
                        mime = sniffedMime;
                    }
                }

                // open file
                f = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read);

                // check length (cannot convert or upload "empty" files)
                if (f.Length == 0)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(" ");
                    f.Close();
                    f = new MemoryStream(bytes);
                }

                // create document entry in specific folder 
                if (folderId == "")
                    folderId = "folder:root";

                string name = fi.Name.Replace(fi.Extension, "");
                name += "_as_text.doc";

                // For example, a 40000-byte file is below 51200 and uses the plain insert, while a
                // 60000-byte file uses the resumable path with progress.
                if (fi.Length < PROGRESS_LIMIT)
                {
                    Uri docUpLoadLink = new Uri("https://docs.google.com/feeds/default/private/full/" + EncodeId(folderId) + "/contents?ocr=true");
                    entry = request.Service.Insert(docUpLoadLink, f, mime, name) as DocumentEntry;
                    result = "<okay/>";
                }
                else
                {

                    string base_url;
                    if (folderId == "folder:root")
                        base_url = user + ":/";
                    else
                    {
                        // to avoid permission => forbidden exc...
                        string last = "";
                        // As in CopyDocumentToRemote, fetching the folder checks that it exists
                        // and supplies the title used for the progress label.
                        entry = GetEntryById(folderId, ref last);
                        if (entry == null)
                        {
                            logger.Error("Failed to copy file to *REMOTE*, cannot find folder with ID=" + folderId);
                            result = last;
                            return;
                        }
                        base_url = user + ":/" + entry.Title;
                    }

                    UserState s = new UserState(fi.Name, fi.ToString(), base_url, fi);
                    s.StartProgressUpdate(true, logger);

                    ResumableUploader rup = new ResumableUploader();
                    rup.AsyncOperationCompleted +=
                        new AsyncOperationCompletedEventHandler(OnDoneCopyToRemote);
                    rup.AsyncOperationProgress +=
                        new AsyncOperationProgressEventHandler(OnProgress);

                    Document doc = new Document();
                    doc.Title = name;
                    doc.MediaSource = new MediaFileSource(localPath, mime);

                    Uri u = new Uri("https://docs.google.com/feeds/upload/create-session/default/private/full/" +
                            EncodeId(folderId) + "/contents?ocr=true");

                    AtomLink createLink = new AtomLink(u.AbsoluteUri);
                    createLink.Rel = ResumableUploader.CreateMediaRelation;
                    doc.DocumentEntry.Links.Add(createLink);

                    ClientLoginAuthenticator a = new ClientLoginAuthenticator(
                        serviceName, ServiceNames.Documents, user, password);

                    doneProgress = false;
                    rup.InsertAsync(a, doc.DocumentEntry, s);
                    while (!doneProgress && !s.isCancelled)
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                    if (s.isCancelled)
                    {
                        rup.CancelAsync(s);
                        s.StopProgress();
                        logger.Debug("cancelled copy file to *REMOTE*, folder " + folderId);
                        result = "<cancelled/>";
                        return;
                    }
                    s.StopProgress();

                    if (!s.isError)
                    {
                        result = "<okay/>";
                    }
                    else
                    {
                        logger.Fatal("Failed to copy file to *REMOTE*, folder " + folderId +"\n"+ s.errorDesc);
                        result = "<err>"+s.errorDesc+"</err>";
                        // couldnt insert
                        return;
                    }
                }

                // guarantee folder is updated / new entries
                RefreshFolder(folderId);

                logger.Debug("Copied to REMOTE file=" + fi.Name + " result=" + result);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "failed to copy file to *REMOTE*, folder Id=" + folderId, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to copy file to *REMOTE*, folder Id=" + folderId, e);
                result = "<err>" + e.Message + "</err>";
            }
            finally
            {
                if (f != null)
                    f.Close();
            }
        }

        // writes the stream to the given file and reports the progress
        private void WriteContentToFile(FileStream file, 
                                        Stream stream, ulong fileSize, 
                                        UserState userState)
        {
            // Copies the stream into the file in 2048-byte pieces until a read returns 0, then
            // flushes and closes the file, so the caller's FileStream is finished afterwards. With
            // a display, progress is bytes so far over fileSize times 100; for example, 1024 of
            // 4096 gives 25, and the last step is forced to 100. Without a display fileSize is
            // never read, so ExtractVoiceFromDocument passes 0.
            const int BufferSize = 2048;
            int size = 0;
            byte[] buffer = new byte[BufferSize];

            int readed = 0;
            float progress = 0;
            do
            {
                size = stream.Read(buffer, 0, BufferSize);
                file.Write(buffer, 0, size);

                if (null != userState && null != userState.progress)
                {
                    readed += size;
                    progress = readed / (float)fileSize * 100;
                    userState.progress.SetStep((int)progress);
                }
            } while (size > 0);

            if (null != userState && null != userState.progress)
            {
                userState.progress.SetStep(100);
            }
            file.Flush();
            file.Close();
        }

        // avoids error => cannot export HTML
        private string BuildDocumentPartialExportUrl(string baseUrl)
        {
            // The separator depends on whether the URL already has a query. For example,
            // .../export?id=1 becomes .../export?id=1&exportFormat=, and a URL without ? gets
            // ?exportFormat=. Callers then append the format name.
            char param_separator = '?';

            if (baseUrl.IndexOf('?') != -1)
            {
                param_separator = '&';
            }

            return baseUrl + param_separator + "exportFormat=";
        }
        
        private Document.DocumentType GetDocumentType(DocumentEntry entry)
        {
            // The kind flags are tested in a fixed order and the first match wins. An entry with
            // none of them set is reported as Document.
            if(entry.IsDocument)
                return Document.DocumentType.Document;
            else if(entry.IsPDF)
                return Document.DocumentType.PDF;
            else if (entry.IsSpreadsheet)
                return  Document.DocumentType.Spreadsheet;
            else if(entry.IsFolder)
                return Document.DocumentType.Folder;
            else if (entry.IsPresentation)
                return  Document.DocumentType.Presentation;
            else if (entry.IsDrawing)
                return Document.DocumentType.Drawing;
            else
                return Document.DocumentType.Document;
        }

        public Stream Download(DocumentEntry document, 
                                Document.DownloadType type, string baseDomain,
                                int sheetNumber)
        {
            // Builds an export URL from the entry's content source and returns the service's
            // response stream, which the caller closes. Spreadsheets accept xls, csv, pdf, ods,
            // tsv and html, presentations swf, pdf and ppt, and other kinds use the download
            // type's name. A folder, or a type that does not fit the kind, throws
            // ArgumentException.
            Document.DocumentType documentType = GetDocumentType(document);

            if (documentType == Document.DocumentType.Unknown)
            {
                throw new ArgumentException("Document has an unknown type");
            }
            if (documentType == Document.DocumentType.Folder)
            {
                throw new ArgumentException(
                    "Document is a folder, can not be downloaded");
            }

            Google.GData.Client.Service service = request.Service;
            
            string exportUrl =
                    BuildDocumentPartialExportUrl(document.Content.Src.ToString());

            switch (documentType)
            {
                case Document.DocumentType.Spreadsheet:
                    service = request.Service;
                    switch (type)
                    {
                        case Document.DownloadType.xls:
                            exportUrl += "xls";
                            break;
                        case Document.DownloadType.csv:
                            // csv and tsv add the sheet number as gid; for example, sheet 2 as csv
                            // gives exportFormat=csv&gid=2.
                            exportUrl += "csv&gid=" + sheetNumber;
                            break;
                        case Document.DownloadType.pdf:
                            service = request.Service;
                            exportUrl += "pdf";
                            break;                   
                        case Document.DownloadType.ods:
                            exportUrl += "ods";
                            break;
                        case Document.DownloadType.tsv:
                            exportUrl += "tsv&gid=" + sheetNumber;
                            break;
                        case Document.DownloadType.html:
                            service = request.Service;
                            exportUrl += "html";
                            break;
                        default:
                            throw new ArgumentException(
                                "type is invalid for a spreadsheet");
                    }
                    break;
                case Document.DocumentType.Presentation:
                    switch (type)
                    {
                        case Document.DownloadType.swf:
                            exportUrl += "swf";
                            break;
                        case Document.DownloadType.pdf:
                            exportUrl += "pdf";
                            break;
                        case Document.DownloadType.ppt:
                            exportUrl += "ppt";
                            break;
                        default:
                            throw new ArgumentException(
                                "type is invalid for a presentation");
                    }
                    break;
                default:
                    exportUrl += type.ToString();
                    break;
            }
            
            Uri exportUri = new Uri(exportUrl);
            return service.Query(exportUri);
        }

        private string GetDefaultLanguage()
        {
            // The two-letter language code of the default keyboard input language, in upper case;
            // for an English input language that is EN.
            InputLanguage ci = InputLanguage.DefaultInputLanguage;
            return ci.Culture.TwoLetterISOLanguageName.ToUpper();
        }

        public void ExtractVoiceFromDocument(string entryId, string folder, string language, ref string result)
        {
            // Turns a document's text into one MP3 in a local folder and opens it with xdg-open.
            // The text is exported and collapsed, sent to the text-to-speech endpoint in
            // 90-character pieces, and each reply is saved as a numbered MP3 before AppendMp3Files
            // joins them. Only ids starting with document: are accepted, and the result is okay or
            // err.
            string last = "";
            result = "<okay/>";

            FileInfo fi = null;
            try
            {
                DocumentEntry entry = GetEntryById(entryId, ref last);
                if (entry != null)
                {
                    if (!entryId.StartsWith("document:"))
                    {
                        result = "<err>Only documents will be supported, please try to extract the text first</err>";
                        lastServerErrorMessage = "Only documents will be supported, please try to extract the text first.";
                        return;
                    }

                    string tempDir = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR);
                    // The time suffix keeps the temporary names of separate runs apart. For title
                    // Report.doc, the raw export goes to Report.doc_<stamp>.txt~, the cleaned text
                    // to Report.doc_<stamp>.txt, and the pieces to Report.doc_<stamp>_0.mp3,
                    // _1.mp3 and so on.
                    string ticks = DateTime.Now.ToString("yyyyMMddHHmmss");
                    string titleName = Path.GetFileName(entry.Title.Text);
                    string tempFile = tempDir + titleName + "_" + ticks + ".txt";
                    string orgFile = tempDir + titleName + "_" + ticks + ".txt~";
                    string mp3Path = tempDir + titleName + "_" + ticks;
                    fi = new FileInfo(entry.Title.Text);
                    string name_ = Path.GetFileNameWithoutExtension(fi.Name);

                    if (language == "")
                    {
                        // extract language from title of document if any
                        string name1 = Path.GetFileNameWithoutExtension(fi.Name);
                        // For example, Report_de.doc gives the name Report_de, its last three
                        // characters are _de, and the language is de. Report.doc ends in ort, so
                        // the default input language is used. Names of three characters or fewer
                        // always use the default.
                        if (name1.Length > 3)
                        {
                            name1 = name1.Substring(name1.Length - 3);
                            if (name1.StartsWith("_"))
                            { language = name1.Substring(1, 2); }
                            else
                                language = GetDefaultLanguage();
                        }
                        else
                            language = GetDefaultLanguage();
                    }

                    // ExportAsText asks for the txt format. The raw stream goes to the .txt~ file,
                    // and WriteContentToFile closes that file.
                    Stream stream = ExportAsText(entry); 

                    FileStream tempFileStream = System.IO.File.Create(orgFile);
                    WriteContentToFile(tempFileStream, stream, 0, null);
                    stream.Close();

                    StreamWriter sw = new StreamWriter(tempFile);
                    using(StreamReader streamReader = new StreamReader(orgFile))
                    {
                        char[] buffer = null;
                        // Each 1024-character piece is cleaned on its own. For example,
                        // a\r\n\r\nb--c becomes "a  b--c", then "a b--c", then "a b-c". A short
                        // final read leaves the rest of the fresh buffer as \0 characters, which
                        // neither the expressions nor TrimEnd remove.
                        while (streamReader.Peek() >= 0)
                        {
                            buffer = new char[1024];
                            streamReader.Read(buffer, 0, buffer.Length);
                            string temp = new string(buffer);                        
                            // there are problems in MP3 file creation with several blanks i.e \n \n                        
                            string converted = System.Text.RegularExpressions.Regex.Replace(temp, @"\r\n+", " ");
                            converted =  System.Text.RegularExpressions.Regex.Replace(converted, @"\s+", " ");
                            temp = System.Text.RegularExpressions.Regex.Replace(converted, @"-+", "-");
                            temp = temp.TrimEnd();

                            if(temp.Length > 0)
                            { 
                                sw.Write(temp);
                            }
                        }
                    }
                    sw.Close();

                    StringBuilder temp2 = new StringBuilder();
                    // max length of text is limited to 100 chars per translation...
                    char[] buffer2 = new char[90];
                    // readed starts at the buffer length only so that the loop test passes the
                    // first time. After that it holds the count of the last read.
                    int readed = buffer2.Length;
                    List<string> mp3s = new List<string>();

                    using(StreamReader reader = new StreamReader(tempFile))
                    {
                        int sub = 0;
                        // as long as we a resulting in text reading...
                        while (readed > 0)
                        {
                            readed = reader.Read(buffer2 , 0, buffer2.Length);
                            temp2.Append(buffer2, 0, readed);

                            string chunk = temp2.ToString();
                            // Reading stops at a piece that starts with the \0 padding left by the
                            // cleaning step above.
                            if(chunk.StartsWith("\0", StringComparison.Ordinal))
                            {            
                                break;
                            }

                            // At end of file, Read returns 0, the piece is empty, and continue
                            // leads to the loop test, which then ends the loop. A whitespace-only
                            // piece is not cleared here, so it is carried into the next request.
                            if (chunk == "" || chunk.Trim() == "")
                                continue;

                            // erase here ... avoid google bug ?????
                            temp2.Remove(0, temp2.Length);
                            
                            // try it again ...
                            string url = "http://translate.google.com/translate_tts?tl=" + language + "&q=";
                            // The piece is URL-encoded as UTF-8 and sent with the language as tl.
                            // The reply is saved as the next numbered MP3 and added to the list in
                            // request order.
                            url += HttpUtility.UrlEncode(chunk, Encoding.GetEncoding("utf-8"));

                            using (WebClient wc = new WebClient())
                            {
                                wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:7.0.1) Gecko/20100101 Firefox/7.0.1";

                                string mp3 = mp3Path + "_" + sub.ToString() + ".mp3";
                                wc.DownloadFile(url, mp3);
                                logger.Debug("Translated " + chunk + " in lang=" + language);
                                System.Threading.Thread.Sleep(350);
                                mp3s.Add(mp3);
                            }
                            sub++;

                            System.Threading.Thread.Sleep(100);
                        }

                        // append all mp3s
                        string[] inputs = mp3s.ToArray();
                        FileStream output = System.IO.File.Create(mp3Path + ".mp3");
                        AppendMp3Files(inputs, output);
                        output.Close();

                        string folder1 = folder;
                        // A backslash is added when missing, so the file name is not glued to the
                        // folder name.
                        if (!folder1.EndsWith("\\"))
                            folder1 += "\\";
                        folder1 = folder1 + name_;
                        string finalMp3Path = folder1 + ".mp3";

                        logger.Info("Generated voice file " + mp3Path + ".mp3");

                        System.IO.File.Copy(mp3Path + ".mp3", finalMp3Path, true);

                        DeleteFiles(inputs);

                        Process.Start("xdg-open", "\"" + finalMp3Path + "\"");
                        output.Close();
                    }
                }
                else
                {
                    logger.Error("Cannot generate voice file, entry="+entryId+" not found.");
                    result = "<err>Document is not existing</err>";
                    lastServerErrorMessage = "Document is not existing.";
                }
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to generate voice file id=" + entryId, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        protected void DeleteFiles(string[] files) 
        {
            // The first failure ends the loop and is swallowed, so any later files in the list
            // remain on disk.
            try
            {
                foreach (string file in files)
                    System.IO.File.Delete(file);
            }
            catch (Exception)
            {
                // nothing todo
            }
        }

        /// <summary>
        /// Given a set of input MP3 files, produces a single output MP3 stream that
        /// contains all of the input files concatenated together.
        /// </summary>
        /// <param name="inputFiles">The list of input MP3 files</param>
        /// <param name="output">The output MP3 stream</param>
        protected void AppendMp3Files(string[] inputFiles, Stream output) 
        {
            // Zero-length files are skipped rather than handed to Mp3FileReader. Only the first
            // usable file's ID3v2 tag is copied, because afterwards output.Position is no longer
            // 0. Frames are copied byte for byte, without re-encoding.
            foreach (string file in inputFiles)
            {
                FileInfo fi = new FileInfo(file);
                if (fi.Length == 0)
                    continue;

                Mp3FileReader reader = new Mp3FileReader(file);
            
                // copy the ID3v2 tag
                if (output.Position == 0 && reader.Id3v2Tag != null) 
                {
                    output.Write(reader.Id3v2Tag.RawData, 0, reader.Id3v2Tag.RawData.Length);
                }

                // read in the audio data
                Mp3Frame frame;
                while ((frame = reader.ReadNextFrame()) != null) 
                {
                    output.Write(frame.RawData, 0, frame.RawData.Length);
                }
                reader.Dispose();
            }
        }

        // avoids error => cannot export TEXT
        protected Stream ExportAsText(DocumentEntry document)
        {
            // Same checks and URL building as Download, with the format fixed to txt. The caller
            // closes the returned stream.
            Document.DocumentType documentType = GetDocumentType(document);

            if (documentType == Document.DocumentType.Unknown)
            {
                throw new ArgumentException("Document has an unknown type");
            }
            if (documentType == Document.DocumentType.Folder)
            {
                throw new ArgumentException(
                    "Document is a folder, can not be downloaded");
            }

            Google.GData.Client.Service service = request.Service;

            string exportUrl =
                    BuildDocumentPartialExportUrl(document.Content.Src.ToString());

            exportUrl += "txt";

            Uri exportUri = new Uri(exportUrl);
            return service.Query(exportUri);
        }

        public void CopyDocumentToLocal(string localPath, string id, ref string status)
        {
            // Downloads a remote entry to localPath. If the local extension maps to a document
            // type, the entry is exported in that format through request.Download; otherwise its
            // raw content source is fetched. A missing entry returns the lookup's err before any
            // file is created.
            status = "<okay/>";
            // AtomCategory context for type of copy operation
            AtomCategory category = null;

            try
            {
                string last = "";
                DocumentEntry entry = GetEntryById(id, ref last);
                if (entry != null)
                {
                    // File.Create truncates an existing file at once, before any content has
                    // arrived. A failed export therefore leaves an empty file at localPath.
                    FileStream writeFS = File.Create(localPath);
                    FileInfo fi = new FileInfo(localPath);

                    bool _isFallback = false;
                    Document.DownloadType _type = new Document.DownloadType();
                    string _mime = "";
                    if (!MimeHelper.MapDocumentType(fi.Extension, ref _type, ref _mime, ref category))
                    {
                        logger.Debug("*NO* content type for " + localPath + " when copying to *LOCAL*");
                        _isFallback = true;
                    }

                    if (GetDocumentType(entry) == Document.DocumentType.Unknown)
                        _isFallback = true;

                    Stream stream = null;
                    // The raw content source is fetched without any conversion, which serves files
                    // whose extension has no export format.
                    if (_isFallback)
                        stream = this.request.Service.Query(new Uri(entry.Content.Src.ToString()));
                    else
                    {
                        try
                        {
                            Document doc = new Document();
                            doc.DocumentEntry.Id = entry.Id; // big reason why this not works via service.Download
                            doc.DocumentEntry.Content.Src = entry.Content.Src;
                            doc.Type = GetDocumentType(entry);
                            stream = request.Download(doc, _type, null, 0);
                        }
                        catch (Exception e)
                        {
                            // A failed export is only logged here. stream stays null, and the
                            // branch below reports the err.
                            logger.Warn("Failed to copy document (try 1) ID=" + id + " to " + localPath, e);
                        }
                    }

                    if (stream != null)
                    {
                        UserState uState = null;
                        logger.Debug("Start writing content to LOCAL file=" + fi.Name);
                        // For example, an entry of 20000 bytes of quota is below 25600 and is
                        // written without a display, while 30000 shows one.
                        if (entry.QuotaUsed.IntegerValue >= PROGRESS_LIMIT_DOWNLOAD)
                        {
                            uState = new UserState(fi.Name, user + ":/" + entry.Title, fi.ToString(), fi);
                            uState.StartProgressUpdate(false, logger);
                        }

                        // QuotaUsed serves as the total for the progress percentage, and
                        // WriteContentToFile closes writeFS when it is done.
                        WriteContentToFile(writeFS, stream, entry.QuotaUsed.UnsignedLongValue, uState);
                        logger.Info("Finished writing content to LOCAL file=" + fi.Name);
                        if (uState != null)
                        {
                            uState.StopProgress();
                        }
                    }
                    else
                    {
                        writeFS.Close();
                        logger.Error("Failed to open file " + localPath);
                        status = "<err>failed to open file " + localPath + "</err>";
                    }
                    if (stream != null)
                        stream.Close();
                }
                else
                {
                    logger.Error("Failed to get document with Id=" + id);
                    status = last;
                }
            }
            catch (GDataRequestException e)
            { 
                CollectServerError(e, "failed to copy document (try 2) ID=" + id + " to " + localPath, ref status);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to copy document ID=" + id + " to " + localPath, e);
                status = "<err>" + e.Message + "</err>";
            }
        }
        
        private bool CheckMaxUploadSize(string ext, long size)
        { 
             // Returns false when a file reaches the limit for its lowercased extension: 512000
             // bytes for .htm .html .txt .rtf .doc .swf, 1024000 for .ods .tsv .csv .xls .tab,
             // 10240000 for .pps .ppf, and 5120000 otherwise. For example, a .DOC of 600000 bytes
             // fails, a .csv of 600000 passes, and a .txt of exactly 512000 already fails.
             bool result = true;
             switch(ext.ToLower())
            {
                case ".htm":
                case ".html":
                case ".txt":
                case ".rtf":
                case ".doc":
                case ".swf": if (size >= 512000)
                                result = false;
                            break;
                case ".ods":
                case ".tsv":
                case ".csv":
                case ".xls":
                case ".tab": if (size >= 1024000)
                                result = false;
                            break;
                case ".pps":
                case ".ppf": if (size >= 10240000)
                                result = false;
                            break;
                default:
                            if (size >= 5120000)
                                result = false;
                            break;
            }
            return result;
        }

        //
        // helpers
        //
        public static string DocumentId(string documentUri)
        {
            // Returns the text after the last %3A; for example, .../folder%3AXYZ gives XYZ. The
            // input comes back unchanged when %3A is missing, sits at index 0, or ends the string.
            // A null input throws ArgumentNullException.
            if (documentUri == null)
            {
                throw new ArgumentNullException("documentUri");
            }
            int index = documentUri.LastIndexOf("%3A");
            if (index > 0)
            {
                index += 3; // Add 3 to jump past "%3A"
                if (index < documentUri.Length)
                {
                    return documentUri.Substring(index);
                }
            }
            return documentUri;
        }

        //
        // creates a folder
        //
        public void CreateFolder(string folderName, string parentFolderId, ref string result)
        {
            // Creates a folder at the top level by posting an entry with the folder kind category;
            // a non-empty parent id goes to CreateSubFolder instead. The reply's resource id,
            // title, first alternate link and updated time form an fo fragment, with the updated
            // time used for both cr and up.
            if (parentFolderId != "")
            {
                CreateSubFolder(folderName, parentFolderId, ref result);
                return;
            }

            result = "<fo ";

            try
            {
                AtomCategory category = new AtomCategory("http://schemas.google.com/docs/2007#folder",
                    new AtomUri("http://schemas.google.com/g/2005#kind"));
                category.Label = "folder";

                AtomEntry entry = new AtomEntry();
                entry.Categories.Add(category);
                entry.Title = new AtomTextConstruct(AtomTextConstructElementType.Title, folderName);

                Uri url = new Uri("https://docs.google.com/feeds/default/private/full");
                Stream reply = request.Service.EntrySend(url, entry, GDataRequestType.Insert);

                XmlDocument atomDoc = new XmlDocument();
                atomDoc.XmlResolver = null;
                atomDoc.Load(reply);

                string resourceId = atomDoc.GetElementsByTagName("gd:resourceId")[0].InnerText;
                string title = atomDoc.GetElementsByTagName("title")[0].InnerText;

                string cre = atomDoc.GetElementsByTagName("updated")[0].InnerText;
                DateTime newCre = DateTime.Parse(Utilities.DecodedValue(cre), CultureInfo.InvariantCulture);
                result += "id=\"" + resourceId + "\" ";
                result += "t=\"" + XMLEncode(title) + "\" ";
                result += "ro=\"false\" ";

                XmlNodeList links = atomDoc.GetElementsByTagName("link");
                foreach (XmlNode link in links)
                {
                    if (link.Attributes["rel"].Value == "alternate")
                    {
                        result += "uri=\"" + PrepareUrl(link.Attributes["href"].Value) + "\" ";
                        break;
                    }
                }

                string up = newCre.ToString("yyyyMMddHHmmss");
                result += "cr=\"" + up + "\" ";
                result += "up=\"" + up + "\">";
                reply.Close();
                // leaf content
                result += "</fo>";

                // guarantee folder is updated / new entries
                {
                    // With caching, the fragment is appended to the root listing, since
                    // parentFolderId is "" here. Otherwise the root listing is dropped.
                    if (useCaching)
                    {
                        UpdateCache(CacheOperation.create, resourceId, parentFolderId, null, result);
                    }
                    else
                    {
                        folderMap.Remove(DOCS_ROOT);
                    }
                }

                logger.Debug("Created folder=" + folderName);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to create folder with name=" + folderName, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        public void CreateSubFolder(string folderName, string parentFolderId, ref string result)
        {
            // Same as CreateFolder, but the entry is posted to the parent's contents feed, and it
            // is the parent's listing that gets patched or dropped.
            result = "<fo ";

            try
            {
                AtomCategory category = new AtomCategory("http://schemas.google.com/docs/2007#folder",
                    new AtomUri("http://schemas.google.com/g/2005#kind"));
                category.Label = "folder";

                AtomEntry entry = new AtomEntry();
                entry.Categories.Add(category);
                entry.Title = new AtomTextConstruct(AtomTextConstructElementType.Title, folderName);

                Uri url = new Uri("https://docs.google.com/feeds/default/private/full/" + EncodeId(parentFolderId) + "/contents");
                Stream reply = request.Service.EntrySend(url, entry, GDataRequestType.Insert);

                XmlDocument atomDoc = new XmlDocument();
                atomDoc.XmlResolver = null;
                atomDoc.Load(reply);
                
                string resourceId = atomDoc.GetElementsByTagName("gd:resourceId")[0].InnerText;
                string title = atomDoc.GetElementsByTagName("title")[0].InnerText;

                string cre = atomDoc.GetElementsByTagName("updated")[0].InnerText;
                DateTime newCre = DateTime.Parse(Utilities.DecodedValue(cre), CultureInfo.InvariantCulture);
                result += "id=\"" + resourceId + "\" ";
                result += "t=\"" + XMLEncode(title) + "\" ";
                result += "ro=\"false\" ";

                XmlNodeList links = atomDoc.GetElementsByTagName("link");
                foreach (XmlNode link in links)
                {
                    if (link.Attributes["rel"].Value == "alternate")
                    {
                        result += "uri=\"" + PrepareUrl(link.Attributes["href"].Value) + "\" ";
                        break;
                    }
                }

                string up = newCre.ToString("yyyyMMddHHmmss");
                result += "cr=\"" + up + "\" ";
                result += "up=\"" + up + "\">";
                reply.Close();
                // leaf content
                result += "</fo>";

                // guarantee folder is updated / new entries
                {
                    if (useCaching)
                    {
                        UpdateCache(CacheOperation.create, resourceId, parentFolderId, null, result);
                    }
                    else
                    {
                        folderMap.Remove(parentFolderId);
                    }
                }

                logger.Debug("Created folder=" + folderName);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to create folder with name=" + folderName + " within folder id=" + parentFolderId, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        //
        // creates an empty document
        //
        public void CreateDocument(string fileName, string folderId, ref string result)
        {
            // Creates an empty remote entry named fileName, with the category and MIME type the
            // extension maps to, or unconverted with a plain MIME type. The reply becomes an fi
            // fragment. Without caching only the root listing is dropped, whatever folderId was.
            FileInfo fi = new FileInfo(fileName);

            AtomCategory category = null;
            string conv = "";
            string mime = "";
            Document.DownloadType type = new Document.DownloadType();
            // parse extension and mimeType
            // FYI: if category is not set by mimehelper you can
            // directly place a value + schema
            // se mimehelper.MapDocumentType
            if (!MimeHelper.MapDocumentType(fi.Extension, ref type, ref mime, ref category))
            {
                logger.Debug("*NO* content type for " + fileName + " when doing *CREATE*");
                conv = "?convert=false";
                mime = MimeHelper.MimeType(fi.Extension);
                if (null == mime)
                {
                    mime = "application/octet-stream";
                }
            }

            result = "<fi ";
            AtomEntry newEntry;
            Uri docUpLoadLink;
            Stream newEntryLocation;

            try
            {
                newEntry = new AtomEntry();
                newEntry.Categories.Add(category);
                newEntry.Title = new AtomTextConstruct(AtomTextConstructElementType.Title, fileName);
                newEntry.Content.Type = mime;

                docUpLoadLink = null;
                if (folderId != "")
                {
                    docUpLoadLink = new Uri("https://docs.google.com/feeds/default/private/full/" + EncodeId(folderId) + "/contents" + conv);
                }
                else
                {
                    docUpLoadLink = new Uri("https://docs.google.com/feeds/default/private/full" + conv);
                }

                newEntryLocation = null;
                // The post is retried after 150 ms while the counter stood at 0 to 3. The fifth
                // failure finds it at 4 and rethrows to the outer handlers, so at most five
                // attempts are made.
                int retry = 0;
                while (true)
                {
                    try
                    {
                        newEntryLocation = request.Service.EntrySend(docUpLoadLink, newEntry, GDataRequestType.Insert);
                        System.Threading.Thread.Sleep(1500);
                        break;
                    }
                    catch (Exception e)
                    {
                        if (retry++ > 3)
                        {
                            logger.Fatal("Failed to create document three times, giving up... file=" + fi.Name);
                            throw (e);
                        }
                        System.Threading.Thread.Sleep(150);
                        logger.Warn("Failed to create document, doing retry... file=" + fi.Name, e);
                        continue;
                    }
                }
                
                XmlDocument atomDoc = new XmlDocument();
                atomDoc.XmlResolver = null;
                atomDoc.Load(newEntryLocation);
                string resourceId = atomDoc.GetElementsByTagName("gd:resourceId")[0].InnerText;
                string title = atomDoc.GetElementsByTagName("title")[0].InnerText;
                string cre = atomDoc.GetElementsByTagName("updated")[0].InnerText;
                DateTime newCre = DateTime.Parse(Utilities.DecodedValue(cre), CultureInfo.InvariantCulture);
                result += "id=\"" + resourceId + "\" ";
                result += "t=\"" + XMLEncode(title) + "\" ";
                result += "ro=\"false\" ";

                XmlNodeList links = atomDoc.GetElementsByTagName("link");
                foreach (XmlNode link in links)
                {
                    if (link.Attributes["rel"].Value == "alternate")
                    {
                        result += "uri=\"" + PrepareUrl(link.Attributes["href"].Value) + "\" ";
                        break;
                    }
                }

                string up = newCre.ToString("yyyyMMddHHmmss");
                result += "cr=\"" + up + "\" ";
                result += "up=\"" + up + "\">";
                newEntryLocation.Close();

                // leaf content
                result += "</fi>";

                
                // guarantee folder is updated / new entries
                {
                    if (useCaching)
                    {
                        // UpdateCache maps a folderId of "" to the root listing, so the fragment
                        // lands in the listing this entry was posted to.
                        UpdateCache(CacheOperation.create, resourceId, folderId, null, result);
                    }
                    else
                    {
                        folderMap.Remove(DOCS_ROOT);
                    }
                }

                logger.Info("Created file=" + fileName + " within / result=" + result);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "failed to create file with name=" + fileName, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to create file with name=" + fileName, e);
                result = "<err>" + e.Message + "</err>";
            }
            
        }

        //
        // create an empty file
        //
        public void CreateFile(string fileName, string folderId, ref string result)
        {
            // Creates an empty file of an unconvertible type by uploading empty.txt from
            // LOCAL_APP_TEMP_DIR under the given name; convertible types go to CreateDocument
            // instead. Like CreateDocument it makes up to five attempts, and without caching it
            // drops only the root listing.
            FileInfo fi = new FileInfo(fileName);

            AtomCategory category = null;
            string conv = "";
            string mime = "";
            Document.DownloadType type = new Document.DownloadType();
            // parse extension and mimeType
            // FYI: if category is not set by mimehelper you can
            // directly place a value + schema
            // se mimehelper.MapDocumentType
            if (!MimeHelper.MapDocumentType(fi.Extension, ref type, ref mime, ref category))
            {
                logger.Debug("*NO* content type for " + fileName + " when doing *CREATE*");
                conv = "?convert=false";
                mime = MimeHelper.MimeType(fi.Extension);
                if (null == mime)
                {
                    mime = "application/octet-stream";
                }
            }
            else
            {
                // if content will be converted by google... use the other impl
                CreateDocument(fileName, folderId, ref result);
                return;
            }
            
            result = "<fi ";
            
            try
            {
                // The handlers are attached once, before the retry loop, so a repeated attempt
                // does not register them twice.
                ResumableUploader rup = new ResumableUploader();

                Document doc = new Document();
                doc.Title = fileName;
                string expandedPath = Environment.ExpandEnvironmentVariables(LOCAL_APP_TEMP_DIR);
                string tempFileName = expandedPath + "empty.txt";
                doc.MediaSource = new MediaFileSource(tempFileName, mime);
                
                Uri u;

                if (folderId != "")
                {
                    u = new Uri("https://docs.google.com/feeds/upload/create-session/default/private/full/" +
                        EncodeId(folderId) + "/contents" + conv + "");
                }
                else
                {
                    u = new Uri("https://docs.google.com/feeds/upload/create-session/default/private/full" +
                        conv);
                }

                AtomLink createLink = new AtomLink(u.AbsoluteUri);
                createLink.Rel = ResumableUploader.CreateMediaRelation;
                doc.DocumentEntry.Links.Add(createLink);

                ClientLoginAuthenticator a = new ClientLoginAuthenticator(
                    serviceName, ServiceNames.Documents, user, password);

                // This UserState is built without file details. It still carries the cancel flag
                // and the fields that OnDoneUpdate fills from the reply.
                UserState s = new UserState();
                s.StartProgressUpdate(false, logger);

                rup.AsyncOperationCompleted +=
                    new AsyncOperationCompletedEventHandler(OnDoneUpdate);
                rup.AsyncOperationProgress +=
                    new AsyncOperationProgressEventHandler(OnProgress);

                int retry = 0;
                while (true)
                {
                    try
                    {                       
                        // always fires updated...
                        doneProgress = false;
                        rup.InsertAsync(a, doc.DocumentEntry, s);
                        while (!doneProgress && !s.isCancelled)
                        {
                            System.Threading.Thread.Sleep(50);
                        }

                        if (s.isCancelled)
                        {
                            rup.CancelAsync(s);
                            s.StopProgress();
                            logger.Debug("cancelled updating file to *REMOTE* " + fileName);
                            result = "<cancelled/>";
                            return;
                        }

                        s.StopProgress();
                        
                        if (!s.isError)
                        {                            
                            result += "id=\"" + s.DocId + "\" ";
                            result += "uri=\"" + PrepareUrl(s.DocUri) + "\" ";
                            result += "up=\"" + s.DocUpdated + "\">";
                            // leaf content
                            result += "</fi>";
                        }
                        else
                        {
                            logger.Fatal("Failed to updating file to *REMOTE* " + fileName + "\n" + s.errorDesc);
                            result = "<err>" + s.errorDesc + "</err>";
                            // couldnt insert
                            return;
                        }

                        System.Threading.Thread.Sleep(1500);
                        break;
                    }
                    catch (Exception e)
                    {
                        if (retry++ > 3)
                        {
                            logger.Fatal("Failed to create document three times, giving up... file=" + fi.Name);
                            throw (e);
                        }
                        System.Threading.Thread.Sleep(150);
                        logger.Warn("Failed to create document, doing retry... file=" + fi.Name, e);
                        continue;
                    }
                }
                    
                // guarantee folder is updated / new entries
                {
                    if (useCaching)
                    {
                        // s.DocId comes from the completion handler, since this path has no other
                        // record of the new entry's id.
                        UpdateCache(CacheOperation.create, s.DocId, folderId, null, result);
                    }
                    else
                    {
                        folderMap.Remove(DOCS_ROOT);
                    }
                }

                logger.Info("Created file=" + fileName + " within / result=" + result);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "failed to create file with name=" + fileName, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to create file with name=" + fileName, e);
                result = "<err>" + e.Message + "</err>";
            }

        }

        private void CollectServerError(GDataRequestException ex, string msgText, ref string result)
        {
            // Turns a server error into an err result and the last-error fields. The body is read
            // in 256-character pieces and logged. The text between the first <internalReason> and
            // </internalReason> becomes the message, and the text between <code> and </code> the
            // code; each is empty when its pair is missing or out of order. Without a body stream,
            // the fields keep their earlier values.
            Stream resultStream = ex.Response.GetResponseStream();
            if (null != resultStream)
            {
                StreamReader sr = new StreamReader(resultStream);
                char[] buffer = new char[256];
                StringBuilder sb = new StringBuilder(1024);
                int readed = sr.Read(buffer, 0, buffer.Length);
                while (readed > 0)
                {
                    sb.Append(buffer, 0, readed);
                    readed = sr.Read(buffer, 0, buffer.Length);
                }
                sr.Close();
                resultStream.Close();
                string msg = sb.ToString();
                logger.Fatal(msgText + "\n" + msg);
                logger.Fatal(msgText, ex);
                result = "<err>" + ex.Message + "</err>";
                if (msg.Length > 0)
                {
                    // For example, a body containing <code>X</code> and
                    // <internalReason>Y</internalReason> sets the message to Y and the code to X.
                    int i = msg.IndexOf("<internalReason>");
                    int end = msg.IndexOf("</internalReason>");
                    if (i >= 0 && end > i)
                    {
                        i += "<internalReason>".Length;
                        lastServerErrorMessage = msg.Substring(i, end - i);
                    }
                    else
                        lastServerErrorMessage = "";
                    i = msg.IndexOf("<code>");
                    end = msg.IndexOf("</code>");
                    if (i >= 0 && end > i)
                    {
                        i += "<code>".Length;
                        lastServerErrorCode = msg.Substring(i, end - i);
                    }
                    else
                        lastServerErrorCode = "";
                } 
                else
                {
                    lastServerErrorMessage = lastServerErrorCode = "";
                }
            }
            else
            {
                logger.Fatal(msgText, ex);
                result = "<err>" + ex.Message + "</err>";
            }            
        }

        //
        // delete a document or folder
        //
        public void DeleteEntry(string id, ref string result)
        {
            // Deletes an entry after refusing an empty id and the root. The parent is read before
            // the delete, since it comes from the entry fetched just before. With caching, the
            // element is removed from the parent listing; otherwise that listing is dropped.
            string last = "";
            string parentId = "";

            result = "<okay/>";
            if (id == "")
            {
                logger.Error("Delete Entry failed, Document Id missing");
                result = "<err>Document Id missing</err>";
                return;
            }

            if (id == "root" || id == "folder:root")
            {
                logger.Error("Cannot delete root folder");
                result = "<err>Cannot delete root folder</err>";
                return;
            }

            try
            {
                DocumentEntry entry = GetEntryById(id, ref last);
                if (entry == null)
                {
                    logger.Warn("Failed to delete entry  id="+id);
                    result = last;
                    return;
                }
                parentId = GetParentId(entry);
                entry.Delete();

                // guarantee folder is updated / new entries
                {
                    if (useCaching)
                    {
                        // The mapping is removed here first because UpdateCache removes it only
                        // when it finds the element in a cached listing.
                        if (entryToFolderMap.ContainsKey(id))
                            entryToFolderMap.Remove(id);                        
                        
                        UpdateCache(CacheOperation.delete, id, parentId, null, null);
                    }
                    else
                    {
                        // GetParentId has already returned DOCS_ROOT for a top-level entry, so the
                        // call with parentId clears the root listing in that case too.
                        if (parentId == "")
                            folderMap.Remove(DOCS_ROOT);
                        else
                            folderMap.Remove(parentId);
                    }
                }

                System.Threading.Thread.Sleep(350);
                logger.Debug("Deleted entryId=" + id + " folderId=" + parentId);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "failed to delete entry id="+id, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to delete entry id="+id, e);
                result = "<err>" + e.Message + "</err>";
            }            
        }

        //
        // rename a document or folder
        //
        public void RenameEntry(string newName, string entryId, string folderId, ref string result)
        {
            // Sets a new title with If-Match on the current ETag and returns an fo or fi fragment
            // with id, uri and up. folderId is taken as the listing that holds the entry: with
            // caching, its element gets the new title and time; otherwise that listing, or the
            // root for "" and folder:root, is dropped.
            if (entryId == "")
            {
                logger.Error("Rename failed, Document Id missing");
                result = "<err>Document Id missing</err>";
                return;
            }
            
            DocumentEntry entry = null;
            string cmd = "";
            GDataRequestFactory factory = null;
            try
            {
                string last = "";
                DocumentEntry old = GetEntryById(entryId, ref last);
                if (old == null)
                {
                    logger.Error("Failed to rename document docId=" + entryId);
                    result = last; 
                    return;
                }

                factory = (GDataRequestFactory)request.Service.RequestFactory;                
                cmd = "If-Match: " + old.Etag;
                factory.CustomHeaders.Add(cmd);

                old.Title.Text = newName;
                // Update sends the changed entry with the If-Match header still on the shared
                // factory, so the server applies it only to the version that was fetched.
                entry = old.Update() as DocumentEntry;
                System.Threading.Thread.Sleep(350);

                if (entry.IsFolder)
                    result = "<fo ";
                else
                    result = "<fi ";

                result += "id=\"" + entry.ResourceId + "\" ";
                result += "uri=\"" + PrepareUrl(entry.AlternateUri.Content) + "\" ";
                result += "up=\"" + entry.Updated.ToString("yyyyMMddHHmmss") + "\">";
                // leaf content
                if (entry.IsFolder)
                    result += "</fo>";
                else
                    result += "</fi>";

                // guarantee folder is updated / new entries
                {
                    if (useCaching)
                    {
                        // entryId == id of renamed entry
                        UpdateCache(CacheOperation.update, entryId, folderId, entry, result);
                    }
                    else
                    {
                        if (folderId == "" || folderId == "folder:root")
                            folderMap.Remove(DOCS_ROOT);
                        else
                            folderMap.Remove(folderId);
                    }
                }

                logger.Debug("Renamed docId=" + entryId + " newTitle=" + newName);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "failed to rename document docId=" + entryId, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to rename document docId=" + entryId, e);
                result = "<err>" + e.Message + "</err>";
            }
            finally
            {
                // be sure etag is removed!!!
                if (null!=factory && !factory.CustomHeaders.Remove(cmd))
                    logger.Error("Failed to remove E-tag " + cmd);
            }
        }

        private string PrepareUrl(string url)
        {
            // The ampersand escaping lets a link sit inside an XML attribute; for example,
            // a?x=1&y=2 becomes a?x=1&amp;y=2.
            return url.Replace("&", "&amp;");
        }

        private string EncodeId(string id)
        {
            // For example, folder:abc becomes folder%3Aabc, the form the feed URLs expect in their
            // path.
            return id.Replace(":", "%3A");
        }

        //
        // move an entry to another location
        // set source to sub of parent folder <=> set destination to parent folder (else we get not supported exception from server)
        // set source to sub of parent folder <=> set destination to subfolder parent folder
        //
        // destId - folder:root
        public void MoveEntry(string sourceId, string sourceFolderId, string destId, ref string result)
        {
            // parse arguments
            if (sourceId == "")
            {
                // A move needs the entry id; an empty one is refused before any request is made.
                logger.Error("Move failed, Document Id missing");
                result = "<err>Source Id missing</err>";
                return;
            }

            // An empty destination means the top level.
            if (destId == "")
                destId = "folder:root";

            // A move takes two steps. The entry is first added to the destination folder's
            // contents feed, then removed from the source folder's feed. The result is an fo or fi
            // fragment built from the inserted entry.
            Google.Documents.Document newDocEntry = null;
            logger.Debug("Moving sourceId=" + sourceId + " destId=" + destId);
            try
            {                
                // firstly get entry document ref
                string last = "";
                DocumentEntry entry = GetEntryById(sourceId, ref last);
                if (entry == null)
                {
                    logger.Error("Failed to move entry (1) sourceId=" + sourceId);
                    result = last;
                    return;
                }

                // get folder document ref
                Uri docFeedUri = null;
                if (destId == "folder:root")
                {
                    docFeedUri = new Uri("https://docs.google.com/feeds/default/private/full/folder%3Aroot/contents");
                }
                else
                {
                    DocumentEntry destEntry = GetEntryById(destId, ref last);
                    if (destEntry == null)
                    {
                        logger.Error("Failed to move entry (2) sourceId=" + sourceId);
                        result = last;
                        return;
                    }

                    // feedURI = https://docs.google.com/feeds/default/private/full/destEntry.ResourceId/contents
                    docFeedUri = new Uri(destEntry.Content.AbsoluteUri);
                }

                Google.Documents.Document vDoc = new Google.Documents.Document();
                vDoc.DocumentEntry.Id = entry.Id; // Doc's Id to move, format like this  "http://docs.google.com/feeds/documents/private/full/document%3A1234567890"
                vDoc.Type = GetDocumentType(entry);
                // Inserting the entry's id into the destination contents feed adds that folder as
                // a parent. The source parent stays until the delete below.
                newDocEntry = request.Insert(docFeedUri, vDoc);

                // sometimes, the old resource still exists after the move without another delay
                System.Threading.Thread.Sleep(100);

                // remove from sourceFolderid before the server to through a Forbidden 403
                // delete does *not* work on /
                // this seems to work in many cases
                // if not remove item thru each folder refresh / from cache??? who knows the real problem...
                if (sourceFolderId != "" && sourceFolderId != "folder:root")
                {
                    Uri url = new Uri("https://docs.google.com/feeds/default/private/full/" + 
                        EncodeId(sourceFolderId) + "/contents/" + EncodeId(sourceId));
                    // The delete addresses the entry through the source folder's contents feed,
                    // using the ETag of the newly inserted entry.
                    request.Delete(url, newDocEntry.ETag);
                }

                // return new xml structure for ui
                DocumentEntry docEntryNew = newDocEntry.DocumentEntry;

                if (docEntryNew.IsFolder)
                    result = "<fo ";
                else
                    result = "<fi ";

                result += "id=\"" + docEntryNew.ResourceId + "\" ";
                result += "t=\"" + XMLEncode(docEntryNew.Title.Text) + "\" ";
                // The reply's updated time is used for both cr and up.
                string cr = docEntryNew.AtomEntry.Updated.ToString("yyyyMMddHHmmss");
                result += "cr=\""+ cr + "\" ";
                result += "uri=\"" + PrepareUrl(docEntryNew.AtomEntry.AlternateUri.Content) + "\" ";
                result += "up=\"" + docEntryNew.AtomEntry.Updated.ToString("yyyyMMddHHmmss") + "\">";
                // leaf content
                if (docEntryNew.IsFolder)
                    result += "</fo>";
                else
                    result += "</fi>";

                // guarantee folder is updated / new entries
                {
                    if (useCaching)
                    {
                        // With caching, the source listing loses the element and the destination
                        // listing gets the new fragment. UpdateCache maps a source id of "" to the
                        // root listing.
                        UpdateCache(CacheOperation.delete, sourceId, sourceFolderId, null, null);
                        UpdateCache(CacheOperation.create, sourceId, destId, null, result);
                    }
                    else
                    {

                        // Without caching, the source listing is re-read up to three times, 250 ms
                        // apart, until it no longer contains sourceId. Contains is a plain
                        // substring test on the whole listing XML. The last clean read stays
                        // cached, and only the destination listing is dropped at the end.
                        RefreshFolder(sourceFolderId);
                        // Forbidden...
                        string listing = "";
                        for (int j = 0; j < 3; j++)
                        {
                            GetFolder(sourceFolderId, sourceFolderId, ref listing);
                            if (listing.Contains(sourceId))
                            {
                                // try again...
                                logger.Warn("Entry=" + sourceId + " should *NOT* exists anymore in folder=" + sourceFolderId);
                                System.Threading.Thread.Sleep(250);
                                RefreshFolder(sourceFolderId);
                                continue;
                            }
                            break;
                        }
                        RefreshFolder(destId);
                    }
                }

                logger.Debug("Moved sourceId=" + sourceId + " destId=" + destId);
            }
            catch (GDataRequestException e)
            {
                CollectServerError(e, "failed to move entry sourceId="+sourceId, ref result);
            }
            catch (Exception e)
            {
                logger.Fatal("Failed to move entry sourceId=" + sourceId, e);
                result = "<err>" + e.Message + "</err>";
            }
        }

        public void GetLastServerError(ref string message, ref string code)
        {
            // Returns what CollectServerError or ExtractVoiceFromDocument stored last. The values
            // persist across calls until the next server error overwrites them.
            message = lastServerErrorMessage;
            code = lastServerErrorCode;
        }

        public string GetMimeFromFile(string filename)
        {
            try
            {
                // Reads up to the first 256 bytes and lets FindMimeFromData guess the type from
                // them. A shorter file leaves the rest of the buffer zero, and all 256 bytes are
                // passed either way. Returns null when the file is missing or any step throws.
                if (!File.Exists(filename)) return null;

                byte[] buffer = new byte[256];
                // FileMode.Open without an access argument asks for read and write access, so a
                // read-only or locked file makes this throw, and the method returns null.
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                {
                    if (fs.Length >= buffer.Length)
                        fs.Read(buffer, 0, buffer.Length);
                    else
                        fs.Read(buffer, 0, (int)fs.Length);
                }
                try
                {
                    System.IntPtr mimetype;
                    FindMimeFromData(0, null, buffer, 256, null, 0, out mimetype, 0);
                    string mime = Marshal.PtrToStringUni(mimetype);
                    // The string was allocated by the system and is copied out before this call
                    // frees it.
                    Marshal.FreeCoTaskMem(mimetype);
                    logger.Info("Found MIME=" + mime + " file=" + filename);
                    return mime;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }            
        }
        
    }
}
