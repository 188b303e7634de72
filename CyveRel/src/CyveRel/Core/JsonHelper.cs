/*
 * Streams objects to and from JSON with the shared serializers. Whole objects use the compact
 * settings, and single members are wrapped in or read through the include-defaults serializer.
 */
using static CyveRel.Core.Json;
using Newtonsoft.Json;
using System;
using System.IO;

namespace CyveRel.Core
{
    public static class JsonHelper
    {
        public static void SerializeObject(object source, StreamWriter target)
        {
            // CloseOutput = false leaves the caller's StreamWriter open after the JSON writer is
            // disposed.
            using (var jsonWriter = new JsonTextWriter(target) { CloseOutput = false })
            {
                CompactSerializer.Serialize(jsonWriter, source);
                jsonWriter.Flush();
            }
        }

        /// <summary>
        /// Writes {"propertyName": value}. With "Volume" and 5 the output is {"Volume":5}.
        /// </summary>
        public static void SerializeProperty<T>(T source, string propertyName, StreamWriter target)
        {
            using (var jsonWriter = new JsonTextWriter(target) { CloseOutput = false })
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WritePropertyName(propertyName);
                Type type = typeof(T);
                // Primitives and strings are written directly. Other types, decimal and DateTime
                // among them, go through MemberSerializer.
                if (type.IsPrimitive || type == typeof(string))
                {
                    jsonWriter.WriteValue(source);
                }
                else
                {
                    MemberSerializer.Serialize(jsonWriter, source);
                }
                jsonWriter.WriteEndObject();
                jsonWriter.Flush();
            }
        }

        public static void PopulateObject(StreamReader source, object target)
        {
            using (var jsonReader = new JsonTextReader(source) { CloseInput = false })
            {
                // Fills the existing target, so members absent from the JSON keep their current
                // values.
                CompactSerializer.Populate(jsonReader, target);
            }
        }

        public static void PopulateMember(StreamReader source, object target)
        {
            using (var jsonReader = new JsonTextReader(source) { CloseInput = false })
            {
                MemberSerializer.Populate(jsonReader, target);
            }
        }
    }
}
