using System;
using System.IO;
using System.Threading;

namespace Daybreak.Util
{
    public static class Mixins
    {
        private const int RetryDelay = 100;

        /// <summary>
        /// Runs the action until it completes without throwing TException, at most attempts times;
        /// the last exception is rethrown.
        /// </summary>
        public static void Retryable<TException>(int attempts, Action action) where TException : Exception
        {
            for (var attempt = 1;; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (TException)
                {
                    if (attempt >= attempts)
                        throw;
                    Thread.Sleep(RetryDelay * attempt);
                }
            }
        }

        public static string RemovePrefix(this string s, string prefix)
        {
            return s.StartsWith(prefix, StringComparison.Ordinal) ? s.Substring(prefix.Length) : s;
        }

        public static string RemoveSuffix(this string s, string suffix)
        {
            return s.EndsWith(suffix, StringComparison.Ordinal) ? s.Substring(0, s.Length - suffix.Length) : s;
        }

        /// <summary>
        /// Drops the long-path prefix (\\?\) so that the path can be handed to APIs that don't take it.
        /// </summary>
        public static string DenormalisePath(this string path)
        {
            return path.RemovePrefix(@"\\?\");
        }

        /// <summary>
        /// Copies count bytes, or up to the end of the source if it holds fewer.
        /// </summary>
        public static void CopyNumberOfBytesTo(this Stream source, Stream destination, int count)
        {
            var buffer = new byte[Math.Min(count, 81920)];
            while (count > 0)
            {
                var read = source.Read(buffer, 0, Math.Min(buffer.Length, count));
                if (read == 0)
                    break;
                destination.Write(buffer, 0, read);
                count -= read;
            }
        }
    }
}
