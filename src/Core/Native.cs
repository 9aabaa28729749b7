/*
 * Holds a process-wide table of wanted chunks, set by InitializeWithChunks and read by
 * ChunksInFile, grouped by size with the largest size tried first. ChunksInFile wraps a borrowed
 * file handle in a stream and hands it to a Scanner. The Scanner keeps a sliding buffer that
 * reaches at least one largest chunk plus one byte past the scan position. FullScan tests every
 * offset with a rolling weak hash per size, while QuickScan tests only segment-aligned offsets,
 * hashing each from scratch. Both confirm candidates by SHA-256, and a hit moves the position past
 * the chunk so hits never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace Daybreak.Core
{
    /// <summary>
    /// Managed form of the chunk matcher: finds desired chunks in a file by rolling weak hash,
    /// confirmed by strong hash.
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// size must be from 1 to int.MaxValue for the chunk to be kept; strongHash is compared
        /// with the lowercase hex string that Crypto.ComputeHash returns.
        /// </summary>
        public struct Chunk
        {
            public ulong weakHash;
            public string strongHash;
            public ulong size;
        }

        public struct ChunkLocation
        {
            public string strongHash;
            public ulong fileOffset;
        }

        /// <summary>
        /// Returning false stops the scan, and ChunksInFile returns the hits found so far.
        /// </summary>
        public delegate bool ProgressCallback(ulong bytesProcessed);

        private const int ReadBlockSize = 1 << 20;
        /// <summary>
        /// Reports are at least 1 MiB of scan position apart.
        /// </summary>
        private const ulong ProgressInterval = 1 << 20;

        /// <summary>
        /// Chunk size to (weak hash to strong hashes), largest size first.
        /// </summary>
        private static List<KeyValuePair<int, Dictionary<ulong, List<string>>>> _desiredChunks =
            new List<KeyValuePair<int, Dictionary<ulong, List<string>>>>();

        /// <summary>
        /// Two 32-bit sums over count bytes, both wrapping on overflow: a is the byte sum, and b
        /// weights each byte by count - i. For bytes 1, 2, 3, a = 6 and b = 3*1 + 2*2 + 1*3 = 10.
        /// </summary>
        public static ulong WeakHash(byte[] data, int offset, int count)
        {
            uint a = 0;
            uint b = 0;
            for (int i = 0; i < count; i++)
            {
                a += data[offset + i];
                b += (uint) (count - i) * data[offset + i];
            }

            return Combine(a, b);
        }

        private static ulong Combine(uint a, uint b)
        {
            // b goes in the high 32 bits and a in the low, so the 1, 2, 3 example gives 10 << 32 |
            // 6.
            return ((ulong) b << 32) | a;
        }

        public static void InitializeWithChunks(int count, Chunk[] chunks)
        {
            // Builds a map from size to weak hash to distinct strong hashes; several strong hashes
            // may share one weak hash.
            var bySize = new Dictionary<int, Dictionary<ulong, List<string>>>();
            for (int i = 0; i < count; i++)
            {
                Chunk chunk = chunks[i];
                // Zero sizes and sizes over int.MaxValue are skipped without error.
                if (chunk.size == 0 || chunk.size > int.MaxValue)
                {
                    continue;
                }

                int size = (int) chunk.size;
                if (!bySize.TryGetValue(size, out var byWeak))
                {
                    bySize[size] = byWeak = new Dictionary<ulong, List<string>>();
                }

                if (!byWeak.TryGetValue(chunk.weakHash, out var strongHashes))
                {
                    byWeak[chunk.weakHash] = strongHashes = new List<string>();
                }

                if (!strongHashes.Contains(chunk.strongHash))
                {
                    strongHashes.Add(chunk.strongHash);
                }
            }

            // Sorting largest first means the longest matching chunk wins at each offset. The list
            // is replaced as a whole, so a scan already running keeps the list it read.
            _desiredChunks = bySize.OrderByDescending(pair => pair.Key).ToList();
        }

        /// <summary>
        /// Fills locations with non-overlapping hits in file order and returns their number. A
        /// quick scan tries segment-aligned offsets only. Stops early when the callback returns
        /// false.
        /// </summary>
        public static int ChunksInFile(IntPtr handle, ulong segmentSize, ChunkLocation[] locations,
            ProgressCallback progressCallback, bool quickScan)
        {
            var desired = _desiredChunks;
            // With no chunks or no room for results nothing is read; this also keeps Scanner from
            // reading desired[0] of an empty list.
            if (desired.Count == 0 || locations.Length == 0)
            {
                return 0;
            }

            // ownsHandle is false, so disposing the stream leaves the caller's handle open; the
            // scan starts at offset 0 wherever the handle was positioned.
            using (var stream = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read))
            {
                stream.Seek(0, SeekOrigin.Begin);
                var scanner = new Scanner(stream, desired, progressCallback);
                return quickScan
                    ? scanner.QuickScan(segmentSize, locations)
                    : scanner.FullScan(locations);
            }
        }

        private class Scanner
        {
            private readonly Stream _stream;
            private readonly List<KeyValuePair<int, Dictionary<ulong, List<string>>>> _desired;
            private readonly ProgressCallback _progressCallback;
            private readonly int _maxSize;
            private readonly byte[] _buffer;
            private readonly byte[] _scratch;
            /// <summary>
            /// _bufferStart is the file offset of _buffer[0], and _bufferLength counts the valid
            /// bytes from there.
            /// </summary>
            private long _bufferStart;
            private int _bufferLength;
            private bool _endOfFile;
            private ulong _nextProgress = ProgressInterval;

            public Scanner(Stream stream, List<KeyValuePair<int, Dictionary<ulong, List<string>>>> desired,
                ProgressCallback progressCallback)
            {
                _stream = stream;
                _desired = desired;
                _progressCallback = progressCallback;
                // desired must not be empty; its first entry holds the largest size.
                _maxSize = desired[0].Key;
                // Holds one largest chunk, one more byte for the roll and a 1 MiB read block; a
                // largest size of 65,536 gives 65,537 + 1,048,576 bytes.
                _buffer = new byte[_maxSize + 1 + ReadBlockSize];
                _scratch = new byte[_maxSize];
            }

            /// <summary>
            /// Makes the buffer hold the file from position up to position + _maxSize + 1 bytes,
            /// or to the end of the file; returns how many bytes from position it holds.
            /// </summary>
            private int Fill(long position)
            {
                // A refill happens only when fewer than _maxSize + 1 bytes remain past position
                // and the file may hold more. Bytes still needed are shifted to the front. If none
                // are kept and position isn't directly after the buffered data, the stream seeks,
                // as QuickScan's jumps require.
                int skip = (int) (position - _bufferStart);
                if (skip + _maxSize + 1 > _bufferLength && !_endOfFile)
                {
                    int keep = Math.Max(0, _bufferLength - skip);
                    if (keep > 0)
                    {
                        Buffer.BlockCopy(_buffer, skip, _buffer, 0, keep);
                    }
                    else if (position != _bufferStart + _bufferLength)
                    {
                        _stream.Seek(position, SeekOrigin.Begin);
                    }

                    _bufferStart = position;
                    _bufferLength = keep;
                    // Reads until the buffer is full or Read returns 0; after end of file there
                    // are no more refills, and the available count shrinks toward 0.
                    while (_bufferLength < _buffer.Length)
                    {
                        int read = _stream.Read(_buffer, _bufferLength, _buffer.Length - _bufferLength);
                        if (read == 0)
                        {
                            _endOfFile = true;
                            break;
                        }

                        _bufferLength += read;
                    }

                    skip = 0;
                }

                return Math.Max(0, _bufferLength - skip);
            }

            private bool ReportProgress(ulong bytesProcessed)
            {
                if (_progressCallback == null || bytesProcessed < _nextProgress)
                {
                    return true;
                }

                // The next report falls a full interval after this one, not on fixed marks.
                _nextProgress = bytesProcessed + ProgressInterval;
                return _progressCallback(bytesProcessed);
            }

            private string Confirm(int index, int size, List<string> strongHashes)
            {
                // Copied into _scratch because ComputeHash hashes from index 0.
                Buffer.BlockCopy(_buffer, index, _scratch, 0, size);
                string hash = Crypto.ComputeHash(_scratch, size);
                return strongHashes.Contains(hash) ? hash : null;
            }

            public int FullScan(ChunkLocation[] locations)
            {
                int found = 0;
                int sizes = _desired.Count;
                // a, b and valid hold each size's rolling weak hash at the current position; valid
                // false forces a fresh WeakHash.
                var a = new uint[sizes];
                var b = new uint[sizes];
                var valid = new bool[sizes];
                long position = 0;
                while (found < locations.Length)
                {
                    int available = Fill(position);
                    if (available == 0)
                    {
                        break;
                    }

                    int index = (int) (position - _bufferStart);
                    int hitSize = 0;
                    for (int s = 0; s < sizes && hitSize == 0; s++)
                    {
                        int size = _desired[s].Key;
                        // A size longer than the bytes left can't match here, so its rolling state
                        // is dropped.
                        if (size > available)
                        {
                            valid[s] = false;
                            continue;
                        }

                        if (!valid[s])
                        {
                            ulong weak = WeakHash(_buffer, index, size);
                            a[s] = (uint) weak;
                            b[s] = (uint) (weak >> 32);
                            valid[s] = true;
                        }

                        if (_desired[s].Value.TryGetValue(Combine(a[s], b[s]), out var strongHashes))
                        {
                            string hash = Confirm(index, size, strongHashes);
                            if (hash != null)
                            {
                                locations[found].strongHash = hash;
                                locations[found].fileOffset = (ulong) position;
                                found++;
                                hitSize = size;
                            }
                        }
                    }

                    if (hitSize > 0)
                    {
                        position += hitSize;
                        // The position jumped past the chunk, so every rolling hash must be
                        // recomputed.
                        Array.Clear(valid, 0, sizes);
                    }
                    else
                    {
                        // Rolls each window one byte. With window 1, 2, 3 (a = 6, b = 10) and next
                        // byte 4: a = 6 - 1 + 4 = 9 and b = 10 - 3*1 + 9 = 16, which is WeakHash
                        // of 2, 3, 4.
                        byte leaving = _buffer[index];
                        for (int s = 0; s < sizes; s++)
                        {
                            int size = _desired[s].Key;
                            // The entering byte at index + size must be buffered, hence size + 1.
                            if (!valid[s] || size + 1 > available)
                            {
                                valid[s] = false;
                                continue;
                            }

                            a[s] = a[s] - leaving + _buffer[index + size];
                            b[s] = b[s] - (uint) size * leaving + a[s];
                        }

                        position++;
                    }

                    if (!ReportProgress((ulong) position))
                    {
                        break;
                    }
                }

                return found;
            }

            public int QuickScan(ulong segmentSize, ChunkLocation[] locations)
            {
                int found = 0;
                // A segment size of 0 is treated as 1, which visits every offset but hashes each
                // one from scratch.
                long step = (long) Math.Max(segmentSize, 1);
                long position = 0;
                while (found < locations.Length)
                {
                    int available = Fill(position);
                    if (available == 0)
                    {
                        break;
                    }

                    int index = (int) (position - _bufferStart);
                    int hitSize = 0;
                    for (int s = 0; s < _desired.Count && hitSize == 0; s++)
                    {
                        int size = _desired[s].Key;
                        if (size <= available
                            && _desired[s].Value.TryGetValue(WeakHash(_buffer, index, size), out var strongHashes))
                        {
                            string hash = Confirm(index, size, strongHashes);
                            if (hash != null)
                            {
                                locations[found].strongHash = hash;
                                locations[found].fileOffset = (ulong) position;
                                found++;
                                hitSize = size;
                            }
                        }
                    }

                    // After a hit, the position rounds up to the first boundary at or past the
                    // chunk's end: with step 4096, a hit of size 5000 at 8192 gives (8192 + 5000 +
                    // 4095) / 4096 * 4096 = 16384. Without a hit it moves one step.
                    position = hitSize > 0 ? (position + hitSize + step - 1) / step * step : position + step;
                    if (!ReportProgress((ulong) position))
                    {
                        break;
                    }
                }

                return found;
            }
        }
    }
}
