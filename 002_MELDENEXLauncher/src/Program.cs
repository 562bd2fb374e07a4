/*
 * Starts a Windows Forms launcher and reads its command-line options and a JSON update manifest.
 * Main sets the allowed TLS versions, builds Options from the arguments, runs LauncherForm with
 * them and returns the form's exit code. Any exception escaping that path is appended to
 * launcher.log beside the executable, shown in a message box, and turned into exit code 1.
 * Manifest.Parse turns manifest JSON into typed fields and a file list, and rejects manifests
 * without a version, files or base URL. TryLoad reads a manifest from disk and gives null instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MELDENEX.Launcher
{
    internal static class Program
    {
        public const string ManifestUrl = "https://launcher.example/manifest.json";
        public const string GameName = "Zombie Game";
        public const string GameExe = "ZombieGame.exe";
        public const int ManifestTimeoutMs = 5000;

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Set before any request is made, so HTTPS connections opened later in the process
                // can use TLS 1.0 through 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                Options opt = new Options(args);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                LauncherForm form = new LauncherForm(opt);
                Application.Run(form);
                return form.ExitCode;
            }
            catch (Exception ex)
            {
                // The inner empty catch stops a failed log write from hiding the original error,
                // so the message box still appears.
                try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log"), DateTime.Now + " UNHANDLED " + ex + "\r\n"); } catch { }
                MessageBox.Show(ex.Message, GameName + " launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    internal class Options
    {
        public string ManifestUrl = Program.ManifestUrl;
        public readonly Queue<string> Answers = new Queue<string>();
        public readonly List<string> GameArgs = new List<string>();

        /// <summary>
        /// Walks the arguments once. "-manifest" takes the next argument as the URL. "-answer"
        /// takes the next argument as a comma list, and each part is trimmed, lowercased and
        /// queued, with empty parts dropped. For example, {"-answer","Yes,,No","-w"} gives Answers
        /// [yes, no] and GameArgs [-w]. Anything else goes to GameArgs, including a trailing
        /// "-manifest" or "-answer" that has no value.
        /// </summary>
        public Options(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "-manifest" && i + 1 < args.Length) ManifestUrl = args[++i];
                else if (a == "-answer" && i + 1 < args.Length)
                {
                    foreach (string part in args[++i].Split(','))
                    {
                        if (part.Trim().Length > 0) Answers.Enqueue(part.Trim().ToLowerInvariant());
                    }
                }
                else GameArgs.Add(a);
            }
        }
    }

    internal class ManifestFile
    {
        public string Path;
        public string Sha256;
        public long Size;
    }

    internal class Manifest
    {
        public string Json;
        public string Game = "";
        public string Version = "";
        public int Protocol;
        public string ServerHost = "";
        public int ServerPort;
        public int ServerProtocol;
        public string Notes = "";
        public string Base = "";
        public readonly List<ManifestFile> Files = new List<ManifestFile>();

        /// <summary>
        /// Missing keys read as "" or 0 through the Str, Int and Long helpers, so only version,
        /// files and base are enforced.
        /// </summary>
        public static Manifest Parse(string json)
        {
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) throw new Exception("manifest is not a JSON object");
            Manifest m = new Manifest();
            m.Json = json;
            m.Game = Str(root, "game");
            m.Version = Str(root, "version");
            m.Protocol = Int(root, "protocol");
            m.Notes = Str(root, "notes");
            m.Base = Str(root, "base");
            var server = Get(root, "server") as Dictionary<string, object>;
            if (server != null)
            {
                m.ServerHost = Str(server, "host");
                m.ServerPort = Int(server, "port");
                m.ServerProtocol = Int(server, "protocol");
            }
            var files = Get(root, "files") as object[];
            if (files != null)
            {
                foreach (object o in files)
                {
                    var f = o as Dictionary<string, object>;
                    // Entries in "files" that are not JSON objects are skipped without error.
                    if (f == null) continue;
                    ManifestFile mf = new ManifestFile();
                    mf.Path = Str(f, "path").Replace('\\', '/');
                    mf.Sha256 = Str(f, "sha256").ToLowerInvariant();
                    mf.Size = Long(f, "size");
                    // Backslashes are turned into slashes first, so "..\x" and "\x" are caught as
                    // well. One bad entry fails the whole manifest.
                    if (mf.Path.Length == 0 || mf.Path.Contains("..") || mf.Path.StartsWith("/")) throw new Exception("manifest lists a bad path: " + mf.Path);
                    m.Files.Add(mf);
                }
            }
            if (m.Version.Length == 0) throw new Exception("manifest has no version");
            if (m.Files.Count == 0) throw new Exception("manifest lists no files");
            if (m.Base.Length == 0) throw new Exception("manifest has no base URL");
            if (!m.Base.EndsWith("/")) m.Base += "/";
            return m;
        }

        public static Manifest TryLoad(string path)
        {
            // A missing file and unreadable or invalid JSON both give null, so callers cannot tell
            // these cases apart.
            try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }
            catch { return null; }
        }

        private static object Get(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v : null; }
        private static string Str(Dictionary<string, object> d, string k) { object v = Get(d, k); return v == null ? "" : v.ToString(); }
        /// <summary>
        /// Convert throws on non-numeric strings or out-of-range values. In Parse that exception
        /// reaches the caller, while TryLoad turns it into null.
        /// </summary>
        private static int Int(Dictionary<string, object> d, string k) { object v = Get(d, k); return v == null ? 0 : Convert.ToInt32(v); }
        private static long Long(Dictionary<string, object> d, string k) { object v = Get(d, k); return v == null ? 0 : Convert.ToInt64(v); }
    }
}
