using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obrotro.MeldaRix.GarsaVan.IPC
{
    /// <summary>
    /// A message between programs is one JSON object: "Type" holds the full name of the message's
    /// type and "Data" the message. Only the types that EventFactory registers are read back.
    /// </summary>
    public static class Serializer
    {
        public static string Serialize(object message)
        {
            var envelope = new JObject
            {
                ["Type"] = message.GetType().FullName,
                ["Data"] = JToken.FromObject(message)
            };
            return envelope.ToString(Formatting.None);
        }

        /// <summary>
        /// Throws for text that is no such object or names an unregistered type.
        /// </summary>
        public static object Deserialize(string text)
        {
            var envelope = JObject.Parse(text);
            return EventFactory.Instance.Create((string)envelope["Type"], envelope["Data"].ToString(Formatting.None));
        }
    }
}
