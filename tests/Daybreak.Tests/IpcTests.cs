/*
 * Runs the connector against an OafServer over a real Unix domain socket. Each test instance gets
 * its own temporary folder and its own server. Requests report back through a callback, so Await
 * turns each one into a blocking call that returns the payload and the error. The fixture points
 * OAF_IPC_SOCKET at the server's socket before the connector is built and restores the old value
 * on dispose. The last test instead plays the server itself, writing NUL-terminated JSON frames to
 * the connector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Daybreak.Core;
using Daybreak.IPC;
using Daybreak.SELDEREXLibraryService;
using Daybreak.SELDEREXLibraryService.IPC;
using Daybreak.Stubs.Oaf;
using Mono.Unix;
using Xunit;

namespace Daybreak.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, and every class in Environment changes
    /// process-wide environment variables.
    /// </summary>
    [Collection("Environment")]
    public class IpcTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        private readonly string _dir;
        private readonly string _previousSocket;
        private readonly OafServer _server;
        private readonly LibrarianOafConnector _connector;

        public IpcTests()
        {
            // A unique folder per instance keeps sockets and files of separate runs apart. Only
            // cdn is created; the segment test checks that nothing for its segment appears under
            // downloads.
            _dir = Path.Combine(Path.GetTempPath(), "ipc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_dir, "cdn"));
            var socket = Path.Combine(_dir, "oaf.sock");
            _previousSocket = Environment.GetEnvironmentVariable("OAF_IPC_SOCKET");
            // This is set before the server and connector exist; the raw-socket test relies on the
            // same order when it builds its own connector.
            Environment.SetEnvironmentVariable("OAF_IPC_SOCKET", socket);
            _server = new OafServer(socket, Path.Combine(_dir, "cdn"), Path.Combine(_dir, "downloads"));
            _server.Start();
            _connector = new LibrarianOafConnector();
        }

        public void Dispose()
        {
            // The connector goes first so it disconnects before the server stops. Then the
            // variable is restored and the folder is removed, socket file included.
            _connector.Destroy();
            _server.Stop();
            Environment.SetEnvironmentVariable("OAF_IPC_SOCKET", _previousSocket);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Gives the request a callback and blocks until the callback runs or Timeout passes. It
        /// hands back the payload, and the error through out. A timeout fails the test rather than
        /// returning null.
        /// </summary>
        private static RecvPayload Await(Action<SendPayload.SendCallbackCoroutine> request, out OafError error)
        {
            RecvPayload received = null;
            OafError receivedError = null;
            using (var done = new ManualResetEventSlim())
            {
                request((sent, recv, err) =>
                {
                    received = recv;
                    receivedError = err;
                    done.Set();
                });
                Assert.True(done.Wait(Timeout), "no response from the OAF stand-in");
            }
            error = receivedError;
            return received;
        }

        [Fact]
        public void LogAndAnalyticsRequestsReachTheHelperAndTheirResponsesTheirCallbacks()
        {
            Assert.True(_connector.IsConnected());

            // The non-ASCII description checks that text reaches the server unchanged.
            var logReply = Await(cb => _connector.RequestLogEvent(Lumberjack.Severity.Warning, "install",
                "Spiel für Ünïcode ✓", false, callbackCoroutine: cb), out var logError);
            var marauderReply = Await(cb => _connector.RequestMarauderEvent("install_done",
                new Dictionary<string, object> { { "size", 42 } }, cb), out _);

            Assert.Null(logError);
            Assert.Equal(RecvMessageTypes.RESPONSE, logReply.messageType);
            Assert.Equal("OK", ((RecvPlainStringInnerData) logReply.payload).value);
            // Each request carries its own sequenceId, so two requests in a row must not share
            // one.
            Assert.NotEqual(logReply.sequenceId, marauderReply.sequenceId);

            // Requests holds the JSON of every request the server received. log_channel is not a
            // parameter of RequestLogEvent, so the connector supplies it; log_level is the
            // severity's enum name.
            var log = _server.Requests.Single(r => (string) r["requestName"] == OafConnector.RequestLoggingEvent);
            Assert.Equal("Spiel für Ünïcode ✓", (string) log["requestData"]["description"]);
            Assert.Equal("Librarian", (string) log["requestData"]["log_channel"]);
            Assert.Equal("Warning", (string) log["requestData"]["log_level"]);
            var marauder = _server.Requests.Single(r => (string) r["requestName"] == OafConnector.RequestPostMarauderEvent);
            Assert.Equal("install_done", (string) marauder["requestData"]["event"]);
            Assert.Equal(42, (int) marauder["requestData"]["extra"]["size"]);
        }

        [Fact]
        public void SegmentTheHelperLacksReachesTheCallbackAsOafError()
        {
            var chunks = new Dictionary<string, Dictionary<string, List<ulong>>>
            {
                { "spiel-ü", new Dictionary<string, List<ulong>> { { "deadbeef", new List<ulong> { 0, 10 } } } }
            };

            // The server's cdn folder is empty, so the reply is a NOTIFICATION whose error has
            // code 404 and names both the segment and the package.
            var reply = Await(cb => _connector.RequestSegmentDownload("spiel-ü", chunks, 10, cb), out var error);

            Assert.Equal(RecvPayloadTypes.NOTIFICATION, reply.payloadType);
            Assert.NotNull(error);
            Assert.Equal(404, error.ErrorCode);
            Assert.Equal("Segment 'deadbeef' of 'spiel-ü' is not on the CDN.", error.Description);
            Assert.False(Directory.Exists(Path.Combine(_dir, "downloads", "deadbeef")));
        }

        [Fact]
        public void CancellationPushReachesTheCancellationHandler()
        {
            // The handler is built on the connector; a full request round trip completes before
            // the server pushes the cancellation.
            var handler = new OafCancellationHandler(_connector);
            using (var cancelled = new ManualResetEventSlim())
            {
                handler.CancellationRequested += (s, e) => cancelled.Set();
                Await(cb => _connector.RequestLogEvent(Lumberjack.Severity.Info, "install", "started", true,
                    callbackCoroutine: cb), out _);

                _server.PushCancellation("user pressed cancel");

                Assert.True(cancelled.Wait(Timeout));
                // A cancellation push raises the event but leaves the connection open.
                Assert.True(_connector.IsConnected());
            }
        }

        [Fact]
        public void DroppedConnectionRaisesConnectionLost()
        {
            var handler = new OafCancellationHandler(_connector);
            using (var lost = new ManualResetEventSlim())
            {
                handler.ConnectionLost += (s, e) => lost.Set();
                Await(cb => _connector.RequestLogEvent(Lumberjack.Severity.Info, "install", "started", true,
                    callbackCoroutine: cb), out _);

                _server.DropConnection();

                Assert.True(lost.Wait(Timeout));
                Assert.False(_connector.IsConnected());
            }
        }

        [Fact]
        public void ReaderOutlivesPushesWithoutSequenceIdOrListenersAndUndecodedNotifications()
        {
            // The fixture's connector is destroyed so that only the connector made below talks,
            // with this test acting as the server on a bare listening socket.
            _connector.Destroy();
            var socket = Path.Combine(_dir, "raw.sock");
            using (var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                listener.Bind(new UnixEndPoint(socket));
                listener.Listen(1);
                Environment.SetEnvironmentVariable("OAF_IPC_SOCKET", socket);
                var connector = new LibrarianOafConnector();
                try
                {
                    // Accept returns the connection that the new connector opened to the address
                    // in OAF_IPC_SOCKET.
                    using (var helper = listener.Accept())
                    using (var done = new ManualResetEventSlim())
                    {
                        string path = null;
                        OafError error = null;
                        Assert.Null(connector.RecvPayloadEvents[RecvPayloadTypes.PLAIN_STRING]);
                        connector.RecvPayloadEvents[LibrarianRecvPayloadTypes.CHUNK_DOWNLOADED] =
                            (sent, recv, err) => path = ((RecvChunkDownloadedData) recv.payload).path;
                        connector.RequestLogEvent(Lumberjack.Severity.Info, "install", "started", true,
                            callbackCoroutine: (sent, recv, err) =>
                            {
                                error = err;
                                done.Set();
                            });

                        // Each frame is UTF-8 JSON ended by a NUL byte. The first is a push
                        // without sequenceId for the CHUNK_DOWNLOADED listener, and the second is
                        // a push of a type with no listener. The third is an ALERT notification.
                        // The reader must survive the first two so that the pending log callback
                        // runs with an error.
                        foreach (var message in new[]
                        {
                            "{\"messageType\":\"PUSH\",\"payloadType\":\"CHUNK_DOWNLOADED\",\"payload\":{\"path\":\"a\"}}",
                            "{\"messageType\":\"PUSH\",\"payloadType\":\"PLAIN_STRING\",\"payload\":{\"value\":\"b\"},\"sequenceId\":\"\"}",
                            "{\"messageType\":\"ALERT\",\"payloadType\":\"NOTIFICATION\",\"payload\":{},\"sequenceId\":\"0\"}"
                        })
                            helper.Send(Encoding.UTF8.GetBytes(message + "\0"));

                        Assert.True(done.Wait(Timeout));
                        Assert.Equal("a", path);
                        Assert.NotNull(error);
                    }
                }
                finally
                {
                    connector.Destroy();
                }
            }
        }
    }
}
