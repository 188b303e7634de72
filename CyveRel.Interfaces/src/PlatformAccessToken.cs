using System;
using System.Runtime.Serialization;

namespace CyveRel.Interfaces
{
    /// <summary>
    /// An account on a platform. Equal when platform and account match; Pico accounts compare with
    /// case, the others without, as the streamer's settings compare them.
    /// </summary>
    [DataContract]
    public sealed class PlatformAccessToken : IEquatable<PlatformAccessToken>
    {
        public PlatformAccessToken(Platform platform, string accessToken)
        {
            Platform = platform;
            AccessToken = accessToken;
        }

        [DataMember]
        public Platform Platform { get; set; }

        [DataMember]
        public string AccessToken { get; set; }

        private StringComparer Comparer => Platform == Platform.Pico ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        public bool Equals(PlatformAccessToken other)
        {
            return other != null && Platform == other.Platform && Comparer.Equals(AccessToken, other.AccessToken);
        }

        public override bool Equals(object obj) => Equals(obj as PlatformAccessToken);

        public override int GetHashCode() => (int)Platform * 397 ^ (AccessToken == null ? 0 : Comparer.GetHashCode(AccessToken));

        public override string ToString() => $"{Platform}:{AccessToken}";
    }
}
