/*
 * Stages a chunked package and then moves it into place in two calls: InstallChunkedPackage fills
 * the staging directory from reused local data and downloaded segments, and
 * FinishChunkedPackageInstall verifies that directory and installs it. Downloaded segment files
 * reach the installer through downloader events that queue each file. Meanwhile a background
 * thread runs the installer's receive loop. Cancellation, a lost connection and a download error
 * all go through one Stop path, which records the first reason and cancels a shared token.
 * Outcomes are reported as an Error value, apart from exceptions that the catch blocks don't name.
 */
using System;
using System.Threading;
using Daybreak.Core;
using Daybreak.Library.Models;

namespace Daybreak.SELDEREXLibraryService.Packages
{
    public static partial class PackageOperation
    {
        /// <summary>
        /// Stages a chunked package: reuses what the staging and install directories already hold,
        /// then has the downloader fetch the missing segments and composes them into staging. A
        /// staging directory left by an earlier run is resumed. A cancellation request, a lost
        /// connection or a failed download ends it with an Error.
        /// </summary>
        public static Error InstallChunkedPackage(string canonicalName, CommonManifest installedManifest,
            ChunkedPackageInstaller installer, string stagingDir, string installDir, string tempDir,
            ChunkedProgressUpdater updater, IChunkDownloader chunkDownloader, OafCancellationHandler cancellationHandler,
            IntPtr? transaction, bool inPlace)
        {
            // The updater is optional; when given, it is bound to this package and its progress is
            // zeroed before any stage reports.
            if (updater != null)
            {
                updater.CanonicalName = canonicalName;
                updater.ResetProgress();
            }

            // The scanning steps and the receive loop share this one token. Only Stop and the
            // finally block cancel it.
            var tokenSource = new CancellationTokenSource();
            CancellationToken token = tokenSource.Token;
            // Holds the first reason Stop was called with, and stays Success if nothing stopped
            // the install.
            Error stopError = Error.Success;

            // Runs from event handlers on other threads. The lock lets only the first error stick,
            // so a cancellation followed by a connection loss still reports ErrorInstallCancelled.
            // Every caller then cancels the token.
            void Stop(Error error, string reason)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Stopping install of '{canonicalName}': {reason}.");
                lock (tokenSource)
                {
                    if (stopError == Error.Success)
                    {
                        stopError = error;
                    }
                }

                tokenSource.Cancel();
            }

            EventHandler onCancellation = (sender, e) => Stop(Error.ErrorInstallCancelled, "cancellation requested");
            EventHandler onConnectionLost = (sender, e) => Stop(Error.ErrorConnectionLost, "connection lost");
            EventHandler onDownloadError = (sender, e) => Stop(Error.ErrorDownloadingSegment, "segment download failed");
            // Each downloaded segment file is queued on the installer for the receive loop started
            // below.
            EventHandler<DownloadedChunkEventArgs> onChunk = (sender, e) => installer.AddSegmentToQueue(e.Path);
            // Handlers are attached before any work so no event is missed, and the finally block
            // detaches them so later events no longer reach this install.
            if (cancellationHandler != null)
            {
                cancellationHandler.CancellationRequested += onCancellation;
                cancellationHandler.ConnectionLost += onConnectionLost;
            }

            if (chunkDownloader != null)
            {
                chunkDownloader.ErrorDownloadingChunk += onDownloadError;
                chunkDownloader.DownloadedChunk += onChunk;
            }

            try
            {
                // An existing staging directory means an earlier run left partial work, which is
                // resumed rather than recreated.
                bool resuming = Io.PathIsDirectory(null, stagingDir);
                if (resuming)
                {
                    Lumberjack.Log(Lumberjack.Severity.Info, $"Resuming install of '{canonicalName}' from '{stagingDir}'.");
                }
                else
                {
                    Io.RecursivelyCreateDirectory(null, stagingDir);
                }

                // Finds whole files already in the install directory. Unless installing in place,
                // it also hard-links the installed manifest's changed stale files and unknown
                // files into staging. That step is skipped when there is no installed manifest or
                // no install directory. The function always returns true.
                bool ReuseInstalledFiles(IntPtr tx)
                {
                    installer.FindExistingWholeFiles(tx, installDir, token, installedManifest);
                    if (!inPlace && installedManifest != null && Io.PathIsDirectory(tx, installDir))
                    {
                        installer.HardlinkChangedStaleFiles(tx, installedManifest, installDir, stagingDir);
                        installer.HardlinkUnknownFiles(tx, installedManifest, installDir, stagingDir);
                    }

                    return true;
                }

                // These steps take a transaction; without the caller's they get one of their own.
                if (transaction.HasValue)
                {
                    ReuseInstalledFiles(transaction.Value);
                }
                else
                {
                    TxF.PerformBlockInTransaction(ReuseInstalledFiles);
                }

                // Staged hard links and sizes are put right before the scan, which would otherwise
                // record chunks in files that are then deleted or truncated.
                if (resuming)
                {
                    installer.PrepareStagingDirForResume(stagingDir, token);
                }

                // Progress is zeroed before each stage so that each stage reports from its own
                // start.
                updater?.ResetProgress();
                // Scans staging and the install directory for chunks already present, and is told
                // whether this is a resume.
                installer.FindExistingChunks(stagingDir, installDir, updater, token, resuming);
                updater?.ResetProgress();
                installer.AllocateAndCopyExistingData(stagingDir, token, updater, !inPlace);

                // Each pass requests the installer's current OutstandingSegmentMap and repeats
                // while segments remain outstanding. With none outstanding, nothing is downloaded
                // at all.
                while (installer.OutstandingSegments.Count > 0)
                {
                    // Without a downloader, missing segments can't be filled, so the install fails
                    // instead of looping.
                    if (chunkDownloader == null)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Error,
                            $"{installer.OutstandingSegments.Count} segments of '{canonicalName}' are missing and can't be downloaded.");
                        return Error.ErrorDownloadingSegment;
                    }

                    updater?.ResetProgress();
                    Error loopError = Error.Success;
                    // The receive loop runs on its own thread and starts before the request, so it
                    // is already running when segments begin to be queued. Its result comes back
                    // through loopError: cancellation maps to ErrorInstallCancelled and any other
                    // exception to ErrorWrtingSegment.
                    var receiveThread = new Thread(() =>
                    {
                        try
                        {
                            loopError = installer.SegmentReceiveLoop(stagingDir, token, updater);
                        }
                        catch (OperationCanceledException)
                        {
                            loopError = Error.ErrorInstallCancelled;
                        }
                        catch (Exception e)
                        {
                            Lumberjack.Log(Lumberjack.Severity.Error, $"Error receiving segments.{Environment.NewLine}{e}");
                            loopError = Error.ErrorWrtingSegment;
                        }
                    })
                    {
                        // As a background thread, it won't keep the process alive on its own.
                        IsBackground = true,
                        Name = "SegmentReceiveLoop",
                    };
                    receiveThread.Start();
                    Lumberjack.Log(Lumberjack.Severity.Info,
                        $"Requesting {installer.OutstandingSegments.Count} segments of '{canonicalName}'.");
                    chunkDownloader.RequestChunks(canonicalName, installer.OutstandingSegmentMap,
                        installer.TotalDownloadSize);
                    // Join waits for the receive loop to end and makes its loopError assignment
                    // visible here.
                    receiveThread.Join();
                    // A Stop reason is checked before the loop's own error, so a stopped download
                    // reports why it stopped rather than how the loop ended.
                    if (stopError != Error.Success)
                    {
                        return stopError;
                    }

                    if (loopError != Error.Success)
                    {
                        return loopError;
                    }
                }

                // Success unless Stop was called after the last check, for example during the
                // scans without them throwing.
                return stopError;
            }
            catch (OperationCanceledException)
            {
                // Before this point only Stop cancels the token, so stopError holds its reason.
                return stopError;
            }
            catch (LibrarianException e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error installing '{canonicalName}'.{Environment.NewLine}{e}");
                // A LibrarianException carries its own Error, which is returned unchanged.
                return e.Error;
            }
            catch (Io.IoException e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error staging '{canonicalName}'.{Environment.NewLine}{e}");
                // Any file-system failure while staging is reported as ErrorAllocatingFiles.
                return Error.ErrorAllocatingFiles;
            }
            finally
            {
                // Cancelling here ends anything still watching the token once this method returns,
                // whatever the outcome.
                tokenSource.Cancel();
                if (cancellationHandler != null)
                {
                    cancellationHandler.CancellationRequested -= onCancellation;
                    cancellationHandler.ConnectionLost -= onConnectionLost;
                }

                if (chunkDownloader != null)
                {
                    chunkDownloader.ErrorDownloadingChunk -= onDownloadError;
                    chunkDownloader.DownloadedChunk -= onChunk;
                }
            }
        }

        /// <summary>
        /// Verifies the staged files and puts them in the install directory, then runs finishInstall.
        /// In place, only the package's files move in, and the ones they replace go to hotSwapDir
        /// when one is given. Otherwise the old install directory moves to hotSwapDir whole and the
        /// staging directory, which also holds whole and carried-over files, takes its place.
        /// </summary>
        public static Error FinishChunkedPackageInstall(ChunkedPackageInstaller installer, CommonManifest installedManifest,
            string stagingDir, string installDir, string hotSwapDir, ChunkedProgressUpdater updater,
            Func<IntPtr, Error> finishInstall, IntPtr transaction, bool inPlace)
        {
            // Verification stops at the first bad staged file and returns before anything is moved
            // into the install directory. Its progress shows as the Validate stage.
            updater?.ResetProgress();
            if (!installer.Verify(transaction, stagingDir, (done, total) => updater?.UpdateInstallProgress(done, total,
                    ChunkedProgressUpdater.LegacyChunkedInstallStage.Validate, ChunkedProgressUpdater.InstallStep.Validating)))
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Staged files in '{stagingDir}' failed verification.");
                return Error.ErrorInvalidPackage;
            }

            updater?.ResetProgress();
            try
            {
                if (inPlace)
                {
                    // Replaced files are set aside only when a hot-swap directory is given.
                    if (hotSwapDir != null)
                    {
                        installer.HotSwapNonWholeFiles(transaction, installDir, hotSwapDir);
                    }

                    installer.InstallFiles(transaction, stagingDir, installDir, (done, total) => updater?.UpdateInstallProgress(
                        done, total, ChunkedProgressUpdater.LegacyChunkedInstallStage.Install,
                        ChunkedProgressUpdater.InstallStep.Installing));
                    // Whatever staging still holds after the files move in is deleted along with
                    // it.
                    if (Io.PathIsDirectory(transaction, stagingDir))
                    {
                        Io.RecursivelyDeleteDirectory(transaction, stagingDir, false);
                    }
                }
                else
                {
                    // The old install directory, when present, is moved aside whole before staging
                    // is moved onto its path.
                    if (Io.PathIsDirectory(transaction, installDir))
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"Moving '{installDir}' aside to '{hotSwapDir}'.");
                        Io.InstallTrustedFile(transaction, installDir, hotSwapDir);
                    }

                    Io.InstallTrustedFile(transaction, stagingDir, installDir);
                    // A single directory move has no partial progress, so the stage is reported
                    // complete at once, as 1 of 1.
                    updater?.UpdateInstallProgress(1, 1, ChunkedProgressUpdater.LegacyChunkedInstallStage.Install,
                        ChunkedProgressUpdater.InstallStep.Installing);
                }
            }
            catch (Io.IoException e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error installing files into '{installDir}'.{Environment.NewLine}{e}");
                // A failed move returns here, so finishInstall is skipped.
                return Error.ErrorInstallingPackageContents;
            }

            // Runs only after verification and the move both succeed, in the same transaction, and
            // its Error becomes the result.
            return finishInstall(transaction);
        }
    }
}
