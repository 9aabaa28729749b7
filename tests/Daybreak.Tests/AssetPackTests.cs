/*
 * Tests that an asset pack is made from an installed app's launch file icon. Each test works in
 * its own temp folder, which the constructor sets as the install folder and the place of the
 * package key, so the signer makes a fresh key pair there on first use. Helpers write a 32-bit
 * icon byte by byte, compile an empty program with it through mcs, and write a bare manifest into
 * the library.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Daybreak.Core;
using Daybreak.Library;
using Daybreak.Library.Models;
using Daybreak.SELDEREXLibraryService;
using Daybreak.SELDEREXLibraryService.Libraries;
using Daybreak.Stubs.Store;
using Daybreak.Util;
using Xunit;

namespace Daybreak.Tests
{
    /// <summary>
    /// Tests in the Environment collection never run in parallel with each other, which matters
    /// because these set process-wide variables.
    /// </summary>
    [Collection("Environment")]
    public class AssetPackTests : IDisposable
    {
        /// <summary>
        /// A new folder per test, since xUnit makes a new instance of the class for each test.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "asset-pack-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both variables are saved here and restored in Dispose, as the constructor overwrites
        /// them.
        /// </summary>
        private readonly string oldInstallDir = Environment.GetEnvironmentVariable("DAYBREAK_INSTALL_DIR");
        private readonly string oldKey = Environment.GetEnvironmentVariable("DAYBREAK_PACKAGE_KEY");
        private readonly LibraryController controller;
        private readonly Library.Library library;

        public AssetPackTests()
        {
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("DAYBREAK_INSTALL_DIR", root);
            Environment.SetEnvironmentVariable("DAYBREAK_PACKAGE_KEY", Path.Combine(root, "key.xml"));
            library = new Library.Library(LibraryModel.CreateLibrary(null, Path.Combine(root, "Core")));
            controller = new LibraryController(library);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DAYBREAK_INSTALL_DIR", oldInstallDir);
            Environment.SetEnvironmentVariable("DAYBREAK_PACKAGE_KEY", oldKey);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// A 32-bit .ico whose images are each one colour, with the left quarter transparent.
        /// </summary>
        private string WriteIcon(string name, params Tuple<int, Color>[] images)
        {
            var path = Path.Combine(root, name);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Icon file header: a reserved zero word, type 1 for an icon, then the image
                // count.
                writer.Write((ushort) 0);
                writer.Write((ushort) 1);
                writer.Write((ushort) images.Length);
                // Image data starts after the 6-byte header and one 16-byte entry per image, so
                // with two images the first starts at 38.
                var offset = 6 + 16 * images.Length;
                foreach (var image in images)
                {
                    var n = image.Item1;
                    // A 40-byte bitmap header, four bytes per pixel, and a 1-bit mask with rows
                    // padded to 4-byte words: n = 32 gives 40 + 4096 + 128 = 4264, n = 48 gives 40
                    // + 9216 + 384 = 9640.
                    var size = 40 + n * n * 4 + n * ((n + 31) / 32 * 4);
                    writer.Write(new[] {(byte) n, (byte) n, (byte) 0, (byte) 0});
                    writer.Write((ushort) 1);
                    writer.Write((ushort) 32);
                    writer.Write(size);
                    writer.Write(offset);
                    offset += size;
                }

                foreach (var image in images)
                {
                    var n = image.Item1;
                    // The ten 4-byte header fields; height is 2n because an icon bitmap counts
                    // colour and mask rows together, and 32 << 16 | 1 packs one plane in the low
                    // word and 32 bits per pixel in the high word.
                    foreach (var field in new[] {40, n, 2 * n, 32 << 16 | 1, 0, 0, 0, 0, 0, 0})
                        writer.Write(field);
                    for (var i = 0; i < n * n; i++)
                        writer.Write(new[] {image.Item2.B, image.Item2.G, image.Item2.R, (byte) (i % n < n / 4 ? 0 : 255)});
                    // An all-zero mask hides no pixel, leaving the alpha bytes to mark the clear
                    // quarter.
                    writer.Write(new byte[n * ((n + 31) / 32 * 4)]);
                }
            }

            return path;
        }

        private string CompileApp(string name, string icon)
        {
            var source = Path.Combine(root, name + ".cs");
            File.WriteAllText(source, "class App { static void Main() {} }");
            var exe = Path.Combine(root, name + ".exe");
            // With a null icon no -win32icon is passed, giving an executable without an icon.
            var arguments = (icon == null ? "" : $"-win32icon:{icon} ") + $"-out:{exe} {source}";
            // mcs must be on the path; a non-zero exit code fails the test.
            using (var mcs = Process.Start(new ProcessStartInfo("mcs", arguments) {UseShellExecute = false}))
            {
                mcs.WaitForExit();
                Assert.Equal(0, mcs.ExitCode);
            }

            return exe;
        }

        private void WriteManifest(string name, bool thirdParty, string launchFile)
        {
            var manifest = new ZipManifest
            {
                CanonicalName = name, PackageType = PackageKind.CoreApp, IsThirdParty = thirdParty,
                LaunchFile = launchFile, Files = new Dictionary<string, string>()
            };
            // Writes only a manifest, listing no files, where the library keeps an installed
            // package's manifest, so a test can set the third-party flag and launch file directly.
            File.WriteAllText(library.InstallPathForPackageManifest(name), ManifestUtil.Serialise(manifest));
        }

        private Error GenerateAssetPack(string name) =>
            LibraryController.PerformBlockInTransactionDeprecated(tx => controller.GenerateAssetPack(tx, name));

        [Fact]
        public void ThirdPartyAppGetsAnAssetPackThatGoesWithIt()
        {
            var folder = Path.Combine(root, "app");
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            File.Move(CompileApp("app", WriteIcon("app.ico", Tuple.Create(32, Color.FromArgb(0x30, 0x90, 0x60)))),
                Path.Combine(folder, "bin", "app.exe"));
            // The launch file is where app.exe will be once installed: the package's install
            // folder plus the bin path of the source folder.
            var launchFile = library.InstallDirectoryForPackage(new ZipManifest {CanonicalName = "app"}) + @"\bin\app.exe";
            var zip = Path.Combine(root, "app.zip");
            // Folder, zip, name, type, version, version code, third party, launch file; the
            // packager also writes zip.sig, handed to the install below.
            Assert.Equal(0, ZipPackager.Run(new[] {folder, zip, "app", "CoreApp", "1", "1", "true", launchFile}));
            Assert.Equal(Error.Success, LibraryController.PerformBlockInTransactionDeprecated(tx =>
                controller.InstallZipPackage(tx, new SignedFile(zip, zip + ".sig"))));

            Assert.Equal(Error.Success, GenerateAssetPack("app"));
            var pack = library.GetInstalledPackage<AssetPackManifest>(null, "app" + AssetPackManifest.AssetsSuffix);
            var packDirectory = library.InstallDirectoryForPackage(pack);
            // Every file in the pack has to match the hash its manifest records.
            Assert.Equal(6, pack.Files.Count);
            foreach (var file in pack.Files)
                Assert.Equal(file.Value, Crypto.ComputeHash(null, Path.Combine(packDirectory, file.Key)));
            // The icon's drawing colour in hex; the clear quarter does not change it.
            Assert.Equal("#309060", pack.DominantColor);

            // Uninstalling the app is expected to remove its asset pack and the pack's folder too.
            Assert.Equal(Error.Success, LibraryController.PerformBlockInTransactionDeprecated(tx => controller.UninstallPackage(tx, "app")));
            Assert.False(library.IsPackageInstalled(null, "app"));
            Assert.False(library.IsPackageInstalled(null, pack.CanonicalName));
            Assert.False(Directory.Exists(packDirectory));
        }

        [Fact]
        public void LaunchFileWithoutIconOrAppNotThirdPartyIsRefused()
        {
            // No icon in the exe, so icon extraction is expected to fail.
            WriteManifest("plain", true, CompileApp("plain", null));
            Assert.Equal(Error.ErrorExtractingIcons, GenerateAssetPack("plain"));

            // An icon but not third party, refused as an invalid manifest; neither case leaves a
            // pack installed.
            WriteManifest("first", false, CompileApp("first", WriteIcon("first.ico", Tuple.Create(32, Color.Red))));
            Assert.Equal(Error.ErrorInvalidManifest, GenerateAssetPack("first"));
            Assert.False(library.IsPackageInstalled(null, "plain" + AssetPackManifest.AssetsSuffix));
            Assert.False(library.IsPackageInstalled(null, "first" + AssetPackManifest.AssetsSuffix));
        }

        [Fact]
        public void LargestIconIsUsedAndOnlyItsOpaquePixelsColourIt()
        {
            var icon = WriteIcon("two.ico", Tuple.Create(16, Color.Red), Tuple.Create(48, Color.FromArgb(0x20, 0x40, 0xA0)));
            var iconographer = new Iconographer(CompileApp("two", icon));

            // The 48-pixel image is chosen over the 16-pixel red one, and the dominant colour
            // comes from its opaque pixels.
            Assert.Equal(48, iconographer.OriginalIcon.Width);
            Assert.Equal("#2040A0", iconographer.DominantColorHex);
            var logo = iconographer.LogoTransparentImage;
            // The middle of the left edge lies in the clear quarter, the centre in the opaque
            // part.
            Assert.Equal(0, logo.GetPixel(0, logo.Height / 2).A);
            Assert.Equal(Color.FromArgb(0x20, 0x40, 0xA0).ToArgb(), logo.GetPixel(logo.Width / 2, logo.Height / 2).ToArgb());
            var landscape = iconographer.CoverLandscapeImage;
            // A 16:9 cover: width 16k and height 9k make both sides 144k.
            Assert.Equal(16 * landscape.Height, 9 * landscape.Width);
        }
    }
}
