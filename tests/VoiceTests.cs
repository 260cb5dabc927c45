using System;
using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using Xunit;

namespace dao4syncgdoc.Tests
{
    /// <summary>Starts the speech endpoint stand-in (stubs/Tts) and makes it the http_proxy of web requests.</summary>
    public sealed class TtsServer : IDisposable
    {
        private readonly Process server;

        public TtsServer()
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(Session.RepoRoot, "stubs", "Tts", "tts_server.py") + "\" 0");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            server = Process.Start(info);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    public class VoiceTests : IClassFixture<TtsServer>
    {
        private static string Upload(IMyDAOGogDataSync sync, string name, string text)
        {
            string result = "";
            sync.CopyDocumentToRemote(Session.LocalFile(name, text), "", ref result);
            return Session.Attr(result, "id");
        }

        [Fact]
        public void ADocumentIsSpokenIntoAnMp3AndOnlyDocumentsAre()
        {
            IMyDAOGogDataSync sync = Session.Login();
            string folder = Path.GetDirectoryName(Session.LocalFile("x", ""));
            string result = "";
            string docId = Upload(sync, "speech.txt", "The quick brown fox jumps over the lazy dog. "
                + "It is a sentence that uses every letter of the alphabet. Typists have used it for a long time.");
            sync.ExtractVoiceFromDocument(docId, folder, "en", ref result);
            Assert.Equal("<okay/>", result);
            int frames = 0;
            using (Mp3FileReader reader = new Mp3FileReader(Path.Combine(folder, "speech.mp3")))
            {
                while (reader.ReadNextFrame() != null)
                    frames++;
            }
            Assert.True(frames > 0);
            Assert.Contains("speech.mp3", Session.Opened("speech.mp3"));

            // a title without an extension
            sync.RenameEntry("notes", docId, "", ref result);
            sync.ExtractVoiceFromDocument(docId, folder, "en", ref result);
            Assert.Equal("<okay/>", result);
            Assert.True(File.Exists(Path.Combine(folder, "notes.mp3")));

            string id = Upload(sync, "speech.bin", "data");
            Assert.StartsWith("file:", id);
            sync.ExtractVoiceFromDocument(id, folder, "en", ref result);
            Assert.Equal("<err>Only documents will be supported, please try to extract the text first</err>", result);
        }
    }
}
