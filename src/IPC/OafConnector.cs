/*
 * Connects to the OAF IPC server, sends JSON payloads tagged with sequence ids, and routes replies
 * back to whoever sent them. Init stores any extra decoders, calls Connect and starts a reader
 * thread; the connection is given ProcessSegment to parse received text into RecvPayload objects.
 * Payloads sent while disconnected are queued and flushed when Connect succeeds. The reader
 * matches each reply to its sent payload and calls that payload's callback, then every listener in
 * RecvPayloadEvents for the reply's payload type. SentPayloads is shared by senders and the reader
 * and is locked on both sides.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Daybreak.Core;

#endregion

namespace Daybreak.IPC
{
    public abstract class OafConnector
    {
        public static readonly string RequestPostMarauderEvent = "/post/marauder";
        public static readonly string RequestLoggingEvent = "/logging/logevent";

        public delegate void OafConnectedCallback();

        private static readonly RecvPayload RecvParser = new RecvPayload();

        /// <summary>
        /// Optional extra payload-type-to-class entries passed to Init and merged in by DecoderMap.
        /// </summary>
        private Dictionary<string, Type> _customDecoderMap;

        private int _sequenceNum;
        /// <summary>
        /// Holds each sent payload under its sequence id until a reply with that id arrives;
        /// entries that get no reply stay here.
        /// </summary>
        private readonly Dictionary<string, SendPayload> SentPayloads = new Dictionary<string, SendPayload>();

        private IConnection<SendPayload, RecvPayload> _connection;

        private bool _terminating;

        public EventMap RecvPayloadEvents = new EventMap();
        private readonly ConcurrentQueue<SendPayload> preConnectedPayloads = new ConcurrentQueue<SendPayload>();
        protected abstract string LogChannel { get; }

        public bool IsConnected()
        {
            return _connection != null && _connection.IsConnected();
        }

        /// <summary>
        /// Returns true without reconnecting whenever a connection object already exists, even one
        /// that no longer reports connected. On failure the field is reset to null so a later call
        /// can retry, and queued payloads stay queued.
        /// </summary>
        public bool Connect()
        {
            if (_connection != null)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Warning,
                    "IPC is already connected!  Aborting connection attempt.");
                return true;
            }

            _connection = new FastIPCConnection<SendPayload, RecvPayload>(ProcessSegment);

            if (_connection.Connect())
            {
                EmitPreConnectedPayloads();
                return true;
            }
            _connection = null;
            return false;
        }

        public FastIPCConnection<SendPayload, RecvPayload> GetConnection()
        {
            return (FastIPCConnection<SendPayload, RecvPayload>)_connection;
        }

        private void EmitPreConnectedPayloads()
        {
            if (preConnectedPayloads.Count <= 0)
                return;
            Lumberjack.SafeLog(Lumberjack.Severity.Spam,
                $"EmitPreConnectedPayloads() called with {preConnectedPayloads.Count} payloads.");
            // Payloads go out in the order they were queued, and they receive their sequence ids
            // only now, at flush time.
            while (preConnectedPayloads.Count > 0)
            {
                SendPayload payload;
                if (!preConnectedPayloads.TryDequeue(out payload))
                    break;
                SendPayloadImmediate(payload);
            }
        }

        public void SendPayloadToOaf(SendPayload ourPayload)
        {
            if (!IsConnected())
            {
                preConnectedPayloads.Enqueue(ourPayload);
                Lumberjack.SafeLog(Lumberjack.Severity.Spam,
                    $"Enqueueing IPC pre-connected payload: '{ourPayload.PayloadToString()}'");
                return;
            }
            Lumberjack.SafeLog(Lumberjack.Severity.Spam, $"Sending IPC payload: '{ourPayload.PayloadToString()}'");
            SendPayloadImmediate(ourPayload);
        }

        /// <summary>
        /// Needs a live connection, since _connection is used directly. The counter is read and
        /// incremented under the SentPayloads lock, so concurrent senders get distinct ids: the
        /// first payload gets "0", the next "1", and so on. Registering the payload before sending
        /// means a fast reply still finds its entry.
        /// </summary>
        public void SendPayloadImmediate(SendPayload payload)
        {
            lock (SentPayloads)
            {
                payload.sequenceId = (_sequenceNum++).ToString();
                SentPayloads.Add(payload.sequenceId, payload);
            }
            _connection.SendPayload(payload);
        }

        /// <summary>
        /// Runs on the thread started by Init. It first checks every 100 ms until a connection
        /// exists and reports connected, and returns early if Destroy sets _terminating. It then
        /// handles one received payload per iteration until the connection reports disconnected, at
        /// which point the method and its thread end.
        /// </summary>
        public void OafConnectionReaderCoroutine()
        {
            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "IPC thread running; waiting for Oaf to connect.");

            while (_connection == null || !_connection.IsConnected())
            {
                if (_terminating)
                    return;
                Thread.Sleep(100);
            }
            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "IPC connection established!");

            while (_connection.IsConnected())
            {
                if (_connection.GetPayloadCountInRecvBuffer() == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                var response = _connection.PopFromRecvBuffer();
                if (response == null)
                {
                    Thread.Sleep(100);
                    continue;
                }

                //have to construct a wrapper OafError object for a relevant event
                OafError error = null;
                // Only NOTIFICATION payloads produce an error object; for every other type the
                // callbacks receive a null error.
                switch (response.payloadType)
                {
                    case RecvPayloadTypes.NOTIFICATION:
                        // If decoding was skipped, payload is a RecvBlank; the notification is
                        // still an error, with the interface's default description.
                        var errorData = response.payload as RecvNotificationInnerData;
                        if (errorData == null)
                        {
                            error = new OafError();
                            break;
                        }
                        Lumberjack.SafeLog(Lumberjack.Severity.Spam,
                            $"Received IPC payload of type {errorData.notificationType} ({errorData.errorCode}): {errorData.title}, {errorData.description}");
                        error = new OafError(errorData);
                        break;
                    default:
                        break;
                }

                //match recv payload to sent payload and drain invoke list
                SendPayload ourPayload = null;
                lock (SentPayloads)
                {
                    // A reply with an empty or unknown sequence id matches nothing. A matched
                    // entry is removed, so each sent payload gets at most one callback.
                    if (response.sequenceId.Length > 0 && SentPayloads.TryGetValue(response.sequenceId, out ourPayload))
                        SentPayloads.Remove(response.sequenceId);
                }
                if (ourPayload != null)
                {
                    // The sender's callback runs on this reader thread, before any general
                    // listener.
                    if (ourPayload.OnRecvResponse != null)
                    {
                        ourPayload.OnRecvResponse(ourPayload, response, error);
                    }
                }

                //send out events to general recv listeners
                if (RecvPayloadEvents.InnerMap.ContainsKey(response.payloadType) &&
                    RecvPayloadEvents[response.payloadType] != null)
                {
                    // The ContainsKey check on InnerMap just above keeps the indexer from adding
                    // an empty entry for each unknown type. Listeners are copied into an array
                    // first, and each one gets a null sent payload.
                    foreach (var handler in RecvPayloadEvents[response.payloadType].GetInvocationList()
                        .Where(@delegate => @delegate != null).Cast<SendPayload.SendCallbackCoroutine>().ToArray())
                    {
                        handler(null, response, error);
                    }
                }
            }
        }

        /// <summary>
        /// Built anew on every access from the two default decoders plus any custom ones. A custom
        /// key equal to PLAIN_STRING or NOTIFICATION makes ToDictionary throw, so custom maps must
        /// use other keys.
        /// </summary>
        private Dictionary<string, Type> DecoderMap
        {
            get
            {
                var defaultMap = new Dictionary<string, Type>
                {
                    {RecvPayloadTypes.PLAIN_STRING, typeof(RecvPlainStringInnerData)},
                    {RecvPayloadTypes.NOTIFICATION, typeof(RecvNotificationInnerData)}
                };
                if (_customDecoderMap != null)
                    defaultMap = defaultMap.Concat(_customDecoderMap).ToDictionary(x => x.Key, x => x.Value);
                return defaultMap;
            }
        }

        public void RequestMarauderEvent(string marauderEvent, Dictionary<string, object> marauderExtras,
            SendPayload.SendCallbackCoroutine callbackCoroutine = null)
        {
            SendPayloadToOaf(new SendPayload
            {
                requestName = RequestPostMarauderEvent,
                requestData = new SendMarauderEvent
                {
                    @event = marauderEvent,
                    extra = marauderExtras
                },
                OnRecvResponse = callbackCoroutine
            });
        }

        /// <summary>
        /// log_to_console is always sent as true. consoleOnly and the subclass's LogChannel fill
        /// the other flags.
        /// </summary>
        public void RequestLogEvent(Lumberjack.Severity logLevel, string name, string message, bool consoleOnly,
            string stack = "", SendPayload.SendCallbackCoroutine callbackCoroutine = null)
        {
            SendPayloadToOaf(new SendPayload
            {
                requestName = RequestLoggingEvent,
                requestData = new SendLoggingEvent
                {
                    log_channel = LogChannel,
                    name = name,
                    log_level = logLevel.ToString(),
                    log_to_console = true,
                    console_only = consoleOnly,
                    description = message,
                    stack = stack
                },
                OnRecvResponse = callbackCoroutine
            });
        }

        /// <summary>
        /// Turns one received string into a RecvPayload and catches parse errors. A JSON parse
        /// failure returns a blank payload, and a failure reading the outer fields returns whatever
        /// was filled so far. An unknown message type, or a payload type missing from DecoderMap,
        /// returns the outer fields with payload left as RecvBlank.
        /// </summary>
        private IConnectionPayload ProcessSegment(string s)
        {
            Lumberjack.SafeLog(Lumberjack.Severity.Spam, $"Received payload from OAF: {s}");
            var r = new RecvPayload();
            s = s.TrimEnd('\0');
            Newtonsoft.Json.Linq.JObject json;
            try
            {
                json = Newtonsoft.Json.Linq.JObject.Parse(s);
            }
            catch (Exception ex)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error,
                    $"Exception parsing IPC payload!{Environment.NewLine}{ex}");
                return r;
            }

            //parse outer payload structure
            try
            {
                r.messageType = json.Value<string>("messageType");
                r.payloadType = json.Value<string>("payloadType");
                r.timestamp = json.Value<string>("timestamp");
                // A missing sequenceId becomes "", so the reader's Length check gets a string.
                r.sequenceId = json.Value<string>("sequenceId") ?? "";
            }
            catch (Exception ex)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error,
                    $"Invalid IPC outer response format '{s}'!{Environment.NewLine}{ex}");
                return r;
            }

            if (!RecvMessageTypes.IsValidType(r.messageType))
                return r;
            if (!DecoderMap.ContainsKey(r.payloadType))
                return r;
            var innerPayload = json.Value<Newtonsoft.Json.Linq.JObject>("payload");
            // Decodes the inner object into the class DecoderMap gives for the payload type, e.g.
            // NOTIFICATION into RecvNotificationInnerData. SerializerSettings is not passed here.
            r.payload =
                (RecvInnerDataBase)
                    Newtonsoft.Json.JsonConvert.DeserializeObject(innerPayload.ToString(), DecoderMap[r.payloadType]);
            return r;
        }

        public void Destroy()
        {
            // _terminating is checked only in the reader's wait-for-connection loop.
            _terminating = true;
            _connection?.Destroy();
        }

        protected void Init(Dictionary<string, Type> decoderMap = null)
        {
            _customDecoderMap = decoderMap;
            Connect();
            // The reader thread starts even if Connect failed, and then waits until a connection
            // appears or Destroy is called.
            var connectionReader = new Thread(OafConnectionReaderCoroutine);
            connectionReader.Start();
        }

        /// <summary>
        /// Maps a payload type to a combined delegate of listeners; reading an unknown key adds a
        /// null entry.
        /// </summary>
        public class EventMap
        {
            public Dictionary<string, SendPayload.SendCallbackCoroutine> InnerMap { get; } =
                new Dictionary<string, SendPayload.SendCallbackCoroutine>();

            public SendPayload.SendCallbackCoroutine this[string recvPayloadType]
            {
                get
                {
                    if (!InnerMap.ContainsKey(recvPayloadType))
                        InnerMap.Add(recvPayloadType, null);
                    return InnerMap[recvPayloadType];
                }
                // Assignment adds to the existing delegate instead of replacing it, so
                // RecvPayloadEvents[t] = h registers h alongside the earlier listeners.
                set
                {
                    if (!InnerMap.ContainsKey(recvPayloadType))
                        InnerMap.Add(recvPayloadType, null);
                    InnerMap[recvPayloadType] += value;
                }
            }
        }
    }
}
