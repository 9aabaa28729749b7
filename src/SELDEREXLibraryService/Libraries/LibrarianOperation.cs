/*
 * Reads package manifests from disk and unpacks signed package zips into a temporary folder,
 * wrapping failures from IO, zip and crypto calls in LibrarianException with an Error code.
 * ExtractPackages first resets the temp folder. For each signed zip it copies the zip and its
 * signature into a fresh GUID-named subfolder, checks them with ValidateSignature, unzips, loads
 * manifest.json through DeserialiseManifest<T>, and deletes the zip, signature and manifest. The
 * caller's transaction handle is passed to each of those calls.
 */
using System;
using System.Linq;
using System.IO;
using Daybreak.Core;
using Daybreak.Library.Models;
using Newtonsoft.Json;
using Directory = System.IO.Directory;

namespace Daybreak.SELDEREXLibraryService.Libraries
{
    public class LibrarianOperation
    {
        /// <summary>
        ///     Deserialize a manifest from disk, wrangling any generated exceptions.
        /// </summary>
        /// <exception cref="LibrarianException"></exception>
        /// <see cref="CommonManifest" />
        public static CommonManifest DeserialiseManifest(IntPtr? transaction, string manifestPath)
        {
            // Any exception from reading or parsing, whatever its type, is rethrown as
            // ErrorInvalidManifest, with the original kept as the inner exception.
            try
            {
                var manifestContents = Io.ReadFile(transaction, manifestPath);
                return ManifestUtil.Deserialise(manifestContents);
            }
            catch (Exception e)
            {
                throw new LibrarianException(
                    $"Unable to read manifest '{manifestPath}'.",
                    Error.ErrorInvalidManifest, e);
            }
        }

        /// <summary>
        ///     Deserialize a manifest from disk, wrangling any generated exceptions.
        /// </summary>
        /// <exception cref="LibrarianException"></exception>
        /// <see cref="CommonManifest" />
        public static T DeserialiseManifest<T>(IntPtr? transaction, string manifestPath)
            where T : CommonManifest
        {
            // Same handling as the non-generic overload; only the type the manifest is parsed into
            // differs.
            try
            {
                var manifestContents = Io.ReadFile(transaction, manifestPath);
                return ManifestUtil.Deserialise<T>(manifestContents);
            }
            catch (Exception e)
            {
                throw new LibrarianException(
                    $"Unable to read manifest '{manifestPath}'.",
                    Error.ErrorInvalidManifest, e);
            }
        }

        /// <summary>
        ///     Extract a partial update's package files and then deserialize their manifest.
        /// </summary>
        /// <exception cref="LibrarianException"></exception>
        public static System.Collections.Generic.List<PackageInfo<T>> ExtractPackages<T>
        (IntPtr transaction, System.Collections.Generic.IEnumerable<SignedFile> zips, string tempDir)
            where T : CommonManifest
        {
            // Clobber zombie specters of Christmas past.
            try
            {
                // The existence check and delete run once with a null transaction and once with
                // the given one, before the folder is recreated under the transaction. The delete
                // flag passed is false in both cases.
                if (Io.PathIsDirectory(null, tempDir))
                    Io.RecursivelyDeleteDirectory(null, tempDir, false);

                if (Io.PathIsDirectory(transaction, tempDir))
                    Io.RecursivelyDeleteDirectory(transaction, tempDir, false);

                // …and then build the folder we really want.
                Io.RecursivelyCreateDirectory(transaction, tempDir);
            }
            catch (Io.IoException ioe)
            {
                // Only Io.IoException is wrapped here; any other exception type propagates
                // unchanged.
                throw new LibrarianException($"Error clobbering zombie temp folder.",
                    Error.ErrorDeletingTempDirectory, ioe);
            }

            var ret = new System.Collections.Generic.List<PackageInfo<T>>();

            foreach (var z in zips)
            {
                // A new GUID in "D" format (hyphenated) per zip gives each package its own
                // subfolder, so the fixed names package.zip, package.sig and manifest.json never
                // collide between packages, e.g. tempDir/<guid>/package.zip.
                var tempContentsDir = Path.Combine(tempDir, Guid.NewGuid().ToString("D"));
                var tempPackagePath = Path.Combine(tempContentsDir, "package.zip");
                var tempSignaturePath = Path.Combine(tempContentsDir, "package.sig");

                var packageInfo = new PackageInfo<T>
                {
                    ZipContentsPath = tempContentsDir
                };
                // The entry is added before extraction, but any later failure throws out of the
                // method, so callers never receive a partially filled list.
                ret.Add(packageInfo);

                // Move zips to flat, temporary locations.
                try
                {
                    Io.RecursivelyCreateDirectory(transaction, tempContentsDir);
                    Io.InstallUnsafeFile(transaction, z.FilePath, tempPackagePath);
                    Io.InstallUnsafeFile(transaction, z.SignaturePath, tempSignaturePath);
                }
                catch (Io.IoException ioe)
                {
                    throw new LibrarianException($"Error acquiring package.",
                        Error.ErrorAcquiringPackage, ioe);
                }

                // The signature is checked before unzipping, so a zip that fails validation is
                // never extracted.
                ValidateSignature(transaction, tempPackagePath, tempSignaturePath);

                // Extract package into temp.
                try
                {
                    // Contents land in the same folder as package.zip and package.sig, which is
                    // why those two files are deleted by name afterwards.
                    Zip.Unzip(transaction, tempPackagePath, tempContentsDir, null);
                }
                catch (Zip.ZipException ze)
                {
                    throw new LibrarianException(
                        $"Error extracting '{tempPackagePath}'.",
                        Error.ErrorExtractingPackage, ze);
                }

                // Deserialise manifest for this package.  Will throw.
                var manifestPath = Path.Combine(tempContentsDir, "manifest.json");
                // A missing or malformed manifest.json surfaces here as a LibrarianException with
                // ErrorInvalidManifest.
                packageInfo.Manifest = DeserialiseManifest<T>(transaction, manifestPath);
                Lumberjack.Log(Lumberjack.Severity.Debug,
                    $"Loaded manifest for '{packageInfo.Manifest.CanonicalName}' version code {packageInfo.Manifest.VersionCode}");

                // Delete zips but leave content files for installation move, which is retryable.
                try
                {
                    // manifest.json is removed too, since its data now lives in
                    // packageInfo.Manifest, leaving ZipContentsPath holding only the package's
                    // content files.
                    Io.DeleteFile(transaction, tempPackagePath);
                    Io.DeleteFile(transaction, tempSignaturePath);
                    Io.DeleteFile(transaction, manifestPath);
                }
                catch (Io.IoException ioe)
                {
                    throw new LibrarianException("Error cleaning up.", Error.ErrorAcquiringPackage, ioe);
                }
            }

            // Entries follow the order of the input zips.
            return ret;
        }

        public static void ValidateSignature(IntPtr? transaction, string filename, string signatureFilename)
        {
            Lumberjack.Log(Lumberjack.Severity.Debug,
                $@"Validating '{filename}' against signature '{signatureFilename}.");

            // Both paths must be existing files; a missing path or a directory fails with
            // ErrorBadSignatureFile before anything is read.
            foreach (var f in new[] {filename, signatureFilename})
                if (!Io.PathIsFile(transaction, f))
                    throw new LibrarianException($@"The path '{f}' isn't valid!", Error.ErrorBadSignatureFile);

            string signature;
            try
            {
                signature = Io.ReadFile(transaction, signatureFilename);
            }
            catch (Exception ex)
            {
                throw new LibrarianException($"Error reading signature file '{signatureFilename}'.",
                    Error.ErrorBadSignatureFile, ex);
            }

            string hash;
            try
            {
                // The hash is kept as a string so it can be compared directly with the decrypted
                // signature below.
                hash = Crypto.ComputeHash(transaction, filename);
            }
            catch (Exception ex)
            {
                throw new LibrarianException($"Error hashing '{filename}'.",
                    Error.ErrorComputingChecksum, ex);
            }
            Lumberjack.Log(Lumberjack.Severity.Debug,
                $"File hash for {filename}: {hash}");

            string decrypted;
            try
            {
                // Only Crypto.CryptoException is wrapped; other exceptions from decryption
                // propagate as they are.
                decrypted = Crypto.DecryptSignature(signature);
            }
            catch (Crypto.CryptoException cex)
            {
                throw new LibrarianException("Error decrypting signature.",
                    Error.ErrorInvalidPackageSignature, cex);
            }

            // String inequality in C# is ordinal, so any difference in case or whitespace between
            // the decrypted signature and the computed hash fails validation with
            // ErrorInvalidPackageSignature.
            if (decrypted != hash)
                throw new LibrarianException($"Validation failed! expected: ${decrypted}, actual: ${hash}",
                    Error.ErrorInvalidPackageSignature);
        }
    }
}
