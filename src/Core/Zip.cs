/*
 * Extracts a zip archive into a folder through Io, so each directory and file it creates can take
 * part in the caller's transaction. It sums the uncompressed sizes of all entries first. It then
 * creates each entry's folder or writes its file, and reports the running byte count against that
 * sum after every file. Any failure, including one thrown by the progress callback, is wrapped in
 * a ZipException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Daybreak.Core
{
    public static class Zip
    {
        public class ZipException : Exception
        {
            public ZipException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Extracts every entry below destinationDirectory, entries named with '/' or '\'. Progress
        /// is reported in uncompressed bytes.
        /// </summary>
        public static void Unzip(IntPtr? transaction, string zipPath, string destinationDirectory, Action<long, long> progress)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // The total is fixed before extraction starts, so the last progress call
                    // reports done equal to total.
                    var total = archive.Entries.Sum(entry => entry.Length);
                    long done = 0;
                    foreach (var entry in archive.Entries)
                    {
                        var name = entry.FullName.Replace('/', '\\');
                        var path = Path.Combine(destinationDirectory, name);
                        // Entries whose names end in a separator are folders. They are created and
                        // add nothing to the progress count.
                        if (name.EndsWith("\\"))
                        {
                            Io.RecursivelyCreateDirectory(transaction, path);
                            continue;
                        }

                        Io.RecursivelyCreateDirectory(transaction, Io.GetDirectoryName(path));
                        using (var input = entry.Open())
                        using (var handle = Io.CreateFile(transaction, path, Io.AccessRight.GenericWrite, Io.FileShareMode.Read,
                            Io.FileCreationDisposition.CreateAlways, Io.FileAttribute.Normal))
                        using (var output = new FileStream(handle, FileAccess.Write))
                        {
                            input.CopyTo(output);
                        }

                        done += entry.Length;
                        progress?.Invoke(done, total);
                    }
                }
            }
            catch (Exception e)
            {
                throw new ZipException($"Unable to extract '{zipPath}' to '{destinationDirectory}'.", e);
            }
        }
    }
}
