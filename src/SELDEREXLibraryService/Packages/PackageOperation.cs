/*
 * Helpers for file-level package work under a file-system transaction: installing a zip package,
 * moving installed files aside, writing manifests, checking files against manifest hashes and
 * deleting files a new manifest drops. Every hash check goes through ValidateHash, which treats a
 * missing file, a hashing IO error and a mismatch alike as failure. Most IO errors are logged and
 * turned into an Error or false. DeleteStaleFiles instead logs each one and continues.
 */
using System;
using System.IO;
using System.Linq;
using Daybreak.Core;
using Daybreak.Library.Models;

namespace Daybreak.SELDEREXLibraryService.Packages
{
    public static partial class PackageOperation
    {
        /// <summary>
        /// Checks every file of the unpacked package against its manifest hash before any is moved,
        /// then moves each into the install directory.
        /// </summary>
        public static Error InstallZipPackage(IntPtr transaction, ZipManifest manifest, string contentsDir, string installDir)
        {
            // Every file is checked before the first move, so a bad file means this method moves
            // nothing.
            foreach (var file in manifest.Files)
            {
                if (!ValidateHash(transaction, Path.Combine(contentsDir, file.Key), file.Value))
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"File '{file.Key}' is missing or doesn't match its manifest hash.");
                    return Error.ErrorInvalidPackage;
                }
            }

            try
            {
                foreach (var file in manifest.FileNames)
                {
                    // Each file keeps its relative path under the install directory.
                    Io.InstallTrustedFile(transaction, Path.Combine(contentsDir, file), Path.Combine(installDir, file));
                }
            }
            catch (Io.IoException ioe)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error installing package contents.{Environment.NewLine}{ioe}");
                return Error.ErrorInstallingPackageContents;
            }

            return Error.Success;
        }

        /// <summary>
        /// Moves the installed package's files out of the install directory into hotSwapDir, so
        /// that files held open can be replaced by the new ones.
        /// </summary>
        public static bool Hotswap(IntPtr transaction, CommonManifest installedManifest, string installDir, string hotSwapDir)
        {
            try
            {
                foreach (var file in installedManifest.FileNames)
                {
                    var path = Path.Combine(installDir, file);
                    // Files the manifest names but the install directory lacks are skipped rather
                    // than treated as errors.
                    if (!Io.PathIsFile(transaction, path))
                    {
                        continue;
                    }

                    // Relative paths are kept, so hotSwapDir mirrors the install directory's
                    // layout.
                    Io.InstallTrustedFile(transaction, path, Path.Combine(hotSwapDir, file));
                }
            }
            catch (Io.IoException ioe)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error hot-swapping '{installedManifest.CanonicalName}'.{Environment.NewLine}{ioe}");
                // The first IO failure ends the loop and returns false.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the manifest's mini or full serialisation to path; an IO failure is logged and
        /// returns false.
        /// </summary>
        public static bool WriteManifest(IntPtr? transaction, CommonManifest manifest, string path, bool mini)
        {
            try
            {
                Io.WriteFile(transaction, path, mini ? ManifestUtil.SerialiseMini(manifest) : ManifestUtil.Serialise(manifest));
            }
            catch (Io.IoException ioe)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error writing manifest '{path}'.{Environment.NewLine}{ioe}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops at the first missing or mismatched file. Progress counts the files checked against
        /// all files of the manifest.
        /// </summary>
        public static bool Verify(IntPtr? transaction, CommonManifest manifest, string dir, Action<long, long> progress)
        {
            var hashes = manifest.FileHashes;
            var checkedFiles = 0;
            foreach (var file in hashes)
            {
                // Blacklisted files are not hashed but still count toward progress. With three
                // files where the second is blacklisted, progress reports 1/3, 2/3 and 3/3.
                if (Constants.IsBlacklistedFile(file.Key))
                {
                    Lumberjack.Log(Lumberjack.Severity.Debug, $"Not verifying blacklisted file '{file.Key}'.");
                }
                else if (!ValidateHash(transaction, Path.Combine(dir, file.Key), file.Value))
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"File '{file.Key}' is missing or invalid.");
                    return false;
                }

                checkedFiles++;
                progress?.Invoke(checkedFiles, hashes.Count);
            }

            return true;
        }

        public static bool ValidateHash(IntPtr? transaction, string path, string hash)
        {
            // A missing path fails before any hashing is attempted.
            if (!Io.PathIsFile(transaction, path))
            {
                return false;
            }

            try
            {
                // Hashes compare case-insensitively, so an upper-case manifest hash matches the
                // same digest in lower case.
                return string.Equals(Crypto.ComputeHash(transaction, path), hash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Io.IoException ioe)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Error hashing '{path}'.{Environment.NewLine}{ioe}");
                return false;
            }
        }

        /// <summary>
        /// Deletes the files of the installed manifest that the new manifest no longer names (names
        /// compared case-insensitively). A file that can't be deleted is only logged.
        /// </summary>
        public static void DeleteStaleFiles(IntPtr transaction, CommonManifest manifest, CommonManifest installedManifest, string installDir)
        {
            // Except yields the installed names the new manifest lacks, ignoring case and
            // duplicates. Installed {a.dll, B.dat} against new {A.DLL} leaves only B.dat.
            foreach (var file in installedManifest.FileNames.Except(manifest.FileNames, StringComparer.OrdinalIgnoreCase))
            {
                // Blacklisted files are never deleted here.
                if (Constants.IsBlacklistedFile(file))
                {
                    continue;
                }

                var path = Path.Combine(installDir, file);
                try
                {
                    // Names with no file on disk are skipped.
                    if (Io.PathIsFile(transaction, path))
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"Deleting stale file '{file}'.");
                        Io.DeleteFile(transaction, path);
                    }
                }
                catch (Io.IoException ioe)
                {
                    // A failed delete doesn't stop the remaining files.
                    Lumberjack.Log(Lumberjack.Severity.Warning, $"Unable to delete stale file '{path}'.{Environment.NewLine}{ioe}");
                }
            }
        }
    }
}
