/*
 * Defines the JSON base type for IPC messages and the string constants that classify received
 * messages. Payload.PayloadToString serialises through SerializerSettings, whose PayloadConverter
 * writes each public field that lacks JsonIgnore. It recurses into nested Payload fields so they
 * appear as nested JSON objects. The three Recv*Types classes list their accepted values as
 * constants and check membership by reflection.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace Daybreak.IPC
{
    internal class PayloadConverter : JsonConverter
    {
        /// <summary>
        /// CanConvert matches Payload and any subclass, so every payload serialised with
        /// SerializerSettings goes through WriteJson.
        /// </summary>
        private readonly Type[] _convertTypes =
        {
            typeof(Payload)
        };

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var ipcBase = (Payload) value;
            writer.WriteStartObject();

            // Only public fields are read and only JsonIgnore is checked; JsonProperty names and
            // private fields play no part here.
            var fields = ipcBase.GetType().GetFields().ToList();
            foreach (var field in fields)
            {
                if (field.GetCustomAttributes(typeof(JsonIgnoreAttribute), false).Length > 0)
                    continue;

                var valueType = field.FieldType;
                if (valueType == typeof(Payload) || valueType.IsSubclassOf(typeof(Payload)))
                {
                    // The nested payload is serialised by its own PayloadToString, which re-enters
                    // this converter, and its JSON text is inserted raw.
                    var myValue = ((Payload) field.GetValue(ipcBase)).PayloadToString();
                    writer.WritePropertyName(field.Name);
                    writer.WriteRawValue(myValue);
                }
                else
                {
                    writer.WritePropertyName(field.Name);
                    // Other values, such as strings, bools and dictionaries, are serialised
                    // separately and spliced in as raw JSON text.
                    writer.WriteRawValue(JsonConvert.SerializeObject(field.GetValue(ipcBase), Payload.SerializerSettings));
                }
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // Reading returns the untyped JSON token, not a Payload instance.
            return JToken.Load(reader);
        }

        public override bool CanConvert(Type objectType)
        {
            return _convertTypes.Any(t => t == objectType) || _convertTypes.Any(objectType.IsSubclassOf);
        }
    }

    public abstract class Payload : IConnectionPayload
    {
        public static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Auto,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = new List<JsonConverter>
            {
                new PayloadConverter()
            }
        };

        public virtual IConnectionPayload StringToPayload(string s)
        {
            return null;
        }

        public string PayloadToString()
        {
            return JsonConvert.SerializeObject(this, SerializerSettings);
        }
    }

    public class RecvMessageTypes
    {
        public const string PUSH = "PUSH";
        public const string RESPONSE = "RESPONSE";

        /// <summary>
        /// Collects the values of every public string constant on this class and does a
        /// case-sensitive match, so adding a constant makes that value valid. Null or unknown input
        /// returns false.
        /// </summary>
        public static bool IsValidType(string type)
        {
            var fields = typeof(RecvMessageTypes).GetFields().Where(f => f.FieldType == typeof(string))
                .Select(f => (string) f.GetRawConstantValue());
            return fields.Contains(type);
        }
    }

    public class RecvPayloadTypes
    {
        public const string PLAIN_STRING = "PLAIN_STRING";
        public const string NOTIFICATION = "NOTIFICATION";

        /// <summary>
        /// Does the same reflection check over the payload-type constants: "NOTIFICATION" passes
        /// and "notification" does not.
        /// </summary>
        public static bool IsValidType(string type)
        {
            var fields = typeof(RecvPayloadTypes).GetFields().Where(f => f.FieldType == typeof(string))
                .Select(f => (string) f.GetRawConstantValue());
            return fields.Contains(type);
        }
    }

    public class RecvNotificationTypes
    {
        public const string FATAL_ERROR = "FATAL_ERROR";
        public const string ERROR = "ERROR";
        public const string WARNING = "WARNING";
        public const string INFO = "INFO";
        public const string RESTART_APP = "RESTART_APP";
        public const string ACCESS_TOKEN_EXPIRED = "ACCESS_TOKEN_EXPIRED";
        public const string DRIVER_INSTALL_REQUIRED = "DRIVER_INSTALL_REQUIRED";

        public static bool IsValidType(string type)
        {
            var fields = typeof(RecvNotificationTypes).GetFields().Where(f => f.FieldType == typeof(string))
                .Select(f => (string) f.GetRawConstantValue());
            return fields.Contains(type);
        }
    }
}
