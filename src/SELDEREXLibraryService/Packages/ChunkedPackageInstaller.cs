/*
 * Installs a package whose files are split into hashed segments, reusing local data before
 * downloading the rest. The constructor flattens the per-canonical-name file groups into one map
 * keyed by relative path, and later steps share the results gathered by the scanning methods.
 * FindExistingWholeFiles flags files likely to be unchanged, and FindExistingChunks scans staged
 * or installed files in native code, recording where wanted chunks sit and which files are already
 * whole. AllocateAndCopyExistingData sizes the staging files and copies found chunks into them.
 * SegmentReceiveLoop inflates, checks and writes downloaded segments taken from a shared blocking
 * queue. InstallFiles, HotSwapNonWholeFiles and Verify then act on those results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Daybreak.Core;
using static Daybreak.Core.Io;
using static Daybreak.Core.Native;
using Daybreak.Library.Models;
using static Daybreak.Library.Models.ChunkedManifest;
using Daybreak.SELDEREXLibraryService.Libraries;
using Daybreak.Util;
using Microsoft.Win32.SafeHandles;

namespace Daybreak.SELDEREXLibraryService.Packages {
    /// <summary>
    /// Handles installing a package in discrete chunks, with dynamic DLC handling and deduplication.
    /// 
    /// Usage:
    /// 1. Create an instance of ChunkedPackageInstaller with the files grouped by canonical name - chunks are enumerated on demand
    /// 2. Call FindExistingWholeFiles, HardlinkChangedStaleFiles, HardlinkUnknownFiles, and FindExistingChunks
    /// 3. Allocate a staging area and copy in any existing data using AllocateAndCopyExistingData
    /// 4. (Optional) Read OutstandingSegmentMap to enumerate all segments to download
    /// 5. Start receive logic calling SegmentReceiveLoop on N-1 threads
    /// 6. Enqueue all missing segments using AddSegmentToQueue
    /// 7. Finish by calling InstallFiles
    /// </summary>
    public class ChunkedPackageInstaller {
        /// <summary>
        /// Lazily built cache of canonical name → strong hash → [segment index, compressed size]
        /// for segments not found locally. It is also the lock object for MarkChunkDone and
        /// OutstandingSegments.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<ulong>>> _outstandingSegmentMap;
        /// <summary>
        /// Weak hash → (strong hash → uncompressed size), built on first use from every segment of
        /// every file. Repeated segments collapse into one entry.
        /// </summary>
        private readonly Lazy<Dictionary<ulong, Dictionary<string, ulong>>> _weakToStrongSizeMap;
        /// <summary>
        /// Paths of downloaded segment files. AddSegmentToQueue adds to it and every
        /// SegmentReceiveLoop thread takes from it, so each path is handled by one thread.
        /// </summary>
        private readonly BlockingCollection<string> _segmentQueue = new BlockingCollection<string>();
        /// <summary>
        /// Strong hash → (full path of the scanned file, byte offset) where that chunk was found. A
        /// later find of the same hash overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, ulong>> _foundChunks =
            new Dictionary<string, Tuple<string, ulong>>();
        /// <summary>
        /// (relative file name, byte offset) pairs whose chunk already sits at its own segment
        /// position, found only by quick scans. AllocateAndCopyExistingData skips copying these.
        /// </summary>
        private readonly HashSet<Tuple<string, ulong>> exactChunks = new HashSet<Tuple<string, ulong>>();
        private readonly Dictionary<string, string> _wholeFiles = new Dictionary<string, string>(); // Path to whole file matching hash
        private readonly HashSet<string> _likelyWholeFiles = new HashSet<string>(); // Existing files that are probably whole but we haven't hashed
        /// <summary>
        /// Per strong hash failure counts for AttemptSegmentRetry, guarded by a lock because
        /// several receive threads share it.
        /// </summary>
        private readonly Dictionary<string, int> _segmentFailures = new Dictionary<string, int>();
        private readonly Lazy<Chunk[]> _allDesiredChunks;
        private const int MaxFailuresForSegment = 3;
        /// <summary>
        /// Count of segments written, shared across receive threads and raised with Interlocked.
        /// </summary>
        private int _doneChunks;

        /// <summary>
        /// Throws LibrarianException on the first name that escapes the install directory or
        /// appears twice. Both Lazy maps are only wired here, so nothing is computed until first
        /// use.
        /// </summary>
        public ChunkedPackageInstaller(Dictionary<string, Dictionary<string, ChunkedFile>> filesByCanonicalName) {
            FilesByCanonicalName = filesByCanonicalName;
            // Starts from an empty dictionary so Aggregate has a seed even when there are no
            // canonical groups.
            IEnumerable<KeyValuePair<string, ChunkedFile>> allFiles = new Dictionary<string, ChunkedFile>();
            // Union merges pairs it treats as equal. Any name that still appears twice after that
            // is caught by the duplicate check below.
            allFiles = FilesByCanonicalName.Values.Aggregate(allFiles, (current, next) => current.Union(next));
            Files = new Dictionary<string, ChunkedFile>();
            foreach (KeyValuePair<string, ChunkedFile> f in allFiles) {
                if (!IsContainedRelativePath(f.Key)) {
                    throw new LibrarianException(
                        $"Package contains file name outside the install directory: '{f.Key}'",
                        Error.ErrorDuplicateFileName);
                }

                if (Files.ContainsKey(f.Key)) {
                    throw new LibrarianException(
                        $"DLC package contains duplicate file name: '{f.Key}'", Error.ErrorDuplicateFileName);
                } else {
                    Files[f.Key] = f.Value;
                }
            }

            // Deferred because the maps walk every segment of every file. This way they cost
            // nothing unless FindExistingChunks or SegmentReceiveLoop needs them.
            _weakToStrongSizeMap = new Lazy<Dictionary<ulong, Dictionary<string, ulong>>>(ComputeWeakToStrongSizeMap);
            _allDesiredChunks = new Lazy<Chunk[]>(ComputeAllDesiredChunks);
        }

        /// <summary>
        /// Rejects null, empty and rooted names, and any component that is two or more dots once
        /// trailing spaces are trimmed. For example "a/../b" and "a/.. /b" both fail on "..", "..."
        /// fails too, and "./a" passes because a single dot is allowed.
        /// </summary>
        private static bool IsContainedRelativePath(string name) {
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name)) {
                return false;
            }

            foreach (string part in name.Split('\\', '/')) {
                string trimmed = part.TrimEnd(' ');
                if (trimmed.Length >= 2 && trimmed.All(c => c == '.')) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilt as a new dictionary on every read, so loops that read it repeatedly pay for a
        /// fresh copy each time.
        /// </summary>
        private Dictionary<string, string> FileHashes => Files.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Sha256);
        private IEnumerable<string> FileNames => Files.Select(it => it.Key);

        /// <summary>
        /// Built on first read from _foundChunks, so it must first be read only after
        /// FindExistingChunks. Otherwise every segment counts as missing and the result stays
        /// cached.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<ulong>>> OutstandingSegmentMap =>
            _outstandingSegmentMap ?? (_outstandingSegmentMap = GetMissingSegments());

        /// <summary>
        /// Returns a new set on each call, the union of missing hashes across all canonical groups.
        /// A hash missing in two groups appears once. The read is taken under the same lock
        /// MarkChunkDone uses.
        /// </summary>
        public HashSet<string> OutstandingSegments {
            get {
                HashSet<string> all = new HashSet<string>();
                lock (OutstandingSegmentMap) {
                    foreach (KeyValuePair<string, Dictionary<string, List<ulong>>> canonical in OutstandingSegmentMap) {
                        all.UnionWith(canonical.Value.Keys);
                    }
                }

                return all;
            }
        }

        /// <summary>
        /// Each size is summed as long and cast back, so the total is the plain byte count of all
        /// files.
        /// </summary>
        public ulong TotalFileSize => (ulong) Files.Sum(package => (long) package.Value.FileSize);
        /// <summary>
        /// Counts every segment of every file, repeated hashes included. It is the denominator for
        /// compose progress.
        /// </summary>
        public int TotalChunks => Files.Sum(package => package.Value.Segments.Count);

        private Dictionary<string, Dictionary<string, ChunkedFile>> FilesByCanonicalName { get; }
        private Dictionary<string, ChunkedFile> Files { get; }

        /// <summary>
        /// Only fills _likelyWholeFiles, which later lets FindExistingChunks quick-scan installed
        /// copies. It proves nothing by itself, since the hash check compares manifest entries, not
        /// file contents.
        /// </summary>
        public void FindExistingWholeFiles(IntPtr transaction, string installDir, CancellationToken token,
            CommonManifest existingPackage) {
            // Without a previous manifest there is nothing to compare, so no file is marked likely
            // whole.
            if (existingPackage == null)
                return;
            foreach (KeyValuePair<string, string> fileKV in FileHashes) {
                token.ThrowIfCancellationRequested();
                string filename = fileKV.Key;
                string hash = fileKV.Value;
                // A match needs the same name in both manifests with equal hash strings, and an
                // on-disk file whose size equals the new manifest's size.
                if (existingPackage.FileHashes.ContainsKey(filename)
                    && existingPackage.FileHashes[filename] == hash) {
                    // Yay, a file in the existing install has the right hash.
                    string path = Path.Combine(installDir, filename);
                    if (Io.PathIsFile(transaction, path) && Io.GetFileSize(transaction, path) == Files[filename].FileSize) {
                        _likelyWholeFiles.Add(filename);
                    }
                }
            }
        }

        /// <summary>
        /// Handles files named in the previous manifest but absent from the new one (compared
        /// ignoring case). Unmodified ones are left to be deleted with the old install. Modified
        /// ones are hard-linked into staging so local changes carry over.
        /// </summary>
        public void HardlinkChangedStaleFiles(IntPtr transaction, CommonManifest previousManifest,
            string installDir,
            string stagingDir) {
            IEnumerable<string> stale = previousManifest.FileNames.Except(FileNames, StringComparer.OrdinalIgnoreCase);
            foreach (string filename in stale) {
                // Previous-manifest names are checked the same way as new ones. An escaping name
                // is logged and skipped rather than aborting the install.
                if (!IsContainedRelativePath(filename)) {
                    Lumberjack.Log(Lumberjack.Severity.Error,
                        $"Ignoring stale file name outside the install directory: '{filename}'.");
                    continue;
                }

                string hash = previousManifest.FileHashes[filename];
                string path = Path.Combine(installDir, filename);
                // A hash match means the file is exactly what the old package shipped, so losing
                // it loses nothing.
                if (PackageOperation.ValidateHash(transaction, path, hash)) {
                    Lumberjack.Log(Lumberjack.Severity.Spam, $"Allowing deletion of stale file '{filename}'.");
                } else {
                    Lumberjack.Log(Lumberjack.Severity.Warning,
                        $"Stale file '{filename}' has been modified and will be moved to new installation.");
                    try {
                        string destPath = Path.Combine(stagingDir, filename);
                        // Any existing staging file at that path is deleted first so the link can
                        // be created there. Link failures are logged and the loop continues.
                        if (Io.PathIsFile(transaction, destPath)) {
                            Io.DeleteFile(transaction, destPath);
                        }

                        Io.CreateHardLink(transaction, destPath, path);
                    }
                    catch (Io.IoException e) {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error linking stale file '{filename}'.\n{e}");
                    }
                }
            }
        }

        /// <summary>
        /// Walks every file under installDir and hard-links into staging those that neither
        /// manifest lists. Names that appear in any DLC of a previous chunked manifest count as
        /// known and are left alone.
        /// </summary>
        public void HardlinkUnknownFiles(IntPtr transaction, CommonManifest previousManifest, string installDir,
            string stagingDir) {
            IEnumerable<string> allLocalFiles = Io.RecursivelyEnumerateFiles(transaction, installDir);
            foreach (string localPath in allLocalFiles) {
                // Replace strips every occurrence of installDir, then one leading backslash. For
                // example "C:\Game\data\x.pak" with installDir "C:\Game" gives "data\x.pak".
                string relativePath = localPath.Replace(installDir, "").RemovePrefix("\\");
                if (!previousManifest.FileNames.Contains(relativePath)) {
                    if (previousManifest is ChunkedManifest previousChunkedManifest) {
                        bool dlcStale = false;
                        foreach (var pair in previousChunkedManifest.Dlc) {
                            if (pair.Value.FileNames.Contains(relativePath)) {
                                dlcStale = true;
                                break;
                            }
                        }

                        if (dlcStale) {
                            continue;
                        }
                    }

                    // A file the new package ships is not linked. Its contents can still be reused
                    // through the chunk scan, so it is only logged.
                    if (FileNames.Contains(relativePath)) {
                        Lumberjack.Log(Lumberjack.Severity.Warning,
                            $"File exists in old install directory that's not in old manifest but is in new: {relativePath}");
                    } else {
                        Lumberjack.Log(Lumberjack.Severity.Warning,
                            $"Moving unknown file in old installation to new: {relativePath}");
                        try {
                            string destPath = Path.Combine(stagingDir, relativePath);
                            if (Io.PathIsFile(transaction, destPath)) {
                                Io.DeleteFile(transaction, destPath);
                            }

                            Io.CreateHardLink(transaction, destPath, localPath);
                        }
                        catch (Io.IoException e) {
                            Lumberjack.Log(Lumberjack.Severity.Error,
                                $"Error linking stale file '{localPath}'.\n{e}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tells the native scanner every wanted chunk, then scans each file's staged copy
        /// (preferred) or installed copy. Found chunks go into _foundChunks, exact-position chunks
        /// into exactChunks, and complete files into _wholeFiles. Progress is reported as bytes
        /// checked over the size of files actually scanned.
        /// </summary>
        public void FindExistingChunks(string stagingDir, string installDir, ChunkedProgressUpdater updater,
            CancellationToken token, bool quickScanStaging = false) {
            ulong allBytesChecked = 0;
            ulong totalFileSize = TotalFileSize;
            Chunk[] chunkArray = _allDesiredChunks.Value;
            // The native scanner is loaded with the whole desired chunk list before any file is
            // scanned, so it can match chunks by their weak and strong hashes.
            Native.InitializeWithChunks(chunkArray.Length, chunkArray);
            foreach (KeyValuePair<string, ChunkedFile> pair in Files) {
                token.ThrowIfCancellationRequested();
                string filename = pair.Key;
                ChunkedFile file = pair.Value;
                ulong segmentSize = file.SegmentSize;
                bool isQuickScan = false;
                string scanPath = null;
                string stagedPath = Path.Combine(stagingDir, filename);
                string installedPath = Path.Combine(installDir, filename);
                if (Io.PathIsFile(transaction: null, path: stagedPath)) {
                    scanPath = stagedPath;
                    // A staged copy is quick-scanned only when the caller asks. An installed copy
                    // is quick-scanned only if FindExistingWholeFiles flagged it.
                    isQuickScan = quickScanStaging;
                } else if (Io.PathIsFile(transaction: null, path: installedPath)) {
                    scanPath = installedPath;
                    isQuickScan = _likelyWholeFiles.Contains(filename);
                } else {
                    // Files with no local copy are dropped from the progress total, so the bar
                    // reaches its end after the last scanned file.
                    totalFileSize -= file.FileSize;
                    continue;
                }

                Lumberjack.Log(Lumberjack.Severity.Spam, $"Looking for known chunks in file {scanPath}");
                SafeFileHandle sf;
                try {
                    sf = Io.CreateFile(transaction: null, path: scanPath, accessRights: AccessRight.GenericRead,
                        shareMode: FileShareMode.Read, creationDisposition: FileCreationDisposition.OpenExisting,
                        fileAttribute: FileAttribute.Normal);
                }
                catch (Io.IoException e) {
                    throw new LibrarianException($"Error opening file '{scanPath}'", Error.ErrorFindingExistingChunks,
                        e);
                }

                using (sf) {
                    ulong fileSize = 0;
                    try {
                        fileSize = Io.GetFileSize(sf);
                    }
                    catch (Exception e) {
                        throw new LibrarianException(
                            $"Error reading file size '{scanPath}'.  [{Marshal.GetLastWin32Error()}]",
                            Error.ErrorFindingExistingChunks, e);
                    }

                    // Reports progress within the current file on top of bytes already checked.
                    // Returning false asks the native scan to stop once cancellation is requested.
                    ProgressCallback cb = bytesProcessed => {
                        updater?.UpdateInstallProgress(allBytesChecked + bytesProcessed, totalFileSize,
                            ChunkedProgressUpdater.InstallStep.Scanning);
                        return !token.IsCancellationRequested;
                    };
                    // One slot per possible segment boundary plus one. For example a 10 MiB file
                    // with 4 MiB segments gets 10/4 + 1 = 3 slots.
                    ChunkLocation[] locations = new ChunkLocation[fileSize / segmentSize + 1];
                    int numFound =
                        Native.ChunksInFile(sf.DangerousGetHandle(), segmentSize, locations, cb, isQuickScan);
                    // The delegate is passed to native code, so it is kept reachable until
                    // ChunksInFile returns. Otherwise the collector could free it during the scan.
                    GC.KeepAlive(cb);
                    int exactSegments = 0;
                    for (int i = 0; i < numFound; i++) {
                        string hash = locations[i].strongHash;
                        ulong offset = locations[i].fileOffset;
                        // A full scan records every chunk it finds wherever it lies. A quick scan
                        // keeps a chunk only if it starts on its own segment boundary and matches
                        // the hash the manifest expects at that index.
                        if (!isQuickScan) {
                            Lumberjack.Log(Lumberjack.Severity.Spam, $"Found chunk {hash} in file {filename} at offset {offset}");
                            _foundChunks[hash] = new Tuple<string, ulong>(scanPath, offset);
                        } else {
                            // For example, with 4 MiB segments an offset of 8388608 gives index 2
                            // and passes only if it equals 2 × 4194304 and segment 2 has this
                            // hash. Offset 5000000 gives index 1 but fails the equality.
                            int segmentIndex = (int) (offset / file.SegmentSize);
                            if (offset == (ulong) segmentIndex * file.SegmentSize && file.Segments[segmentIndex].StrongHash == hash) {
                                Lumberjack.Log(Lumberjack.Severity.Spam, $"Found exact location chunk {hash} in file {filename} at offset {offset}");
                                _foundChunks[hash] = new Tuple<string, ulong>(scanPath, offset);
                                exactChunks.Add(new Tuple<string, ulong>(filename, offset));
                                ++exactSegments;
                            }
                        }
                    }

                    // Quick scan: the file is whole when every segment was found in place. For
                    // example, 5 segments and 5 exact finds means whole.
                    if (exactSegments == file.Segments.Count) {
                        Lumberjack.Log(Lumberjack.Severity.Spam, $"File '{filename}' is already whole (quickscan).");
                        _wholeFiles[filename] = scanPath;
                    } else if (numFound == file.Segments.Count && fileSize == file.FileSize) {
                        bool isWhole = true;
                        for (int i = 0; i < file.Segments.Count; i++) {
                            ChunkedSegment s = file.Segments[i];
                            ulong offset = ((ulong) i) * file.SegmentSize;
                            if (locations[i].strongHash != s.StrongHash || locations[i].fileOffset != offset) {
                                isWhole = false;
                            }
                        }

                        if (isWhole) {
                            Lumberjack.Log(Lumberjack.Severity.Spam, $"File '{filename}' is already whole.");
                            _wholeFiles[filename] = scanPath;
                        }
                    }

                    // Advances by the manifest size, not the on-disk size, so the running total
                    // lines up with totalFileSize.
                    allBytesChecked += file.FileSize;

                    updater?.UpdateInstallProgress(allBytesChecked, totalFileSize,
                        ChunkedProgressUpdater.InstallStep.Scanning);
                }
            }
        }

        /// <summary>
        /// Fixes leftovers in a staging directory from an earlier attempt so their contents can be
        /// reused. Hard-linked copies are removed, and files of the wrong size are cut or padded to
        /// the manifest size. Files absent from staging are untouched.
        /// </summary>
        public void PrepareStagingDirForResume(string stageDir, CancellationToken token) {
            Lumberjack.Log(Lumberjack.Severity.Debug, "Checking stale files");
            foreach (KeyValuePair<string, ChunkedFile> pair in Files) {
                token.ThrowIfCancellationRequested();
                var filename = pair.Key;
                var file = pair.Value;
                string stagedPath = Path.Combine(stageDir, filename);
                if (Io.PathIsFile(transaction: null, path: stagedPath)) {
                    /* If it's more than one link it's a hardlink which means it's an unknown file copied from the
                         old installation.  Delete it. */
                    try {
                        // More than one link means the staged file shares data with a file outside
                        // staging. Writing into it would change that file too, so it is deleted
                        // instead.
                        if (Io.GetFileLinkCount(stagedPath) > 1) {
                            Lumberjack.Log(Lumberjack.Severity.Spam, $"Deleting hard link: {stagedPath}");
                            Io.DeleteFile(transaction: null, path: stagedPath);
                            continue;
                        }
                    }
                    catch (Io.IoException e) {
                        throw new LibrarianException($"Error processing file linkage for '{stagedPath}'.",
                            Error.ErrorFixingStagingFiles, e);
                    }

                    // If file already exists in the staging directory, check its size.  If it's the wrong size, fix it.
                    ulong size;
                    try {
                        size = Io.GetFileSize(transaction: null, path: stagedPath);
                    }
                    catch (Io.IoException e) {
                        throw new LibrarianException($"Error getting size for file '{stagedPath}'.",
                            Error.ErrorFixingStagingFiles, e);
                    }

                    // A size mismatch is corrected in place rather than by deleting the file, so
                    // chunks already written at their offsets survive for a later scan.
                    if (size != file.FileSize) {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"File '{stagedPath}' is the wrong size; fixing.");
                        SafeFileHandle fh;
                        try {
                            // The file is opened as it is, so SetLength keeps the bytes it holds
                            // and only cuts or extends it with zeros.
                            fh = Io.CreateFile(transaction: null, path: stagedPath,
                                accessRights: AccessRight.GenericWrite, shareMode: FileShareMode.Read,
                                creationDisposition: FileCreationDisposition.OpenExisting,
                                fileAttribute: FileAttribute.Normal);
                        }
                        catch (Exception e) {
                            throw new LibrarianException($"Error opening file '{stagedPath}'.\n{e}",
                                Error.ErrorFixingStagingFiles);
                        }

                        try {
                            using (fh) {
                                using (FileStream fs = new FileStream(fh, FileAccess.Write)) {
                                    fs.SetLength((long) file.FileSize);
                                }
                            }
                        }
                        catch (Exception e) {
                            throw new LibrarianException($"Error fixing file size on'{stagedPath}'.",
                                Error.ErrorFixingStagingFiles, e);
                        }
                    } else {
                        Lumberjack.Log(Lumberjack.Severity.Spam, $"Stale file '{stagedPath}' is ok.");
                    }
                }
            }
        }

        /// <summary>
        /// Groups every segment by weak hash, then strong hash, keeping its uncompressed size. For
        /// example two segments with weak hash 7 and different strong hashes give map[7] with two
        /// entries, while an identical repeated segment adds nothing.
        /// </summary>
        private Dictionary<ulong, Dictionary<string, ulong>> ComputeWeakToStrongSizeMap() {
            Lumberjack.Log(Lumberjack.Severity.Debug, "Computing hash map");
            Dictionary<ulong, Dictionary<string, ulong>> map = new Dictionary<ulong, Dictionary<string, ulong>>();
            foreach (KeyValuePair<string, ChunkedFile> pair in Files) {
                foreach (ChunkedSegment segment in pair.Value.Segments) {
                    if (!map.ContainsKey(segment.WeakHash)) {
                        map[segment.WeakHash] = new Dictionary<string, ulong>();
                    }

                    map[segment.WeakHash][segment.StrongHash] = segment.UncompressedSize;
                }
            }

            return map;
        }

        /// <summary>
        /// Flattens the weak/strong map into one array for the native scanner, one Chunk per
        /// distinct (weak, strong) pair. A first pass counts the pairs to size the array, and a
        /// second fills the elements in place.
        /// </summary>
        private Chunk[] ComputeAllDesiredChunks() {
            var weakToStrongSizeMap = this._weakToStrongSizeMap.Value;
            ulong totalChunks = 0;
            foreach (var pair in weakToStrongSizeMap) {
                totalChunks += (ulong) pair.Value.Count;
            }
            Chunk[] chunkArray = new Chunk[totalChunks];
            ulong k = 0;
            foreach (var pair in weakToStrongSizeMap) {
                foreach (var strongSize in pair.Value) {
                    chunkArray[k].weakHash = pair.Key;
                    chunkArray[k].strongHash = strongSize.Key;
                    chunkArray[k].size = strongSize.Value;
                    ++k;
                }
            }
            return chunkArray;
        }

        /// <summary>
        /// Linear search over every segment of every file, returning the first with this hash or
        /// null. The first match is used for the segment's sizes.
        /// </summary>
        private ChunkedSegment FindByStrongHash(string strongHash) {
            foreach (KeyValuePair<string, ChunkedFile> pair in Files) {
                foreach (ChunkedSegment segment in pair.Value.Segments) {
                    if (segment.StrongHash == strongHash) {
                        return segment;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A function to get a mapping of unique download segments mapped to their segment index
        /// and compressed size, grouped by canonical name; construct this once and then you can install in parallel.
        /// 
        /// This function is not reentrant - don't call it more than once simultaneously.
        /// </summary>
        /// <returns>canonicalName->{chunkHash->[segmentIndex, compressedSize]}</returns>
        private Dictionary<string, Dictionary<string, List<ulong>>> GetMissingSegments() {
            Dictionary<string, Dictionary<string, List<ulong>>> segments =
                new Dictionary<string, Dictionary<string, List<ulong>>>();
            // Segments found locally are left out, so only data to download remains. The list
            // holds the segment's index within its file, not a byte offset.
            foreach (KeyValuePair<string, Dictionary<string, ChunkedFile>> canonicalName in FilesByCanonicalName) {
                segments[canonicalName.Key] = new Dictionary<string, List<ulong>>();
                foreach (KeyValuePair<string, ChunkedFile> versionedFile in canonicalName.Value) {
                    ulong offset = 0;
                    foreach (ChunkedSegment segment in versionedFile.Value.Segments) {
                        if (!_foundChunks.ContainsKey(segment.StrongHash)) {
                            // For a hash repeated across files or positions in one group, the last
                            // occurrence's index and size are kept, under one key.
                            segments[canonicalName.Key][segment.StrongHash] =
                                new List<ulong> {offset, segment.CompressedSize};
                        }

                        offset++;
                    }
                }
            }

            return segments;
        }

        /// <summary>
        /// Sums the compressed size of every segment in every file, counting repeated and locally
        /// found segments too.
        /// </summary>
        public ulong TotalDownloadSize {
            get {
                ulong size = 0;
                foreach (KeyValuePair<string, Dictionary<string, ChunkedFile>> canonicalName in FilesByCanonicalName) {
                    foreach (KeyValuePair<string, ChunkedFile> versionedFile in canonicalName.Value) {
                        foreach (ChunkedSegment segment in versionedFile.Value.Segments) {
                            size += segment.CompressedSize;
                        }
                    }
                }

                return size;
            }
        }

        /// <summary>
        /// A function to take a given chunk strong hash and return a list of all the file paths and
        /// offsets to which it belongs.
        /// </summary>
        /// <returns>(filename, offset)[]</returns>
        public IEnumerable<Tuple<string, ulong>> GetSegmentLocations(string strongHash) {
            // Lazily yields every (file, byte offset) holding this hash, where offset is index ×
            // SegmentSize. For example a hash at segments 0 and 2 with 4 MiB segments yields
            // offsets 0 and 8388608.
            foreach (KeyValuePair<string, ChunkedFile> filePair in Files) {
                var fileName = filePair.Key;
                ChunkedFile fileInfo = filePair.Value;
                ulong offset = 0;
                foreach (var segment in fileInfo.Segments) {
                    if (segment.StrongHash == strongHash) {
                        yield return new Tuple<string, ulong>(fileName, offset);
                    }

                    offset += fileInfo.SegmentSize;
                }
            }
        }

        /// <summary>
        /// This function takes a directory and allocates and populates all the files in it.  Chunks that
        /// are found to locally exist are copied into the files at the correct location; otherwise, the
        /// files are zeroed to prepare them to receive compressed chunks.
        /// </summary>
        /// <param name="destDir">The destination directory</param>
        /// <param name="updater">A callback for progress, item1: files installed, item2: total files to install</param>
        /// <param name="token">A cancellation token</param>
        public void AllocateAndCopyExistingData(string destDir, CancellationToken token, ChunkedProgressUpdater updater,
            bool hardlinkWholeFiles = true) {
            // Counts files started, including whole files, though progress is only reported for
            // files that were allocated.
            int filesAllocated = 0;
            foreach (var filePair in Files) {
                ++filesAllocated;
                token.ThrowIfCancellationRequested();
                var filename = filePair.Key;
                ChunkedFile file = filePair.Value;
                bool alreadyWhole = _wholeFiles.ContainsKey(filename);
                string newPath = Path.Combine(destDir, filename);
                if (alreadyWhole) {
                    Lumberjack.Log(Lumberjack.Severity.Spam, $"File {filename} is already whole");
                    string existingPath = _wholeFiles[filename];
                    // A whole file found outside destDir is linked into it. A whole file already
                    // in destDir's directory, or one with linking turned off, needs no action
                    // here.
                    if (hardlinkWholeFiles && Io.GetDirectoryName(existingPath) != Io.GetDirectoryName(newPath)) {
                        Lumberjack.Log(Lumberjack.Severity.Spam,
                            $"Hardlinking {existingPath} to {newPath}");
                        try {
                            Io.CreateHardLink(null, newPath, existingPath);
                        }
                        catch (Io.IoException e) {
                            throw new LibrarianException(
                                $"Unable to create hard link to whole file '{existingPath}'",
                                Error.ErrorAllocatingFiles, e);
                        }
                    }

                    continue;
                }

                // An existing destination is reused as it is. Otherwise its parent directories are
                // created so OpenAlways can create the file.
                if (Io.PathIsFile(transaction: null, path: newPath)) {
                    Lumberjack.Log(Lumberjack.Severity.Spam, $"File {filename} already exists");
                } else {
                    string directory = Io.GetDirectoryName(newPath);
                    try {
                        Io.RecursivelyCreateDirectory(transaction: null, path: directory);
                    }
                    catch (Exception e) {
                        throw new LibrarianException($"Unable to create directory '{directory}'",
                            Error.ErrorAllocatingFiles, e);
                    }
                }

                SafeFileHandle fileHnd = null;
                try {
                    // OpenAlways opens an existing staged file or creates a new one, keeping any
                    // data already in it.
                    fileHnd = Io.CreateFile(transaction: null, path: newPath,
                        accessRights: AccessRight.GenericRead | AccessRight.GenericWrite,
                        shareMode: FileShareMode.Read | FileShareMode.Write,
                        creationDisposition: FileCreationDisposition.OpenAlways,
                        fileAttribute: FileAttribute.Normal);
                }
                catch (Exception e) {
                    throw new LibrarianException($"Error opening file '{newPath}'.\n{e}",
                        Error.ErrorAllocatingFiles);
                }

                try {
                    using (fileHnd) {
                        using (FileStream fs = new FileStream(fileHnd, FileAccess.Write)) {
                            // Set the length of the file to the given size
                            fs.SetLength((long) file.FileSize);
                            int index = 0;
                            foreach (ChunkedSegment segment in file.Segments) {
                                token.ThrowIfCancellationRequested();
                                // Byte offset of this segment in the new file. For example index 3
                                // with 1 MiB segments gives 3145728.
                                long offset = index * (long) file.SegmentSize;
                                if (exactChunks.Contains(new Tuple<string, ulong>(filename, (ulong) offset))) {
                                    Lumberjack.Log(Lumberjack.Severity.Spam, $"Segment {segment.StrongHash} is already in the correct place in {filename}");
                                    ++index;
                                    continue;
                                }
                                // Copy the required size of data from the existing file.
                                if (!_foundChunks.ContainsKey(segment.StrongHash)) {
                                    ++index;
                                    continue;
                                }

                                Tuple<string, ulong> foundChunk = _foundChunks[segment.StrongHash];
                                Lumberjack.Log(Lumberjack.Severity.Spam,
                                    $"Copying segment {segment.StrongHash} {file.SegmentSize} bytes from {foundChunk.Item1}:{foundChunk.Item2} to {newPath}:{offset}");
                                SafeFileHandle sf;
                                try {
                                    // Each found chunk reopens its source file, so many chunks
                                    // from one source mean many opens. Write sharing lets the
                                    // source be the destination file itself.
                                    sf = Io.CreateFile(transaction: null, path: foundChunk.Item1,
                                        accessRights: AccessRight.GenericRead,
                                        shareMode: FileShareMode.Read | FileShareMode.Write,
                                        creationDisposition: FileCreationDisposition.OpenExisting,
                                        fileAttribute: FileAttribute.Normal);
                                }
                                catch (Exception e) {
                                    throw new LibrarianException(
                                        $"Error opening file '{foundChunk.Item1}'.\n{e}",
                                        Error.ErrorAllocatingFiles);
                                }

                                using (sf) {
                                    using (FileStream sfs = new FileStream(sf, FileAccess.Read)) {
                                        sfs.Seek((long) foundChunk.Item2, SeekOrigin.Begin);
                                        fs.Seek(offset, SeekOrigin.Begin);
                                        sfs.CopyNumberOfBytesTo(fs, (int) segment.UncompressedSize);
                                    }
                                }

                                ++index;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) {
                    throw;
                }
                catch (Exception e) {
                    throw new LibrarianException(
                        $"Error creating '{newPath}'.  [{Marshal.GetLastWin32Error()}]",
                        Error.ErrorAllocatingFiles, e);
                }

                updater?.UpdateInstallProgress((ulong) filesAllocated, (ulong) Files.Count,
                    ChunkedProgressUpdater.InstallStep.Allocating);
            }
        }

        /// <summary>
        /// The file name of the path must be the segment's strong hash, because SegmentReceiveLoop
        /// derives the hash from it.
        /// </summary>
        public void AddSegmentToQueue(string path) {
            _segmentQueue.Add(path);
        }

        /// <summary>
        /// Runs until this thread's own snapshot of needed hashes is empty, taking paths from the
        /// shared queue. Each segment is inflated into a reused buffer, checked against its strong
        /// hash and written at every location that holds it. Failures return an Error after a
        /// segment fails MaxFailuresForSegment times, and open output streams are closed in
        /// finally.
        /// </summary>
        public Error SegmentReceiveLoop(string destDir, CancellationToken cancelToken, ChunkedProgressUpdater updater,
            bool deleteSegmentFiles = true) {
            // OutstandingSegments also builds _outstandingSegmentMap on first use, which
            // MarkChunkDone later locks on.
            HashSet<string> neededChunks = OutstandingSegments;
            Dictionary<string, int> outstandingFileSegments = new Dictionary<string, int>();
            Dictionary<string, FileStream> openFileStreams = new Dictionary<string, FileStream>();
            long compressedBufferLength = 0;
            byte[] compressedBuffer = null;
            long uncompressedBufferLength = 0;
            byte[] uncompressedBuffer = null;
            // Counts, per file, the segments still to be written, once per location. A file whose
            // three segments include two equal needed hashes starts at 2, matching the two
            // locations GetSegmentLocations later yields.
            foreach (var filePair in Files) {
                foreach (var segment in filePair.Value.Segments) {
                    if (neededChunks.Contains(segment.StrongHash)) {
                        string filename = filePair.Key;
                        if (!outstandingFileSegments.ContainsKey(filename)) {
                            outstandingFileSegments.Add(filename, 1);
                        } else {
                            ++outstandingFileSegments[filename];
                        }
                    }
                }
            }

            try {
                while (neededChunks.Count > 0) {
                    // Blocks until a path arrives. Cancellation throws OperationCanceledException out
                    // of the loop, and the finally below closes the open file streams.
                    string segmentPath = _segmentQueue.Take(cancelToken);
                    // The file name, lower-cased, is the chunk's strong hash.
                    var strongHash = Path.GetFileName(segmentPath).ToLower();
                    var segmentInfo = FindByStrongHash(strongHash);
                    // A path whose name matches no segment is logged and dropped without counting
                    // as a failure.
                    if (segmentInfo == null) {
                        Lumberjack.Log(Lumberjack.Severity.Error,
                            $"We received segment '{strongHash}' which we know nothing about");
                        continue;
                    }

                    neededChunks.Remove(strongHash);
                    // Buffers only grow and are reused across segments, so each thread allocates
                    // at most once per new largest size.
                    if (uncompressedBufferLength < (long) segmentInfo.UncompressedSize) {
                        uncompressedBuffer = new byte[segmentInfo.UncompressedSize];
                        uncompressedBufferLength = (long) segmentInfo.UncompressedSize;
                    }

                    try {
                        using (FileStream fs = new FileStream(
                            Io.CreateFile(transaction: null, path: segmentPath, accessRights: AccessRight.GenericRead,
                                shareMode: FileShareMode.Read, creationDisposition: FileCreationDisposition.OpenExisting,
                                fileAttribute: FileAttribute.Normal), FileAccess.Read)) {
                            if (compressedBufferLength < fs.Length) {
                                // Before the reused buffer grows, a file over 1024 bytes and over
                                // twice the uncompressed size is rejected. For example a 9000-byte
                                // file for a 4096-byte chunk throws, and the catch below counts it
                                // as a failure.
                                if (fs.Length > 1024 && fs.Length > 2 * (long) segmentInfo.UncompressedSize) {
                                    throw new LibrarianException(
                                        $"Compressed chunk {strongHash} impossibly large.",
                                        Error.ErrorDeflatingSegment);
                                }

                                compressedBuffer = new byte[fs.Length];
                                compressedBufferLength = fs.Length;
                            }

                            int offset = 0;
                            int len = (int) fs.Length;
                            // Repeats Read until the whole file is in the buffer, because one Read
                            // can return fewer bytes than asked.
                            while (offset < len) {
                                offset += fs.Read(compressedBuffer, offset, len - offset);
                            }

                            using (MemoryStream ms = new MemoryStream(compressedBuffer, 0, len)) {
                                // DeflateStream reads raw deflate data with no header, so the two
                                // leading bytes of the segment file are skipped first.
                                ms.ReadByte();
                                ms.ReadByte();
                                using (DeflateStream inflate =
                                    new DeflateStream(ms, CompressionMode.Decompress)) {
                                    // Read can return fewer bytes than asked, so it loops until the
                                    // whole chunk is inflated or the stream ends.
                                    int inflated = 0, read;
                                    while (inflated < (int) segmentInfo.UncompressedSize &&
                                           (read = inflate.Read(uncompressedBuffer, inflated, (int) segmentInfo.UncompressedSize - inflated)) > 0) {
                                        inflated += read;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e) {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Error deflating '{segmentPath}'.{Environment.NewLine}{e}");
                        // A failure below the limit moves on to the next queued path. The third
                        // failure for one hash ends this thread with ErrorDeflatingSegment.
                        if (!AttemptSegmentRetry(strongHash)) {
                            return Error.ErrorDeflatingSegment;
                        }

                        continue;
                    }

                    // The segment file is removed once inflated, before its hash is checked.
                    if (deleteSegmentFiles) {
                        try {
                            Io.DeleteFile(transaction: null, path: segmentPath);
                        }
                        catch (Exception e) {
                            Lumberjack.Log(Lumberjack.Severity.Error,
                                $"Unable to delete segment file '{segmentPath}'.\n{e}");
                        }
                    }

                    // Only the first UncompressedSize bytes are hashed, because the buffer may be
                    // larger from an earlier segment.
                    string hash = Crypto.ComputeHash(uncompressedBuffer, (int) segmentInfo.UncompressedSize);
                    if (hash != strongHash) {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Segment '{strongHash}' doesn't match its SHA256");
                        if (!AttemptSegmentRetry(strongHash)) {
                            return Error.ErrorValidatingSegment;
                        }
                    } else {
                        foreach (Tuple<string, ulong> segmentFilenameOffset in GetSegmentLocations(strongHash)) {
                            var filename = segmentFilenameOffset.Item1;
                            var unpackedOffset = segmentFilenameOffset.Item2;
                            string path = Path.Combine(destDir, filename);
                            Lumberjack.Log(Lumberjack.Severity.Spam,
                                $"Writing segment '{strongHash}' to {path} offset {unpackedOffset}");
                            // Counts down as each location is written. At zero the file's stream
                            // is closed below.
                            outstandingFileSegments[filename]--;
                            FileStream outFile;
                            openFileStreams.TryGetValue(filename, out outFile);
                            if (outFile == null) {
                                SafeFileHandle fh;
                                try {
                                    // Each file is opened once per thread and kept in
                                    // openFileStreams until all its needed segments are written or
                                    // the loop ends.
                                    fh = Io.CreateFile(transaction: null, path: path,
                                        accessRights: AccessRight.GenericRead | AccessRight.GenericWrite,
                                        shareMode: FileShareMode.Read,
                                        creationDisposition: FileCreationDisposition.OpenAlways,
                                        fileAttribute: FileAttribute.Normal);
                                }
                                catch (Exception e) {
                                    Lumberjack.Log(Lumberjack.Severity.Error,
                                        $"Error opening file '{path}'.\n{e}");
                                    return Error.ErrorWrtingSegment;
                                }

                                outFile = new FileStream(fh, FileAccess.Write);
                                openFileStreams.Add(filename, outFile);
                            }

                            if (!openFileStreams.TryGetValue(filename, out outFile)) {
                                Lumberjack.Log(Lumberjack.Severity.Error,
                                    $"Missing file stream for file '{path}'.");
                                return Error.ErrorWrtingSegment;
                            }

                            outFile.Seek((long) unpackedOffset, SeekOrigin.Begin);
                            outFile.Write(uncompressedBuffer, 0, (int) segmentInfo.UncompressedSize);
                            if (outstandingFileSegments[filename] == 0) {
                                // Closing as soon as a file is complete releases the handle before
                                // InstallFiles moves the file. Mono's FileStream leaves the handle
                                // it was given open, so the handle is disposed as well.
                                using (outFile.SafeFileHandle) {
                                    outFile.Dispose();
                                }
                                openFileStreams.Remove(filename);
                            }
                        }

                        Interlocked.Increment(ref _doneChunks);
                        // Progress is reported only when every hash this thread still needs is
                        // already waiting in the queue.
                        if (neededChunks.Count - _segmentQueue.Count == 0) {
                            updater?.UpdateInstallProgress(_doneChunks, TotalChunks,
                                ChunkedProgressUpdater.LegacyChunkedInstallStage.Compose,
                                ChunkedProgressUpdater.InstallStep.Composing);
                        }

                        // Removing the hash from the shared map keeps OutstandingSegmentMap and
                        // OutstandingSegments in step with what is written.
                        MarkChunkDone(strongHash);
                    }
                }
            } finally {
                // Runs on normal exit, early returns and cancellation alike, disposing each stream
                // and its handle.
                foreach (FileStream outFile in openFileStreams.Values) {
                    using (outFile.SafeFileHandle) {
                        outFile.Dispose();
                    }
                }
            }

            Lumberjack.Log(Lumberjack.Severity.Debug, "Finished waiting for all the segments");
            return Error.Success;
        }

        /// <summary>
        /// Removes the hash from every canonical group under the map's lock, since receive threads
        /// call it concurrently. It needs _outstandingSegmentMap to exist, which SegmentReceiveLoop
        /// ensures by reading OutstandingSegments first.
        /// </summary>
        private void MarkChunkDone(string strongHash) {
            lock (_outstandingSegmentMap) {
                foreach (var canonical in _outstandingSegmentMap) {
                    if (canonical.Value.ContainsKey(strongHash)) {
                        canonical.Value.Remove(strongHash);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one to the hash's failure count under a lock and returns false once the count
        /// reaches MaxFailuresForSegment. With 3, the first two failures return true and the third
        /// returns false.
        /// </summary>
        private bool AttemptSegmentRetry(string segment) {
            bool tooManyFailures;
            lock (_segmentFailures) {
                if (!_segmentFailures.ContainsKey(segment)) {
                    _segmentFailures[segment] = 0;
                }

                _segmentFailures[segment]++;
                tooManyFailures = _segmentFailures[segment] >= MaxFailuresForSegment;
            }
            if (tooManyFailures) {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Segment '{segment}' failed too many times.");
            }

            return !tooManyFailures;
        }

        /// <summary>
        /// This function performs an atomic copy of all the files from the source directory
        /// to the destination directory, deleting the source.  This COPIES files, and does not
        /// DELETE anything in the destination directory.
        /// </summary>
        public void InstallFiles(IntPtr? transaction, string sourceDir, string destDir,
            Action<long, long> progressCallback = null) {
            // Counts only files actually moved, while the callback's total is every file, so
            // progress can end below the total.
            int i = 0;
            foreach (string relativePath in FileNames) {
                string src = Path.Combine(sourceDir, relativePath);
                string dst = Path.Combine(destDir, relativePath);
                // A whole file is taken from where it was found. If that is already the
                // destination directory, the file is skipped.
                if (_wholeFiles.ContainsKey(relativePath)) {
                    src = _wholeFiles[relativePath];
                    if (Io.GetDirectoryName(src) == Io.GetDirectoryName(dst)) {
                        continue;
                    }
                }

                Lumberjack.Log(Lumberjack.Severity.Spam, $"moving from {src} to {dst}");
                // Retryable is given a count of 5 for Io.IoException around each move.
                Mixins.Retryable<Io.IoException>(5, () => Io.InstallTrustedFile(transaction, src, dst));
                i++;
                if (progressCallback != null) {
                    progressCallback(i, FileHashes.Count);
                }
            }
        }

        /// <summary>
        /// HotSwap (TM) non-whole files (i.e. files that didn't move between a whole file and staging directory
        /// because they couldn't be) and move them into the temp directory though atomic transactions.
        /// </summary>
        public void HotSwapNonWholeFiles(IntPtr transaction, string installDir, string tempDir) {
            // Moves each installed file that is not a whole file kept in place into tempDir under
            // the transaction. Files missing from installDir are skipped.
            foreach (string relativePath in FileNames) {
                string path = Path.Combine(installDir, relativePath);
                if (_wholeFiles.ContainsKey(relativePath)
                    && Io.GetDirectoryName(_wholeFiles[relativePath]) == Io.GetDirectoryName(path)) {
                    continue;
                }

                string destPath = Path.Combine(tempDir, relativePath);
                if (Io.PathIsFile(transaction, path)) {
                    Io.InstallTrustedFile(transaction, path, destPath);
                }
            }
        }

        /// <summary>
        /// Hashes every file not recorded as whole and returns false at the first missing or
        /// mismatched one. Whole files are skipped because the scan already matched every segment
        /// of them.
        /// </summary>
        public bool Verify(IntPtr? transaction, string dir, Action<long, long> progressCallback = null) {
            int i = 0;
            foreach (KeyValuePair<string, string> filePair in FileHashes) {
                string relativePath = filePair.Key;
                string hash = filePair.Value;
                string path = Path.Combine(dir, relativePath);
                if (_wholeFiles.ContainsKey(relativePath)) {
                    Lumberjack.Log(Lumberjack.Severity.Spam, $"File '{path}' doesn't need to be verified.");
                    continue;
                }

                if (!PackageOperation.ValidateHash(transaction, path, hash)) {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"File '{relativePath}' is missing or invalid.");
                    return false;
                }

                i++;
                if (progressCallback != null) {
                    progressCallback(i, FileHashes.Count);
                }
            }

            return true;
        }
    }
}
