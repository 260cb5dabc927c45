using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dao4syncgdoc.Tests
{
    /// <summary>
    /// Lays out what the installed host has (its two folders, with empty.txt) under a temp folder,
    /// keeps the Documents List stand-in's accounts there too, and signs in a new account per test.
    /// </summary>
    internal static class Session
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "gogdocsync-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>Where the desktop opener stand-in (stubs/xdg-open, first on PATH) logs.</summary>
        public static readonly string OpenerLog = Path.Combine(Root, "opened.log");
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>The host's folder under AppData, where the cache images go.</summary>
        public static readonly string AppFolder;

        static Session()
        {
            Environment.SetEnvironmentVariable("AppData", Path.Combine(Root, "roaming"));
            Environment.SetEnvironmentVariable("LocalAppData", Path.Combine(Root, "local"));
            Environment.SetEnvironmentVariable("GDOCS_STORE", Path.Combine(Root, "store"));
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", OpenerLog);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            GogDocSync sync = new GogDocSync();
            AppFolder = HostFolder(sync, "APP_TEMP_DIR");
            Directory.CreateDirectory(AppFolder);
            string local = HostFolder(sync, "LOCAL_APP_TEMP_DIR");
            Directory.CreateDirectory(local);
            File.WriteAllText(local + "empty.txt", "");
        }

        /// <summary>A folder of the host's as GogDocSync names it in a private field, expanded.</summary>
        private static string HostFolder(GogDocSync sync, string field)
        {
            FieldInfo name = typeof(GogDocSync).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            return Environment.ExpandEnvironmentVariables((string)name.GetValue(sync));
        }

        private static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "tests", "Tests.csproj")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public static string NewUser()
        {
            return "user" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
        }

        public static IMyDAOGogDataSync Login(string user, bool caching = false)
        {
            IMyDAOGogDataSync sync = new GogDocSync();
            sync.CacheBehavior(caching);
            string status = "";
            sync.Login(user, "secret", "", ref status);
            Assert.Equal("<okay/>", status);
            return sync;
        }

        public static IMyDAOGogDataSync Login()
        {
            return Login(NewUser());
        }

        /// <summary>A file of the given name and text in a folder of its own.</summary>
        public static string LocalFile(string name, string text)
        {
            string dir = Path.Combine(Root, "files", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>What the desktop opener was asked to open, once it holds the text (it runs apart).</summary>
        public static string Opened(string text)
        {
            for (int i = 0; i < 100 && !(File.Exists(OpenerLog) && File.ReadAllText(OpenerLog).Contains(text)); i++)
                System.Threading.Thread.Sleep(100);
            return File.Exists(OpenerLog) ? File.ReadAllText(OpenerLog) : "";
        }

        /// <summary>True when a result string is well-formed XML and an element in it has this title.</summary>
        public static bool HasTitle(string xml, string title)
        {
            return XElement.Parse(xml).DescendantsAndSelf().Any(e => (string)e.Attribute("t") == title);
        }

        /// <summary>The value of an attribute of the first element in a result string.</summary>
        public static string Attr(string xml, string name)
        {
            Match m = Regex.Match(xml, "\\b" + name + "=\"([^\"]*)\"");
            Assert.True(m.Success, name + " missing in " + xml);
            return m.Groups[1].Value;
        }
    }
}
