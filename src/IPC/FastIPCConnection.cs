/*
 * Connects this process to a native IPC plugin and moves payloads between it and two thread-safe
 * queues, using one background thread. Connect starts that thread and blocks until the first
 * connection attempt has finished. After a successful attempt, the thread loops every 10 ms: it
 * drains incoming replies through the parser into the receive queue, then flushes the send queue
 * to the plugin. Other threads call SendPayload and PopFromRecvBuffer. When the plugin stops
 * reporting a connection, the loop ends and OnConnectionLost fires. Destroy flushes pending sends
 * if still connected, disconnects, waits for the thread and destroys the plugin.
 */
using System.Collections.Concurrent;
using System.Threading;
using Daybreak.Core;
using System;

namespace Daybreak.IPC
{
    public class FastIPCConnection<TSend, TRecv> : IConnection<TSend, TRecv>
        where TSend : IConnectionPayload
        where TRecv : IConnectionPayload
    {
        /// <summary>
        /// Raised on the background thread, not the caller's thread, and only when the loop ends
        /// without an exception.
        /// </summary>
        public delegate void ConnectionLost();

        // The parser takes a string, and outputs an 'RecvPayload'
        public delegate IConnectionPayload ProcessSegment(string segment);

        private readonly ProcessSegment _parser;
        private readonly ConcurrentQueue<TRecv> _recvQueue;
        private readonly ConcurrentQueue<TSend> _sendQueue;
        private readonly Thread _thread;

        /// <summary>
        /// Written by the background thread before the event is set, so Connect reads it only after
        /// the write.
        /// </summary>
        private bool connectionResult;
        /// <summary>
        /// Set on the failure, success and exception paths, so Connect does not stay blocked after
        /// the first attempt.
        /// </summary>
        private readonly ManualResetEvent _didAttemptConnection = new ManualResetEvent(false);

        public event ConnectionLost OnConnectionLost;

        public FastIPCConnection(ProcessSegment parser)
        {
            _parser = parser;
            _recvQueue = new ConcurrentQueue<TRecv>();
            _sendQueue = new ConcurrentQueue<TSend>();
            _thread = new Thread(ThreadLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
        }

        public bool Connect()
        {
            // A Thread can be started once only, so a second Connect call throws
            // ThreadStateException.
            _thread.Start();
            _didAttemptConnection.WaitOne();
            return connectionResult;
        }

        public bool IsConnected()
        {
            return OafIpcPlugin.IsConnected();
        }

        public bool SendPayload(TSend payload)
        {
            // Only queues the payload; it goes out on the next loop pass or during Destroy.
            _sendQueue.Enqueue(payload);

            return true;
        }

        public TRecv PopFromRecvBuffer()
        {
            // An empty queue yields default(TRecv), which is null for reference payloads, so
            // callers must check the result.
            if (!_recvQueue.TryDequeue(out var payload)) return default;
            return payload;
        }

        public int GetPayloadCountInRecvBuffer()
        {
            return _recvQueue.Count;
        }

        public void Destroy()
        {
            if (OafIpcPlugin.IsConnected())
            {
                SendQueue();
                OafIpcPlugin.Disconnect();
            }

            _thread.Join();
            OafIpcPlugin.Destroy();
            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "IPC connection destroyed.");
        }

        public int GetServerProcessId()
        {
            return OafIpcPlugin.GetServerProcessId();
        }

        private void PollFastIPC()
        {
            OafIpcPlugin.ReplyType incomingReply;
            // Keeps reading until the plugin reports Empty, so one poll can enqueue several
            // messages.
            while ((incomingReply = OafIpcPlugin.GetReply(out var messageBuffer, out var connectionCloseCode))
                   != OafIpcPlugin.ReplyType.Empty)
                switch (incomingReply)
                {
                    case OafIpcPlugin.ReplyType.Message:
                    {
                        // A null parse result drops the message; a non-null result that is not a
                        // TRecv makes the cast throw, which ends the background loop through the
                        // catch below.
                        var convertedMessage = _parser(messageBuffer);
                        if (convertedMessage != null)
                            _recvQueue.Enqueue((TRecv) convertedMessage);
                        break;
                    }
                    // Close and error replies are only logged; the loop stops only when
                    // IsConnected turns false.
                    case OafIpcPlugin.ReplyType.ConnectionClose:
                    {
                        Lumberjack.SafeLog(Lumberjack.Severity.Debug, $"Received IPC close code '{connectionCloseCode}'.");
                        break;
                    }
                    case OafIpcPlugin.ReplyType.Error:
                    {
                        Lumberjack.SafeLog(Lumberjack.Severity.Error, "IPC error!");
                        break;
                    }
                    default:
                        Lumberjack.SafeLog(Lumberjack.Severity.Error, $"Received invalid IPC reply of type '{incomingReply}'.");
                        break;
                }
        }

        private void ThreadLoop(object obj)
        {
            try
            {
                Dacl.AddQueryLimitedInformationPerm();
                this.connectionResult = OafIpcPlugin.ConnectLoosePerms();
                if (!this.connectionResult)
                {
                    Lumberjack.SafeLog(Lumberjack.Severity.Warning, "IPC connection attempt failed!");
                    _didAttemptConnection.Set();
                    return;
                }

                Lumberjack.SafeLog(Lumberjack.Severity.Debug, "IPC connection opened.");
                _didAttemptConnection.Set();
                while (IsConnected())
                {
                    PollFastIPC();
                    SendQueue();
                    // The sleep sets the latency of both directions, up to about 10 ms per pass.
                    Thread.Sleep(10);
                }

                OnConnectionLost?.Invoke();
            }
            catch (Exception e)
            {
                _didAttemptConnection.Set();
                Lumberjack.SafeLog(Lumberjack.Severity.Error, $"IPC thread loop exception!{Environment.NewLine}{e}");
            }
        }

        private void SendQueue()
        {
            // Lets only one of the loop and Destroy flush at a time; SendPayload does not take
            // this lock, so items enqueued mid-flush can still go out in the same pass.
            lock (_sendQueue)
            {
                while (_sendQueue.Count > 0)
                {
                    if (!_sendQueue.TryDequeue(out var payload)) break;
                    OafIpcPlugin.Send(payload.PayloadToString());
                }
            }
        }
    }
}
