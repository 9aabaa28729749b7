using System;
using Daybreak.Library.Models;

namespace Daybreak.Library
{
    public class PackageNotFoundException : Exception
    {
        public PackageNotFoundException(string message) : base(message)
        {
        }
    }

    public class Library
    {
        public Library(LibraryModel model)
        {
            Model = model;
        }

        public LibraryModel Model { get; }

        public string BaseDirectory => throw new NotImplementedException();
        public string ManifestDirectory => throw new NotImplementedException();
        public string StagingDirectory => throw new NotImplementedException();
        public string TempDirectory => throw new NotImplementedException();
        public string HotSwapDirectory => throw new NotImplementedException();
        public string RedistDirectory => throw new NotImplementedException();
        public bool IsAppLibrary => throw new NotImplementedException();

        public string InstallDirectoryForPackage(CommonManifest manifest) => throw new NotImplementedException();
        public string InstallPathForPackageManifest(string canonicalName) => throw new NotImplementedException();
        public string InstallPathForPackageMiniManifest(string canonicalName) => throw new NotImplementedException();
        public string StagedPathForPackageManifest(string canonicalName) => throw new NotImplementedException();

        public bool IsPackageInstalled(IntPtr? transaction, string canonicalName) => throw new NotImplementedException();
        public CommonManifest GetInstalledPackage(IntPtr? transaction, string canonicalName) => throw new NotImplementedException();

        public T GetInstalledPackage<T>(IntPtr? transaction, string canonicalName) where T : CommonManifest =>
            throw new NotImplementedException();

        public ChunkedManifest GetStagedPackage(IntPtr? transaction, string canonicalName) => throw new NotImplementedException();
    }
}
