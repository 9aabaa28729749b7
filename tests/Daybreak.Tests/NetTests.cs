/*
 * Covers downloading, TLS pinning and analytics against servers run inside the test process. These
 * are an HttpListener on a free loopback port, a TLS server over TcpListener, and an OafServer on
 * a Unix socket for analytics. Test certificates come from the openssl command line in a temporary
 * folder, and non-public pinning methods are reached by reflection. Tests that install a
 * certificate callback save and restore the process-wide ServicePointManager settings. Served
 * content is 300000 bytes from Random(7), so every run compares against the same data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Daybreak.Bootstrap;
using Daybreak.IPC;
using Daybreak.Net;
using Daybreak.SELDEREXLibraryService.IPC;
using Daybreak.Stubs.Oaf;
using Daybreak.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Daybreak.Tests
{
    public class NetTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "net-" + Guid.NewGuid().ToString("N"));
        private readonly byte[] _content = new byte[300000];

        public NetTests()
        {
            Directory.CreateDirectory(_dir);
            new Random(7).NextBytes(_content);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private class SetupFile : ISetupFile
        {
            public Uri Uri { get; set; }
            public long FileSize { get; set; }
        }

        /// <summary>
        /// Finds a free port by binding port 0 and releasing it, then serves each request on a
        /// background task. Stopping or disposing the listener makes GetContext throw, which ends
        /// the loop quietly; the filter lets any other exception through.
        /// </summary>
        private static HttpListener Serve(Action<HttpListenerContext> handle, out Uri uri)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                try
                {
                    while (true)
                        handle(listener.GetContext());
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            });
            uri = new Uri($"http://127.0.0.1:{port}/file.bin");
            return listener;
        }

        [Fact]
        public async Task DownloadResumesAfterTheServerDropsTheConnectionAndReportsStats()
        {
            var ranges = new List<string>();
            // The first request has no Range header; it announces 300000 bytes but sends only
            // 100000, then aborts. A retry with bytes=N- gets 206 and the rest. For example, N =
            // 100000 gives Content-Range bytes 100000-299999/300000 and 200000 bytes.
            var listener = Serve(context =>
            {
                var range = context.Request.Headers["Range"];
                ranges.Add(range);
                var response = context.Response;
                if (range == null)
                {
                    response.ContentLength64 = _content.Length;
                    response.OutputStream.Write(_content, 0, 100000);
                    response.OutputStream.Flush();
                    response.Abort();
                    return;
                }
                var from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{_content.Length - 1}/{_content.Length}");
                response.ContentLength64 = _content.Length - from;
                response.OutputStream.Write(_content, from, _content.Length - from);
                response.Close();
            }, out var uri);

            var target = Path.Combine(_dir, "file.bin");
            FileDownloader.DownloadStats stats = null;
            long progress = 0;
            using (listener)
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                await FileDownloader.DownloadFile(new Networker(), new SetupFile { Uri = uri, FileSize = _content.Length },
                    target, p => progress = p, timeout.Token, s => stats = s);
            }

            Assert.Equal(_content, File.ReadAllBytes(target));
            // Exactly one retry, sent with a Range header. The stats must count two tries and sum
            // to the file size, and progress must end at that size.
            Assert.Equal(2, ranges.Count);
            Assert.StartsWith("bytes=", ranges[1]);
            Assert.True(stats.Success);
            Assert.Equal(2, stats.Tries);
            Assert.Equal(_content.Length, stats.TotalBytesRead);
            Assert.Equal(_content.Length, stats.FileSize);
            Assert.Equal(_content.Length, progress);
            Assert.NotNull(stats.StartTransferTime);
        }

        [Fact]
        public async Task GetStreamSkipsWhatIsWrittenWhenTheServerIgnoresTheRange()
        {
            // This server ignores Range and always sends the whole body with status 200.
            var listener = Serve(context =>
            {
                context.Response.ContentLength64 = _content.Length;
                context.Response.OutputStream.Write(_content, 0, _content.Length);
                context.Response.Close();
            }, out var uri);

            var output = new MemoryStream();
            var reports = new List<Tuple<long, long?>>();
            using (listener)
            {
                // The last argument asks for data from offset 1000. The server starts at 0, so
                // GetStream has to drop 1000 bytes itself. The final report is (299000, 300000):
                // bytes written after the skip, against the full length.
                await new Networker().GetStream(uri, output, (read, total) => reports.Add(Tuple.Create(read, total)),
                    CancellationToken.None, 1000);
            }

            Assert.Equal(_content.Skip(1000), output.ToArray());
            Assert.Equal(Tuple.Create(_content.Length - 1000L, (long?) _content.Length), reports.Last());
        }

        /// <summary>
        /// Runs openssl in the test folder and returns its standard output. A non-zero exit fails
        /// the test, with standard error as the message.
        /// </summary>
        private string OpenSsl(string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments)
            {
                WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
                return output;
            }
        }

        /// <summary>A leaf signed by a CA of its own, as openssl makes them, and the chain built on the leaf.</summary>
        private X509Chain MakeChain(out X509Certificate2 leaf, out X509Certificate2 ca)
        {
            // The CA is self-signed, and the leaf's common name is the loopback address the TLS
            // test connects to. Both are valid for two days.
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -subj /CN=Test-CA -days 2");
            OpenSsl("req -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.csr -subj /CN=127.0.0.1");
            OpenSsl("x509 -req -in leaf.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out leaf.pem -days 2");
            leaf = new X509Certificate2(Path.Combine(_dir, "leaf.pem"));
            ca = new X509Certificate2(Path.Combine(_dir, "ca.pem"));
            var chain = new X509Chain();
            // Skipping revocation, allowing an unknown root and supplying the CA through
            // ExtraStore let Build succeed without installing the CA anywhere.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.ExtraStore.Add(ca);
            Assert.True(chain.Build(leaf));
            return chain;
        }

        /// <summary>
        /// Invokes a non-public static method by name; exceptions thrown inside it arrive wrapped
        /// in TargetInvocationException.
        /// </summary>
        private static object CallPinner(string method, params object[] arguments)
        {
            return typeof(CertificatePinner).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, arguments);
        }

        [Fact]
        public void PinnerRejectsPolicyErrorsAndUnpinnedChains()
        {
            var chain = MakeChain(out var leaf, out _);
            // Both settings are process-wide, so they are saved here and restored in finally.
            var previousCallback = ServicePointManager.ServerCertificateValidationCallback;
            var previousProtocol = ServicePointManager.SecurityProtocol;
            try
            {
                CertificatePinner.Initialise();
                var callback = ServicePointManager.ServerCertificateValidationCallback;
                // The callback must refuse a chain with policy errors, and also a clean chain,
                // because the test chain is unpinned.
                Assert.False(callback(this, leaf, chain, SslPolicyErrors.RemoteCertificateChainErrors));
                Assert.False(callback(this, leaf, chain, SslPolicyErrors.None));
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = previousCallback;
                ServicePointManager.SecurityProtocol = previousProtocol;
            }
        }

        [Fact]
        public async Task DownloadsOverTlsAreCheckedByTheCallbackThePinnerInstalls()
        {
            MakeChain(out _, out _);
            // Bundles leaf and key into a password-protected PKCS#12 file with SHA1 and 3DES
            // protection, for the server side of SslStream.
            OpenSsl("pkcs12 -export -in leaf.pem -inkey leaf.key -out leaf.pfx -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            var certificate = new X509Certificate2(Path.Combine(_dir, "leaf.pfx"), "x");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                try
                {
                    // For each connection: TLS handshake, read request lines up to the blank one,
                    // then send a fixed 200 response with the full content and Connection: close.
                    // An IOException, as when the client abandons the handshake, ends only that
                    // connection. The outer filter stops the loop once the listener is unbound.
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        using (var tls = new SslStream(client.GetStream()))
                        {
                            try
                            {
                                tls.AuthenticateAsServer(certificate);
                                var reader = new StreamReader(tls);
                                while (!string.IsNullOrEmpty(reader.ReadLine()))
                                {
                                }
                                var head = System.Text.Encoding.ASCII.GetBytes(
                                    $"HTTP/1.1 200 OK\r\nContent-Length: {_content.Length}\r\nConnection: close\r\n\r\n");
                                tls.Write(head, 0, head.Length);
                                tls.Write(_content, 0, _content.Length);
                            }
                            catch (IOException)
                            {
                            }
                        }
                }
                catch (Exception) when (!listener.Server.IsBound)
                {
                }
            });
            var uri = new Uri($"https://127.0.0.1:{((IPEndPoint) listener.LocalEndpoint).Port}/file.bin");
            var previousCallback = ServicePointManager.ServerCertificateValidationCallback;
            var previousProtocol = ServicePointManager.SecurityProtocol;
            try
            {
                // Accepting every certificate first proves that the server and the download work,
                // so the later failure comes from the pinner's callback alone.
                ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
                var output = new MemoryStream();
                await new Networker().GetStream(uri, output, null, CancellationToken.None, 0);
                Assert.Equal(_content, output.ToArray());

                // The server closes each connection, so the second download needs a new handshake,
                // which the newly installed callback checks and refuses.
                CertificatePinner.Initialise();
                await Assert.ThrowsAsync<WebException>(() =>
                    new Networker().GetStream(uri, new MemoryStream(), null, CancellationToken.None, 0));
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = previousCallback;
                ServicePointManager.SecurityProtocol = previousProtocol;
                listener.Stop();
            }
        }

        [Fact]
        public void PinIsTheSha1OfTheSubjectPublicKeyInfoAndPinsMatchLeafFirst()
        {
            var chain = MakeChain(out var leaf, out var ca);
            var pem = OpenSsl("x509 -in leaf.pem -pubkey -noout");
            // Dropping the BEGIN and END lines and decoding the base64 gives the leaf's DER
            // SubjectPublicKeyInfo.
            var spki = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----"))));

            Assert.Equal(spki, Wincrypt.ExportAsn1PublicKey(leaf));
            // A pin is sha1/ followed by the base64 SHA-1 of that structure.
            var leafPin = (string) CallPinner("ComputeCertificateHash", leaf);
            using (var sha1 = SHA1.Create())
                Assert.Equal("sha1/" + Convert.ToBase64String(sha1.ComputeHash(spki)), leafPin);

            var caPin = (string) CallPinner("ComputeCertificateHash", ca);
            // A pin set is matched against the chain from leaf to root, so [leaf, ca] passes and
            // the same pins swapped fail.
            Assert.True((bool) CallPinner("ValidateCertificateChain", chain, new[] { new[] { leafPin, caPin } }));
            Assert.False((bool) CallPinner("ValidateCertificateChain", chain, new[] { new[] { caPin, leafPin } }));
            Assert.Contains("Subject: CN=Test-CA", chain.PrettyPrint());
        }

        [Fact]
        public void UnsignedFileFailsCodeSignatureValidation()
        {
            var path = Path.Combine(_dir, "setup.exe");
            File.WriteAllBytes(path, _content);
            // Random bytes carry no code signature, so validation has to fail.
            Assert.False(CertificatePinner.ValidateCodeSignature(path, true));
        }

        [Fact]
        public void SubstitutionsHoldTheUserAndDisplayNames()
        {
            var substitutions = Analytics.BuildSubstitutions();

            // The user name must be a key. The display name is checked only when it is longer than
            // three characters, and it maps to the <DisplayName> placeholder.
            Assert.True(substitutions.ContainsKey(Environment.UserName));
            var displayName = UserPrincipal.Current.DisplayName;
            if (displayName != null && displayName.Length > 3)
                Assert.Equal("<DisplayName>", substitutions[displayName]);
        }
    }

    /// <summary>
    /// Shares the Environment collection because it changes OAF_IPC_SOCKET.
    /// </summary>
    [Collection("Environment")]
    public class NetAnalyticsTests
    {
        [Fact]
        public async Task AnalyticsEventCarriesTheMachineInfoToTheHelper()
        {
            var dir = Path.Combine(Path.GetTempPath(), "net-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var socket = Path.Combine(dir, "oaf.sock");
            var previousSocket = Environment.GetEnvironmentVariable("OAF_IPC_SOCKET");
            Environment.SetEnvironmentVariable("OAF_IPC_SOCKET", socket);
            // Same setup as the IPC fixture, with one folder serving as both CDN and download
            // folder.
            var server = new OafServer(socket, dir, dir);
            server.Start();
            var connector = new LibrarianOafConnector();
            try
            {
                var analytics = new Analytics(new Networker(), 1, "token", new MarauderClient(connector));
                // The extra comes from a factory that adds machine details to the caller's own
                // entries. WhenAny returning completion means logging finished before the
                // 20-second delay.
                analytics.LogEvent("download_done", () =>
                {
                    var extra = new Dictionary<string, object> { { "bytes", 42 } };
                    analytics.AddMachineAnalyticsInfoToExtra(extra);
                    return extra;
                });
                var completion = analytics.Completion();
                Assert.Same(completion, await Task.WhenAny(completion, Task.Delay(TimeSpan.FromSeconds(20))));

                var data = server.Requests.Single(r => (string) r["requestName"] == OafConnector.RequestPostMarauderEvent)["requestData"];
                Assert.Equal("download_done", (string) data["event"]);
                Assert.Equal(42, (int) data["extra"]["bytes"]);
                // The machine details must include a non-blank os and vendor_id and a gpu array;
                // antivirus is expected to be an empty array here.
                Assert.False(string.IsNullOrWhiteSpace((string) data["extra"]["os"]));
                Assert.Equal(JTokenType.Array, data["extra"]["gpu"].Type);
                Assert.Empty((JArray) data["extra"]["antivirus"]);
                Assert.False(string.IsNullOrWhiteSpace((string) data["extra"]["vendor_id"]));
            }
            finally
            {
                connector.Destroy();
                server.Stop();
                Environment.SetEnvironmentVariable("OAF_IPC_SOCKET", previousSocket);
                Directory.Delete(dir, true);
            }
        }
    }
}
