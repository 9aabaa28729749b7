/*
 * Defines the received-message envelope and the inner data classes it is decoded into.
 * OafConnector.ProcessSegment fills RecvPayload's fields. payload starts as RecvBlank and is
 * replaced only when both the message type and the payload type are recognised.
 */
#region

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace Daybreak.IPC
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RecvPayload : Payload
    {
        [JsonProperty] public string messageType = "";

        [JsonIgnore] public RecvInnerDataBase payload = new RecvBlank();

        /// <summary>
        /// ProcessSegment never fills this field; the typed result goes to payload instead.
        /// </summary>
        [JsonProperty("payload")] private JObject payloadJson = new JObject();

        [JsonProperty] public string payloadType = "";

        [JsonProperty] public string timestamp = "";

        [JsonProperty] public string sequenceId = "";
    }

    public abstract class RecvInnerDataBase : Payload
    {
    }

    internal class RecvBlank : RecvInnerDataBase
    {
        //deliberately left blank
    }

    public class RecvNotificationInnerData : RecvInnerDataBase
    {
        /// <summary>
        /// These fields keep their empty defaults when the JSON lacks the matching key.
        /// </summary>
        public string description = string.Empty;
        public string notificationType = string.Empty;
        public string title = string.Empty;
        public string errorCode = string.Empty;
        public string stackTrace = string.Empty;
    }

    public class RecvPlainStringInnerData : RecvInnerDataBase
    {
        public string value = string.Empty;
    }
}
