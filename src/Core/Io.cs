/*
 * Wraps file system operations so that failures come out as one error type: most public calls run
 * inside Wrap, which turns any exception into an IoException naming the operation. Calls that
 * create, replace or delete take an optional transaction. ClearDestination, MoveAside, KeepCopy
 * and RecordCreated register rollback and commit actions with TxF for those changes.
 * BackupDirectory keeps one backup folder per volume for each transaction, so moving an item aside
 * never crosses volumes. Win32-style access, share and creation values are mapped onto FileStream
 * arguments, and link counts, volume ids and the sizes of open handles come from POSIX stat calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Mono.Unix.Native;

namespace Daybreak.Core
{
    /// <summary>
    /// File operations of the service. System.IO takes '\' as a separator here (MONO_IOMAP=all);
    /// Mono.Posix calls get '/'. A change made under a transaction is recorded with TxF: what it
    /// replaces or removes is moved aside into a backup folder on the same volume, restored on
    /// rollback and deleted on commit, and what it creates is removed on rollback.
    /// </summary>
    public static class Io
    {
        /// <summary>
        /// Every failure leaving a Wrap-based call has this type: Wrap passes one through unchanged
        /// and wraps any other exception, putting the operation in the message.
        /// </summary>
        public class IoException : Exception
        {
            public IoException(string message) : base(message)
            {
            }

            public IoException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// CreateFile reads only these two flags, mapping them to FileAccess.Read and
        /// FileAccess.Write.
        /// </summary>
        [Flags]
        public enum AccessRight : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000
        }

        [Flags]
        public enum FileShareMode : uint
        {
            Read = 0x1,
            Write = 0x2
        }

        /// <summary>
        /// CreateFile maps CreateAlways to FileMode.Create and OpenExisting to Open; anything else,
        /// OpenAlways included, becomes OpenOrCreate.
        /// </summary>
        public enum FileCreationDisposition : uint
        {
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4
        }

        public enum FileAttribute : uint
        {
            Normal = 0x80
        }

        public static string ReadFile(IntPtr? transaction, string path) =>
            Wrap($"reading '{path}'", () => File.ReadAllText(path));

        /// <summary>
        /// Under a transaction the old file is moved aside and the new one is removed on rollback;
        /// without one, the old file is deleted first.
        /// </summary>
        public static void WriteFile(IntPtr? transaction, string path, string contents) =>
            Wrap($"writing '{path}'", () =>
            {
                ClearDestination(transaction, path);
                File.WriteAllText(path, contents);
            });

        public static bool PathIsFile(IntPtr? transaction, string path) => File.Exists(path);

        public static bool PathIsDirectory(IntPtr? transaction, string path) => Directory.Exists(path);

        public static void CreateDirectory(IntPtr? transaction, string path) =>
            Wrap($"creating directory '{path}'", () =>
            {
                // mkdir creates one level only, with 0777 permissions limited by the umask, and
                // fails if the folder exists or its parent is missing; the errno text goes into
                // the IoException.
                if (Syscall.mkdir(Posix(path), FilePermissions.ACCESSPERMS) != 0)
                    throw new IoException($"Unable to create directory '{path}': {Stdlib.GetLastError()}");
                RecordCreated(transaction, path);
            });

        public static void RecursivelyCreateDirectory(IntPtr? transaction, string path) =>
            Wrap($"creating directory '{path}'", () =>
            {
                // Walks up from the full path, pushing each folder that doesn't exist, then pops
                // them so they are created top-down and each is recorded for rollback. With only a
                // present, a/b/c creates a/b and then a/b/c; an existing path creates and records
                // nothing.
                var missing = new Stack<string>();
                for (var dir = Path.GetFullPath(path); dir != null && !Directory.Exists(dir); dir = Path.GetDirectoryName(dir))
                    missing.Push(dir);
                while (missing.Count > 0)
                {
                    var dir = missing.Pop();
                    Directory.CreateDirectory(dir);
                    RecordCreated(transaction, dir);
                }
            });

        /// <summary>
        /// With deleteOnReboot, what can't be removed now is left in place (and logged) for a
        /// later clean-up rather than failing the call.
        /// </summary>
        public static void RecursivelyDeleteDirectory(IntPtr? transaction, string path, bool deleteOnReboot) =>
            Wrap($"deleting directory '{path}'", () =>
            {
                // A missing folder is an error here, unlike a missing file in UninstallFile.
                if (!Directory.Exists(path))
                    throw new DirectoryNotFoundException($"'{path}' is not a directory.");
                // Under a transaction the whole tree is moved aside in one step, and
                // deleteOnReboot then only affects the commit-time delete of the backup.
                if (transaction != null)
                    MoveAside(transaction.Value, path, deleteOnReboot);
                else
                    DeleteTree(path, deleteOnReboot);
            });

        public static IEnumerable<string> RecursivelyEnumerateFiles(IntPtr? transaction, string path) =>
            Wrap($"listing '{path}'", () =>
            {
                var files = new List<string>();
                // Lists files only, depth first, with paths built by Join; folders themselves are
                // not listed.
                AddFiles(path, files);
                return files;
            });

        public static IEnumerable<Tuple<string, bool>> EnumerateDirectoryContents(IntPtr? transaction, string path, string pattern) =>
            Wrap($"listing '{path}'", () =>
            {
                var contents = new List<Tuple<string, bool>>();
                // The bool is true for folders and false for files; pattern is a
                // GetFileSystemInfos search pattern such as "*.dll".
                foreach (var entry in new DirectoryInfo(path).GetFileSystemInfos(pattern))
                    contents.Add(Tuple.Create(Join(path, entry.Name), entry is DirectoryInfo));
                return contents;
            });

        public static void DeleteFile(IntPtr? transaction, string path) =>
            Wrap($"deleting '{path}'", () =>
            {
                // A missing file throws FileNotFoundException, which Wrap turns into an
                // IoException.
                if (!File.Exists(path))
                    throw new FileNotFoundException($"'{path}' is not a file.");
                if (transaction != null)
                    MoveAside(transaction.Value, path, false);
                else
                    File.Delete(path);
            });

        /// <summary>
        /// Removes an installed file; one that is already gone counts as uninstalled.
        /// </summary>
        public static void UninstallFile(IntPtr? transaction, string path)
        {
            // Returns after a debug log when nothing is there; otherwise DeleteFile does the work,
            // moving the file aside under a transaction.
            if (!File.Exists(path))
            {
                Lumberjack.Log(Lumberjack.Severity.Debug, $"'{path}' is already gone.");
                return;
            }

            DeleteFile(transaction, path);
        }

        /// <summary>
        /// Moves a file or a folder into place, replacing what is there.
        /// </summary>
        public static void InstallTrustedFile(IntPtr? transaction, string source, string destination) =>
            Wrap($"moving '{source}' to '{destination}'", () =>
            {
                // Source may be a file or a folder; the destination's parent folders are created
                // before anything is moved.
                if (!File.Exists(source) && !Directory.Exists(source))
                    throw new FileNotFoundException($"'{source}' does not exist.");
                RecursivelyCreateDirectory(transaction, GetDirectoryName(destination));
                ClearDestination(transaction, destination);
                MoveAny(source, destination);
                // Rollback also moves the item back to source, in addition to the actions
                // ClearDestination recorded for the destination.
                if (transaction != null)
                    TxF.Record(transaction.Value, () => MoveAny(destination, source));
            });

        /// <summary>
        /// Copies a file that is not ours (a download, say) into place as a new file of this
        /// service, so nothing of the source but its contents is kept.
        /// </summary>
        public static void InstallUnsafeFile(IntPtr? transaction, string source, string destination) =>
            Wrap($"installing '{source}' as '{destination}'", () =>
            {
                RecursivelyCreateDirectory(transaction, GetDirectoryName(destination));
                // The source is opened before the destination is cleared, so a missing source
                // fails without touching the destination; CreateNew then makes a fresh file that
                // receives only the bytes.
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    ClearDestination(transaction, destination);
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                        input.CopyTo(output);
                }
            });

        public static void CopyFile(IntPtr? transaction, string source, string destination) =>
            Wrap($"copying '{source}' to '{destination}'", () =>
            {
                // The parent folders are made and the destination cleared first, so File.Copy
                // never meets an existing file.
                if (!File.Exists(source))
                    throw new FileNotFoundException($"'{source}' is not a file.");
                RecursivelyCreateDirectory(transaction, GetDirectoryName(destination));
                ClearDestination(transaction, destination);
                File.Copy(source, destination);
            });

        public static void CreateHardLink(IntPtr? transaction, string newPath, string existingPath) =>
            Wrap($"linking '{newPath}' to '{existingPath}'", () =>
            {
                RecursivelyCreateDirectory(transaction, GetDirectoryName(newPath));
                // link takes the existing path first; both paths get '/' separators, and a failure
                // reports the errno text.
                if (Syscall.link(Posix(existingPath), Posix(newPath)) != 0)
                    throw new IoException($"Unable to link '{newPath}' to '{existingPath}': {Stdlib.GetLastError()}");
                RecordCreated(transaction, newPath);
            });

        /// <summary>
        /// Hard link count from stat; a path that can't be statted throws IoException.
        /// </summary>
        public static ulong GetFileLinkCount(string path) => Stat(path).st_nlink;

        public static ulong GetFileSize(IntPtr? transaction, string path) =>
            Wrap($"reading the size of '{path}'", () =>
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException($"'{path}' is not a file.");
                return (ulong) new FileInfo(path).Length;
            });

        /// <summary>
        /// The handle's value is passed to fstat as a file descriptor.
        /// </summary>
        public static ulong GetFileSize(SafeFileHandle handle)
        {
            if (Syscall.fstat((int) handle.DangerousGetHandle(), out var stat) != 0)
                throw new IoException($"Unable to read the size of an open file: {Stdlib.GetLastError()}");
            return (ulong) stat.st_size;
        }

        /// <summary>
        /// st_dev identifies the device holding path; BackupDirectory compares these values to keep
        /// backups on path's volume.
        /// </summary>
        public static ulong GetPathVolumeId(string path) => Stat(path).st_dev;

        /// <summary>
        /// Wrapped so that an invalid path raises IoException rather than an argument exception.
        /// </summary>
        public static string GetDirectoryName(string path) =>
            Wrap($"finding the folder of '{path}'", () => Path.GetDirectoryName(path));

        public static SafeFileHandle CreateFile(IntPtr? transaction, string path, AccessRight accessRights,
            FileShareMode shareMode, FileCreationDisposition creationDisposition, FileAttribute fileAttribute) =>
            Wrap($"opening '{path}'", () =>
            {
                // For example, GenericRead|GenericWrite with share Read gives FileAccess.ReadWrite
                // and FileShare.Read; with neither access flag, access is 0.
                var access = (accessRights.HasFlag(AccessRight.GenericRead) ? FileAccess.Read : 0) |
                             (accessRights.HasFlag(AccessRight.GenericWrite) ? FileAccess.Write : 0);
                var share = (shareMode.HasFlag(FileShareMode.Read) ? FileShare.Read : FileShare.None) |
                            (shareMode.HasFlag(FileShareMode.Write) ? FileShare.Write : FileShare.None);
                FileMode mode;
                switch (creationDisposition)
                {
                    case FileCreationDisposition.CreateAlways:
                        mode = FileMode.Create;
                        break;
                    case FileCreationDisposition.OpenExisting:
                        mode = FileMode.Open;
                        break;
                    default:
                        mode = FileMode.OpenOrCreate;
                        break;
                }

                // Only write opens are tracked. An existing file is copied aside, staying in place
                // to be written, and is restored on rollback; a new file is deleted on rollback.
                // This runs before the open so the copy holds the old contents.
                if (transaction != null && access.HasFlag(FileAccess.Write))
                {
                    if (File.Exists(path))
                        KeepCopy(transaction.Value, path);
                    else
                        RecordCreated(transaction, path);
                }

                var stream = new FileStream(path, mode, access, share);
                // The stream's finalizer is suppressed so dropping the stream leaves the
                // descriptor open; the returned SafeFileHandle owns it and closes it when
                // disposed.
                GC.SuppressFinalize(stream);
                return new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), true);
            });

        /// <summary>
        /// Grants Authenticated Users Modify, inherited by subfolders and files.
        /// </summary>
        public static FileSystemAccessRule GetAuthedUsersAccessRule() =>
            new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);

        public static void WriteBitmap(IntPtr? transaction, string path, Bitmap bitmap, ImageFormat format) =>
            Wrap($"writing image '{path}'", () =>
            {
                // The destination is cleared before Save writes into a stream opened with
                // CreateNew.
                ClearDestination(transaction, path);
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    bitmap.Save(stream, format);
            });

        /// <summary>
        /// Adapts an Action to the generic Wrap by returning null.
        /// </summary>
        private static void Wrap(string what, Action action) => Wrap<object>(what, () =>
        {
            action();
            return null;
        });

        private static T Wrap<T>(string what, Func<T> action)
        {
            try
            {
                return action();
            }
            catch (IoException)
            {
                // An IoException from inside (a nested Wrap or an explicit throw) passes through
                // so its message isn't wrapped twice.
                throw;
            }
            catch (Exception e)
            {
                throw new IoException($"Error {what}: {e.Message}", e);
            }
        }

        /// <summary>
        /// Swaps '\' for '/' for the Mono.Posix calls; nothing else about the path changes.
        /// </summary>
        private static string Posix(string path) => path.Replace('\\', '/');

        private static Stat Stat(string path)
        {
            if (Syscall.stat(Posix(path), out var stat) != 0)
                throw new IoException($"Unable to stat '{path}': {Stdlib.GetLastError()}");
            return stat;
        }

        /// <summary>
        /// Adds '\' unless directory already ends in a separator: "C:\a" and "b" give "C:\a\b",
        /// while "x/" and "b" give "x/b".
        /// </summary>
        private static string Join(string directory, string name) =>
            directory.EndsWith("\\") || directory.EndsWith("/") ? directory + name : directory + "\\" + name;

        private static void AddFiles(string directory, List<string> files)
        {
            foreach (var entry in new DirectoryInfo(directory).GetFileSystemInfos())
            {
                if (entry is DirectoryInfo)
                    AddFiles(Join(directory, entry.Name), files);
                else
                    files.Add(Join(directory, entry.Name));
            }
        }

        /// <summary>
        /// Picks Directory.Move or File.Move by what source is; neither overwrites an existing
        /// destination.
        /// </summary>
        private static void MoveAny(string source, string destination)
        {
            if (Directory.Exists(source))
                Directory.Move(source, destination);
            else
                File.Move(source, destination);
        }

        /// <summary>
        /// Deletes a folder tree or a file; a path that is neither is left alone without error.
        /// </summary>
        private static void DeleteAny(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// IO and access errors are swallowed only when leaveWhatCannotGo is set; any other
        /// exception, or any at all with the flag off, propagates.
        /// </summary>
        private static void DeleteTree(string path, bool leaveWhatCannotGo)
        {
            try
            {
                DeleteAny(path);
            }
            catch (Exception e) when (leaveWhatCannotGo && (e is IOException || e is UnauthorizedAccessException))
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Leaving '{path}' for a later clean-up: {e.Message}");
            }
        }

        /// <summary>
        /// Makes way for a new file or folder at path: what is there goes (aside, under a
        /// transaction), and under a transaction whatever comes to be there is removed on rollback.
        /// </summary>
        private static void ClearDestination(IntPtr? transaction, string path)
        {
            // Without a transaction the destination is simply deleted, and nothing is recorded.
            if (transaction == null)
            {
                DeleteAny(path);
                return;
            }

            if (File.Exists(path) || Directory.Exists(path))
                MoveAside(transaction.Value, path, false);
            // Recorded even when nothing was there, so rollback removes whatever the caller then
            // puts at path.
            RecordCreated(transaction, path);
        }

        private static void RecordCreated(IntPtr? transaction, string path)
        {
            // Does nothing without a transaction.
            if (transaction != null)
                TxF.Record(transaction.Value, () => DeleteAny(path));
        }

        private static void MoveAside(IntPtr transaction, string path, bool deleteOnReboot)
        {
            // A fresh GUID name inside the per-volume backup folder keeps items moved aside in one
            // transaction from colliding.
            var backup = Path.Combine(BackupDirectory(transaction, path), Guid.NewGuid().ToString("N"));
            MoveAny(path, backup);
            // The first action deletes whatever now occupies path and moves the backup back; the
            // second deletes the backup, leaving it in place under deleteOnReboot if that fails.
            TxF.Record(transaction, () =>
            {
                DeleteAny(path);
                MoveAny(backup, path);
            }, () => DeleteTree(backup, deleteOnReboot));
        }

        /// <summary>
        /// Works like MoveAside but copies, so the original stays in place for CreateFile to open
        /// for writing.
        /// </summary>
        private static void KeepCopy(IntPtr transaction, string path)
        {
            var backup = Path.Combine(BackupDirectory(transaction, path), Guid.NewGuid().ToString("N"));
            File.Copy(path, backup);
            TxF.Record(transaction, () =>
            {
                DeleteAny(path);
                MoveAny(backup, path);
            }, () => File.Delete(backup));
        }

        /// <summary>
        /// The transaction's backup folder on path's volume: in the temp folder when that is on the
        /// same volume, else in the highest writable folder above path on it.
        /// </summary>
        private static string BackupDirectory(IntPtr transaction, string path)
        {
            // Keyed by st_dev, so each volume gets one backup folder per transaction.
            var volume = GetPathVolumeId(path);
            var found = TxF.Find(transaction);
            // Holding the transaction's record makes concurrent callers on one volume share a
            // single folder.
            lock (found)
            {
                if (found.BackupDirectories.TryGetValue(volume, out var existing))
                    return existing;

                var root = Path.GetTempPath();
                // If the temp folder is on another volume, the search climbs from path's folder
                // while each parent is on the same volume and writable, and uses the last such
                // folder, which may be the volume's mount point.
                if (GetPathVolumeId(root) != volume)
                {
                    root = Path.GetDirectoryName(Path.GetFullPath(path));
                    for (var parent = Path.GetDirectoryName(root);
                         parent != null && GetPathVolumeId(parent) == volume &&
                         Syscall.access(Posix(parent), AccessModes.W_OK) == 0;
                         parent = Path.GetDirectoryName(parent))
                        root = parent;
                }

                // The folder name is unique for each call; the folder is created and cached before
                // the lock is released.
                var directory = Path.Combine(root, $".daybreak-txf-{Guid.NewGuid():N}");
                Directory.CreateDirectory(directory);
                found.BackupDirectories[volume] = directory;
                return directory;
            }
        }
    }
}
