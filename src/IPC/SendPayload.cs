/*
 * Defines outgoing messages: a SendPayload envelope that names the request, carries one
 * SendInnerDataBase subclass as requestData, and holds a sequence id that OafConnector assigns on
 * send. When serialised through PayloadConverter, requestData becomes a nested JSON object and
 * OnRecvResponse is skipped.
 */
#region

using System.Collections.Generic;
using Newtonsoft.Json;

#endregion

namespace Daybreak.IPC
{
    public class SendPayload : Payload
    {
        /// <summary>
        /// dataSent is null when the delegate is called as a general RecvPayloadEvents listener,
        /// and error is null unless the reply was a NOTIFICATION.
        /// </summary>
        public delegate void SendCallbackCoroutine(SendPayload dataSent, RecvPayload dataReceived, OafError error);

        public string requestName;

        /// <summary>
        ///     Callback handler for triggering an IPC event response to be posted.  Fired on the IPC reader thread.
        /// </summary>
        [JsonIgnore] public SendCallbackCoroutine OnRecvResponse;

        public SendInnerDataBase requestData = new SendBlank();

        /// <summary>
        /// Placeholder until SendPayloadImmediate overwrites it.
        /// </summary>
        public string sequenceId = "0";
    }

    public abstract class SendInnerDataBase : Payload
    {
    }

    public class SendBlank : SendInnerDataBase
    {
        //deliberately left blank
    }

    public class SendMarauderEvent : SendInnerDataBase
    {
        public string @event = "";
        public Dictionary<string, object> extra = new Dictionary<string, object>();
    }

    public class SendLoggingEvent : SendInnerDataBase
    {
        public string log_level = "";
        public string description = "";
        public string stack = "";
        public bool log_to_console = true;
        public bool console_only = true;
        public string log_channel = "";
        public string name = "";
    }

    public class SendGatekeeperDataFetchPayload : SendInnerDataBase
    {
        public string[] projects;
    }
}
