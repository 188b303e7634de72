// Stand-in for the macOS SDK (Security): the keychain's generic passwords, kept in a file under the
// user's folder (~/.cyverel/keychain.json, or CYVEREL_KEYCHAIN when set).
using System.Text.Json;
using Foundation;

namespace Security
{
    /// <summary>
    /// Items are keyed by kind, service and account, with the value stored as Base64. Every call
    /// reads the whole JSON file, and Add and Remove rewrite it, all under one process-wide lock.
    /// </summary>
    public enum SecKind { GenericPassword, InternetPassword }

    public enum SecAccessible { Invalid, WhenUnlocked, AfterFirstUnlock, Always }

    public enum SecStatusCode { Success = 0, Param = -50, DuplicateItem = -25299, ItemNotFound = -25300 }

    public class SecRecord : IDisposable
    {
        public SecRecord(SecKind kind) => Kind = kind;

        public SecKind Kind { get; }
        public string? Service { get; set; }
        public string? Account { get; set; }
        public string? Label { get; set; }
        public SecAccessible Accessible { get; set; }
        public NSData? ValueData { get; set; }

        internal string Key => $"{Kind}/{Service}/{Account}";

        public void Dispose() { }
    }

    public static class SecKeyChain
    {
        private static readonly object _lock = new();

        private static string FilePath => Environment.GetEnvironmentVariable("CYVEREL_KEYCHAIN") is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cyverel", "keychain.json");

        private static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new() : new();
        }

        private static void Save(Dictionary<string, string> items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
        }

        public static NSData? QueryAsData(SecRecord query)
        {
            lock (_lock)
                return Load().TryGetValue(query.Key, out var value) ? NSData.FromArray(Convert.FromBase64String(value)) : null;
        }

        public static SecRecord? QueryAsRecord(SecRecord query, out SecStatusCode result)
        {
            var data = QueryAsData(query);
            result = data is null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
            return data is null ? null : new SecRecord(query.Kind) { Service = query.Service, Account = query.Account, ValueData = data };
        }

        public static SecStatusCode Add(SecRecord record)
        {
            lock (_lock)
            {
                var items = Load();
                if (items.ContainsKey(record.Key))
                    return SecStatusCode.DuplicateItem;
                if (record.ValueData is null)
                    return SecStatusCode.Param;
                // Only the data is stored, so Label and Accessible are dropped, where the real
                // keychain keeps them with the item.
                items[record.Key] = Convert.ToBase64String(record.ValueData.ToArray());
                Save(items);
                return SecStatusCode.Success;
            }
        }

        public static SecStatusCode Remove(SecRecord record)
        {
            lock (_lock)
            {
                var items = Load();
                if (!items.Remove(record.Key))
                    return SecStatusCode.ItemNotFound;
                Save(items);
                return SecStatusCode.Success;
            }
        }
    }
}
