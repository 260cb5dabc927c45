using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace dao4syncgdoc.Tests
{
    /// <summary>The jobs of the library, each through IMyDAOGogDataSync as the host calls them.</summary>
    public class JobTests
    {
        /// <summary>
        /// Returns the id attribute of the "&lt;fi" result; an empty folderId puts the upload in
        /// the root.
        /// </summary>
        private static string Upload(IMyDAOGogDataSync sync, string name, string text, string folderId = "")
        {
            string result = "";
            sync.CopyDocumentToRemote(Session.LocalFile(name, text), folderId, ref result);
            Assert.StartsWith("<fi id=", result);
            return Session.Attr(result, "id");
        }

        private static string Root(IMyDAOGogDataSync sync)
        {
            string result = "";
            sync.GetRootFolder(ref result);
            return result;
        }

        private static string Download(IMyDAOGogDataSync sync, string id, string name)
        {
            // The file goes beside the test's local files; the extension of name picks the export
            // format, as the export test shows.
            string path = Path.Combine(Path.GetDirectoryName(Session.LocalFile("x", "")), name);
            string status = "";
            sync.CopyDocumentToLocal(path, id, ref status);
            Assert.Equal("<okay/>", status);
            return File.ReadAllText(path);
        }

        [Fact]
        public void SignInReadsTheRootAndARefusedPasswordIsAnError()
        {
            string user = Session.NewUser();
            Upload(Session.Login(user), "kept.txt", "kept");
            Assert.Contains("t=\"kept.txt\"", Root(Session.Login(user)));

            string status = "";
            // An empty password must come back as an error, not as a session.
            new GogDocSync().Login(user, "", "", ref status);
            Assert.StartsWith("<err>", status);

            // a service that cannot be reached: a few tries, then an error
            string store = Environment.GetEnvironmentVariable("GDOCS_STORE");
            Environment.SetEnvironmentVariable("GDOCS_STORE", Session.LocalFile("store", "not a folder"));
            try
            {
                // Login runs on its own thread with a 30-second join, so retries that never end
                // fail the test instead of hanging it.
                Thread login = new Thread(() => new GogDocSync().Login(user, "secret", "", ref status));
                login.IsBackground = true;
                login.Start();
                Assert.True(login.Join(30000));
                Assert.StartsWith("<err>", status);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GDOCS_STORE", store);
            }
        }

        [Fact]
        public void ProfileCountsQuotaWithoutTrashAndListsFeatures()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string id = Upload(sync, "a.bin", "0123456789");
            Upload(sync, "b.bin", "abc");
            string quota = "", rights = "", result = "";
            sync.GetProfile(ref quota, ref rights);
            // 10 bytes of a.bin plus 3 of b.bin give 13.
            Assert.Equal("13", quota);
            Assert.Contains("ocr", rights.Split('#'));

            sync.DeleteEntry(id, ref result);
            sync.GetProfile(ref quota, ref rights);
            // The deleted entry's 10 bytes no longer count, leaving 3.
            Assert.Equal("3", quota);
        }

        [Fact]
        public void ChangeStampGrowsWithEachChange()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string result = "";
            long before = long.Parse(sync.GetLastChangeStamp());
            sync.CreateFolder("Docs", "", ref result);
            // A single folder creation moves the stamp up by exactly one.
            Assert.Equal(before + 1, long.Parse(sync.GetLastChangeStamp()));
        }

        [Fact]
        public void FoldersListTheirOwnEntriesAndAnEmptyIdListsTheRoot()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string folder = "", listing = "";
            sync.CreateFolder("Top", "", ref folder);
            string folderId = Session.Attr(folder, "id");
            Upload(sync, "inside.txt", "text", folderId);

            sync.GetFolder(folderId, "/Top", ref listing);
            // The folder's listing opens with its own document and never lists the folder itself.
            Assert.StartsWith("<d><fi id=\"document:", listing);
            Assert.Contains("t=\"inside.txt\"", listing);
            Assert.DoesNotContain("t=\"Top\"", listing);

            sync.GetFolder("", "/", ref listing);
            // An empty id gives the same listing as GetRootFolder.
            Assert.Equal(Root(sync), listing);
            Assert.StartsWith("<d><fo id=\"folder:", listing);
            Assert.DoesNotContain("t=\"inside.txt\"", listing);
        }

        [Fact]
        public void CacheKeepsFoldersBetweenRunsAndTakesChangesAtShutdown()
        {
            string user = Session.NewUser();
            IMyDAOGogDataSync first = new GogDocSync();
            first.CacheBehavior(true);
            string status = "", result = "";
            first.Login(user, "secret", "", ref status);
            string id = Upload(first, "before.txt", "text");
            first.Shutdown();

            // Over a second passes between the first session's shutdown and the other session's
            // changes.
            Thread.Sleep(1100);
            IMyDAOGogDataSync other = Session.Login(user);
            other.RenameEntry("after.txt", id, "", ref result);
            Upload(other, "Q&A.txt", "text");

            IMyDAOGogDataSync second = new GogDocSync();
            second.CacheBehavior(true);
            second.Login(user, "secret", "", ref status);
            // The second run still shows the old title, because the changes are only taken in at
            // shutdown.
            Assert.Contains("t=\"before.txt\"", Root(second));
            second.Shutdown();

            IMyDAOGogDataSync third = new GogDocSync();
            third.CacheBehavior(true);
            third.Login(user, "secret", "", ref status);
            Assert.Contains("t=\"after.txt\"", Root(third));
            // HasTitle is used because the & in this title is escaped in the listing.
            Assert.True(Session.HasTitle(Root(third), "Q&A.txt"));

            third.ClearCache();
            // ClearCache must leave no *.img file in the app folder.
            Assert.Empty(Directory.GetFiles(Session.AppFolder, "*.img"));
        }

        [Fact]
        public void UploadTurnsAFileIntoADocumentAndChecksTheLocalFile()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string result = "";
            string id = Upload(sync, "letter.txt", "Dear reader");
            // A .txt upload becomes a document, shown by the "document:" id prefix.
            Assert.StartsWith("document:", id);
            Assert.Equal("Dear reader", Download(sync, id, "letter.txt"));

            sync.CopyDocumentToRemote(Path.Combine(Session.Root, "missing.txt"), "", ref result);
            Assert.Equal("<err>File not existing</err>", result);

            string locked = Session.LocalFile("locked.txt", "text");
            // FileShare.None holds the file so the upload cannot read it while the using block is
            // open.
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                sync.CopyDocumentToRemote(locked, "", ref result);
            Assert.StartsWith("<err>", result);

            sync.CopyDocumentToRemote(Session.LocalFile("empty.bin", ""), "", ref result);
            // An empty .bin still uploads, as a plain file rather than a document.
            Assert.StartsWith("file:", Session.Attr(result, "id"));
        }

        [Fact]
        public void UpdateSendsNewContentAndNeedsAnId()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string result = "";
            string id = Upload(sync, "notes.txt", "first");
            sync.UpdateDocument(Session.LocalFile("notes.txt", "second"), id, ref result);
            Assert.Equal(id, Session.Attr(result, "id"));
            Assert.Equal("second", Download(sync, id, "notes.txt"));

            // An empty id is refused with a fixed message.
            sync.UpdateDocument(Session.LocalFile("notes.txt", "third"), "", ref result);
            Assert.Equal("<err>Document Id missing</err>", result);
        }

        [Fact]
        public void DownloadToAnotherExtensionExportsThatFormat()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string id = Upload(sync, "page.html", "<html><body><h1>Big title</h1><p>Some <b>bold</b> words</p></body></html>");
            string text = Download(sync, id, "page.txt");
            Assert.Contains("Big title", text);
            Assert.Contains("Some bold words", text);
            // Exporting to txt drops all markup.
            Assert.DoesNotContain("<", text);

            // a format the document cannot be exported to: an error, and the local file is let go
            string path = Path.Combine(Path.GetDirectoryName(Session.LocalFile("x", "")), "page.ppt");
            string status = "";
            sync.CopyDocumentToLocal(path, id, ref status);
            Assert.Equal("<err>failed to open file " + path + "</err>", status);
            // The local file was created and then closed, so it can be read back, and it is empty.
            Assert.Equal("", File.ReadAllText(path));
        }

        [Fact]
        public void FoldersAreMadeInTheRootOrInAFolder()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string top = "", inner = "", listing = "";
            sync.CreateFolder("Top", "", ref top);
            Assert.StartsWith("<fo id=\"folder:", top);
            sync.CreateSubFolder("Inner", Session.Attr(top, "id"), ref inner);
            Assert.StartsWith("<fo id=\"folder:", inner);
            sync.GetFolder(Session.Attr(top, "id"), "/Top", ref listing);
            Assert.Contains(Session.Attr(inner, "id"), listing);

            // titles with the characters that XML escapes
            string name = "Q&A <\"1\">";
            sync.CreateFolder(name, "", ref top);
            sync.CreateSubFolder(name, Session.Attr(top, "id"), ref inner);
            sync.GetFolder(Session.Attr(top, "id"), "/Q&A", ref listing);
            foreach (string xml in new[] { top, inner, listing, Root(sync) })
                Assert.True(Session.HasTitle(xml, name), xml);
        }

        [Fact]
        public void EmptyDocumentsAndFilesAreMadeByTheirType()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string doc = "", file = "";
            sync.CreateDocument("plan.doc", "", ref doc);
            Assert.StartsWith("document:", Session.Attr(doc, "id"));
            sync.CreateFile("data.bin", "", ref file);
            Assert.StartsWith("file:", Session.Attr(file, "id"));
            string root = Root(sync);
            Assert.Contains("t=\"plan.doc\"", root);
            Assert.Contains("t=\"data.bin\"", root);
        }

        [Fact]
        public void DeleteRemovesAnEntryButNotTheRoot()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string result = "";
            string id = Upload(sync, "old.txt", "old");
            sync.DeleteEntry(id, ref result);
            Assert.Equal("<okay/>", result);
            Assert.DoesNotContain(id, Root(sync));

            // "folder:root" is the root's id and can never be deleted.
            sync.DeleteEntry("folder:root", ref result);
            Assert.Equal("<err>Cannot delete root folder</err>", result);
            sync.DeleteEntry("document:nothere", ref result);
            Assert.StartsWith("<err>", result);

            // with caching, a deleted folder leaves the cached listing
            IMyDAOGogDataSync cached = Session.Login(Session.NewUser(), true);
            string folder = "";
            cached.CreateFolder("Box", "", ref folder);
            cached.DeleteEntry(Session.Attr(folder, "id"), ref result);
            Assert.DoesNotContain(Session.Attr(folder, "id"), Root(cached));
        }

        [Fact]
        public void RenameChangesTheTitleAndNeedsAnId()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string result = "";
            string id = Upload(sync, "draft.txt", "text");
            sync.RenameEntry("final.txt", id, "", ref result);
            Assert.Equal(id, Session.Attr(result, "id"));
            Assert.Contains("t=\"final.txt\"", Root(sync));

            sync.RenameEntry("other.txt", "", "", ref result);
            Assert.Equal("<err>Document Id missing</err>", result);

            // with caching, the cached listing takes the new titles of a file and a folder
            IMyDAOGogDataSync cached = Session.Login(Session.NewUser(), true);
            string folder = "";
            cached.CreateFolder("Box", "", ref folder);
            cached.RenameEntry("Crate", Session.Attr(folder, "id"), "", ref result);
            cached.RenameEntry("final.txt", Upload(cached, "draft.txt", "text"), "", ref result);
            string root = Root(cached);
            Assert.Contains("t=\"Crate\"", root);
            Assert.Contains("t=\"final.txt\"", root);
        }

        [Fact]
        public void MoveGoesIntoAFolderAndBackToTheRoot()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string folder = "", result = "", listing = "";
            sync.CreateFolder("Box", "", ref folder);
            string folderId = Session.Attr(folder, "id");
            string id = Upload(sync, "item.txt", "text");

            // An empty source means the root.
            sync.MoveEntry(id, "", folderId, ref result);
            Assert.Equal(id, Session.Attr(result, "id"));
            Assert.DoesNotContain(id, Root(sync));
            sync.GetFolder(folderId, "/Box", ref listing);
            Assert.Contains(id, listing);

            // An empty target moves the entry back to the root.
            sync.MoveEntry(id, folderId, "", ref result);
            Assert.Contains(id, Root(sync));
            sync.GetFolder(folderId, "/Box", ref listing);
            Assert.DoesNotContain(id, listing);

            sync.MoveEntry("", folderId, "", ref result);
            Assert.Equal("<err>Source Id missing</err>", result);
        }

        [Fact]
        public void LastServerErrorTellsWhyAnIdWasRefused()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string result = "", message = "", code = "";
            sync.RenameEntry("name.txt", "document:nothere", "", ref result);
            Assert.StartsWith("<err>", result);
            sync.GetLastServerError(ref message, ref code);
            // The code is the server's error name and the message names the refused id.
            Assert.Equal("ResourceNotFoundException", code);
            Assert.Contains("document:nothere", message);
        }

        [Fact]
        public void TranslateOpensTheTranslatePageOfTheDocument()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string result = "";
            string id = Upload(sync, "story.txt", "Once upon a time");
            sync.TranslateDocument("", id, "", "de", ref result);
            Assert.Equal("<okay/>", result);
            // The URL carries the id without its "document:" prefix, and the title gets _DE before
            // its extension.
            string expected = "/translate?id=" + id.Substring("document:".Length) + "&title=story_DE.txt&lang=de";
            Assert.Contains(expected, Session.Opened(expected));

            // a title without an extension
            sync.RenameEntry("story", id, "", ref result);
            sync.TranslateDocument("", id, "", "de", ref result);
            Assert.Equal("<okay/>", result);
            Assert.Contains("&title=story_DE&", Session.Opened("&title=story_DE&"));
        }

        [Fact]
        public void TranslateUploadStoresATranslationOfConvertibleFilesOnly()
        {
            IMyDAOGogDataSync sync = new GogDocSync();
            sync.CacheBehavior(true);
            string english = "Thank you for your patience. The house is big.";
            string status = "", folder = "", result = "", listing = "";
            sync.Login(Session.NewUser(), "secret", "", ref status);
            sync.CreateFolder("Box", "", ref folder);
            string folderId = Session.Attr(folder, "id");
            Upload(sync, "story.txt", english, folderId);
            // The folder is listed once before translating and again after, and the second listing
            // must show the new entry.
            sync.GetFolder(folderId, "/Box", ref listing);

            sync.TranslateDocumentV3(Session.LocalFile("story.txt", english), folderId, "es", ref result);
            Assert.Equal("<okay/>", result);
            sync.GetFolder(folderId, "/Box", ref listing);
            Assert.Contains("t=\"story_ES.txt\"", listing);
            // The regex relies on the id attribute standing right before the title in the listing.
            string id = Regex.Match(listing, "id=\"([^\"]*)\" t=\"story_ES.txt\"").Groups[1].Value;
            // The Spanish text of "The house is big" must contain "casa".
            Assert.Contains("casa", Download(sync, id, "story.txt"));

            // Translating the same text into German must report an error.
            sync.TranslateDocumentV3(Session.LocalFile("story.txt", english), folderId, "de", ref result);
            Assert.StartsWith("<err>", result);
            sync.TranslateDocumentV3(Session.LocalFile("story.bin", "data"), "", "fr", ref result);
            // A .bin file is not convertible, so it gets this fixed message.
            Assert.Equal("<err>Arbitrary will not be supported</err>", result);
        }
    
        [Fact]
        public void TextIsReadFromAnImageIntoADocumentButNotFromText()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string result = "";
            string path = Path.Combine(Path.GetDirectoryName(Session.LocalFile("x", "")), "scan.png");
            // The text is drawn large and black on white, so it can be read back from the image.
            using (Bitmap image = new Bitmap(700, 120))
            using (Graphics g = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericSansSerif, 36))
            {
                g.Clear(Color.White);
                g.DrawString("HELLO PRINTED WORLD", font, Brushes.Black, 10, 30);
                image.Save(path, ImageFormat.Png);
            }
            sync.ExtractTextFromDocument(path, "", ref result);
            Assert.Equal("<okay/>", result);
            // The text lands in the root as a document named after the image with "_as_text.doc".
            string id = Regex.Match(Root(sync), "id=\"([^\"]*)\" t=\"scan_as_text.doc\"").Groups[1].Value;
            Assert.Contains("HELLO PRINTED WORLD", Download(sync, id, "scan.txt"));

            sync.ExtractTextFromDocument(Session.LocalFile("plain.txt", "text"), "", ref result);
            // A text file is refused; only images are read.
            Assert.Equal("<err>File Type is not supported</err>", result);
        }
    }
}
