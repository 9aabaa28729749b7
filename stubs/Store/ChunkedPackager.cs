// Stand-in for the package store's chunked packaging: a chunked package (manifest.json with each
// file's segments) made from a folder and signed, and the segments as zlib files in a CDN folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Daybreak.Core;
using Daybreak.Library.Models;

namespace Daybreak.Stubs.Store
{
    public static class ChunkedPackager
    {
        public static int Run(string[] args)
        {
            if (args.Length < 7 || args.Length > 8)
            {
                Console.Error.WriteLine("usage: Store.exe make-chunked <folder> <package.zip> <cdnFolder> <canonicalName> <version> <versionCode> <segmentSize> [parentCanonicalName]");
                return 1;
            }

            var folder = Path.GetFullPath(args[0]);
            var zipPath = Path.GetFullPath(args[1]);
            var cdnFolder = Path.GetFullPath(args[2]);
            var segmentSize = int.Parse(args[6]);
            if (segmentSize <= 0)
            {
                Console.Error.WriteLine("The segment size must be positive.");
                return 1;
            }

            var parent = args.Length > 7 ? args[7] : null;
            var manifest = new ChunkedManifest
            {
                CanonicalName = args[3],
                PackageType = parent == null ? PackageKind.CoreApp : PackageKind.AppDlc,
                ParentCanonicalName = parent,
                Version = args[4],
                VersionCode = int.Parse(args[5]),
                Files = new Dictionary<string, ChunkedManifest.ChunkedFile>()
            };

            Directory.CreateDirectory(cdnFolder);
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                var relativeName = file.Substring(folder.Length).TrimStart('/', '\\').Replace('/', '\\');
                manifest.Files[relativeName] = ChunkFile(file, (ulong) segmentSize, cdnFolder);
            }

            File.Delete(zipPath);
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
            {
                writer.Write(ManifestUtil.Serialise(manifest));
            }

            Signer.SignFile(zipPath);
            Console.WriteLine($"{zipPath} {zipPath}.sig");
            return 0;
        }

        private static ChunkedManifest.ChunkedFile ChunkFile(string path, ulong segmentSize, string cdnFolder)
        {
            var chunkedFile = new ChunkedManifest.ChunkedFile
            {
                Sha256 = Crypto.ComputeHash(null, path),
                SegmentSize = segmentSize,
                Segments = new List<ChunkedManifest.ChunkedSegment>()
            };
            var buffer = new byte[segmentSize];
            using (var stream = File.OpenRead(path))
            {
                chunkedFile.FileSize = (ulong) stream.Length;
                int length;
                while ((length = ReadSegment(stream, buffer)) > 0)
                {
                    var strongHash = Crypto.ComputeHash(buffer, length);
                    var segmentPath = Path.Combine(cdnFolder, strongHash);
                    if (!File.Exists(segmentPath))
                    {
                        File.WriteAllBytes(segmentPath, Zlib(buffer, length));
                    }

                    chunkedFile.Segments.Add(new ChunkedManifest.ChunkedSegment
                    {
                        WeakHash = Native.WeakHash(buffer, 0, length),
                        StrongHash = strongHash,
                        CompressedSize = (ulong) new FileInfo(segmentPath).Length
                    });
                }
            }

            return chunkedFile;
        }

        private static int ReadSegment(Stream stream, byte[] buffer)
        {
            var length = 0;
            int read;
            while (length < buffer.Length && (read = stream.Read(buffer, length, buffer.Length - length)) > 0)
            {
                length += read;
            }

            return length;
        }

        /// <summary>
        /// A zlib stream: the 2-byte header, the deflate data, and the Adler-32 of the data, big-endian.
        /// </summary>
        private static byte[] Zlib(byte[] data, int length)
        {
            using (var output = new MemoryStream())
            {
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    deflate.Write(data, 0, length);
                }

                uint a = 1, b = 0;
                for (var i = 0; i < length; i++)
                {
                    a = (a + data[i]) % 65521;
                    b = (b + a) % 65521;
                }

                var adler = (b << 16) | a;
                output.WriteByte((byte) (adler >> 24));
                output.WriteByte((byte) (adler >> 16));
                output.WriteByte((byte) (adler >> 8));
                output.WriteByte((byte) adler);
                return output.ToArray();
            }
        }
    }
}
