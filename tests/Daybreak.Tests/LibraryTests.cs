/*
 * Exercises package install, uninstall, move, verification, redistributables, migration and
 * library bookkeeping against real folders under a temporary root. The constructor points
 * DAYBREAK_INSTALL_DIR and DAYBREAK_PACKAGE_KEY inside that root and reloads the static
 * LibraryStore. Dispose restores the earlier values, which is why the class joins the Environment
 * collection. Helpers build signed zips with ZipPackager and register packages by writing their
 * manifests directly. Run executes controller calls inside a transaction. Every file in a test
 * package contains its package name followed by its relative path, so installed content can be
 * compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Daybreak.Library;
using Daybreak.Library.Models;
using Daybreak.SELDEREXLibraryService;
using Daybreak.SELDEREXLibraryService.Libraries;
using Daybreak.SELDEREXLibraryService.Packages;
using Daybreak.Stubs.Store;
using Program = Daybreak.SELDEREXLibraryService.Program;
using Xunit;
using Lib = Daybreak.Library.Library;

namespace Daybreak.Tests
{
    [Collection("Environment")]
    public class LibraryTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "daybreak-library-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initialisers run before the constructor, so these capture the values from before
        /// this instance changes them.
        /// </summary>
        private readonly string installDir = Environment.GetEnvironmentVariable("DAYBREAK_INSTALL_DIR");
        private readonly string packageKey = Environment.GetEnvironmentVariable("DAYBREAK_PACKAGE_KEY");

        public LibraryTests()
        {
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("DAYBREAK_INSTALL_DIR", Path.Combine(root, "install"));
            Environment.SetEnvironmentVariable("DAYBREAK_PACKAGE_KEY", Path.Combine(root, "key.xml"));
            // LibraryStore keeps static state, so it is reloaded once the variables point into
            // this root.
            LibraryStore.ReloadLibraries();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DAYBREAK_INSTALL_DIR", installDir);
            Environment.SetEnvironmentVariable("DAYBREAK_PACKAGE_KEY", packageKey);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Builds a new wrapper around the store's CORE entry on each access.
        /// </summary>
        private static Lib Core => new Lib(LibraryStore.Libraries["CORE"]);

        private Lib AppLibrary(string name)
        {
            // Creates a library folder under root, adds it to the store and makes it the default,
            // then wraps that default entry.
            LibraryStore.SetDefaultLibrary(LibraryStore.AddLibrary(LibraryModel.CreateLibrary(null, Path.Combine(root, name))));
            return new Lib(LibraryStore.Libraries[LibraryStore.DefaultLibrary]);
        }

        /// <summary>
        /// Creates subfolders for nested paths, packs the folder into dir.zip and requires exit
        /// code 0. The returned pair expects the signature at the archive path with .sig appended.
        /// For example, Package("runtime", "CoreApp", @"bin\rt.exe") holds one file whose text is
        /// runtime followed by bin\rt.exe.
        /// </summary>
        private SignedFile Package(string name, string type, params string[] files)
        {
            var dir = Path.Combine(root, "src-" + Guid.NewGuid().ToString("N"));
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
                File.WriteAllText(Path.Combine(dir, file), name + file);
            }

            var zip = Path.Combine(dir + ".zip");
            Assert.Equal(0, ZipPackager.Run(new[] { dir, zip, name, type, "1.0", "1", "false" }));
            return new SignedFile(zip, zip + ".sig");
        }

        /// <summary>
        /// Runs the block inside a transaction with a new controller for the library, and returns
        /// the Error that comes back.
        /// </summary>
        private static Error Run(Lib library, Func<LibraryController, IntPtr, Error> block) =>
            LibraryController.PerformBlockInTransactionDeprecated(tx => block(new LibraryController(library), tx));

        /// <summary>
        /// GetInstalledPackage throws PackageNotFoundException for an unknown package (see the path
        /// test), so this fails whenever the package is not installed.
        /// </summary>
        private static string Installed(Lib library, string name, string file) =>
            Path.Combine(library.InstallDirectoryForPackage(library.GetInstalledPackage(null, name)), file);

        /// <summary>
        /// Registers a package without copying any files. It writes the full manifest and the mini
        /// manifest (last argument true) to their install paths.
        /// </summary>
        private static void WriteManifests(Lib library, CommonManifest manifest)
        {
            Assert.True(PackageOperation.WriteManifest(null, manifest, library.InstallPathForPackageManifest(manifest.CanonicalName), false));
            Assert.True(PackageOperation.WriteManifest(null, manifest, library.InstallPathForPackageMiniManifest(manifest.CanonicalName), true));
        }

        /// <summary>
        /// A third-party CoreApp with no files of its own; across the tests only the name and
        /// launchFile change.
        /// </summary>
        private static ZipManifest ThirdParty(string name, string launchFile) => new ZipManifest
        {
            CanonicalName = name, PackageType = PackageKind.CoreApp, IsThirdParty = true, LaunchFile = launchFile,
            Files = new Dictionary<string, string>()
        };

        [Fact]
        public void InstallZipTakesCorePackagesToCoreAndOthersToAppLibraries()
        {
            var apps = AppLibrary("apps");
            // Installing runtime again with a different file set must leave only the new file:
            // old.exe is gone afterwards.
            Assert.Equal(Error.Success, Run(Core, (c, tx) => c.InstallZipPackage(tx, Package("runtime", "CoreApp", @"bin\old.exe"))));
            Assert.Equal(Error.Success, Run(Core, (c, tx) => c.InstallZipPackage(tx, Package("runtime", "CoreApp", @"bin\rt.exe"))));
            Assert.Equal("runtime" + @"bin\rt.exe", File.ReadAllText(Installed(Core, "runtime", @"bin\rt.exe")));
            Assert.False(File.Exists(Installed(Core, "runtime", @"bin\old.exe")));

            Assert.Equal(Error.Success, Run(apps, (c, tx) => c.InstallZipPackage(tx, Package("art", "AssetBundle", "a.jpg"))));
            Assert.True(File.Exists(Installed(apps, "art", "a.jpg")));
            Assert.True(File.Exists(apps.InstallPathForPackageMiniManifest("art")));

            // An app library refuses a CoreApp, and appending one byte to a signed archive breaks
            // its signature. Neither refusal leaves the package registered.
            Assert.Equal(Error.ErrorInvalidLibraryType,
                Run(apps, (c, tx) => c.InstallZipPackage(tx, Package("tool", "CoreApp", "t.exe"))));
            var tampered = Package("bad", "AssetBundle", "b.jpg");
            File.AppendAllText(tampered.FilePath, "x");
            Assert.Equal(Error.ErrorInvalidPackageSignature, Run(apps, (c, tx) => c.InstallZipPackage(tx, tampered)));
            Assert.False(apps.IsPackageInstalled(null, "tool") || apps.IsPackageInstalled(null, "bad"));
        }

        [Fact]
        public void UninstallTakesAThirdPartyAppsAssetPackAlong()
        {
            var apps = AppLibrary("apps");
            // game exists only as manifests pointing outside the library, and game_assets is
            // installed on its own. Only their names relate the two, yet uninstalling game must
            // remove the asset pack, its mini manifest and its folder.
            WriteManifests(apps, ThirdParty("game", @"C:\Games\game.exe"));
            Assert.Equal(Error.Success, Run(apps, (c, tx) => c.InstallZipPackage(tx, Package("game_assets", "AssetBundle", "icon.jpg"))));
            var assetDir = Path.GetDirectoryName(Installed(apps, "game_assets", "icon.jpg"));

            Assert.Equal(Error.Success, Run(apps, (c, tx) => c.UninstallPackage(tx, "game")));
            Assert.False(apps.IsPackageInstalled(null, "game") || apps.IsPackageInstalled(null, "game_assets"));
            Assert.False(File.Exists(apps.InstallPathForPackageMiniManifest("game")) || File.Exists(apps.InstallPathForPackageMiniManifest("game_assets")));
            Assert.False(Directory.Exists(assetDir));
            Assert.Equal(Error.ErrorPackageDoesNotExist, Run(apps, (c, tx) => c.UninstallPackage(tx, "game")));
        }

        [Fact]
        public void MoveTakesAPackageToAnotherLibrary()
        {
            var apps = AppLibrary("apps");
            // This library is created but never added to the store, so a move target need not be
            // registered.
            var other = new Lib(LibraryModel.CreateLibrary(null, Path.Combine(root, "other")));
            Assert.Equal(Error.Success, Run(apps, (c, tx) => c.InstallZipPackage(tx, Package("art", "AssetBundle", @"d\a.jpg"))));

            Assert.Equal(Error.Success, Run(apps, (c, tx) => c.MovePackage(tx, "art", other)));
            Assert.False(apps.IsPackageInstalled(null, "art"));
            Assert.Equal("art" + @"d\a.jpg", File.ReadAllText(Installed(other, "art", @"d\a.jpg")));
            Assert.Equal(Error.ErrorPackageDoesNotExist, Run(apps, (c, tx) => c.MovePackage(tx, "art", other)));
        }

        [Fact]
        public void UninstallDlcRemovesItsFilesAndEntry()
        {
            var apps = AppLibrary("apps");
            // Files with empty segment lists let the manifests be written without any download.
            ChunkedManifest.ChunkedFile NoSegments() => new ChunkedManifest.ChunkedFile { Segments = new List<ChunkedManifest.ChunkedSegment>() };
            var app = new ChunkedManifest
            {
                CanonicalName = "vr", Files = new Dictionary<string, ChunkedManifest.ChunkedFile> { ["vr.exe"] = NoSegments() }
            };
            app.Dlc["vr_dlc"] = new ChunkedManifest
            {
                CanonicalName = "vr_dlc", PackageType = PackageKind.AppDlc, ParentCanonicalName = "vr",
                Files = new Dictionary<string, ChunkedManifest.ChunkedFile> { [@"dlc\level.dat"] = NoSegments() }
            };
            WriteManifests(apps, app);
            // The DLC file sits inside the parent's install folder, which is where UninstallDlc
            // has to remove it from.
            var dlcFile = Path.Combine(apps.InstallDirectoryForPackage(app), @"dlc\level.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(dlcFile));
            File.WriteAllText(dlcFile, "level");

            Assert.Equal(Error.Success, Run(apps, (c, tx) => c.UninstallDlc(tx, "vr", "vr_dlc")));
            Assert.False(File.Exists(dlcFile));
            // The entry must also vanish from the parent's manifest as read back from disk.
            Assert.Empty(apps.GetInstalledPackage<ChunkedManifest>(null, "vr").Dlc);
            Assert.Equal(Error.ErrorPackageDoesNotExist, Run(apps, (c, tx) => c.UninstallDlc(tx, "vr", "vr_dlc")));
        }

        [Fact]
        public void VerifyFindsAChangedFileButNotABlacklistedOne()
        {
            var apps = AppLibrary("apps");
            Assert.Equal(Error.Success, Run(apps, (c, tx) => c.InstallZipPackage(tx, Package("art", "AssetBundle", "a.jpg", "output_log.txt"))));
            // Appending to output_log.txt still passes verification, while the same change to
            // a.jpg fails it, so that log name is left out of the check.
            File.AppendAllText(Installed(apps, "art", "output_log.txt"), "log");
            Assert.Equal(Error.Success, Run(apps, (c, tx) => c.VerifyPackage(tx, "art")));

            File.AppendAllText(Installed(apps, "art", "a.jpg"), "x");
            Assert.Equal(Error.ErrorInvalidPackage, Run(apps, (c, tx) => c.VerifyPackage(tx, "art")));
        }

        [Fact]
        public void RedistributablesNeedTheirOwnSignature()
        {
            // Writes a file containing its own name and signs it. Callers pair it with path + .sig
            // as the signature's location.
            string Redist(string name)
            {
                var path = Path.Combine(root, name);
                File.WriteAllText(path, name);
                Signer.SignFile(path);
                return path;
            }

            var good = Redist("vcredist.exe");
            Assert.Equal(Error.Success,
                Run(Core, (c, tx) => c.VerifyAndMoveRedistributables(tx, new List<SignedFile> { new SignedFile(good, good + ".sig") })));
            Assert.True(File.Exists(Path.Combine(Core.RedistDirectory, "vcredist.exe")));

            var other = Redist("dxsetup.exe");
            var bad = Redist("bad.exe");
            // bad.exe is paired with the signature made for dxsetup.exe; each redistributable
            // needs a signature over its own content.
            Assert.Equal(Error.ErrorInvalidRedistSignature,
                Run(Core, (c, tx) => c.VerifyAndMoveRedistributables(tx, new List<SignedFile> { new SignedFile(bad, other + ".sig") })));
        }

        [Fact]
        public void MigrateMakesTheDefaultLibraryAndMovesCoreData()
        {
            // The old default library holds an installed asset bundle and a desktop third-party
            // app. It also holds a third-party app whose launch file is under the UWP program
            // folder.
            var old = AppLibrary("old");
            Assert.Equal(Error.Success, Run(old, (c, tx) => c.InstallZipPackage(tx, Package("art", "AssetBundle", "a.jpg"))));
            WriteManifests(old, ThirdParty("desk", @"C:\desk.exe"));
            WriteManifests(old, ThirdParty("uwp", Path.Combine(Constants.SpecialFolders.ProgramFilesUWPFolder, @"uwp\app.exe")));

            // The first run returns ErrorMigratingSoftware. Even so, the assertions after it
            // require art and desk in CORE_DATA, uwp dropped from both libraries, and a new
            // default at install/Software.
            Assert.Equal((int) Error.ErrorMigratingSoftware, Program.Main(new[] { "migrate" }));
            var coreData = new Lib(LibraryStore.Libraries["CORE_DATA"]);
            Assert.Equal("art" + "a.jpg", File.ReadAllText(Installed(coreData, "art", "a.jpg")));
            Assert.True(coreData.IsPackageInstalled(null, "desk"));
            Assert.False(coreData.IsPackageInstalled(null, "uwp") || old.IsPackageInstalled(null, "uwp") || old.IsPackageInstalled(null, "art"));
            var defaultKey = LibraryStore.DefaultLibrary;
            Assert.Equal(Path.Combine(root, "install", "Software"), LibraryStore.Libraries[defaultKey].Path);

            // A second run succeeds and keeps the same default; a reload then finds four
            // libraries.
            Assert.Equal((int) Error.Success, Program.Main(new[] { "migrate" }));
            Assert.Equal(defaultKey, LibraryStore.DefaultLibrary);
            Assert.Equal(4, LibraryStore.ReloadLibraries().Count);
        }

        [Fact]
        public void StoreKeepsLibrariesAndFindsItsFixedOnes()
        {
            var apps = AppLibrary("apps");
            var key = LibraryStore.DefaultLibrary;
            // OrderBy on k != "CORE" sorts false before true, so CORE comes first. For example,
            // keys {k1, CORE} become [CORE, k1].
            Assert.Equal(new[] { "CORE", key }, LibraryStore.ReloadLibraries().Keys.OrderBy(k => k != "CORE"));
            Assert.Equal(key, LibraryStore.DefaultLibrary);
            Assert.False(Core.IsAppLibrary);
            Assert.True(apps.IsAppLibrary);

            // A library created at install/CoreData appears under the fixed key CORE_DATA after a
            // reload. Unlike CORE, it counts as an app library.
            LibraryModel.CreateLibrary(null, Path.Combine(root, "install", "CoreData"));
            Assert.True(new Lib(LibraryStore.ReloadLibraries()["CORE_DATA"]).IsAppLibrary);
            // Deleting the default library leaves DefaultLibrary null rather than choosing
            // another.
            LibraryStore.DeleteLibrary(key);
            Assert.Null(LibraryStore.DefaultLibrary);
            Assert.DoesNotContain(key, LibraryStore.ReloadLibraries().Keys);
        }

        [Fact]
        public void LibraryPathsLieApartUnderTheBase()
        {
            // The library is built from a bare model and never stored, so only path computation is
            // exercised.
            var lib = new Lib(new LibraryModel { Path = Path.Combine(root, "lib") });
            var manifest = ThirdParty("p", null);
            // A trailing / makes prefix checks compare whole folder names: /x/TempFiles/ is not
            // counted as lying under /x/Temp/.
            var dirs = new[]
            {
                lib.ManifestDirectory, lib.StagingDirectory, lib.TempDirectory, lib.HotSwapDirectory, lib.RedistDirectory,
                lib.InstallDirectoryForPackage(manifest), Path.GetDirectoryName(lib.StagedPathForPackageManifest("p"))
            }.Select(p => Path.GetFullPath(p) + "/").ToList();
            Assert.All(dirs, p => Assert.StartsWith(Path.GetFullPath(lib.BaseDirectory) + "/", p));
            // Every entry overlaps by prefix with exactly one entry, itself, so no two folders are
            // equal or nested.
            Assert.All(dirs, p => Assert.Single(dirs, q => q.StartsWith(p) || p.StartsWith(q)));
            Assert.Equal(lib.ManifestDirectory, Path.GetDirectoryName(lib.InstallPathForPackageManifest("p")));
            Assert.Equal(lib.ManifestDirectory, Path.GetDirectoryName(lib.InstallPathForPackageMiniManifest("p")));
            Assert.DoesNotMatch(@"\.json$", lib.InstallPathForPackageMiniManifest("p"));
            Assert.Throws<PackageNotFoundException>(() => lib.GetInstalledPackage(null, "p"));
        }

        [Fact]
        public void ZipInstallChecksHashesBeforeMovingAnything()
        {
            // Only a.txt's hash is computed from its content; b.txt gets a literal that the test
            // expects not to match.
            var contents = Directory.CreateDirectory(Path.Combine(root, "contents")).FullName;
            File.WriteAllText(Path.Combine(contents, "a.txt"), "a");
            File.WriteAllText(Path.Combine(contents, "b.txt"), "b");
            var manifest = new ZipManifest
            {
                CanonicalName = "p", PackageType = PackageKind.AssetBundle,
                Files = new Dictionary<string, string> { ["a.txt"] = Daybreak.Core.Crypto.ComputeHash(null, Path.Combine(contents, "a.txt")), ["b.txt"] = "00" }
            };
            var target = Path.Combine(root, "target");
            // InstallZipPackage is called directly, without a controller. The error and the absent
            // target show that no file, not even the valid a.txt, moves before every hash is
            // checked.
            Assert.Equal(Error.ErrorInvalidPackage,
                LibraryController.PerformBlockInTransactionDeprecated(tx => PackageOperation.InstallZipPackage(tx, manifest, contents, target)));
            Assert.False(Directory.Exists(target));
        }
    }
}
