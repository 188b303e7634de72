/*
 * Stores strings as generic-password keychain items under a fixed service name, using the key as
 * the account. Get returns an empty string when no item exists, so a missing value and an empty
 * value look the same. Set replaces an item by deleting any existing one first, then adds a new
 * item only for a non-empty value, so a null or empty value deletes the key.
 */
using Foundation;
using CyveRel.Interfaces;
using Security;

namespace CyveRel.Streamer
{
    public static class SecureStorage
    {
        private const SecAccessible DefaultAccessible = SecAccessible.AfterFirstUnlock;
        private const string ServiceName = "CyveRel.Security";

        public static string Get(string key)
        {
            using var keychainQuery = new SecRecord(SecKind.GenericPassword);
            keychainQuery.Service = ServiceName;
            keychainQuery.Account = key;

            var data = SecKeyChain.QueryAsData(keychainQuery);
            // Decoded as UTF-8 to match the encoding Set writes.
            return data is null ? string.Empty : (string)NSString.FromData(data, NSStringEncoding.UTF8);
        }

        public static void Set(string key, string value)
        {
            using var keychainQuery = new SecRecord(SecKind.GenericPassword);
            keychainQuery.Service = ServiceName;
            keychainQuery.Account = key;

            var record = SecKeyChain.QueryAsRecord(keychainQuery, out var result);
            // The existing item is removed first because adding an item that already exists fails
            // with a duplicate status.
            if (result == SecStatusCode.Success)
                SecKeyChain.Remove(keychainQuery);
            record?.Dispose();

            if (!string.IsNullOrEmpty(value))
            {
                keychainQuery.Label = key;
                // Readable after the first unlock following a restart.
                keychainQuery.Accessible = DefaultAccessible;
                keychainQuery.ValueData = NSData.FromString(value, NSStringEncoding.UTF8);

                SecKeyChain.Add(keychainQuery); //The result is ignored here (for now).
            }
        }
    }
}
