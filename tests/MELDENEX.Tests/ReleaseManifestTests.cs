/*
 * Covers the release manifest: which files Build lists from a folder, what Verify reports after
 * changes, and whether Manifest.Parse reads back every field ToJson writes. The constructor fills
 * a unique temp folder with two shipped files and several decoys, and Dispose deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using MELDENEX.Launcher;
using Xunit;

namespace MELDENEX.Tests
{
    // The release ledger over a folder the test makes: what ships, what Verify reports, and that the
    // launcher reads the JSON it writes.
    public class ReleaseManifestTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance gives every test its own folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "release-" + Guid.NewGuid().ToString("N"));

        public ReleaseManifestTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "Data"));
            Directory.CreateDirectory(Path.Combine(_dir, "Game_BurstDebugInformation_DoNotShip"));
            File.WriteAllBytes(Path.Combine(_dir, "ZombieGame.exe"), new byte[] { 1, 2, 3, 4 });
            File.WriteAllText(Path.Combine(_dir, "Data", "readme.txt"), "hello");
            // Decoys Build must leave out: the exe whose name has a space, manifest.json, an html
            // page, an upper-case .BAT, a zip, a log and a file in the DoNotShip folder.
            foreach (string f in new[] { "Zombie Game.exe", "manifest.json", "index.html", "deploy.BAT", "old.zip", "run.log", "Game_BurstDebugInformation_DoNotShip/x.pdb" })
                File.WriteAllText(Path.Combine(_dir, f), "not shipped");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// The base URL has no trailing slash here; the parse test reads it back with one.
        /// </summary>
        ReleaseManifest Build() => ReleaseManifest.Build(_dir, "0.2.0", 3, "notes", "http://127.0.0.1:8000",
            new ReleaseManifest.Server { host = "127.0.0.1", port = 7777, protocol = 3 });

        [Fact]
        public void BuildThenVerifyReportsAChangedByteAndAMissingFile()
        {
            var m = ReleaseManifest.FromJson(Build().ToJson());
            // Paths use '/' and come in this order, with only the two real files listed.
            Assert.Equal(new[] { "Data/readme.txt", "ZombieGame.exe" }, m.files.Select(e => e.path));
            Assert.Empty(m.Verify(_dir));

            File.WriteAllBytes(Path.Combine(_dir, "ZombieGame.exe"), new byte[] { 1, 2, 9, 4 });
            File.Delete(Path.Combine(_dir, "Data", "readme.txt"));
            var bad = m.Verify(_dir);
            Assert.Equal(2, bad.Count);
            // The missing file is reported before the hash mismatch, and the mismatch message goes
            // on past the prefix checked here.
            Assert.Equal("missing: Data/readme.txt", bad[0]);
            Assert.StartsWith("hash: ZombieGame.exe is ", bad[1]);
        }

        [Fact]
        public void TheLauncherReadsWhatToJsonWrites()
        {
            var m = Build();
            var read = Manifest.Parse(m.ToJson());
            Assert.Equal(("0.2.0", 3, "http://127.0.0.1:8000/", "notes"), (read.Version, read.Protocol, read.Base, read.Notes));
            Assert.Equal(("127.0.0.1", 7777, 3), (read.ServerHost, read.ServerPort, read.ServerProtocol));
            Assert.Equal(m.files.Select(e => (e.path, e.sha256, e.size)), read.Files.Select(f => (f.Path, f.Sha256, f.Size)));
        }
    }
}
