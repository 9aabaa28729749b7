/*
 * Downloads a URL into a stream, resuming from a byte offset when one is given. A Range request is
 * sent for the offset, and the response status decides whether bytes must be dropped from the
 * front of the body. Cancellation aborts the request and also stops each read and write.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Daybreak.Net
{
    public class Networker
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// Reports the bytes written to output by this call and the whole file's length, when the
        /// server gives it.
        /// </summary>
        public async Task GetStream(Uri uri, Stream output, Action<long, long?> progress, CancellationToken token, long offset)
        {
            var request = WebRequest.CreateHttp(uri);
            if (offset > 0)
            {
                // Asks for bytes from offset to the end of the file.
                request.AddRange(offset);
            }

            // Registering Abort makes a cancel during GetResponseAsync end the request, not just
            // the later reads.
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse) await request.GetResponseAsync())
            {
                token.ThrowIfCancellationRequested();

                // A server that ignores the range sends the whole file, whose first offset bytes
                // are already written.
                var skip = response.StatusCode == HttpStatusCode.PartialContent ? 0 : offset;
                var range = response.Headers[HttpResponseHeader.ContentRange];
                // Content-Range carries the whole file's length on a partial response. Otherwise
                // Content-Length is used, and when neither is known the total is null.
                var total = (range != null && ContentRangeHeaderValue.TryParse(range, out var value) ? value.Length : null)
                    ?? (response.ContentLength >= 0 ? response.ContentLength : (long?) null);

                using (var input = response.GetResponseStream())
                {
                    var buffer = new byte[BufferSize];
                    var written = 0L;
                    progress?.Invoke(written, total);

                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        // Drops the leading bytes of a full body. For offset 100 and reads of 80,
                        // the first read skips 80 and writes nothing, and the second skips 20 and
                        // writes 60.
                        var skipped = (int)Math.Min(skip, read);
                        skip -= skipped;
                        if (read > skipped)
                        {
                            await output.WriteAsync(buffer, skipped, read - skipped, token);
                            written += read - skipped;
                            progress?.Invoke(written, total);
                        }
                    }
                }
            }
        }
    }
}
