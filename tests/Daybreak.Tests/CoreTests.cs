/*
 * Tests extraction of signed zip packages and its signature checks, transactional file operations
 * that roll back or commit, hard-linking files a previous install does not list into staging, and
 * reading a manifest. A class fixture keeps one key path for the whole class, set as the package
 * key for each test, so the signer makes its key pair once; each test works in its own temp
 * folder, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Daybreak.Core;
using Daybreak.Library.Models;
using Daybreak.SELDEREXLibraryService;
using Daybreak.SELDEREXLibraryService.Libraries;
using Daybreak.SELDEREXLibraryService.Packages;
using Daybreak.Stubs.Store;
using Xunit;

namespace Daybreak.Tests
{
    [Collection("Environment")]
    public class CoreTests : IClassFixture<CoreTests.KeyFolder>, IDisposable
    {
        /// <summary>
        /// A unique folder per class run; the signer creates it with the key pair on first use, and
        /// Dispose removes it only if it was made.
        /// </summary>
        public class KeyFolder : IDisposable
        {
            public readonly string Key = Path.Combine(Path.GetTempPath(), "core-tests-key-" + Guid.NewGuid().ToString("N"), "package-key.xml");

            public void Dispose()
            {
                if (Directory.Exists(Path.GetDirectoryName(Key)))
                    Directory.Delete(Path.GetDirectoryName(Key), true);
            }
        }

        private readonly string root = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Restored in Dispose after the constructor overwrites it.
        /// </summary>
        private readonly string oldKey = Environment.GetEnvironmentVariable("DAYBREAK_PACKAGE_KEY");

        public CoreTests(KeyFolder keys)
        {
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("DAYBREAK_PACKAGE_KEY", keys.Key);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DAYBREAK_PACKAGE_KEY", oldKey);
            Directory.Delete(root, true);
        }

        private string MakePackage()
        {
            var zip = Path.Combine(root, "package.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // The doubled backslash in the verbatim string is a JSON escape, so the manifest
                // names bin\app.exe, while the zip entry below uses a forward slash.
                using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                    writer.Write(@"{ ""packageType"": 0, ""canonicalName"": ""app"", ""files"": { ""bin\\app.exe"": ""aa"" } }");
                using (var writer = new StreamWriter(archive.CreateEntry("bin/app.exe").Open()))
                    writer.Write("payload");
            }

            // Writes package.zip.sig beside the zip with the fixture's key.
            Signer.SignFile(zip);
            return zip;
        }

        /// <summary>
        /// Turns a LibrarianException from extraction into its error code, Success otherwise.
        /// </summary>
        private Error Extract(string zip, string signature)
        {
            try
            {
                TxF.PerformBlockInTransaction(tx => LibrarianOperation.ExtractPackages<ZipManifest>(tx,
                    new[] {new SignedFile(zip, signature)}, Path.Combine(root, "temp")));
                return Error.Success;
            }
            catch (LibrarianException e)
            {
                return e.Error;
            }
        }

        /// <summary>
        /// Every file and folder under dir as its path below dir, leading separator kept, with
        /// =content for files and a trailing / for folders, sorted ordinally so whole trees compare
        /// with one Equal.
        /// </summary>
        private static string[] Snapshot(string dir) =>
            Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(dir.Length) + (File.Exists(p) ? "=" + File.ReadAllText(p) : "/"))
                .OrderBy(p => p, StringComparer.Ordinal).ToArray();

        [Fact]
        public void ExtractPackagesChecksTheStoreSignatureAndUnpacks()
        {
            var zip = MakePackage();
            var temp = Path.Combine(root, "temp");
            // A stale folder in temp; after extraction only the new contents folder may remain
            // there.
            Directory.CreateDirectory(Path.Combine(temp, "stale"));

            var info = Assert.Single(TxF.PerformBlockInTransaction(tx => LibrarianOperation.ExtractPackages<ZipManifest>(tx,
                new[] {new SignedFile(zip, zip + ".sig")}, temp)));

            Assert.Equal("app", info.Manifest.CanonicalName);
            Assert.Equal(@"bin\app.exe", info.Manifest.FileNames.Single());
            Assert.Equal("payload", File.ReadAllText(Path.Combine(info.ZipContentsPath, @"bin\app.exe")));
            Assert.Equal(new[] {info.ZipContentsPath}, Directory.GetDirectories(temp));
            // manifest.json is not among the unpacked contents, and the zip itself is kept.
            Assert.Equal(new[] {"bin"}, Directory.GetFileSystemEntries(info.ZipContentsPath).Select(Path.GetFileName));
            Assert.True(File.Exists(zip));
        }

        [Fact]
        public void TamperedPackageOrUnreadableSignatureIsRefused()
        {
            var zip = MakePackage();
            // One appended byte breaks the signature, and the refusal comes before anything is
            // unpacked, so temp is never created.
            File.AppendAllText(zip, " ");
            Assert.Equal(Error.ErrorInvalidPackageSignature, Extract(zip, zip + ".sig"));
            Assert.False(Directory.Exists(Path.Combine(root, "temp")));

            // Text that is not base64 counts as a bad signature with the CryptoException as inner
            // exception; a signature file that does not exist gets its own error.
            File.WriteAllText(zip + ".sig", "not base64 at all");
            var ex = Assert.Throws<LibrarianException>(() => LibrarianOperation.ValidateSignature(null, zip, zip + ".sig"));
            Assert.Equal(Error.ErrorInvalidPackageSignature, ex.Error);
            Assert.IsType<Crypto.CryptoException>(ex.InnerException);

            ex = Assert.Throws<LibrarianException>(() => LibrarianOperation.ValidateSignature(null, zip, zip + ".missing"));
            Assert.Equal(Error.ErrorBadSignatureFile, ex.Error);
        }

        [Fact]
        public void SignedFileThatIsNoZipFailsExtraction()
        {
            var bogus = Path.Combine(root, "bogus.zip");
            File.WriteAllText(bogus, "not a zip");
            // The signature is valid, so the failure comes from unpacking.
            Signer.SignFile(bogus);
            Assert.Equal(Error.ErrorExtractingPackage, Extract(bogus, bogus + ".sig"));
        }

        [Fact]
        public void FailedBlockInTransactionLeavesFilesAsTheyWere()
        {
            var dir = Path.Combine(root, "lib");
            Directory.CreateDirectory(Path.Combine(dir, "sub", "deep"));
            Directory.CreateDirectory(Path.Combine(dir, "target"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
            File.WriteAllText(Path.Combine(dir, "sub", "deep", "c.txt"), "c");
            File.WriteAllText(Path.Combine(dir, "target", "old.txt"), "old");
            var before = Snapshot(dir);

            // Inside the block every change is visible, as the link count of 2 and the overwritten
            // copy show; returning an error undoes them all, so the tree matches the earlier
            // snapshot.
            var error = LibraryController.PerformBlockInTransactionDeprecated(tx =>
            {
                Io.InstallTrustedFile(tx, dir + @"\a.txt", dir + @"\moved\here\a.txt");
                Io.DeleteFile(tx, dir + @"\b.txt");
                Io.RecursivelyDeleteDirectory(tx, dir + @"\sub", false);
                Io.WriteFile(tx, dir + @"\new.txt", "new");
                Io.CopyFile(tx, dir + @"\new.txt", dir + @"\target\old.txt");
                Io.CreateHardLink(tx, dir + @"\links\a.txt", dir + @"\moved\here\a.txt");
                Assert.Equal(2UL, Io.GetFileLinkCount(dir + @"\links\a.txt"));
                Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "target", "old.txt")));
                return Error.ErrorInstallingPackageContents;
            });

            Assert.Equal(Error.ErrorInstallingPackageContents, error);
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public void CommittedBlockKeepsItsChanges()
        {
            var dir = Path.Combine(root, "lib");
            Directory.CreateDirectory(Path.Combine(dir, "pkg"));
            File.WriteAllText(Path.Combine(dir, "pkg", "f.txt"), "f");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");

            var error = LibraryController.PerformBlockInTransactionDeprecated(tx =>
            {
                // Uninstalling gone.txt, which never existed, still lets the block end in Success;
                // pkg moves under other, a folder that did not exist.
                Io.UninstallFile(tx, dir + @"\b.txt");
                Io.UninstallFile(tx, dir + @"\gone.txt");
                Io.InstallTrustedFile(tx, dir + @"\pkg", dir + @"\other\pkg");
                return Error.Success;
            });

            Assert.Equal(Error.Success, error);
            Assert.Equal(new[] {"/other/", "/other/pkg/", "/other/pkg/f.txt=f"}, Snapshot(dir));
        }

        [Fact]
        public void UnknownFilesOfAnInstallAreLinkedIntoStagingByRelativeName()
        {
            var install = Path.Combine(root, "install");
            var staging = Path.Combine(root, "staging");
            Directory.CreateDirectory(Path.Combine(install, "bin"));
            Directory.CreateDirectory(Path.Combine(install, "saves"));
            File.WriteAllText(Path.Combine(install, "bin", "app.exe"), "app");
            File.WriteAllText(Path.Combine(install, "saves", "one.sav"), "save");
            // The previous install lists only bin\app.exe, so saves\one.sav is the one file it
            // does not know.
            var previous = new ZipManifest {CanonicalName = "app", Files = new Dictionary<string, string> {{@"bin\app.exe", "aa"}}};
            var installer = new ChunkedPackageInstaller(new Dictionary<string, Dictionary<string, ChunkedManifest.ChunkedFile>>());

            TxF.PerformBlockInTransaction<object>(tx =>
            {
                installer.HardlinkUnknownFiles(tx, previous, install, staging);
                return null;
            });

            // Only the unlisted file appears in staging, as a hard link: the count of 2 is its
            // install copy plus the staging one.
            Assert.Equal(new[] {"/saves/", "/saves/one.sav=save"}, Snapshot(staging));
            Assert.Equal(2UL, Io.GetFileLinkCount(Path.Combine(staging, "saves", "one.sav")));
        }

        [Fact]
        public void ManifestThatCannotBeReadIsInvalid()
        {
            // root is a folder, not a manifest file, so reading it fails as an invalid manifest.
            Assert.Throws<InvalidManifestException>(() => ManifestUtil.Deserialise(null, root));
        }
    }
}
