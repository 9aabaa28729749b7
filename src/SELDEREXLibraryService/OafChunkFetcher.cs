/*
 * Fetches chunks through the connector and exposes the results as events. RequestChunks forwards a
 * segment map and a total size, and a failed request raises ErrorDownloadingChunk. Completed
 * chunks arrive separately, through a CHUNK_DOWNLOADED handler registered in the constructor,
 * which raises DownloadedChunk with each chunk's path. As a result, chunk notifications are not
 * tied to any particular request.
 */
using System;
using System.Collections.Generic;
using Daybreak.SELDEREXLibraryService.IPC;
using Daybreak.IPC;
using Daybreak.Core;

namespace Daybreak.SELDEREXLibraryService
{
    public class OafChunkFetcher : IChunkDownloader
    {
        public event EventHandler<DownloadedChunkEventArgs> DownloadedChunk;
        public event EventHandler ErrorDownloadingChunk;

        private readonly LibrarianOafConnector _oafConnector;

        public OafChunkFetcher(LibrarianOafConnector oafConnector)
        {
            if (oafConnector == null)
            {
                throw new ArgumentNullException(nameof(oafConnector));
            }

            this._oafConnector = oafConnector;

            // Register our callback
            this._oafConnector.RecvPayloadEvents[LibrarianRecvPayloadTypes.CHUNK_DOWNLOADED] += (sent, received, error) =>
            {
                // The cast throws InvalidCastException if the payload has a different type.
                var chunkData = (RecvChunkDownloadedData)received.payload;
                Lumberjack.Log(Lumberjack.Severity.Spam, $"Oaf downloaded '{chunkData.path}'.");
                
                // Raise our event
                this.OnDownloadedChunk(new DownloadedChunkEventArgs(chunkData.path));
            };
        }

        /// <summary>
        /// The segment map and size are passed through without checks. Success raises nothing here,
        /// because progress is reported only by the chunk-downloaded handler.
        /// </summary>
        public void RequestChunks(string applicationCanonicalName, Dictionary<string, Dictionary<string, List<ulong>>> segmentMap, ulong totalDownloadSize)
        {
            _oafConnector.RequestSegmentDownload(applicationCanonicalName, segmentMap, totalDownloadSize, ((sent, received, error) =>
            {
                // When error is null the callback does nothing, so only failures surface from this
                // path.
                if (error != null)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Oaf failed to download the requested segments!  '{error.Description}: {error.ErrorCode}'");
                    
                    // Raise our event
                    this.OnErrorDownloadingChunk();
                }
            }));
        }

        protected virtual void OnDownloadedChunk(DownloadedChunkEventArgs e)
        {
            DownloadedChunk?.Invoke(this, e);
        }

        protected virtual void OnErrorDownloadingChunk()
        {
            ErrorDownloadingChunk?.Invoke(this, EventArgs.Empty);
        }
    }
}
