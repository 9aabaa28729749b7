/*
 * Parses one verb and its arguments, opens a library from the store and runs the matching
 * LibraryController operation. The resulting Error becomes the process exit code. Most verbs run
 * inside a transaction from PerformBlockInTransactionDeprecated. The chunked install and the
 * core-upgrade start instead need a live OAF connection, which supplies progress, cancellation and
 * segment fetching and is destroyed afterwards. Migrate runs fixed steps without opening a
 * library. Main turns every exception into an Error, so the exit code is always an Error value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Daybreak.Core;
using Daybreak.Library;
using Daybreak.SELDEREXLibraryService.IPC;
using Daybreak.SELDEREXLibraryService.Libraries;

namespace Daybreak.SELDEREXLibraryService
{
    /// <summary>
    /// The service's start: one verb per run, on the library that --library names (the store's
    /// default otherwise). The exit code is the resulting Error.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Written to standard error when no verb is given, or when the verb and argument count
        /// match no case.
        /// </summary>
        private const string Usage =
            "usage: SELDEREXLibraryService.exe <verb> [--library KEY] args...\n" +
            "  install-zip package.zip package.sig\n" +
            "  install-chunked package.zip package.sig [dlc.zip dlc.sig ...]\n" +
            "  uninstall canonicalName\n" +
            "  uninstall-dlc canonicalName dlcName\n" +
            "  move canonicalName targetLibraryFolder\n" +
            "  verify canonicalName\n" +
            "  install-redistributables file file.sig [file file.sig ...]\n" +
            "  generate-asset-pack canonicalName\n" +
            "  core-upgrade-start package.zip package.sig [...]\n" +
            "  core-upgrade-finish canonicalName [...]\n" +
            "  migrate";

        public static int Main(string[] args)
        {
            Error result;
            try
            {
                // Run gets a mutable list because it removes the verb and the --library pair
                // before matching.
                result = Run(args.ToList());
            }
            catch (LibrarianException e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, e.ToString());
                // A LibrarianException's own Error becomes the exit code; any other exception
                // exits as GenericFailure.
                result = e.Error;
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Unhandled exception!{Environment.NewLine}{e}");
                result = Error.GenericFailure;
            }

            Lumberjack.Log(Lumberjack.Severity.Info, $"Finished with {result}.");
            return (int) result;
        }

        private static Error Run(List<string> args)
        {
            if (args.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return Error.GenericFailure;
            }

            var verb = args[0];
            // The verb is always the first argument; the cases below count only what remains.
            args.RemoveAt(0);
            string libraryKey = null;
            // --library KEY may appear anywhere after the verb and is removed together with its
            // value: "verify --library K game" leaves verb verify, key K and args [game]. A
            // trailing --library with no value stays in args, where the count checks see it.
            var libraryIndex = args.IndexOf("--library");
            if (libraryIndex >= 0 && libraryIndex + 1 < args.Count)
            {
                libraryKey = args[libraryIndex + 1];
                args.RemoveRange(libraryIndex, 2);
            }

            // Libraries are reloaded before any case runs, so OpenLibrary looks keys up in the
            // freshly loaded store.
            LibraryStore.ReloadLibraries();
            switch (verb)
            {
                // Each case also checks the argument count, so a known verb with the wrong count
                // falls through to the usage text.
                case "migrate" when args.Count == 0:
                    return Migrate();
                case "install-zip" when args.Count == 2:
                    return InTransaction(libraryKey, (controller, tx) =>
                        controller.InstallZipPackage(tx, new SignedFile(args[0], args[1])));
                case "install-chunked" when IsSignedFileList(args):
                    return WithOaf(libraryKey, (controller, updater, cancellationHandler, fetcher) =>
                        controller.InstallChunkedPackage(SignedFiles(args), updater, cancellationHandler, fetcher));
                case "uninstall" when args.Count == 1:
                    return InTransaction(libraryKey, (controller, tx) => controller.UninstallPackage(tx, args[0]));
                case "uninstall-dlc" when args.Count == 2:
                    return InTransaction(libraryKey, (controller, tx) => controller.UninstallDlc(tx, args[0], args[1]));
                case "move" when args.Count == 2:
                    return InTransaction(libraryKey, (controller, tx) =>
                        controller.MovePackage(tx, args[0], new Library.Library(LibraryModel.CreateLibrary(tx, args[1]))));
                case "verify" when args.Count == 1:
                    return InTransaction(libraryKey, (controller, tx) => controller.VerifyPackage(tx, args[0]));
                case "install-redistributables" when IsSignedFileList(args):
                    // Redistributables and both core-upgrade verbs default to the core library
                    // rather than the store's default.
                    return InTransaction(libraryKey ?? Constants.Library.CoreGuid, (controller, tx) =>
                        controller.VerifyAndMoveRedistributables(tx, SignedFiles(args)));
                case "generate-asset-pack" when args.Count == 1:
                    return InTransaction(libraryKey, (controller, tx) => controller.GenerateAssetPack(tx, args[0]));
                case "core-upgrade-start" when IsSignedFileList(args):
                    return WithOaf(libraryKey ?? Constants.Library.CoreGuid, (controller, updater, cancellationHandler, fetcher) =>
                        controller.CoreUpgradeChunkedStart(SignedFiles(args), updater, cancellationHandler, fetcher));
                case "core-upgrade-finish" when args.Count > 0:
                    return InTransaction(libraryKey ?? Constants.Library.CoreGuid, (controller, tx) =>
                        controller.CoreUpgradeChunkedFinish(tx, args));
                default:
                    Console.Error.WriteLine(Usage);
                    return Error.GenericFailure;
            }
        }

        private static bool IsSignedFileList(List<string> args)
        {
            // Signed-file verbs take (file, signature) pairs, so the list must be non-empty and
            // even in length.
            return args.Count > 0 && args.Count % 2 == 0;
        }

        private static List<SignedFile> SignedFiles(List<string> args)
        {
            var files = new List<SignedFile>();
            // Pairs consecutive arguments: [a.zip, a.sig, b.zip, b.sig] gives two SignedFiles.
            for (var i = 0; i < args.Count; i += 2)
            {
                files.Add(new SignedFile(args[i], args[i + 1]));
            }

            return files;
        }

        private static LibraryController OpenLibrary(string libraryKey)
        {
            // With no key, the store's default is used. A null or unknown key throws a
            // LibrarianException, which Main turns into the ErrorInvalidLibraryType exit code.
            var key = libraryKey ?? LibraryStore.DefaultLibrary;
            if (key == null || !LibraryStore.Libraries.ContainsKey(key))
            {
                throw new LibrarianException($"No library '{key}'.", Error.ErrorInvalidLibraryType);
            }

            Lumberjack.Log(Lumberjack.Severity.Debug, $"Using library {key} ({LibraryStore.Libraries[key].Path}).");
            return new LibraryController(new Library.Library(LibraryStore.Libraries[key]));
        }

        private static Error InTransaction(string libraryKey, Func<LibraryController, IntPtr, Error> block)
        {
            // The library is opened before the transaction starts, so a bad key fails without one.
            var controller = OpenLibrary(libraryKey);
            return LibraryController.PerformBlockInTransactionDeprecated(tx => block(controller, tx));
        }

        private static Error WithOaf(string libraryKey,
            Func<LibraryController, ChunkedProgressUpdater, OafCancellationHandler, OafChunkFetcher, Error> block)
        {
            var controller = OpenLibrary(libraryKey);
            // The updater, cancellation handler and fetcher all share this connector, which must
            // be connected before the block runs.
            var connector = new LibrarianOafConnector();
            try
            {
                if (!connector.IsConnected())
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, "Unable to connect to OAF.");
                    return Error.GenericFailure;
                }

                return block(controller, new ChunkedProgressUpdater(connector), new OafCancellationHandler(connector),
                    new OafChunkFetcher(connector));
            }
            finally
            {
                // Destroyed on every path, including a failed connection check or an exception
                // from the block.
                connector.Destroy();
            }
        }

        /// <summary>
        /// Every step runs in order even after one fails, and the first failure is returned. If the
        /// second and third steps fail, the second one's Error is the result.
        /// </summary>
        private static Error Migrate()
        {
            // The first step runs on its own; each later step runs in a transaction of its own.
            var steps = new List<Tuple<string, Func<Error>>>
            {
                Tuple.Create<string, Func<Error>>("CreateCoreDataDir", LibraryMigrator.CreateCoreDataDir),
                Tuple.Create<string, Func<Error>>("MigrateCoreData",
                    () => LibraryController.PerformBlockInTransactionDeprecated(LibraryMigrator.MigrateCoreData)),
                Tuple.Create<string, Func<Error>>("MigrateDirectComponent",
                    () => LibraryController.PerformBlockInTransactionDeprecated(LibraryMigrator.MigrateDirectComponent)),
                Tuple.Create<string, Func<Error>>("DeleteUWPManifests",
                    () => LibraryController.PerformBlockInTransactionDeprecated(LibraryMigrator.DeleteUWPManifests)),
            };

            var result = Error.Success;
            foreach (var step in steps)
            {
                Lumberjack.Log(Lumberjack.Severity.Info, $"Migration step {step.Item1}...");
                var error = step.Item2();
                Lumberjack.Log(Lumberjack.Severity.Info, $"Migration step {step.Item1} finished with {error}.");
                if (result == Error.Success)
                {
                    result = error;
                }
            }

            return result;
        }
    }
}
