/*
 * Describes a remote machine for data-contract serialization and gives it identity by ID and Name.
 * The constructor fills every field from its arguments and derives ConnectionID from the Guid.
 * Properties without DataMember, such as addresses, network flags, endpoint, status and region,
 * are left out of the serialized form and are set by callers after construction.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace CyveRel.Interfaces
{
	[DataContract]
	public class Computer : IEquatable<Computer>, IComparable<Computer>
	{
		public Computer(string id, string name, string description, OS os, Version streamerVersion, Guid guid, NetworkAdapter[] privateAdapters, bool allowRemoteConnections, bool encryptLocal, bool encryptRemote, byte[] iv, byte[] key)
		{
			ID = id;
			Name = name;
			Description = description;
			OS = os;
			StreamerVersion = streamerVersion;
			ConnectionGuid = guid;
			// ConnectionID carries the Guid's 16 bytes so that it survives serialization.
			// ConnectionGuid is getter-only and unmarked, so it is set only here and is not
			// restored by deserialization or by the parameterless constructor.
			ConnectionID = guid.ToByteArray();
			PrivateAdapters = privateAdapters;
			AllowRemoteConnections = allowRemoteConnections;
			EncryptLocalTraffic = encryptLocal;
			EncryptRemoteTraffic = encryptRemote;
			IV = iv;
			Key = key;
		}

		public Computer() { }

		[DataMember]
		public string ID { get; set; }
		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public string Description { get; set; }
		[DataMember]
		public OS OS { get; set; }
		[DataMember]
		public Version StreamerVersion { get; set; }
		[DataMember]
		public NetworkAdapter[] PrivateAdapters { get; set; }
		public IPAddress[] PrivateAddresses { get; set; }
		public bool IsOnSameNetwork { get; set; }
		public bool IsWireless { get; set; }
		public bool IsGigabit { get; set; }
		public IPEndPoint UdpEndPoint { get; set; }
		[DataMember]
		public bool AllowRemoteConnections { get; set; }
		[DataMember]
		public bool EncryptLocalTraffic { get; set; }
		[DataMember]
		public bool EncryptRemoteTraffic { get; set; }
		public Guid ConnectionGuid { get; }
		[DataMember]
		public byte[] ConnectionID { get; set; }

		[DataMember]
		public byte[] IV { get; set; }
		[DataMember]
		public byte[] Key { get; set; }

		public string Status { get; set; }
		public ServerRegion Region { get; set; }

		public override int GetHashCode()
		{
			// The hash mixes only ID and Name, matching Equals. A null ID starts the hash at 0,
			// and a null Name leaves it unchanged.
			int hash = ID != null ? ID.GetHashCode() : 0;
			if (Name != null)
				hash = hash * 397 ^ Name.GetHashCode();
			return hash;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as Computer);
		}

		public override string ToString()
		{
			return Name;
		}

		public bool Equals(Computer other)
		{
			// String == compares ordinally and case-sensitively, so names that differ only in case
			// are unequal here.
			return other != null && ID == other.ID && Name == other.Name;
		}

		public int CompareTo(Computer other)
		{
			if (other == null)
				return -1;
			// Ordering ignores case and ID, so CompareTo can return 0 for two instances that
			// Equals treats as different. A null other sorts after this one.
			return StringComparer.OrdinalIgnoreCase.Compare(Name, other.Name);
		}

		public static bool operator ==(Computer a, Computer b)
		{
			if (ReferenceEquals(a, b))
				return true;
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
				return false;
			return b.Equals(a);
		}

		public static bool operator !=(Computer a, Computer b)
		{
			if (ReferenceEquals(a, b))
				return false;
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
				return true;
			return !b.Equals(a);
		}
	}
}
