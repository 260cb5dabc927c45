/*
 * Decides, from a file extension alone, whether the Documents List service converts that format,
 * and if so gives the export DownloadType, the MIME type and a kind category for the upload.
 * MimeType reuses that mapping and falls back on a table of formats that are not converted.
 * Extensions are expected with their leading dot.
 */
using System.Collections.Generic;
using Google.Documents;
using Google.GData.Client;

namespace dao4syncgdoc
{
    /// <summary>
    /// Maps file extensions to the formats the Documents List service converts, and to MIME types.
    /// Extensions are compared without case.
    /// </summary>
    internal static class MimeHelper
    {
        private const string KIND_SCHEME = "http://schemas.google.com/g/2005#kind";
        private const string KIND_TERM = "http://schemas.google.com/docs/2007#";

        /// <summary>
        /// Only MimeType consults this table, never MapDocumentType, so these types are never
        /// reported as convertible; the keys are lower case because the lookup lowers the extension
        /// first.
        /// </summary>
        private static readonly Dictionary<string, string> otherTypes = new Dictionary<string, string>
        {
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" },
            { ".gif", "image/gif" }, { ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" },
            { ".mp3", "audio/mpeg" }, { ".wav", "audio/x-wav" }, { ".ogg", "audio/ogg" },
            { ".zip", "application/zip" }, { ".gz", "application/x-gzip" }, { ".rar", "application/x-rar-compressed" },
            { ".7z", "application/x-7z-compressed" }
        };

        /// <summary>
        /// True for the formats the service converts: sets the export type of the extension, its
        /// MIME type and the kind category. False for other extensions.
        /// </summary>
        public static bool MapDocumentType(string extension, ref Document.DownloadType type, ref string mime, ref AtomCategory category)
        {
            // Every case below that does not set its own kind is a text document.
            string kind = "document";
            // A null extension throws here; one without its dot, such as docx, matches no case and
            // yields false.
            switch (extension.ToLowerInvariant())
            {
                case ".doc": type = Document.DownloadType.doc; mime = "application/msword"; break;
                case ".docx": type = Document.DownloadType.docx; mime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"; break;
                case ".odt": type = Document.DownloadType.odt; mime = "application/vnd.oasis.opendocument.text"; break;
                case ".rtf": type = Document.DownloadType.rtf; mime = "application/rtf"; break;
                case ".txt": type = Document.DownloadType.txt; mime = "text/plain"; break;
                case ".htm":
                case ".html": type = Document.DownloadType.html; mime = "text/html"; break;
                case ".xls": kind = "spreadsheet"; type = Document.DownloadType.xls; mime = "application/vnd.ms-excel"; break;
                // Both .xls and .xlsx map to DownloadType.xls and differ only in MIME type, just
                // as .ppt and .pptx both map to ppt.
                case ".xlsx": kind = "spreadsheet"; type = Document.DownloadType.xls; mime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
                case ".ods": kind = "spreadsheet"; type = Document.DownloadType.ods; mime = "application/vnd.oasis.opendocument.spreadsheet"; break;
                case ".csv": kind = "spreadsheet"; type = Document.DownloadType.csv; mime = "text/csv"; break;
                case ".tsv":
                case ".tab": kind = "spreadsheet"; type = Document.DownloadType.tsv; mime = "text/tab-separated-values"; break;
                case ".ppt":
                case ".pps": kind = "presentation"; type = Document.DownloadType.ppt; mime = "application/vnd.ms-powerpoint"; break;
                case ".pptx": kind = "presentation"; type = Document.DownloadType.ppt; mime = "application/vnd.openxmlformats-officedocument.presentationml.presentation"; break;
                case ".pdf": kind = "pdf"; type = Document.DownloadType.pdf; mime = "application/pdf"; break;
                // On false the ref arguments keep whatever the caller passed in, and no category
                // is built.
                default: return false;
            }
            // The term is KIND_TERM with the kind appended, so .csv gives a term ending in
            // #spreadsheet and the label spreadsheet.
            category = new AtomCategory(KIND_TERM + kind, new AtomUri(KIND_SCHEME));
            category.Label = kind;
            return true;
        }

        /// <summary>
        /// The MIME type of a known extension, else null.
        /// </summary>
        public static string MimeType(string extension)
        {
            // These locals exist only because ref arguments must be assigned before the call; only
            // mime is read back.
            Document.DownloadType type = new Document.DownloadType();
            string mime = null;
            AtomCategory category = null;
            if (MapDocumentType(extension, ref type, ref mime, ref category))
                return mime;
            string other;
            // For example, .PNG is not convertible, so it is lowered to .png and gives image/png;
            // .exe is in neither mapping and gives null.
            return otherTypes.TryGetValue(extension.ToLowerInvariant(), out other) ? other : null;
        }
    }
}
