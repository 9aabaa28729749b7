/*
 * Finds every other process holding a file or folder under a path open and ends it.
 * ShutDownObstacles resolves the path and asks FindObstacles for candidates from /proc. It sends
 * SIGKILL to each one, then polls HoldsFilesUnder until none of them still has a matching
 * descriptor. Each failure to look, to signal or to see the processes let go within ExitTimeout is
 * raised as a RestartManagerException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Daybreak.Core
{
    /// <summary>
    /// Stands where Windows' Restart Manager does: the processes holding files under a path open
    /// are found from /proc/[pid]/fd and ended.
    /// </summary>
    public static class RestartManager
    {
        public class RestartManagerException : Exception
        {
            public RestartManagerException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// How long ShutDownObstacles keeps polling, in 100 ms steps, before it gives up on the
        /// ended processes.
        /// </summary>
        private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(10);

        public static void ShutDownObstacles(string path)
        {
            string root;
            List<int> obstacles;
            try
            {
                // Descriptor links in /proc give resolved absolute paths with forward slashes, so
                // the root is put in that form. Trimming the trailing '/' lets HoldsFilesUnder add
                // exactly one separator when it matches.
                root = UnixPath.GetCompleteRealPath(Path.GetFullPath(path).Replace('\\', '/')).TrimEnd('/');
                obstacles = FindObstacles(root);
            }
            catch (Exception e)
            {
                throw new RestartManagerException($"Unable to look for processes using '{path}'.", e);
            }

            foreach (var pid in obstacles)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Ending process {pid}, which holds files under '{root}' open.");
                // ESRCH means the process is already gone, which is the wanted outcome, so only
                // other errors are raised.
                if (Syscall.kill(pid, Signum.SIGKILL) != 0 && Stdlib.GetLastError() != Errno.ESRCH)
                    throw new RestartManagerException($"Unable to end process {pid}: {Stdlib.GetLastError()}");
            }

            var watch = Stopwatch.StartNew();
            // A process that has exited has no readable fd folder, so HoldsFilesUnder returns
            // false for it and the wait ends.
            while (obstacles.Exists(pid => HoldsFilesUnder(pid, root)))
            {
                if (watch.Elapsed > ExitTimeout)
                    throw new RestartManagerException($"Processes still hold files under '{root}' open.");
                Thread.Sleep(100);
            }
        }

        private static List<int> FindObstacles(string root)
        {
            var self = Process.GetCurrentProcess().Id;
            var obstacles = new List<int>();
            foreach (var entry in Directory.GetDirectories("/proc"))
            {
                // Entries in /proc that are not numbers are not processes. The current process is
                // skipped so it never kills itself.
                if (int.TryParse(Path.GetFileName(entry), out var pid) && pid != self && HoldsFilesUnder(pid, root))
                    obstacles.Add(pid);
            }

            return obstacles;
        }

        private static bool HoldsFilesUnder(int pid, string root)
        {
            string[] descriptors;
            try
            {
                descriptors = Directory.GetFileSystemEntries($"/proc/{pid}/fd");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }

            foreach (var descriptor in descriptors)
            {
                var target = UnixPath.TryReadLink(descriptor);
                // Adding "/" keeps sibling names from matching. For root "/a/b", "/a/b/x" matches
                // but "/a/bc" does not.
                if (target != null && (target == root || target.StartsWith(root + "/", StringComparison.Ordinal)))
                    return true;
            }

            return false;
        }
    }
}
