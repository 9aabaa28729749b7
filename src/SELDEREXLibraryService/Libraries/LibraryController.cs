/*
 * Wraps one package library with install, uninstall, move, verify and asset-pack operations, and
 * most of them report failure as an Error value rather than an exception. Manifest lookups go
 * through GetInstalledLibraryPackage, which turns library lookup failures into LibrarianException
 * so callers can log them and return the carried Error. Installs extract packages into the temp
 * directory, lay files down through PackageOperation, and end in FinishInstall, which writes the
 * full manifest and the mini-manifest and then empties the temp directory. Chunked core upgrades
 * take two calls in order: CoreUpgradeChunkedStart stages each package and writes a staged
 * manifest, and CoreUpgradeChunkedFinish reads those manifests back, hot-swaps files, finishes
 * each install and deletes the staged manifest. The hot-swap directory is shared scratch space
 * that several paths clear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Daybreak.Core;
using Daybreak.Library;
using Daybreak.Library.Models;
using Daybreak.SELDEREXLibraryService.Packages;
using Daybreak.Util;
using Newtonsoft.Json.Linq;

namespace Daybreak.SELDEREXLibraryService.Libraries
{
    /// <summary>
    /// Holds no state besides the library it wraps, and every path below is derived from that
    /// library, so one controller works on one library; MovePackage takes its target library as an
    /// argument.
    /// </summary>
    public class LibraryController
    {
        private readonly Library.Library _library;

        public LibraryController(Library.Library library)
        {
            _library = library;
        }

        /// <summary>
        /// Translates the library's two lookup failures into LibrarianException, carrying
        /// ErrorPackageDoesNotExist or ErrorInvalidPackage and keeping the original as the inner
        /// exception. Any other exception passes through unchanged.
        /// </summary>
        public CommonManifest GetInstalledLibraryPackage(IntPtr? transaction, string canonicalName)
        {
            try {
                return _library.GetInstalledPackage(transaction, canonicalName);
            } catch (Library.PackageNotFoundException pnfe) {
                throw new LibrarianException(
                    $"Package {canonicalName} not found",
                    Error.ErrorPackageDoesNotExist, pnfe);
            } catch (Library.Models.InvalidManifestException ime) {
                throw new LibrarianException(
                    $"Error loading package {canonicalName}",
                    Error.ErrorInvalidPackage, ime);
            }
        }

        /// <summary>
        /// Typed variant of the lookup above with the same error translation, used where a
        /// ChunkedManifest is required, such as DLC handling and combining chunked manifests.
        /// </summary>
        public T GetInstalledLibraryPackage<T>(IntPtr? transaction, string canonicalName) where T : CommonManifest
        {
            try {
                return _library.GetInstalledPackage<T>(transaction, canonicalName);
            } catch (Library.PackageNotFoundException pnfe) {
                throw new LibrarianException(
                    $"Package {canonicalName} not found",
                    Error.ErrorPackageDoesNotExist, pnfe);
            } catch (Library.Models.InvalidManifestException ime) {
                throw new LibrarianException(
                    $"Error loading package {canonicalName}",
                    Error.ErrorInvalidPackage, ime);
            }
        }

        /// <summary>
        /// Remove a package from the app library.
        /// </summary>
        /// <param name="transaction">Transaction token.</param>
        /// <param name="packageName">Package to remove.</param>
        /// <returns>Error code.</returns>
        public Error UninstallPackage(IntPtr transaction, string packageName)
        {
            // If the manifest cannot be loaded, the uninstall ends before anything is deleted and
            // returns the lookup's Error code.
            CommonManifest appManifest;
            try {
                appManifest = GetInstalledLibraryPackage(transaction, packageName);
            } catch (LibrarianException e) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error loading manifest.{Environment.NewLine}{e}");
                return e.Error;
            }

            // For third party packages, the package we are removing is the app package, remove it and then remove its
            // associated asset package.
            if (appManifest.IsThirdParty && (appManifest.PackageType == PackageKind.CoreApp)) {
                UninstallPackage(transaction, packageName + Library.Models.AssetPackManifest.AssetsSuffix);
            } else {
                // Other packages have their install directory deleted. If an IoException occurs,
                // one more attempt follows after Restart Manager shuts down whatever holds files
                // in that directory.
                string installDirectory = _library.InstallDirectoryForPackage(appManifest);
                try {
                    // Remove contents
                    Io.RecursivelyDeleteDirectory(null, installDirectory, false);
                } catch (Io.IoException directoryIoe) {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Error deleting package directory. Trying Restart Manager\n{directoryIoe}");
                    try {
                        // Try to force it by shutting down the binary that's holding it open
                        RestartManager.ShutDownObstacles(installDirectory.DenormalisePath());
                        Io.RecursivelyDeleteDirectory(null, installDirectory, false);
                    } catch (RestartManager.RestartManagerException rmException) {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error in RestartManager'.\n {rmException}");
                        // Both failure paths of the second attempt return the same code, so the
                        // caller cannot tell a Restart Manager failure from a repeated delete
                        // failure.
                        return Error.ErrorDeletingPackageContents;
                    } catch (Io.IoException ioe) {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error deleting package directory.\n{ioe}");
                        return Error.ErrorDeletingPackageContents;
                    }
                }
            }

            // Manifest removal runs only after the contents are gone. A failed content deletion
            // returns early and leaves the manifest in place, so the package still counts as
            // installed.
            try {
                // Remove manifest
                Io.UninstallFile(transaction, _library.InstallPathForPackageManifest(packageName));
            } catch (Io.IoException manifestIoe) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error uninstalling manifest file.\n{manifestIoe}");
                return Error.ErrorDeletingPackageManifest;
            }

            // The mini-manifest is optional. It is removed only when the file exists, so a package
            // without one still uninstalls with Success.
            string minimanifestPath = _library.InstallPathForPackageMiniManifest(packageName);
            try {
                if (Io.PathIsFile(transaction, minimanifestPath)) {
                    // Remove mini-manifest
                    Io.UninstallFile(transaction, minimanifestPath);
                }
            } catch (Io.IoException minimanifestIoe) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error uninstalling mini manifest file.\n{minimanifestIoe}");
                return Error.ErrorDeletingPackageManifest;
            }

            return Error.Success;
        }

        public Error MovePackage(IntPtr transaction, string packageName, Library.Library newLibrary)
        {
            // Moves a package's contents and both manifests from this library to newLibrary. When
            // both base directories are on the same volume, the whole install directory is passed
            // to InstallTrustedFile as one source path; otherwise each file is copied.
            Lumberjack.Log(Lumberjack.Severity.Info, $"Moving package {packageName} from {_library.BaseDirectory} to {newLibrary.BaseDirectory}");

            // The installed check runs first, so a missing package returns
            // ErrorPackageDoesNotExist without going through the exception translation.
            if (!_library.IsPackageInstalled(transaction, packageName)) {
                return Error.ErrorPackageDoesNotExist;
            }

            CommonManifest manifestToMove;
            try {
                manifestToMove = GetInstalledLibraryPackage(transaction, packageName);
            } catch (LibrarianException e) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error loading manifest.{Environment.NewLine}{e}");
                return e.Error;
            }

            // copy marks the cross-volume case. In that case the source directory must be deleted
            // at the end, because the files were copied and not moved.
            var copy = false;
            if (Io.GetPathVolumeId(_library.BaseDirectory) == Io.GetPathVolumeId(newLibrary.BaseDirectory)) {
                // Move (same disk)
                Lumberjack.Log(Lumberjack.Severity.Info, $"Both locations are on the same volume");

                string sourceInstallDirectory = _library.InstallDirectoryForPackage(manifestToMove);
                string targetInstallDirectory = newLibrary.InstallDirectoryForPackage(manifestToMove);
                try {
                    Io.InstallTrustedFile(transaction, sourceInstallDirectory, targetInstallDirectory);
                } catch (Io.IoException ioe) {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Error moving files.{Environment.NewLine}{ioe}");
                    return Error.ErrorInstallingPackageContents;
                }
            } else {
                // Copy (dfferent disks)
                Lumberjack.Log(Lumberjack.Severity.Info, $"Locations are on different volumes");

                // Only the files listed in the manifest's FileNames are copied. The copies are
                // made with null instead of the transaction, and the first failing file returns
                // ErrorInstallingPackageContents.
                foreach (var file in manifestToMove.FileNames) {
                    try {
                        string source = Path.Combine(_library.InstallDirectoryForPackage(manifestToMove), file);
                        string target = Path.Combine(newLibrary.InstallDirectoryForPackage(manifestToMove), file);
                        Io.CopyFile(null, source, target);
                    } catch (Io.IoException ioe) {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error copying file {file}.{Environment.NewLine}{ioe}");
                        return Error.ErrorInstallingPackageContents;
                    }
                }
                copy = true;
            }

            try {
                // Both manifests are installed under the canonical name from the loaded manifest,
                // not under the packageName argument. The full manifest goes first, then the
                // mini-manifest.
                Io.InstallTrustedFile(transaction, _library.InstallPathForPackageManifest(manifestToMove.CanonicalName), newLibrary.InstallPathForPackageManifest(manifestToMove.CanonicalName));
            } catch (Io.IoException ioe) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error moving manifest.{Environment.NewLine}{ioe}");
                return Error.ErrorInstallingPackageManifest;
            }

            try {
                Io.InstallTrustedFile(transaction, _library.InstallPathForPackageMiniManifest(manifestToMove.CanonicalName), newLibrary.InstallPathForPackageMiniManifest(manifestToMove.CanonicalName));
            } catch (Io.IoException ioe) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error moving mini manifest.{Environment.NewLine}{ioe}");
                return Error.ErrorInstallingPackageManifest;
            }

            // The source directory is removed only in the copy case and only after both manifests
            // reached the new library. The delete runs outside the transaction, and its exceptions
            // are not caught here.
            if (copy) {
                Io.RecursivelyDeleteDirectory(null, _library.InstallDirectoryForPackage(manifestToMove), true);
            }

            return Error.Success;
        }

        /// <summary>
        /// Uninstall a DLC for an Application package.
        /// </summary>
        /// <param name="transaction">Transaction token.</param>
        /// <param name="packageName">Application package.</param>
        /// <param name="dlcName">DLC name.</param>
        /// <returns>
        /// <see cref="Error.Success"/> when successful, any other <see cref="Error"/> otherwise.
        /// </returns>
        public Error UninstallDlc(IntPtr transaction, string packageName, string dlcName)
        {
            // DLC entries live in the Dlc dictionary of the parent's ChunkedManifest. Uninstalling
            // one deletes its files from the parent's install directory and then rewrites the
            // parent's manifests.
            ChunkedManifest appManifest;

            try {
                appManifest = GetInstalledLibraryPackage<ChunkedManifest>(transaction, packageName);
            } catch (LibrarianException e) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error loading manifest.\n{e}");
                return e.Error;
            }

            // An unknown dlcName returns ErrorPackageDoesNotExist before any file is touched.
            if (!appManifest.Dlc.ContainsKey(dlcName)) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"DLC package '{dlcName}' is not installed!");
                return Error.ErrorPackageDoesNotExist;
            }

            var dlc = appManifest.Dlc[dlcName];
            foreach (var dlcFile in dlc.FileNames) {
                var installedFileName = Path.Combine(_library.InstallDirectoryForPackage(appManifest), dlcFile);
                try {
                    // Every exception type is caught here, not just IoException, and the first
                    // failure stops the loop with ErrorDeletingPackageContents.
                    Io.UninstallFile(transaction, installedFileName);
                } catch (Exception ioe) {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Error uninstalling file '{dlcFile}'!\n{ioe}");
                    return Error.ErrorDeletingPackageContents;
                }
            }

            // The entry is dropped only after all of its files are deleted. FinishInstall then
            // writes both manifests, so the manifests on disk no longer list the DLC.
            appManifest.Dlc.Remove(dlcName);

            return FinishInstall(transaction, appManifest);
        }

        /// <summary>
        /// Copies the DLC entries of the currently installed manifest into a new application
        /// manifest, so an app reinstall or upgrade keeps DLC installed earlier. It does nothing
        /// when the app is not installed. An entry with the same canonical name is overwritten by
        /// the installed one.
        /// </summary>
        private void MergeInstalledDlc(ChunkedManifest applicationManifest)
        {
            if (!_library.IsPackageInstalled(null, applicationManifest.CanonicalName)) {
                return;
            }

            var installedManifest = GetInstalledLibraryPackage(null, applicationManifest.CanonicalName) as ChunkedManifest;
            // The as-cast yields null when the installed manifest is not a ChunkedManifest, and ?.
            // then leaves installedDlc null, which the check below turns into an early return.
            IEnumerable<ChunkedManifest> installedDlc = installedManifest?.Dlc.Values;

            if (installedDlc == null) {
                return;
            }

            foreach (ChunkedManifest dlc in installedDlc) {
                applicationManifest.Dlc[dlc.CanonicalName] = dlc;
            }
        }

        /// <summary>
        /// Folds the extracted chunked manifests into one application manifest whose Dlc dictionary
        /// holds every DLC. For example, [App, DlcA, DlcB] gives App with DlcA and DlcB added,
        /// while [DlcA, DlcB] loads the installed parent of DlcA and adds both to it. An empty list
        /// makes First() throw InvalidOperationException.
        /// </summary>
        private ChunkedManifest CombineChunkedManifests(List<ChunkedManifest> manifests)
        {
            ChunkedManifest appManifest;
            IEnumerable<ChunkedManifest> dlcManifests;

            ChunkedManifest first = manifests.First();
            // The first package _should_ either be a CoreApp or AppDlc package.
            // Please bear in mind that we're using the wrong terminology here.
            // It means "Application (App)" (as opposed to kernel space "Core")
            // and "Downloadable Content (Dlc)" packages.  So application, or
            // downloadable content.
            if ((first.PackageType != PackageKind.CoreApp) &&
                (first.PackageType != PackageKind.AppDlc)) {
                throw new LibrarianException($"Package '{first.CanonicalName}' is of unexpected type '{first.PackageType}'!", Error.ErrorInvalidManifest);
            }

            // If the first package is an application, the common manifest is it's.  Otherwise, it's
            // the previously-installed application package.
            if (first.PackageType == PackageKind.CoreApp) {
                appManifest = first;
                dlcManifests = manifests.Skip(1);
                // Installed DLC is merged in before the loop below, so a DLC that is both
                // installed and newly extracted ends up with the newly extracted manifest.
                MergeInstalledDlc(appManifest);
            } else {
                // Only the first manifest's parent is looked up. Every later DLC is attached to
                // that same parent regardless of its own ParentCanonicalName. If the parent is not
                // installed, a LibrarianException propagates.
                appManifest = GetInstalledLibraryPackage<ChunkedManifest>(null, first.ParentCanonicalName);
                dlcManifests = manifests;
            }

            foreach (ChunkedManifest dlc in dlcManifests) {
                // A second CoreApp, or any other non-DLC type after the first entry, fails the
                // whole combine with ErrorInvalidManifest.
                if (dlc.PackageType != PackageKind.AppDlc) {
                    throw new LibrarianException($"Package '{dlc.CanonicalName}' is of unexpected type '{dlc.PackageType}'!", Error.ErrorInvalidManifest);
                }

                appManifest.Dlc[dlc.CanonicalName] = dlc;
            }

            return appManifest;
        }

        /// <summary>
        /// Installs an application and/or its DLC from signed chunked packages. It extracts them in
        /// one transaction, combines the manifests, downloads and stages the chunks, and then
        /// finishes in a second transaction that also writes the manifests.
        /// </summary>
        public Error InstallChunkedPackage(IEnumerable<SignedFile> zips, ChunkedProgressUpdater updater, OafCancellationHandler oafCancellationHandler, IChunkDownloader chunkDownloader)
        {
            ChunkedManifest applicationManifest;
            List<ChunkedManifest> packageManifests;

            try {
                // TxF opens a transaction around the extraction lambda. From the extraction
                // results, only the manifests are kept.
                packageManifests = TxF.PerformBlockInTransaction(transaction =>
                    LibrarianOperation.ExtractPackages<ChunkedManifest>(transaction, zips, _library.TempDirectory)
                        .Select(info => info.Manifest).ToList()
                );
            } catch (LibrarianException e) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error starting chunked install!\n{e}");
                return e.Error;
            }

            try {
                // Merge the package manifests into one application manifest
                applicationManifest = CombineChunkedManifests(packageManifests);
            } catch (LibrarianException le) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error processing chunked manifests.\n{le}");
                return le.Error;
            }

            // Determine if this is a hot-swap or an upgrade.
            CommonManifest installedManifest = null;
            if (_library.IsPackageInstalled(null, applicationManifest.CanonicalName)) {
                installedManifest = GetInstalledLibraryPackage(null, applicationManifest.CanonicalName);
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Found existing manifest for '{installedManifest.CanonicalName}' version code {installedManifest.VersionCode}");
            }

            // inPlace is true only when the app is already installed and every new package is
            // AppDlc. For example, an installed app plus [DlcA] gives true, and [App, DlcA] gives
            // false.
            var inPlace = installedManifest != null;

            // If the /new/ install consists entirely of DLC packages, install in place
            foreach (ChunkedManifest package in packageManifests) {
                if (package.PackageType != PackageKind.AppDlc) {
                    inPlace = false;
                    break;
                }
            }

            if (inPlace) {
                Lumberjack.Log(Lumberjack.Severity.Info, "Only DLCs - installing in place");
            }

            // Construct a chunk file dictionary
            var packageChunkFiles = new Dictionary<string, Dictionary<string, ChunkedManifest.ChunkedFile>>();
            // In place, the installer gets only the new packages' files. Otherwise it gets the
            // app's own files plus those of every DLC in the combined manifest, including DLC
            // merged from the installed manifest.
            if (inPlace) {
                foreach (ChunkedManifest package in packageManifests) {
                    packageChunkFiles[package.CanonicalName] = package.Files;
                }
            } else {
                packageChunkFiles[applicationManifest.CanonicalName] = applicationManifest.Files;
                foreach (var pair in applicationManifest.Dlc) {
                    packageChunkFiles[pair.Key] = pair.Value.Files;
                }
            }

            var installer = new ChunkedPackageInstaller(packageChunkFiles);
            // Staging goes under StagingDirectory/<name> and temporary data under
            // TempDirectory/<name>, and the target is the package's install directory. No
            // transaction is passed to this step.
            Error installError =  PackageOperation.InstallChunkedPackage(
                applicationManifest.CanonicalName,
                installedManifest,
                installer,
                Path.Combine(_library.StagingDirectory, applicationManifest.CanonicalName),
                _library.InstallDirectoryForPackage(applicationManifest),
                Path.Combine(_library.TempDirectory, applicationManifest.CanonicalName),
                updater,
                chunkDownloader,
                oafCancellationHandler,
                null,
                inPlace);
            if (installError != Error.Success) {
                return installError;
            }

            // A GUID suffix gives each hot-swap its own subdirectory, so two installs of the same
            // package never share one.
            var hotSwapDir = Path.Combine(_library.HotSwapDirectory,
                $"{applicationManifest.CanonicalName}-{Guid.NewGuid():D}");
            // The finish step, including FinishInstall's manifest writes, runs in one transaction
            // through PerformBlockInTransactionDeprecated. That wrapper throws inside the block on
            // a non-Success result and maps exceptions back to Error codes.
            var txnResult = PerformBlockInTransactionDeprecated(transaction => PackageOperation.FinishChunkedPackageInstall(installer, installedManifest,
                Path.Combine(_library.StagingDirectory, applicationManifest.CanonicalName),
                _library.InstallDirectoryForPackage(applicationManifest), hotSwapDir, updater,
                tx => FinishInstall(tx, applicationManifest), transaction, inPlace));
            // The hot-swap directory is cleared after the finish whether it succeeded or not,
            // outside any transaction. Failures here are only logged.
            ClobberHotSwapDirectory(null);
            return txnResult;
        }

        /// <summary>
        /// Install a package from a ZIP file.
        /// </summary>
        /// <param name="transaction">Transaction token.</param>
        /// <param name="zip">Path to ZIP file to install.</param>
        /// <returns>Error code from operation.</returns>
        public Error InstallZipPackage(IntPtr transaction, SignedFile zip)
        {
            PackageInfo<ZipManifest> packageManifest;

            // Clear hot-swap directory, don't worry about errors
            if (!_library.IsAppLibrary) {
                try {
                    if (Io.PathIsDirectory(transaction, _library.HotSwapDirectory)) {
                        Io.RecursivelyDeleteDirectory(transaction, _library.HotSwapDirectory, false);
                    }
                } catch (Io.IoException ioe) {
                    Lumberjack.Log(Lumberjack.Severity.Debug, $"Unable to clobber hot-swap directory.  Continuing...\n{ioe}");
                }
            }

            try {
                // A single zip goes through the multi-package extractor, and First() takes its one
                // result.
                packageManifest = LibrarianOperation.ExtractPackages<ZipManifest>(transaction, new List<SignedFile> { zip }, _library.TempDirectory).First();
            } catch (LibrarianException le) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error starting installation!\n{le}");
                return le.Error;
            }

            // Determine if this is a hot-swap or an upgrade.
            CommonManifest installedManifest = null;
            if (_library.IsPackageInstalled(transaction, packageManifest.Manifest.CanonicalName)) {
                installedManifest =
                    GetInstalledLibraryPackage(transaction, packageManifest.Manifest.CanonicalName);
                Lumberjack.Log(Lumberjack.Severity.Debug,
                    $"Found existing manifest for '{installedManifest.CanonicalName}' version code {installedManifest.VersionCode}");
            }

            // Determine the library type
            if (packageManifest.Manifest.PackageType == PackageKind.CoreApp && _library.IsAppLibrary) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Can't install core packages to app libraries!");
                return Error.ErrorInvalidLibraryType;
            }

            if (!_library.IsAppLibrary && packageManifest.Manifest.PackageType != PackageKind.CoreApp) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Only core packages can be installed to the core library!");
                return Error.ErrorInvalidLibraryType;
            }

            var targetInstallDirectoryPath = _library.InstallDirectoryForPackage(packageManifest.Manifest);

            // Hot-swap
            // Don't hot-swap the main library
            if (!_library.IsAppLibrary &&
                installedManifest != null) {
                Lumberjack.Log(Lumberjack.Severity.Debug,
                    $"Attempting to hot-swap '{installedManifest.CanonicalName}'.  Stand by...");
                var hotSwapDir = Path.Combine(_library.HotSwapDirectory,
                    $"{installedManifest.CanonicalName}-{Guid.NewGuid():D}");
                if (!PackageOperation.Hotswap(transaction, installedManifest, targetInstallDirectoryPath, hotSwapDir)) {
                    Lumberjack.Log(Lumberjack.Severity.Error, "Error starting hot-swap.");
                    return Error.ErrorStartingHotSwap;
                }
            }

            // Install directory contents
            Error installError = PackageOperation.InstallZipPackage(transaction,
                packageManifest.Manifest, packageManifest.ZipContentsPath, targetInstallDirectoryPath);
            if (installError != Error.Success) {
                return installError;
            }

            return FinishInstall(transaction, packageManifest.Manifest);
        }

        /// <summary>
        /// Final step shared by the zip install, the chunked finishes and DLC uninstall. It writes
        /// the full manifest and then the mini-manifest (the call with true), and then empties the
        /// temp directory. A cleanup failure is only logged and still returns Success, because both
        /// manifests are already written by then.
        /// </summary>
        private Error FinishInstall(IntPtr transaction, CommonManifest appManifest)
        {
            // Install manifest
            if (!PackageOperation.WriteManifest(transaction,
                appManifest,
                _library.InstallPathForPackageManifest(appManifest.CanonicalName), false)) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Error creating manifest file.");
                return Error.ErrorInstallingPackageManifest;
            }

            if (!PackageOperation.WriteManifest(transaction,
                appManifest, _library.InstallPathForPackageMiniManifest(appManifest.CanonicalName), true)) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Error creating mini-manifest file.");
                return Error.ErrorInstallingPackageManifest;
            }

            // Clean up
            try {
                Io.RecursivelyDeleteDirectory(transaction, _library.TempDirectory, false);
            } catch (Io.IoException ioe) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error cleaning up.\n{ioe}");
            }

            return Error.Success;
        }

        /// <summary>
        /// First of the two chunked core-upgrade calls. For each package, in list order, it stages
        /// the chunks with inPlace true and writes the package's manifest to the staged-manifest
        /// path, not to the library's manifest path. The first failing package returns its error,
        /// and packages earlier in the list keep their staged output.
        /// </summary>
        public Error CoreUpgradeChunkedStart(List<SignedFile> zips, ChunkedProgressUpdater updater, OafCancellationHandler oafCancellationHandler, IChunkDownloader chunkDownloader)
        {
            List<ChunkedManifest> packageManifests;

            try {
                packageManifests = TxF.PerformBlockInTransaction(transaction => 
                    LibrarianOperation.ExtractPackages<ChunkedManifest>(transaction, zips, _library.TempDirectory)
                        .Select(info => info.Manifest).ToList()
                );
            } catch (LibrarianException e) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error starting chunked core update!\n{e}");
                return e.Error;
            }

            var packageManifestBackups = new Dictionary<string, CommonManifest>();
            var packageInstallers = new Dictionary<string, ChunkedPackageInstaller>();

            foreach (ChunkedManifest manifest in packageManifests) {
                var packageInstaller = new ChunkedPackageInstaller(new Dictionary<string, Dictionary<string, ChunkedManifest.ChunkedFile>>
                {
                    [manifest.CanonicalName] = manifest.Files
                });
                packageInstallers[manifest.CanonicalName] = packageInstaller;

                // Determine if this is an upgrade.  It technically could be a hot-swap,
                // but we use the installed manifest for metadata and backup purposes,
                // and when staging, we do not write it to the main library.
                CommonManifest installedManifest = null;
                if (_library.IsPackageInstalled(null, manifest.CanonicalName)) {
                    installedManifest =
                        GetInstalledLibraryPackage(null, manifest.CanonicalName);
                    Lumberjack.Log(Lumberjack.Severity.Debug,
                        $"Found existing manifest for '{installedManifest.CanonicalName}' version code {installedManifest.VersionCode}");
                }
                packageManifestBackups[manifest.CanonicalName] = installedManifest;

                // do the actual install
                var installError = PackageOperation.InstallChunkedPackage(
                    manifest.CanonicalName,
                    installedManifest,
                    packageInstaller,
                    Path.Combine(_library.StagingDirectory, manifest.CanonicalName),
                    _library.InstallDirectoryForPackage(manifest),
                    Path.Combine(_library.TempDirectory, manifest.CanonicalName),
                    updater,
                    chunkDownloader,
                    oafCancellationHandler,
                    null, true);
                if (installError != Error.Success) {
                    return installError;
                }

                // This local function captures the loop's manifest, so each call stages that
                // package's manifest in full, as CoreUpgradeChunkedFinish reads it back.
                bool ManifestStagingCallback(IntPtr transaction)
                {
                    // Write staged manifest
                    string stagedPath = _library.StagedPathForPackageManifest(manifest.CanonicalName);
                    return PackageOperation.WriteManifest(transaction, manifest, stagedPath, false);
                }

                // Each staged-manifest write runs in its own transaction, so a later package's
                // failure does not touch manifests already staged for earlier packages.
                var success = TxF.PerformBlockInTransaction(ManifestStagingCallback);

                if (!success) {
                    return Error.ErrorInstallingPackageManifest;
                }
            }

            return Error.Success;
        }

        public Error CoreUpgradeChunkedFinish(IntPtr transaction, List<string> packageNames)
        {
            // Second of the two chunked core-upgrade calls, run after CoreUpgradeChunkedStart. For
            // each name, it reads the staged manifest and runs the chunked install step again
            // inside the caller's transaction. It then hot-swaps, finishes with manifest writes
            // and deletes the staged manifest. The hot-swap directory is cleared only when every
            // package succeeded.
            foreach (var packageName in packageNames) {
                // Nothing here catches a failure from GetStagedPackage, so a missing staged
                // manifest escapes as an exception instead of an Error.
                var manifest = _library.GetStagedPackage(transaction, packageName);
                var packageInstaller = new ChunkedPackageInstaller(new Dictionary<string, Dictionary<string, ChunkedManifest.ChunkedFile>>
                {
                    [manifest.CanonicalName] = manifest.Files
                });

                // Determine if this is an upgrade.  It technically could be a hot-swap,
                // but we use the installed manifest for metadata and backup purposes,
                // and when staging, we do not write it to the main library.
                CommonManifest installedManifest = null;
                if (_library.IsPackageInstalled(null, manifest.CanonicalName)) {
                    installedManifest =
                        GetInstalledLibraryPackage(null, manifest.CanonicalName);
                    Lumberjack.Log(Lumberjack.Severity.Debug,
                        $"Found existing manifest for '{installedManifest.CanonicalName}' version code {installedManifest.VersionCode}");
                }

                // do the actual install
                var installError = PackageOperation.InstallChunkedPackage(
                    manifest.CanonicalName,
                    installedManifest,
                    packageInstaller,
                    Path.Combine(_library.StagingDirectory, manifest.CanonicalName),
                    _library.InstallDirectoryForPackage(manifest),
                    Path.Combine(_library.TempDirectory, manifest.CanonicalName),
                    null, null, null, transaction, true);
                if (installError != Error.Success) {
                    return installError;
                }

                Lumberjack.Log(Lumberjack.Severity.Debug, $"Hot-swapping '{manifest.CanonicalName}'. ");
                var hotSwapDir = Path.Combine(_library.HotSwapDirectory,
                    $"{manifest.CanonicalName}-{Guid.NewGuid():D}");
                try {
                    // HotSwapNonWholeFiles gets a GUID-named directory under HotSwapDirectory. An
                    // IoException returns ErrorStartingHotSwap before any manifest is written.
                    packageInstaller.HotSwapNonWholeFiles(transaction,
                        _library.InstallDirectoryForPackage(manifest), hotSwapDir);
                } catch (Io.IoException ioe) {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Error hot-swapping: {ioe}");
                    return Error.ErrorStartingHotSwap;
                }
                   
                // Finish install
                installError = PackageOperation.FinishChunkedPackageInstall(packageInstaller, installedManifest,
                    Path.Combine(_library.StagingDirectory, manifest.CanonicalName),
                    _library.InstallDirectoryForPackage(manifest), null, null,
                    tx => FinishInstall(tx, manifest), transaction, true);
                // Stale file cleanup
                if (installedManifest != null && installError == Error.Success) {
                    PackageOperation.DeleteStaleFiles(transaction, manifest, installedManifest,
                        _library.InstallDirectoryForPackage(manifest));
                }
                if (installError != Error.Success) {
                    return installError;
                }

                // Delete staged manifest
                var stagedPath = _library.StagedPathForPackageManifest(manifest.CanonicalName);
                try {
                    // Failure to delete the staged manifest is only a warning, because the package
                    // is already installed at this point.
                    Io.DeleteFile(transaction, stagedPath);
                } catch (Io.IoException e) {
                    Lumberjack.Log(Lumberjack.Severity.Warning, $"Unable to delete temporary manifest \"{stagedPath}\": {e}");
                }
            }

            ClobberHotSwapDirectory(transaction);
            return Error.Success;
        }

        /// <summary>
        /// Takes a nullable transaction so it can run inside the caller's transaction or with none
        /// (null). Errors are logged at Debug and swallowed.
        /// </summary>
        private void ClobberHotSwapDirectory(IntPtr? transaction)
        {
            try {
                if (Io.PathIsDirectory(transaction, _library.HotSwapDirectory)) {
                    Io.RecursivelyDeleteDirectory(transaction, _library.HotSwapDirectory, true);
                }
            } catch (Io.IoException ioe) {
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Unable to clobber hot-swap directory.  Continuing...\n{ioe}");
            }
        }

        /// <summary>
        /// Verify an installed package against its manifest.
        /// </summary>
        /// <param name="transaction">Transaction token.</param>
        /// <param name="packageName">Package to verify.</param>
        /// <returns>Error code from operation.</returns>
        public Error VerifyPackage(IntPtr transaction, string packageName)
        {
            // Reads the manifest straight from its install path instead of using
            // GetInstalledLibraryPackage, so any exception while parsing maps to
            // ErrorInvalidManifest. PackageOperation.Verify then checks the install directory
            // against that manifest.
            string manifestFilePath = _library.InstallPathForPackageManifest(packageName);

            CommonManifest manifest;
            try {
                manifest = LibrarianOperation.DeserialiseManifest(transaction, manifestFilePath);
            } catch (Exception e) {
                Lumberjack.Log(Lumberjack.Severity.Error,
                    $"Error parsing manifest file '{manifestFilePath}'.{Environment.NewLine}{e}");
                return Error.ErrorInvalidManifest;
            }

            var installDirectory = _library.InstallDirectoryForPackage(manifest);
            if (!PackageOperation.Verify(transaction, manifest, installDirectory, null)) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Invalid package.");
                return Error.ErrorInvalidPackage;
            }

            return Error.Success;
        }

        /// <summary>
        /// Moves one redistributable and its signature into RedistDirectory, validates the
        /// signature there, and deletes the signature file afterwards. The redistributable's target
        /// name is its file name after RemoveSuffix(".temp"), while the signature keeps its own
        /// file name.
        /// </summary>
        private Error ProcessRedistributable(IntPtr transaction, SignedFile redistributable)
        {
            Lumberjack.Log(Lumberjack.Severity.Debug, $"Verifying redistributable '{redistributable.FilePath}' against signature '{redistributable.SignaturePath}'.");

            var redistributableTarget = Path.Combine(_library.RedistDirectory,
                Path.GetFileName(redistributable.FilePath));
            var redistributableSignatureTarget = Path.Combine(_library.RedistDirectory,
                Path.GetFileName(redistributable.SignaturePath));

            // put files in the correct place
            redistributableTarget = redistributableTarget.RemoveSuffix(".temp");
            try {
                // The redistributable move is wrapped in Mixins.Retryable for IoException with the
                // count 5, while the signature move below gets a single attempt.
                Mixins.Retryable<Io.IoException>(5, () => Io.InstallUnsafeFile(transaction, redistributable.FilePath, redistributableTarget));
            } catch (Io.IoException ioe) {
                Lumberjack.Log(Lumberjack.Severity.Error,
                    $"Error acquiring redistributable '{redistributable.FilePath}'!\n{ioe}");
                return Error.ErrorMovingRedistributable;
            }

            try {
                Io.InstallUnsafeFile(transaction, redistributable.SignaturePath, redistributableSignatureTarget);
            } catch (Io.IoException ioe) {
                Lumberjack.Log(Lumberjack.Severity.Error,
                    $"Error acquiring signature '{redistributable.SignaturePath}'!\n{ioe}");
                return Error.ErrorMovingSignature;
            }

            // validate
            try {
                LibrarianOperation.ValidateSignature(transaction, redistributableTarget,
                    redistributableSignatureTarget);
            } catch (LibrarianException le) {
                Lumberjack.Log(Lumberjack.Severity.Error,
                    $"Redistributable signature validation failed with error code {le.Error}!\n{le}");
                // An invalid-package-signature result is reported as ErrorInvalidRedistSignature
                // so callers can tell it from a package failure, and other validation errors pass
                // through unchanged. Files already moved into RedistDirectory are not removed on
                // this path.
                return le.Error == Error.ErrorInvalidPackageSignature
                    ? Error.ErrorInvalidRedistSignature
                    : le.Error;
            }

            try {
                // The signature is needed only for validation, so it is deleted once validation
                // passes. A delete failure is a warning, and the method still returns Success.
                Io.UninstallFile(transaction, redistributableSignatureTarget);
            } catch (Io.IoException ioe) {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Unable to delete redistributable signature post-validation!\n{ioe}");
            }

            return Error.Success;
        }

        public Error VerifyAndMoveRedistributables(IntPtr transaction, List<SignedFile> redistributables)
        {
            // Only the core library accepts redistributables. They are processed in list order,
            // all within the caller's transaction, and the first failure stops the loop and
            // returns its error.
            if (_library.IsAppLibrary) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Invalid library type for this operation!");
                return Error.ErrorInvalidLibraryType;
            }

            foreach (var file in redistributables) {
                var error = ProcessRedistributable(transaction, file);
                if (error != Error.Success) {
                    Lumberjack.Log(Lumberjack.Severity.Error,
                        $"Signature validation failed for '{file.FilePath}'.");
                    return error;
                }
            }

            return Error.Success;
        }

        /// <summary>
        /// Adapts an Error-returning block to TxF.PerformBlockInTransaction, which signals failure
        /// by exceptions. A non-Success result is thrown so it escapes the block and is then caught
        /// here. LibrarianException maps to its Error, and the three TxF exceptions map to their
        /// codes. Any other exception falls through to result; for example, a block returning
        /// ErrorInstallingPackageManifest is thrown, caught, unmatched, and returned as that same
        /// code.
        /// </summary>
        public static Error PerformBlockInTransactionDeprecated(Func<IntPtr, Error> block)
        {
            // GenericFailure remains the result only when the block throws before it returns a
            // value.
            var result = Error.GenericFailure;
            try {
                TxF.PerformBlockInTransaction<object>(transaction =>
                {
                    result = block(transaction);

                    if (result != Error.Success) {
                        throw new Exception($"Block returned {result}.");
                    }

                    return null;
                });
            } catch (Exception e) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception in PerformBlockInTransaction():\n{e}");

                if (e is LibrarianException exception) {
                    return exception.Error;
                }

                if (e is TxF.TxfCommitException) {
                    return Error.ErrorCommittingTransaction;
                }

                if (e is TxF.TxfRollbackException) {
                    return Error.ErrorRollingBackTransaction;
                }

                if (e is TxF.TxfCreateException) {
                    return Error.ErrorCreatingTransaction;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds an asset package for a third-party app from images that Iconographer derives from
        /// the app's launch file. It writes six images into the asset package's install directory
        /// and hashes each into the manifest's Files map. Only the full manifest is written; there
        /// is no mini-manifest and no temp cleanup.
        /// </summary>
        public Error GenerateAssetPack(IntPtr transaction, string packageName)
        {
            CommonManifest targetManifest;
            try {
                targetManifest = GetInstalledLibraryPackage(transaction, packageName);
            } catch (LibrarianException le) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error loading manifest.\n{le}");
                return le.Error;
            }

            if (!targetManifest.IsThirdParty) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Not a third party manifest");
                return Error.ErrorInvalidManifest;
            }

            // create manifest
            var manifest = new Library.Models.AssetPackManifest();
            // The name is the app's canonical name plus AssetsSuffix, the same name
            // UninstallPackage removes alongside a third-party CoreApp.
            manifest.CanonicalName = targetManifest.CanonicalName + Library.Models.AssetPackManifest.AssetsSuffix;
            manifest.IsThirdParty = true;
            manifest.PackageType = PackageKind.AssetBundle;
            manifest.Version = Library.Models.AssetPackManifest.DefaultVersionCode.ToString();
            manifest.VersionCode = Library.Models.AssetPackManifest.DefaultVersionCode;
            manifest.IsCoreDeprecated = false;
            manifest.ManifestVersion = ManifestKind.Zip;

            var launchFilePath = targetManifest.LaunchFile;
            var appDirectoryPath = _library.InstallDirectoryForPackage(manifest);
            var originalFilePath = Path.Combine(appDirectoryPath, Library.Models.AssetPackManifest.OriginalFileName);
            var originalSquareCoverPath = Path.Combine(appDirectoryPath, Library.Models.AssetPackManifest.CoverSquareFilename);
            var iconPath = Path.Combine(appDirectoryPath, Library.Models.AssetPackManifest.IconFileName);
            var fanartPath = Path.Combine(appDirectoryPath, Library.Models.AssetPackManifest.CoverLandscapeFileName);
            var cardBackgroundPath = Path.Combine(appDirectoryPath, Library.Models.AssetPackManifest.SmallLandscapeFileName);
            var logoTransparentPath = Path.Combine(appDirectoryPath, Library.Models.AssetPackManifest.LogoTransparentFileName);

            Iconographer iconographer;
            Bitmap originalIcon, originalSquareCover, iconImage, fanartImage, cardBackgroundImage, logoTransparentImage;
            // The Iconographer properties are read inside this try, so a failure while extracting
            // or generating any image maps to ErrorExtractingIcons.
            try {
                iconographer = new Iconographer(launchFilePath);
                originalIcon = iconographer.OriginalIcon;
                originalSquareCover = iconographer.CoverSquareImage;
                iconImage = iconographer.IconImage;
                fanartImage = iconographer.CoverLandscapeImage;
                cardBackgroundImage = iconographer.SmallLandscapeImage;
                logoTransparentImage = iconographer.LogoTransparentImage;
            } catch (Exception e) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error extracting and generating icons: {e}");
                return Error.ErrorExtractingIcons;
            }

            try {
                Io.RecursivelyCreateDirectory(transaction, appDirectoryPath);
                // Five images are written as JPEG and the transparent logo as PNG, into a
                // directory created first with RecursivelyCreateDirectory.
                Io.WriteBitmap(transaction, originalFilePath, originalIcon, ImageFormat.Jpeg);
                Io.WriteBitmap(transaction, originalSquareCoverPath, originalSquareCover, ImageFormat.Jpeg);
                Io.WriteBitmap(transaction, iconPath, iconImage, ImageFormat.Jpeg);
                Io.WriteBitmap(transaction, fanartPath, fanartImage, ImageFormat.Jpeg);
                Io.WriteBitmap(transaction, cardBackgroundPath, cardBackgroundImage, ImageFormat.Jpeg);
                Io.WriteBitmap(transaction, logoTransparentPath, logoTransparentImage, ImageFormat.Png);
            } catch (Io.IoException e) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error writing icons: {e}");
                return Error.ErrorWritingIcons;
            } finally {
                // The bitmaps are disposed in finally, whether the writes succeeded or not.
                // Hashing below reads the written files, not the bitmaps.
                foreach (var bitmap in new[] {originalIcon, originalSquareCover, iconImage, fanartImage, cardBackgroundImage, logoTransparentImage}) {
                    bitmap.Dispose();
                }
            }

            // Each hash is computed from the file on disk, so the Files map describes exactly what
            // was written under each asset file name.
            var originalHash = Crypto.ComputeHash(transaction, originalFilePath);
            var coverSquareHash = Crypto.ComputeHash(transaction, originalSquareCoverPath);
            var iconHash = Crypto.ComputeHash(transaction, iconPath);
            var coverLandscapeHash = Crypto.ComputeHash(transaction, fanartPath);
            var smallLandscapeHash = Crypto.ComputeHash(transaction, cardBackgroundPath);
            var logoTransparentHash = Crypto.ComputeHash(transaction, logoTransparentPath);

            manifest.Files = new Dictionary<string, string>();
            manifest.Files[Library.Models.AssetPackManifest.OriginalFileName] = originalHash;
            manifest.Files[Library.Models.AssetPackManifest.CoverSquareFilename] = coverSquareHash;
            manifest.Files[Library.Models.AssetPackManifest.IconFileName] = iconHash;
            manifest.Files[Library.Models.AssetPackManifest.CoverLandscapeFileName] = coverLandscapeHash;
            manifest.Files[Library.Models.AssetPackManifest.SmallLandscapeFileName] = smallLandscapeHash;
            manifest.Files[Library.Models.AssetPackManifest.LogoTransparentFileName] = logoTransparentHash;

            manifest.DominantColor = iconographer.DominantColorHex;
            // Install manifest
            if (!PackageOperation.WriteManifest(transaction,
                manifest,
                _library.InstallPathForPackageManifest(manifest.CanonicalName), false)) {
                Lumberjack.Log(Lumberjack.Severity.Error, "Error creating manifest file.");
                return Error.ErrorInstallingPackageManifest;
            }

            return Error.Success;
        }
    }
}
