using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// A ledger of a build folder: what version this is, which never-auto-adopt protocol
    /// it speaks, where the live server sits, and the SHA-256 of every file that ships.
    ///
    /// Two halves, exactly like the handshake's two halves: this one decides, the .ps1 only moves
    /// bytes.
    ///
    /// The manifest lists everything EXCEPT itself — a file cannot truthfully name its own hash —
    /// and the .ps1 writes it last, so a partially-verified folder always fails at the ledger.
    /// </summary>
    [Serializable]
    public class ReleaseManifest
    {
        public const string FileName = "manifest.json";

        /// <summary>The launcher is replaced by hand between deploys, outside the ledger.</summary>
        public const string LauncherExe = "Zombie Game.exe";

        public string game;
        public string version;
        public int protocol;
        public Server server;
        public string notes;
        /// <summary>URL the .ps1 derived the <see cref="Server"/> from — provenance, not shipped.</summary>
        public string @base;
        public List<Entry> files = new List<Entry>();

        [Serializable]
        public class Entry
        {
            public string path;
            public string sha256;
            public long size;
        }

        [Serializable]
        public class Server
        {
            public string host;
            public int port;
            public int protocol;
        }

        /// <summary>
        /// "Except itself" extends to the launcher, the update page, and .bat/.zip/.log files a
        /// human leaves in the folder, plus Unity's Burst debug folder. A ".txt" is NOT on this list.
        /// </summary>
        public static bool Ships(string relativePath)
        {
            // Backslashes are normalised first, so Windows and forward-slash paths filter alike.
            string rel = relativePath.Replace('\\', '/');
            string file = Path.GetFileName(rel);
            if (string.Equals(file, LauncherExe, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(file, FileName, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(file, "index.html", StringComparison.OrdinalIgnoreCase)) return false;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                // The extension check ignores case.
                case ".bat": case ".zip": case ".log": return false;
            }
            // Unity's Burst debug information never ships.
            foreach (string part in rel.Split('/'))
                if (part.EndsWith("_BurstDebugInformation_DoNotShip", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>Walks a folder and hashes everything that ships.</summary>
        public static ReleaseManifest Build(string folder, string gameVersion, int protocolVersion,
                                            string releaseNotes, string baseUrl, Server liveServer)
        {
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
            var m = new ReleaseManifest
            {
                game = GameConfig.VisibleName,
                version = gameVersion,
                protocol = protocolVersion,
                server = liveServer,
                notes = releaseNotes ?? "",
                @base = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/",
            };
            string root = Path.GetFullPath(folder).TrimEnd('\\', '/');
            var found = new List<string>();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // Relative paths use forward slashes whatever the host OS, so the ledger reads the
                // same on every platform.
                string rel = file.Substring(root.Length + 1).Replace('\\', '/');
                if (Ships(rel)) found.Add(rel);
            }
            // Ordinal, not culture-ambiguous: the bytes are the same wherever this runs.
            found.Sort(StringComparer.Ordinal);
            foreach (string rel in found)
            {
                string full = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
                m.files.Add(new Entry { path = rel, sha256 = Sha256(full), size = new FileInfo(full).Length });
            }
            return m;
        }

        /// <summary>
        /// Every way a folder disagrees with its own manifest. An empty list is THE statement the
        /// roundtrip suite and the web's setup check both need; "seems fine" is not one of them.
        /// </summary>
        public List<string> Verify(string folder)
        {
            var bad = new List<string>();
            // An empty ledger fails rather than passing, since it would otherwise vouch for any
            // folder.
            if (files == null || files.Count == 0) { bad.Add("manifest lists no files"); return bad; }
            foreach (var e in files)
            {
                string full = Path.Combine(folder, e.path.Replace('/', Path.DirectorySeparatorChar));
                // Only listed files are checked; extra files in the folder are not reported.
                if (!File.Exists(full)) { bad.Add("missing: " + e.path); continue; }
                long size = new FileInfo(full).Length;
                // A size mismatch skips hashing, which is cheaper and already enough to fail.
                if (size != e.size) { bad.Add($"size: {e.path} is {size} B, manifest says {e.size}"); continue; }
                string hash = Sha256(full);
                // Only the first 12 hex digits of each hash are shown in the message.
                if (hash != e.sha256) bad.Add("hash: " + e.path + " is " + hash.Substring(0, 12) +
                                              "…, manifest says " + e.sha256.Substring(0, 12) + "…");
            }
            return bad;
        }

        public long TotalBytes
        {
            get { long n = 0; foreach (var e in files) n += e.size; return n; }
        }

        public string ToJson() => JsonUtility.ToJson(this, true);

        public static ReleaseManifest FromJson(string json)
        {
            var m = JsonUtility.FromJson<ReleaseManifest>(json);
            // A missing version is taken to mean the text is not a manifest, even if it is valid
            // JSON.
            if (m == null || string.IsNullOrEmpty(m.version)) throw new FormatException("not a release manifest");
            return m;
        }

        public static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                // Lowercase hex, 64 characters, which is the form Verify compares against.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
