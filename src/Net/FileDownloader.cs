/*
 * Downloads a setup file's URI into a newly created local file. Failed or short transfers are
 * retried up to ten times, with a delay that grows each time. Progress from each attempt is added
 * to the bytes kept from earlier attempts, so the caller sees one rising total. A single
 * DownloadStats record is reported once the download either succeeds or gives up.
 */
using Daybreak.Bootstrap;
using Daybreak.Core;
using Io = System.IO;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Daybreak.Net
{
    public static class FileDownloader
    {
        public class FileDownloaderException : Exception
        {
            public FileDownloaderException(string message, Exception innerException) : base(message, innerException)
            {
            }

            public FileDownloaderException(string message) : base(message)
            {
            }
        }

        public class FileDownloaderEofException : FileDownloaderException
        {
            public FileDownloaderEofException(long expected, long received) : base($"Unexpected EOF!  Expected {expected} bytes, but got {received}.")
            {

            }
        }

        public class DownloadStats
        {
            /// <summary>
            /// Stays null if no progress callback fired on any attempt.
            /// </summary>
            public DateTime? StartTransferTime { get; set; } = null;
            public DateTime StartRequestTime { get; set; }
            public DateTime EndTime { get; set; }
            public long TotalBytesRead { get; set; }
            public long? FileSize { get; set; }
            public int Tries { get; set; }
            public bool Success { get; set; }
        }

        private const int AttemptLimit = 10;
        private const int BackoffDelay = 5000;

        public static async Task DownloadFile(
            Networker networker,
            ISetupFile setupFile,
            string downloadLocation,
            Action<long> progressCallback,
            CancellationToken cancellationToken,
            Action<DownloadStats> analyticsCallback)
        {
            var request_start_time = DateTime.UtcNow;
            DateTime? first_response_received_time = null;
            var cumulative_bytes_read = 0L;
            var attempts = 0;

            long? file_size = null;

            bool? success = null;

            // CreateNew throws if downloadLocation already exists. That happens before the retry
            // loop, so the exception propagates directly and no stats are reported.
            using (var output_stream = Io.File.Open(downloadLocation, Io.FileMode.CreateNew))
            {
                while (true)
                {
                    attempts++;
                    var bytes_read = 0L;

                    // A fresh closure is made for each attempt, so bytes_read holds this attempt's
                    // count only, while the first-response time and file size are shared across
                    // attempts. Example: with 600 bytes kept from before and a report of 150, the
                    // caller is told 750.
                    Action<long, long?> cumulative_progress_callback = (read, total) =>
                    {
                        if (!first_response_received_time.HasValue)
                        {
                            first_response_received_time = DateTime.UtcNow;
                        }

                        bytes_read = read;
                        file_size = total;
                        progressCallback?.Invoke(cumulative_bytes_read + read);
                    };

                    try
                    {
                        await networker.GetStream(setupFile.Uri, output_stream, cumulative_progress_callback, cancellationToken, cumulative_bytes_read);
                        // Only a short transfer is treated as a failure. The EOF exception is
                        // caught below and retried like any other error. Example: with FileSize
                        // 1000 and 600 bytes from a failed first try, 400 bytes now gives 1000,
                        // which passes.
                        if (cumulative_bytes_read + bytes_read < setupFile.FileSize)
                        {
                            throw new FileDownloaderEofException(setupFile.FileSize, cumulative_bytes_read + bytes_read);
                        }
                        success = true;
                        return;
                    }
                    catch (Exception ex)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Warning, $"Download attempt {attempts} failed!\n{ex}");
                        if (attempts >= AttemptLimit)
                        {
                            success = false;
                            throw new FileDownloaderException("Retry count exceeded!  Giving up.", ex);
                        }
                        // Waits 5 s after the first failure, 10 s after the second, and so on up
                        // to 45 s after the ninth; the tenth failure throws with no wait. If the
                        // token is cancelled, this call throws out of the catch and the download
                        // ends without stats.
                        await Task.Delay(BackoffDelay * attempts, cancellationToken);
                    }
                    finally
                    {
                        // Runs after success, after give-up and after each retry, so this
                        // attempt's bytes join the total before the next request. Stats go out
                        // only when success has been set, which happens once.
                        cumulative_bytes_read += bytes_read;
                        if (success != null && analyticsCallback != null)
                        {
                            var analytics = new DownloadStats
                            {
                                StartTransferTime = first_response_received_time,
                                StartRequestTime = request_start_time,
                                EndTime = DateTime.UtcNow,
                                TotalBytesRead = cumulative_bytes_read,
                                FileSize = file_size,
                                Tries = attempts,
                                Success = success.Value
                            };

                            analyticsCallback(analytics);
                        }
                    }
                }
            }
        }
    }
}
