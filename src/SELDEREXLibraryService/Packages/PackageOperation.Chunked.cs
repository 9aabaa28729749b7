using System;
using Daybreak.Library.Models;

namespace Daybreak.SELDEREXLibraryService.Packages
{
    public static partial class PackageOperation
    {
        public static Error InstallChunkedPackage(string canonicalName, CommonManifest installedManifest,
            ChunkedPackageInstaller installer, string stagingDir, string installDir, string tempDir,
            ChunkedProgressUpdater updater, IChunkDownloader chunkDownloader, OafCancellationHandler cancellationHandler,
            IntPtr? transaction, bool inPlace) => throw new NotImplementedException();

        public static Error FinishChunkedPackageInstall(ChunkedPackageInstaller installer, CommonManifest installedManifest,
            string stagingDir, string installDir, string hotSwapDir, ChunkedProgressUpdater updater,
            Func<IntPtr, Error> finishInstall, IntPtr transaction, bool inPlace) => throw new NotImplementedException();
    }
}
