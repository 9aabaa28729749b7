// Stand-in for the OAF helper process's IPC server: listens on a Unix socket, answers every
// request, serves segment downloads from a CDN folder and pushes cancellations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Daybreak.Stubs.Oaf
{
    public class OafServer
    {
        private static readonly string[] PrintedRequests =
            { "/library/update_librarian_progress", "/logging/logevent", "/post/marauder" };

        private readonly string _socketPath;
        private readonly string _cdnDir;
        private readonly string _downloadsDir;
        private readonly List<JObject> _requests = new List<JObject>();
        private readonly List<Socket> _clients = new List<Socket>();
        private Socket _listener;
        private Action<Socket> _onNextChunkRequest;

        public OafServer(string socketPath, string cdnDir, string downloadsDir)
        {
            _socketPath = socketPath;
            _cdnDir = cdnDir;
            _downloadsDir = downloadsDir;
        }

        public List<JObject> Requests
        {
            get
            {
                lock (_requests)
                {
                    return _requests.ToList();
                }
            }
        }

        public void Start()
        {
            if (File.Exists(_socketPath))
                File.Delete(_socketPath);
            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _listener.Bind(new UnixEndPoint(_socketPath));
            _listener.Listen(4);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
            lock (_clients)
            {
                _clients.ToList().ForEach(Close);
            }
            File.Delete(_socketPath);
        }

        /// <summary>
        /// Closes the service's connection; with no service connected, closes the connection of
        /// the next chunk request instead of serving it.
        /// </summary>
        public void DropConnection()
        {
            lock (_clients)
            {
                if (_clients.Count == 0)
                    _onNextChunkRequest = Close;
                _clients.ToList().ForEach(Close);
            }
        }

        /// <summary>
        /// Pushes LIBRARIAN_CANCELLATION_REQUESTED to the service; with no service connected, pushes
        /// it ahead of the next chunk request's segments.
        /// </summary>
        public void PushCancellation(string reason)
        {
            var push = Message("PUSH", "LIBRARIAN_CANCELLATION_REQUESTED", new JObject { ["reason"] = reason }, "");
            lock (_clients)
            {
                if (_clients.Count == 0)
                    _onNextChunkRequest = client => Send(client, push);
                _clients.ForEach(client => Send(client, push));
            }
        }

        /// <summary>
        /// The first request with this name received so far, waiting up to the timeout for one;
        /// null when none came.
        /// </summary>
        public JObject WaitForRequest(string requestName, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            lock (_requests)
            {
                while (true)
                {
                    var found = _requests.FirstOrDefault(r => (string) r["requestName"] == requestName);
                    var left = deadline - DateTime.UtcNow;
                    if (found != null || left <= TimeSpan.Zero)
                        return found;
                    Monitor.Wait(_requests, left);
                }
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.Accept();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        private void ReadLoop(Socket client)
        {
            var pending = new List<byte>();
            var buffer = new byte[65536];
            try
            {
                int read;
                while ((read = client.Receive(buffer)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        if (buffer[i] != 0)
                        {
                            pending.Add(buffer[i]);
                            continue;
                        }
                        Handle(client, JObject.Parse(Encoding.UTF8.GetString(pending.ToArray())));
                        pending.Clear();
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
            Close(client);
        }

        private void Handle(Socket client, JObject request)
        {
            var name = (string) request["requestName"];
            var sequenceId = (string) request["sequenceId"];
            lock (_requests)
            {
                _requests.Add(request);
                Monitor.PulseAll(_requests);
            }
            if (PrintedRequests.Contains(name))
                Console.WriteLine($"{name} {request["requestData"].ToString(Formatting.None)}");

            if (name == "/package/request_package_chunks")
            {
                Interlocked.Exchange(ref _onNextChunkRequest, null)?.Invoke(client);
                lock (_clients)
                {
                    if (!_clients.Contains(client))
                        return;
                }
                Directory.CreateDirectory(_downloadsDir);
                foreach (var package in ((JObject) request["requestData"]["chunks"]).Properties())
                {
                    foreach (var segment in ((JObject) package.Value).Properties())
                    {
                        var source = Path.Combine(_cdnDir, segment.Name);
                        if (!File.Exists(source))
                        {
                            Console.WriteLine($"segment {segment.Name} of {package.Name} is not on the CDN");
                            Send(client, Message("RESPONSE", "NOTIFICATION", new JObject
                            {
                                ["notificationType"] = "ERROR",
                                ["errorCode"] = "404",
                                ["title"] = "Segment unavailable",
                                ["description"] = $"Segment '{segment.Name}' of '{package.Name}' is not on the CDN."
                            }, sequenceId));
                            return;
                        }
                        var target = Path.Combine(_downloadsDir, segment.Name);
                        File.Copy(source, target, true);
                        Send(client, Message("PUSH", "CHUNK_DOWNLOADED", new JObject { ["path"] = target }, ""));
                    }
                }
            }
            Send(client, Message("RESPONSE", "PLAIN_STRING", new JObject { ["value"] = "OK" }, sequenceId));
        }

        private static JObject Message(string messageType, string payloadType, JObject payload, string sequenceId)
        {
            return new JObject
            {
                ["messageType"] = messageType,
                ["payloadType"] = payloadType,
                ["payload"] = payload,
                ["sequenceId"] = sequenceId,
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            };
        }

        private void Close(Socket client)
        {
            lock (client)
            {
                try
                {
                    client.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
                client.Close();
            }
            lock (_clients)
                _clients.Remove(client);
        }

        private static void Send(Socket client, JObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\0");
            lock (client)
            {
                try
                {
                    client.Send(bytes);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
            }
        }
    }
}
