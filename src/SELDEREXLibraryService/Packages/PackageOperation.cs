using System;
using Daybreak.Library.Models;

namespace Daybreak.SELDEREXLibraryService.Packages
{
    public static partial class PackageOperation
    {
        public static Error InstallZipPackage(IntPtr transaction, ZipManifest manifest, string contentsDir, string installDir) =>
            throw new NotImplementedException();

        public static bool Hotswap(IntPtr transaction, CommonManifest installedManifest, string installDir, string hotSwapDir) =>
            throw new NotImplementedException();

        public static bool WriteManifest(IntPtr? transaction, CommonManifest manifest, string path, bool mini) =>
            throw new NotImplementedException();

        public static bool Verify(IntPtr? transaction, CommonManifest manifest, string dir, Action<long, long> progress) =>
            throw new NotImplementedException();

        public static bool ValidateHash(IntPtr? transaction, string path, string hash) => throw new NotImplementedException();

        public static void DeleteStaleFiles(IntPtr transaction, CommonManifest manifest, CommonManifest installedManifest, string installDir) =>
            throw new NotImplementedException();
    }
}
