// Stand-in for the OAF helper process: serves the library service's IPC requests on the Unix
// socket OAF_IPC_SOCKET and downloads segments from a CDN folder. A typed line "cancel <reason>"
// pushes a cancellation and "drop" closes the connection; typed while no service is connected,
// either waits for the service's next chunk request.
using System;
using System.Threading;

namespace Daybreak.Stubs.Oaf
{
    public static class Program
    {
        private const string Usage = "usage: OAF_IPC_SOCKET=<socket> Oaf.exe --cdn <dir> --downloads <dir>";

        public static int Main(string[] args)
        {
            var socketPath = Environment.GetEnvironmentVariable("OAF_IPC_SOCKET");
            var cdnIndex = Array.IndexOf(args, "--cdn");
            var downloadsIndex = Array.IndexOf(args, "--downloads");
            if (string.IsNullOrEmpty(socketPath) || cdnIndex < 0 || cdnIndex + 1 >= args.Length ||
                downloadsIndex < 0 || downloadsIndex + 1 >= args.Length)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            var server = new OafServer(socketPath, args[cdnIndex + 1], args[downloadsIndex + 1]);
            server.Start();
            Console.WriteLine($"OAF stand-in listening on {socketPath}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith("cancel", StringComparison.Ordinal))
                    server.PushCancellation(line.Substring("cancel".Length).Trim());
                else if (line.Trim() == "drop")
                    server.DropConnection();
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
