using System;
using System.Collections.Generic;

namespace Daybreak.SELDEREXLibraryService
{
    /// <summary>
    /// Fetches a package's segments; each one arrives as a file named by its strong hash.
    /// </summary>
    public interface IChunkDownloader
    {
        event EventHandler<DownloadedChunkEventArgs> DownloadedChunk;
        event EventHandler ErrorDownloadingChunk;

        void RequestChunks(string applicationCanonicalName, Dictionary<string, Dictionary<string, List<ulong>>> segmentMap, ulong totalDownloadSize);
    }

    public class DownloadedChunkEventArgs : EventArgs
    {
        public DownloadedChunkEventArgs(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
