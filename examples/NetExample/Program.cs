// The Net library's example: downloads a file with FileDownloader under the certificate pins and
// prints its stats, sends an analytics event with this machine's details to the OAF helper on
// OAF_IPC_SOCKET, and prints the substitutions that keep the user's names out of logs.
using System;
using System.Collections.Generic;
using System.Threading;
using Daybreak.Bootstrap;
using Daybreak.IPC;
using Daybreak.Net;
using Newtonsoft.Json;

namespace Daybreak.Examples.Net
{
    public static class Program
    {
        /// <summary>
        /// Minimal ISetupFile carrying only the URL and the expected size in bytes, both taken from
        /// the command line.
        /// </summary>
        private class SetupFile : ISetupFile
        {
            public Uri Uri { get; set; }
            public long FileSize { get; set; }
        }

        /// <summary>
        /// The constructor calls Init, and Main pairs each instance with Destroy in a finally
        /// block; its logs use the NetExample channel.
        /// </summary>
        private class ExampleOafConnector : OafConnector
        {
            protected override string LogChannel => "NetExample";

            public ExampleOafConnector()
            {
                Init();
            }
        }

        public static int Main(string[] args)
        {
            // Exactly three arguments (URL, size, output path) are required; anything else prints
            // the usage and exits with 1.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: OAF_IPC_SOCKET=<socket> NetExample.exe <url> <size in bytes> <new output file>");
                return 1;
            }

            // The certificate pins are set up before the Networker is created and before any
            // request is made.
            CertificatePinner.Initialise();
            var networker = new Networker();
            FileDownloader.DownloadStats stats = null;
            // Blocks until the download ends; the callback keeps the last stats it was handed for
            // the printout below. A non-numeric size makes long.Parse throw.
            FileDownloader.DownloadFile(networker, new SetupFile { Uri = new Uri(args[0]), FileSize = long.Parse(args[1]) },
                args[2], null, CancellationToken.None, s => stats = s).Wait();
            // Times are measured from StartRequestTime: a request at 0 s, first byte at 0.35 s and
            // end at 2.10 s print 2.10 s and 0.35 s. The ?. leaves the first-byte figure blank
            // when the difference is null.
            Console.WriteLine($"Downloaded {stats.TotalBytesRead} of {stats.FileSize} bytes to {args[2]} in {stats.Tries} tries, " +
                $"{(stats.EndTime - stats.StartRequestTime).TotalSeconds:F2} s " +
                $"(first byte after {(stats.StartTransferTime - stats.StartRequestTime)?.TotalSeconds:F2} s)");

            var connector = new ExampleOafConnector();
            try
            {
                var analytics = new Analytics(networker, 0, "", new MarauderClient(connector));
                // The extras are built inside the callback and printed as JSON, so the machine
                // details added to them can be seen.
                analytics.LogEvent("example_download", () =>
                {
                    var extra = new Dictionary<string, object> { { "bytes", stats.TotalBytesRead }, { "tries", stats.Tries } };
                    analytics.AddMachineAnalyticsInfoToExtra(extra);
                    Console.WriteLine($"Analytics event example_download: {JsonConvert.SerializeObject(extra)}");
                    return extra;
                });
                // Waits at most 10 seconds; on timeout it returns 2, and the finally still
                // destroys the connector.
                if (!analytics.Completion().Wait(TimeSpan.FromSeconds(10)))
                {
                    Console.Error.WriteLine("The OAF helper did not answer the analytics event.");
                    return 2;
                }
                Console.WriteLine("The OAF helper answered the analytics event.");
            }
            finally
            {
                connector.Destroy();
            }

            // Runs after the connector is destroyed and prints each key with the value that
            // replaces it.
            foreach (var substitution in Analytics.BuildSubstitutions())
            {
                Console.WriteLine($"Substitution: {substitution.Key} -> {substitution.Value}");
            }
            return 0;
        }
    }
}
