/*
 * Sets up and migrates install libraries. Each public step returns an Error code for failures
 * caught inside its try blocks. CreateCoreDataDir must run before MigrateCoreData, which fails if
 * the core data directory is missing. Otherwise, the first time only, MigrateCoreData turns that
 * directory into a library and installs asset bundles and third-party manifests into it from every
 * other stored library. MigrateDirectComponent picks the default app library and drops stored
 * libraries whose folders are gone, and DeleteUWPManifests removes core data manifests of
 * third-party UWP apps.
 */
using Daybreak.Core;
using Daybreak.Library;
using Daybreak.Library.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DaybreakIo = Daybreak.Core.Io;

namespace Daybreak.SELDEREXLibraryService.Libraries
{
    public static class LibraryMigrator
    {
        /**
         * Creates the core data directory, using default security settings.
         */
        public static Error CreateCoreDataDir()
        {
            try
            {
                // The access rule is added only when the directory is created here, so an existing
                // directory keeps its current permissions. The authenticated-users rule is
                // appended to the ACL that was read back, and the result is then written to the
                // directory.
                if (!DaybreakIo.PathIsDirectory(null, CoreDataDirectory))
                {
                    DaybreakIo.CreateDirectory(null, CoreDataDirectory);
                    var current_access = Directory.GetAccessControl(CoreDataDirectory);
                    var auth_access = DaybreakIo.GetAuthedUsersAccessRule();
                    current_access.AddAccessRule(auth_access);
                    Directory.SetAccessControl(CoreDataDirectory, current_access);
                }
            }
            catch (Exception exception)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception creating core data library!{Environment.NewLine}{exception}");
                return Error.ErrorMigratingSoftware;
            }
            return Error.Success;
        }

        /**
         * Migrates the Core Data library from previous library locations (if possible).
         */
        public static Error MigrateCoreData(IntPtr transaction)
        {
            try
            {
                if (!DaybreakIo.PathIsDirectory(transaction, CoreDataDirectory))
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Core data directory missing!");
                    return Error.ErrorMigratingSoftware;
                }

                // If the directory is already a library, migration is treated as done and other
                // libraries are not scanned again. This holds even if an earlier pass skipped
                // files after errors.
                if (LibraryModel.IsLibrary(transaction, CoreDataDirectory))
                {
                    return Error.Success;
                }

                var library = LibraryModel.CreateLibrary(transaction, CoreDataDirectory);

                // The core data entry itself is skipped so it is never migrated into itself. Each
                // source library has its own try, so one failure is logged and the remaining
                // libraries still migrate.
                foreach (var search_library in LibraryStore.ReloadLibraries())
                {
                    if (search_library.Key == Constants.Library.CoreDataGuid)
                    {
                        continue;
                    }
                    Lumberjack.Log(Lumberjack.Severity.Info, $"Migrating core data from {search_library.Key}");
                    try
                    {
                        MigrateCoreData(transaction, new Daybreak.Library.Library(search_library.Value), new Daybreak.Library.Library(library));
                    }
                    catch (Exception ex)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Exception migrating core data from library {search_library.Key}!{Environment.NewLine}{ex}");
                    }
                }
            }
            catch (Exception exception)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception migrating core data!{Environment.NewLine}{exception}");
                return Error.ErrorMigratingSoftware;
            }
            return Error.Success;
        }

        /**
         * Migrate the previously used "direct" application install directory used to a stable libary.
         */
        public static Error MigrateDirectComponent(IntPtr transaction)
        {
            LibraryModel library;
            // A null profile location, or a failure creating a library there, falls back to the
            // legacy Software folder. A failure on that fallback is not caught and propagates to
            // the caller.
            var profile_app_library = Constants.GetInitialAppLibrary();
            if (profile_app_library == null)
            {
                library = LibraryModel.CreateLibrary(transaction, LegacySoftwareDirectory);
            }
            else
            {
                try
                {
                    library = LibraryModel.CreateLibrary(transaction, profile_app_library);
                }
                catch (Exception exception)
                {
                    Lumberjack.Log(
                        Lumberjack.Severity.Warning,
                        $"Unable to create an app library in '{profile_app_library}'!  Falling back to {LegacySoftwareDirectory}.{Environment.NewLine}{exception}");
                    library = LibraryModel.CreateLibrary(transaction, LegacySoftwareDirectory);
                }
            }

            try
            {
                var already_added = false;
                var libraries_to_delete = new List<string>();
                foreach (var pair in LibraryStore.Libraries)
                {
                    // Missing libraries are collected here and removed after the loop, so the
                    // store is not changed while it is being enumerated.
                    if (!LibraryModel.IsLibrary(transaction, pair.Value.Path))
                    {
                        Lumberjack.Log(Lumberjack.Severity.Warning, $"Library {pair.Key}({pair.Value.Path}) no longer exists");
                        libraries_to_delete.Add(pair.Key);
                        continue;
                    }
                    // This is an exact, case-sensitive string comparison. A stored path that
                    // differs only in letter case or a trailing separator won't match, and the
                    // library is then added as a new entry. If several entries match, each is made
                    // default in turn and the last one wins.
                    if (pair.Value.Path == library.Path)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Info, $"Library path {library.Path} is already known. Setting to default.");
                        LibraryStore.SetDefaultLibrary(pair.Key);
                        already_added = true;
                    }
                }

                foreach (var libraryToDelete in libraries_to_delete)
                {
                    LibraryStore.DeleteLibrary(libraryToDelete);
                }

                if (!already_added)
                {
                    // The key returned by AddLibrary is passed straight to SetDefaultLibrary, so
                    // the new entry becomes the default.
                    LibraryStore.SetDefaultLibrary(LibraryStore.AddLibrary(library));
                }
            }
            catch (Exception exception)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception completing Software library migration!{Environment.NewLine}{exception}");
                return Error.ErrorMigratingSoftware;
            }
            return Error.Success;
        }

        /**
         * Deletes the manifest files of UWP apps from the core data library.
         */
        public static Error DeleteUWPManifests(IntPtr transaction)
        {
            // This lookup runs before the try block, so a failure finding the core data entry
            // propagates out of the method.
            var old_library = new Daybreak.Library.Library(LibraryStore.Libraries[Constants.Library.CoreDataGuid]);
            try
            {
                foreach (var entry in DaybreakIo.EnumerateDirectoryContents(transaction, old_library.ManifestDirectory, "*.json"))
                {
                    var fileName = entry.Item1;
                    var isDirectory = entry.Item2;
                    if (!isDirectory)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"Found file: {fileName}");

                        var manifest = LibrarianOperation.DeserialiseManifest(transaction, fileName);
                        // Only third-party packages that are not asset bundles and whose launch
                        // file lies under either UWP folder are deleted; the folder check ignores
                        // case. The deleted path is derived from the manifest's canonical name,
                        // not from the enumerated file name.
                        if (manifest.IsThirdParty && manifest.PackageType != PackageKind.AssetBundle)
                        {
                            if (manifest.LaunchFile.StartsWith(Constants.SpecialFolders.ProgramFilesUWPFolder, StringComparison.OrdinalIgnoreCase) ||
                                manifest.LaunchFile.StartsWith(Constants.SpecialFolders.WindowsUWPFolder, StringComparison.OrdinalIgnoreCase))
                            {
                                // A failed delete is logged and the scan moves on to the next
                                // manifest.
                                try
                                {
                                    Lumberjack.Log(Lumberjack.Severity.Info, $"Deleting UWP app manifest {manifest.CanonicalName}.");
                                    DaybreakIo.DeleteFile(transaction, old_library.InstallPathForPackageManifest(manifest.CanonicalName));
                                }
                                catch (Exception exception)
                                {
                                    Lumberjack.Log(
                                        Lumberjack.Severity.Error,
                                        $"Error deleting manifest for UWP app {manifest.CanonicalName}\n{exception}");
                                }
                            }
                        }
                    }
                }
            }
            catch (DaybreakIo.IoException exception)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error deleting UWP manifests: {exception.Message}");
            }

            // Returns Success even when a DaybreakIo.IoException cut the scan short. Other
            // exception types from enumeration or deserialising are not caught here.
            return Error.Success;
        }

        /// <summary>
        /// Installs one source library's eligible packages into the target and continues past any
        /// per-file error. Cases: a first-party package that is not a bundle is skipped. A
        /// third-party package has only its manifest installed. An asset bundle has its install
        /// directory installed first and then its manifest.
        /// </summary>
        private static void MigrateCoreData(IntPtr transaction, Daybreak.Library.Library from, Daybreak.Library.Library to)
        {
            foreach (var entry in DaybreakIo.EnumerateDirectoryContents(transaction,
                 from.ManifestDirectory, "*.json"))
            {
                var fileName = entry.Item1;
                var isDirectory = entry.Item2;
                try
                {
                    if (isDirectory)
                    {
                        continue;
                    }
                    var manifest = LibrarianOperation.DeserialiseManifest(transaction, fileName);
                    if (manifest.PackageType != PackageKind.AssetBundle &&
                        !manifest.IsThirdParty)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug,
                            $"Not migrating {manifest.CanonicalName}.");
                        continue;
                    }

                    Lumberjack.Log(Lumberjack.Severity.Debug,
                        $"Migrating core data {manifest.CanonicalName}.");

                    var success = true;

                    // If the bundle directory throws, the manifest step is skipped, so the target
                    // never gets a manifest for a bundle whose files failed.
                    try
                    {
                        // Move the streamed files, if we need to.
                        if (manifest.PackageType == PackageKind.AssetBundle)
                        {
                            DaybreakIo.InstallTrustedFile(transaction,
                                from.InstallDirectoryForPackage(manifest),
                                to.InstallDirectoryForPackage(manifest));
                        }

                        // Install the manifest in the new install.
                        DaybreakIo.InstallTrustedFile(transaction,
                            from.InstallPathForPackageManifest(manifest.CanonicalName),
                            to.InstallPathForPackageManifest(manifest.CanonicalName));
                    }
                    catch (Exception exc)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error migrating {manifest.CanonicalName}\n{exc}");
                        success = false;
                    }

                    if (!success)
                    {
                        // Logs the thread's last Win32 error code next to the failure.
                        Lumberjack.Log(Lumberjack.Severity.Error,
                            $"Failed to migrate {manifest.CanonicalName}.  [{System.Runtime.InteropServices.Marshal.GetLastWin32Error()}]");
                    }
                }
                catch (Exception exc)
                {
                    // Reached when deserialising fails, which is why the error is logged by file
                    // name rather than by canonical name.
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Error while migrating {fileName}: {exc.Message}");
                }
            }
        }

        /// <summary>
        /// The fallback location for the app library: a Software folder under the install
        /// directory.
        /// </summary>
        private static readonly string LegacySoftwareDirectory =
            Path.Combine(Daybreak.Core.Constants.Paths.InstallDirectory, "Software");

        /// <summary>
        /// The core data library lives in a CoreData folder under the install directory.
        /// </summary>
        private static readonly string CoreDataDirectory =
            Path.Combine(Daybreak.Core.Constants.Paths.InstallDirectory, "CoreData");
    }
}
