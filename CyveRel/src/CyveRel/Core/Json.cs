/*
 * Holds shared Newtonsoft.Json settings and serializers: an indented and a compact variant that
 * both skip default values, plus a member serializer that writes every value.
 */
using Newtonsoft.Json;

namespace CyveRel.Core
{
    public static class Json
    {
        static Json()
        {
            // Together the two flags equal IgnoreAndPopulate, so members at their default are
            // omitted on write and filled from DefaultValue attributes on read.
            SerializerSettings = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore | DefaultValueHandling.IgnoreAndPopulate,
                Formatting = Formatting.Indented,
            };
            CompactSerializerSettings = new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore | DefaultValueHandling.IgnoreAndPopulate,
                Formatting = Formatting.None
            };
            CompactSerializer = JsonSerializer.Create(CompactSerializerSettings);
            // Includes defaults, so a value equal to its default, such as 0 or false, is still
            // written when a single member is serialized.
            MemberSerializer = JsonSerializer.Create(new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Include,
                Formatting = Formatting.None
            });
        }

        public static JsonSerializerSettings SerializerSettings { get; }

        public static JsonSerializerSettings CompactSerializerSettings { get; }

        public static JsonSerializer CompactSerializer { get; }

        public static JsonSerializer MemberSerializer { get; }
    }
}
