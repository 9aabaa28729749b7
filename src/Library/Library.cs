/*
 * Maps package names to locations inside one library folder and reads installed or staged
 * manifests from there. Every path is built from BaseDirectory plus a fixed folder name from
 * LibraryModel. The readers first check through Io, within the given transaction, that the
 * manifest file exists. They raise PackageNotFoundException when it does not, and only otherwise
 * hand the path to ManifestUtil.
 */
using System;
using System.IO;
using Daybreak.Core;
using Daybreak.Library.Models;

namespace Daybreak.Library
{
    public class PackageNotFoundException : Exception
    {
        public PackageNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The layout of one library folder: installed packages under Software, their manifests and
    /// mini-manifests under Manifests, staged manifests under StagedManifests, and the working
    /// folders beside them.
    /// </summary>
    public class Library
    {
        private const string ManifestExtension = ".json";
        private const string MiniManifestExtension = ".json.mini";

        public Library(LibraryModel model)
        {
            Model = model;
        }

        public LibraryModel Model { get; }

        public string BaseDirectory => Model.Path;
        public string ManifestDirectory => Path.Combine(BaseDirectory, LibraryModel.ManifestFolder);
        public string StagingDirectory => Path.Combine(BaseDirectory, LibraryModel.StagingFolder);
        public string TempDirectory => Path.Combine(BaseDirectory, LibraryModel.TempFolder);
        public string HotSwapDirectory => Path.Combine(BaseDirectory, LibraryModel.HotSwapFolder);
        public string RedistDirectory => Path.Combine(BaseDirectory, LibraryModel.RedistFolder);
        /// <summary>
        /// A library counts as an app library unless its folder is the core library's. The
        /// comparison uses SamePath, so case and trailing separators do not matter.
        /// </summary>
        public bool IsAppLibrary => !SamePath(BaseDirectory, LibraryStore.CoreLibraryPath);

        private string SoftwareDirectory => Path.Combine(BaseDirectory, LibraryModel.SoftwareFolder);
        private string StagedManifestDirectory => Path.Combine(BaseDirectory, LibraryModel.StagedManifestFolder);

        /// <summary>
        /// Each package gets its own folder under Software named by its canonical name. For "foo",
        /// that is BaseDirectory/Software/foo.
        /// </summary>
        public string InstallDirectoryForPackage(CommonManifest manifest) =>
            Path.Combine(SoftwareDirectory, manifest.CanonicalName);

        public string InstallPathForPackageManifest(string canonicalName) =>
            Path.Combine(ManifestDirectory, canonicalName + ManifestExtension);

        /// <summary>
        /// The mini-manifest sits beside the full one with a longer extension. For "foo", these are
        /// Manifests/foo.json.mini and Manifests/foo.json.
        /// </summary>
        public string InstallPathForPackageMiniManifest(string canonicalName) =>
            Path.Combine(ManifestDirectory, canonicalName + MiniManifestExtension);

        public string StagedPathForPackageManifest(string canonicalName) =>
            Path.Combine(StagedManifestDirectory, canonicalName + ManifestExtension);

        /// <summary>
        /// A package counts as installed when its full manifest file exists. The Software folder is
        /// not checked.
        /// </summary>
        public bool IsPackageInstalled(IntPtr? transaction, string canonicalName) =>
            Io.PathIsFile(transaction, InstallPathForPackageManifest(canonicalName));

        public CommonManifest GetInstalledPackage(IntPtr? transaction, string canonicalName)
        {
            return ManifestUtil.Deserialise(transaction, ExistingManifestPath(transaction, InstallPathForPackageManifest(canonicalName)));
        }

        public T GetInstalledPackage<T>(IntPtr? transaction, string canonicalName) where T : CommonManifest
        {
            return ManifestUtil.Deserialise<T>(transaction, ExistingManifestPath(transaction, InstallPathForPackageManifest(canonicalName)));
        }

        public ChunkedManifest GetStagedPackage(IntPtr? transaction, string canonicalName)
        {
            return ManifestUtil.Deserialise<ChunkedManifest>(transaction, ExistingManifestPath(transaction, StagedPathForPackageManifest(canonicalName)));
        }

        /// <summary>
        /// Returns the path unchanged when it is a file, so callers can pass it straight to the
        /// deserialiser.
        /// </summary>
        private static string ExistingManifestPath(IntPtr? transaction, string path)
        {
            if (!Io.PathIsFile(transaction, path))
            {
                throw new PackageNotFoundException($"No manifest at '{path}'.");
            }

            return path;
        }

        private static bool SamePath(string a, string b)
        {
            // Both sides are made absolute and stripped of trailing separators, then compared
            // ignoring case. "C:\Lib\" and "c:\lib" therefore count as equal.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
