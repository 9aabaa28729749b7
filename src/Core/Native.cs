using System;

namespace Daybreak.Core
{
    public static class Native
    {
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

        public delegate bool ProgressCallback(ulong bytesProcessed);

        public static ulong WeakHash(byte[] data, int offset, int count) => throw new NotImplementedException();

        public static void InitializeWithChunks(int count, Chunk[] chunks) => throw new NotImplementedException();

        public static int ChunksInFile(IntPtr handle, ulong segmentSize, ChunkLocation[] locations,
            ProgressCallback progressCallback, bool quickScan) => throw new NotImplementedException();
    }
}
