/*
 * Tests installing chunked packages through an OafServer on a local socket that serves segments
 * from a cdn folder. The constructor sets the install folder, package key and socket variables,
 * starts the server and builds one connector shared by the progress updater, cancellation handler
 * and chunk fetcher; Dispose destroys the connector, stops the server and restores the variables.
 * Packages are made from seeded random bytes with ChunkedPackager, and the server's request log
 * shows how many segments an install asked for, which tells which chunks were reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Daybreak.Core;
using Daybreak.Library;
using Daybreak.Library.Models;
using Daybreak.SELDEREXLibraryService;
using Daybreak.SELDEREXLibraryService.IPC;
using Daybreak.SELDEREXLibraryService.Libraries;
using Daybreak.Stubs.Oaf;
using Daybreak.Stubs.Store;
using Newtonsoft.Json.Linq;
using Xunit;
using Files = System.Collections.Generic.Dictionary<string, byte[]>;

namespace Daybreak.Tests
{
    /// <summary>
    /// Kept out of parallel runs with the other Environment tests, as it sets process-wide
    /// variables.
    /// </summary>
    [Collection("Environment")]
    public class ChunkedTests : IClassFixture<ChunkedTests.KeyFolder>, IDisposable
    {
        /// <summary>
        /// Shared by every test of this class, so the key pair the signer makes on first use is
        /// reused instead of remade per test, and deleted once the class is done.
        /// </summary>
        public class KeyFolder : IDisposable
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "chunked-key-" + Guid.NewGuid().ToString("N"));

            public void Dispose()
            {
                if (Directory.Exists(Dir))
                    Directory.Delete(Dir, true);
            }
        }

        /// <summary>
        /// A downloader that never raises its events: asking it for chunks only runs the given
        /// action, so the install can end only through a pushed cancellation or a dropped
        /// connection.
        /// </summary>
        private class Interrupting : IChunkDownloader
        {
            private readonly Action _interrupt;
            public Interrupting(Action interrupt) => _interrupt = interrupt;
            public event EventHandler<DownloadedChunkEventArgs> DownloadedChunk;
            public event EventHandler ErrorDownloadingChunk;
            public void RequestChunks(string name, Dictionary<string, Dictionary<string, List<ulong>>> map, ulong size) => _interrupt();
        }

        /// <summary>
        /// _previous and the constructor's values line up with these names by index.
        /// </summary>
        private static readonly string[] Variables = { "DAYBREAK_INSTALL_DIR", "DAYBREAK_PACKAGE_KEY", "OAF_IPC_SOCKET" };
        private readonly string[] _previous = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "chunked-" + Guid.NewGuid().ToString("N"));
        private readonly OafServer _server;
        private readonly LibrarianOafConnector _connector;
        private readonly ChunkedProgressUpdater _updater;
        private readonly OafCancellationHandler _handler;
        private readonly OafChunkFetcher _fetcher;
        private readonly Library.Library _library;
        private readonly LibraryController _controller;

        public ChunkedTests(KeyFolder keys)
        {
            // Install folder, key file in the shared key folder, and the socket the server listens
            // on.
            var values = new[] { Path.Combine(_root, "install"), Path.Combine(keys.Dir, "key.xml"), Path.Combine(_root, "oaf.sock") };
            for (var i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], values[i]);
            Directory.CreateDirectory(Path.Combine(_root, "cdn"));
            // The server gets the socket, the cdn folder the packager writes into, and a downloads
            // folder.
            _server = new OafServer(values[2], Path.Combine(_root, "cdn"), Path.Combine(_root, "downloads"));
            _server.Start();
            // One connector backs the updater, the cancellation handler and the fetcher.
            _connector = new LibrarianOafConnector();
            _updater = new ChunkedProgressUpdater(_connector);
            _handler = new OafCancellationHandler(_connector);
            _fetcher = new OafChunkFetcher(_connector);
            _library = new Library.Library(LibraryModel.CreateLibrary(null, Path.Combine(_root, "library")));
            _controller = new LibraryController(_library);
        }

        public void Dispose()
        {
            _connector.Destroy();
            _server.Stop();
            for (var i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], _previous[i]);
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Same seed, same bytes: App(1) called twice gives equal content, so expected files can be
        /// rebuilt for comparing.
        /// </summary>
        private static byte[] Bytes(int seed, int size)
        {
            var bytes = new byte[size];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// At 4096-byte segments app.exe (3000 bytes) is one segment, a.bin (13288) four ending in
        /// 1000 bytes, and b.bin (9000) three ending in 808.
        /// </summary>
        private static Files App(int seed) => new Files
        {
            ["app.exe"] = Bytes(seed, 3000),
            ["data\\a.bin"] = Bytes(seed + 1, 3 * 4096 + 1000),
            ["data\\b.bin"] = Bytes(seed + 2, 9000),
        };

        /// <summary>
        /// Writes the files under src/name-version and packs them with version "n.0" and version
        /// code n; a parent name is added only for DLC.
        /// </summary>
        private string Package(string name, int version, int segmentSize, string parent, Files files)
        {
            var folder = Path.Combine(_root, "src", $"{name}-{version}");
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.Key)));
                File.WriteAllBytes(Path.Combine(folder, file.Key), file.Value);
            }

            var zip = Path.Combine(_root, $"{name}-{version}.zip");
            var args = new List<string> { folder, zip, Path.Combine(_root, "cdn"), name, $"{version}.0", $"{version}", $"{segmentSize}" };
            if (parent != null)
                args.Add(parent);
            Assert.Equal(0, ChunkedPackager.Run(args.ToArray()));
            return zip;
        }

        /// <summary>
        /// Each zip is paired with the .sig file the packager wrote beside it.
        /// </summary>
        private Error Install(IChunkDownloader downloader, params string[] zips) =>
            _controller.InstallChunkedPackage(zips.Select(z => new SignedFile(z, z + ".sig")), _updater, _handler, downloader);

        /// <summary>
        /// Over every logged request_package_chunks request, counts the entries of each inner
        /// object under chunks; the log is cumulative, so tests take a count before an install and
        /// subtract it.
        /// </summary>
        private int SegmentsRequested() => _server.Requests.Where(r => (string) r["requestName"] == "/package/request_package_chunks")
            .Sum(r => ((JObject) r["requestData"]["chunks"]).Properties().Sum(p => ((JObject) p.Value).Count));

        /// <summary>
        /// Checks only the listed files; other files in the folder are ignored.
        /// </summary>
        private static void AssertFiles(string dir, Files files)
        {
            foreach (var file in files)
                Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(dir, file.Key)));
        }

        private string AppDir => Path.Combine(_library.BaseDirectory, "Software", "app");

        [Fact]
        public void AppWithTwoDlcIsInstalledThroughTheHelper()
        {
            // dlc-a uses 1024-byte segments and a subfolder, dlc-b 4096-byte segments and a
            // top-level file.
            var dlcA = new Files { ["dlc\\a.pak"] = Bytes(10, 5000) };
            var dlcB = new Files { ["b.pak"] = Bytes(11, 700) };

            // Both DLC name app as parent, are installed in the same call and land in the app's
            // own folder.
            Assert.Equal(Error.Success, Install(_fetcher, Package("app", 1, 4096, null, App(1)),
                Package("dlc-a", 1, 1024, "app", dlcA), Package("dlc-b", 1, 4096, "app", dlcB)));

            AssertFiles(AppDir, App(1));
            AssertFiles(AppDir, dlcA);
            AssertFiles(AppDir, dlcB);
            Assert.Equal(new[] { "dlc-a", "dlc-b" }, _library.GetInstalledPackage<ChunkedManifest>(null, "app").Dlc.Keys.OrderBy(k => k));
            // Waits up to 20 seconds for a progress update naming the app.
            var progress = _server.WaitForRequest("/library/update_librarian_progress", TimeSpan.FromSeconds(20));
            Assert.Equal("app", (string) progress["requestData"]["package_name"]);
            // No staging folder for the app may be left behind.
            Assert.False(Directory.Exists(Path.Combine(_library.StagingDirectory, "app")));
        }

        [Fact]
        public void UpgradeReusesUnchangedChunksAndKeepsCarriedOverFiles()
        {
            var v1 = App(1);
            // old.dat exists in version 1 only; after the install the user changes it and adds
            // user.cfg.
            v1["old.dat"] = Bytes(5, 100);
            Assert.Equal(Error.Success, Install(_fetcher, Package("app", 1, 4096, null, v1)));
            File.WriteAllText(Path.Combine(AppDir, "user.cfg"), "mine");
            File.WriteAllText(Path.Combine(AppDir, "old.dat"), "changed by the user");
            var requestedBefore = SegmentsRequested();

            // Version 2 drops app.exe, cuts a.bin to 8692 bytes (2 * 4096 + 500), flips byte 5000
            // in its second segment (4096 to 8191), and adds new.bin, one 2000-byte segment.
            var v2 = App(1);
            v2.Remove("app.exe");
            var a = v2["data\\a.bin"].Take(2 * 4096 + 500).ToArray();
            a[5000] ^= 0xFF;
            v2["data\\a.bin"] = a;
            v2["new.bin"] = Bytes(6, 2000);
            Assert.Equal(Error.Success, Install(_fetcher, Package("app", 2, 4096, null, v2)));

            // Only a.bin's changed middle segment and new.bin's one segment are downloaded.
            Assert.Equal(2, SegmentsRequested() - requestedBefore);
            AssertFiles(AppDir, v2);
            // app.exe, left out of version 2, is removed, while user.cfg, never in a manifest, and
            // old.dat, which the user changed, keep the user's content.
            Assert.False(File.Exists(Path.Combine(AppDir, "app.exe")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(AppDir, "user.cfg")));
            Assert.Equal("changed by the user", File.ReadAllText(Path.Combine(AppDir, "old.dat")));
            Assert.Equal(2, _library.GetInstalledPackage(null, "app").VersionCode);
        }

        [Fact]
        public void DlcOnlyInstallGoesInPlace()
        {
            Assert.Equal(Error.Success, Install(_fetcher, Package("app", 1, 4096, null, App(1))));
            var requestedBefore = SegmentsRequested();
            var dlc = new Files { ["maps\\m.map"] = Bytes(20, 3 * 1024) };

            // A DLC for an app already installed: its 3072-byte file at 1024-byte segments makes
            // three segments, and the app's files stay as they were.
            Assert.Equal(Error.Success, Install(_fetcher, Package("dlc", 1, 1024, "app", dlc)));

            Assert.Equal(3, SegmentsRequested() - requestedBefore);
            AssertFiles(AppDir, App(1));
            AssertFiles(AppDir, dlc);
            Assert.Contains("dlc", _library.GetInstalledPackage<ChunkedManifest>(null, "app").Dlc.Keys);
        }

        [Fact]
        public void CoreUpgradeIsStagedThenFinished()
        {
            // A second library under the Core folder of the install folder, used for core
            // upgrades.
            var core = new Library.Library(LibraryModel.CreateLibrary(null, Path.Combine(_root, "install", "Core")));
            var controller = new LibraryController(core);
            var installDir = Path.Combine(core.BaseDirectory, "Software", "runtime");
            // Start packs and stages a runtime version; Finish runs in a transaction and puts the
            // staged runtime in place.
            Error Start(int version, Files files)
            {
                var zip = Package("runtime", version, 4096, null, files);
                return controller.CoreUpgradeChunkedStart(new List<SignedFile> { new SignedFile(zip, zip + ".sig") }, _updater, _handler, _fetcher);
            }

            Error Finish() => LibraryController.PerformBlockInTransactionDeprecated(tx =>
                controller.CoreUpgradeChunkedFinish(tx, new List<string> { "runtime" }));

            Assert.Equal(Error.Success, Start(1, App(1)));
            Assert.Equal(Error.Success, Finish());
            // Version 2 drops b.bin and gives app.exe new bytes; a.bin is unchanged, so only
            // app.exe's one segment is fetched.
            var v2 = App(1);
            v2.Remove("data\\b.bin");
            v2["app.exe"] = Bytes(30, 3000);
            var requestedBefore = SegmentsRequested();

            Assert.Equal(Error.Success, Start(2, v2));
            Assert.Equal(1, SegmentsRequested() - requestedBefore);
            // After Start the upgrade is only staged: the staged manifest exists and the install
            // folder still holds version 1.
            Assert.True(File.Exists(core.StagedPathForPackageManifest("runtime")));
            AssertFiles(installDir, App(1));
            Assert.Equal(Error.Success, Finish());

            // Finish puts version 2 in place and removes b.bin and the staged manifest.
            AssertFiles(installDir, v2);
            Assert.False(File.Exists(Path.Combine(installDir, "data", "b.bin")));
            Assert.False(File.Exists(core.StagedPathForPackageManifest("runtime")));
            Assert.Equal(2, core.GetInstalledPackage(null, "runtime").VersionCode);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancellationOrClosedConnectionEndsTheInstall(bool cancel)
        {
            var zip = Package("app", 1, 4096, null, App(1));
            // On its first chunk request this downloader either pushes a user cancellation or
            // drops the connection; each must give its own error and leave nothing installed.
            var downloader = new Interrupting(() =>
            {
                if (cancel)
                    _server.PushCancellation("user");
                else
                    _server.DropConnection();
            });

            Assert.Equal(cancel ? Error.ErrorInstallCancelled : Error.ErrorConnectionLost, Install(downloader, zip));
            Assert.False(_library.IsPackageInstalled(null, "app"));
        }

        [Fact]
        public void SegmentTheHelperLacksIsAnError()
        {
            var files = App(1);
            var zip = Package("app", 1, 4096, null, files);
            // Deletes the cdn file named by the hash of b.bin's first 4096 bytes, so the helper
            // has no such segment to serve.
            File.Delete(Path.Combine(_root, "cdn", Crypto.ComputeHash(files["data\\b.bin"], 4096)));

            Assert.Equal(Error.ErrorDownloadingSegment, Install(_fetcher, zip));
            Assert.False(_library.IsPackageInstalled(null, "app"));
        }

        [Fact]
        public void ResumedInstallTakesWhatStagingHolds()
        {
            var files = App(1);
            // Staging for the app is filled beforehand: a.bin complete, b.bin at full length with
            // only its first 4096 bytes right and zeros after.
            var staging = Path.Combine(_library.StagingDirectory, "app", "data");
            Directory.CreateDirectory(staging);
            File.WriteAllBytes(Path.Combine(staging, "a.bin"), files["data\\a.bin"]);
            var partial = new byte[9000];
            Array.Copy(files["data\\b.bin"], partial, 4096);
            File.WriteAllBytes(Path.Combine(staging, "b.bin"), partial);

            Assert.Equal(Error.Success, Install(_fetcher, Package("app", 1, 4096, null, files)));

            // app.exe's one segment and b.bin's last two.
            Assert.Equal(3, SegmentsRequested());
            AssertFiles(AppDir, files);
        }

        [Fact]
        public void MatcherFindsChunksAnywhereInFileOrderWithoutOverlapAndQuickScanOnlyAligned()
        {
            // 10000 random bytes; Chunk records weak hash, strong hash and size of a slice at an
            // offset.
            var data = Bytes(40, 10000);
            Native.Chunk Chunk(int offset, int size)
            {
                var bytes = data.Skip(offset).Take(size).ToArray();
                return new Native.Chunk { weakHash = Native.WeakHash(bytes, 0, size), strongHash = Crypto.ComputeHash(bytes, size), size = (ulong) size };
            }

            // Chunks at 1100, 600, 5000 and 100; the one at 600 (600 to 1599) overlaps both 100 to
            // 1099 and 1100 to 2099.
            var chunks = new[] { Chunk(1100, 1000), Chunk(600, 1000), Chunk(5000, 300), Chunk(100, 1000) };
            Native.InitializeWithChunks(chunks.Length, chunks);
            var path = Path.Combine(_root, "scan.bin");
            File.WriteAllBytes(path, data);
            using (var stream = File.OpenRead(path))
            {
                // The raw handle is valid only while the stream is open, so both scans run inside
                // the using block.
                var handle = stream.SafeFileHandle.DangerousGetHandle();
                var found = new Native.ChunkLocation[10];
                // A full scan whose predicate accepts every chunk finds three, in file order 100,
                // 1100, 5000; the chunk at 600 is left out because it overlaps the match at 100.
                Assert.Equal(3, Native.ChunksInFile(handle, 1000, found, _ => true, false));
                Assert.Equal(new[] { (chunks[3].strongHash, 100UL), (chunks[0].strongHash, 1100UL), (chunks[2].strongHash, 5000UL) },
                    found.Take(3).Select(l => (l.strongHash, l.fileOffset)));
                // With the last argument true only offsets aligned to the 1000 passed count: 5000
                // is a multiple of 1000, 100 and 1100 are not, so one chunk is found.
                Assert.Equal(1, Native.ChunksInFile(handle, 1000, found, _ => true, true));
                Assert.Equal(5000UL, found[0].fileOffset);
            }
        }
    }
}
