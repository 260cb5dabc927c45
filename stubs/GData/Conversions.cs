// The Documents List service converted on its side; the stand-in does it with LibreOffice
// (exports into another format), tesseract (OCR, with pdftoppm for a PDF's pages) and apertium
// (translations from English, with pdftotext for a PDF).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Google.GData.Client
{
    internal static class Conversions
    {
        private static readonly Dictionary<string, string> extensions = new Dictionary<string, string>
        {
            { "text/plain", "txt" }, { "text/html", "html" }, { "application/msword", "doc" }, { "application/rtf", "rtf" },
            { "application/vnd.oasis.opendocument.text", "odt" },
            { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "docx" },
            { "text/csv", "csv" }, { "text/tab-separated-values", "tsv" }, { "application/vnd.ms-excel", "xls" },
            { "application/vnd.oasis.opendocument.spreadsheet", "ods" },
            { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "xlsx" },
            { "application/vnd.ms-powerpoint", "ppt" },
            { "application/vnd.openxmlformats-officedocument.presentationml.presentation", "pptx" },
            { "application/pdf", "pdf" }
        };

        /// <summary>The format apertium translates each format in: its own, or one it is made into first.</summary>
        private static readonly Dictionary<string, string> translatedAs = new Dictionary<string, string>
        {
            { "txt", "txt" }, { "html", "html" }, { "rtf", "rtf" }, { "odt", "odt" }, { "docx", "docx" }, { "doc", "docx" },
            { "xlsx", "xlsx" }, { "xls", "xlsx" }, { "ods", "xlsx" }, { "csv", "xlsx" }, { "tsv", "xlsx" },
            { "pptx", "pptx" }, { "ppt", "pptx" }, { "pdf", "txt" }
        };

        /// <summary>The content in the asked format: as stored when it is that format already.</summary>
        public static byte[] Export(byte[] content, string contentType, string format)
        {
            string extension;
            if (string.IsNullOrEmpty(format) || content.Length == 0
                || !extensions.TryGetValue(contentType, out extension) || extension == format)
                return content;
            string work = NewFolder();
            try
            {
                File.WriteAllBytes(Path.Combine(work, "source." + extension), content);
                string filter = format == "txt" ? "txt:Text (encoded):UTF8" : format;
                Run("soffice", "-env:UserInstallation=file://" + Path.Combine(Path.GetTempPath(), "gdocs-soffice")
                    + " --headless --convert-to \"" + filter + "\" source." + extension, work);
                string result = Path.Combine(work, "source." + format);
                if (!File.Exists(result))
                    throw new GDataRequestException(400, "ExportFailed", "Cannot export " + contentType + " as " + format);
                return File.ReadAllBytes(result);
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        /// <summary>The text read from an image, or from each page of a PDF.</summary>
        public static string Ocr(byte[] content, string contentType)
        {
            string work = NewFolder();
            try
            {
                string source = Path.Combine(work, contentType == "application/pdf" ? "source.pdf" : "source.img");
                File.WriteAllBytes(source, content);
                List<string> images = new List<string> { source };
                if (contentType == "application/pdf")
                {
                    Run("pdftoppm", "-r 300 -png source.pdf page", work);
                    images = Directory.GetFiles(work, "page*.png").OrderBy(f => f).ToList();
                }
                StringBuilder text = new StringBuilder();
                foreach (string image in images)
                    text.Append(Run("tesseract", "\"" + image + "\" stdout -l eng", work));
                return text.ToString();
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// The content translated from English into the language (two letters, or its three-letter
        /// ISO code) by the apertium mode that has it; contentType becomes the format translated.
        /// </summary>
        public static byte[] Translate(byte[] content, ref string contentType, string language)
        {
            CultureInfo culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.Name == language);
            string[] names = { language, culture == null ? language : culture.ThreeLetterISOLanguageName };
            string work = NewFolder();
            try
            {
                // Only a mode from English is chosen, so the source is always taken as English.
                // The service also accepted a source language.
                string mode = Run("apertium", "-l", work).Split('\n').Select(m => m.Trim().Split('-'))
                    .Where(m => m.Length == 2 && (m[0] == "en" || m[0] == "eng") && names.Contains(m[1]))
                    .Select(m => m[0] + "-" + m[1]).FirstOrDefault();
                string extension;
                if (mode == null || !extensions.TryGetValue(contentType, out extension))
                    throw new GDataRequestException(400, "InvalidTargetLanguage", "Cannot translate " + contentType + " into " + language);
                string format = translatedAs[extension];
                if (extension == "pdf")
                {
                    File.WriteAllBytes(Path.Combine(work, "source.pdf"), content);
                    Run("pdftotext", "-enc UTF-8 source.pdf source.txt", work);
                }
                else
                    File.WriteAllBytes(Path.Combine(work, "source." + format), Export(content, contentType, format));
                Run("apertium", "-f " + format + " " + mode + " source." + format + " result." + format, work);
                contentType = extensions.First(p => p.Value == format).Key;
                return File.ReadAllBytes(Path.Combine(work, "result." + format));
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        private static string NewFolder()
        {
            string work = Path.Combine(Path.GetTempPath(), "gdocs-convert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            return work;
        }

        private static string Run(string program, string arguments, string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new GDataRequestException(500, "ConversionFailed", program + " exited with " + process.ExitCode);
                return output;
            }
        }
    }
}
