/*
 * Loads settings of type T into the current instance from a per-type JSON file in the user data
 * folder. Reload holds a lock that is shared per T and sets IsReloading while populating, so
 * subclasses can tell load-time changes from user changes.
 */
using Newtonsoft.Json;
using SmartAssembly.Attributes;
using System.IO;

namespace CyveRel.Core
{
    [DoNotObfuscateType]
    [DoNotPruneType]
    public abstract class JsonSettingsBase<T> : SettingsBase<T> where T : JsonSettingsBase<T>
    {
        /// <summary>
        /// A static member of a generic class, shared by every instance of the same T and separate
        /// for each T.
        /// </summary>
        protected static object SaveLock { get; } = new object();
        private static string _fileName;
        protected static bool IsReloading { get; set; }

        public virtual void Reload()
        {
            lock (SaveLock)
            {
                IsReloading = true;
                try
                {
                    string filename = GetFileName();
                    // A missing file is read as an empty object, so the instance keeps its current
                    // values.
                    JsonConvert.PopulateObject(File.Exists(filename) ? File.ReadAllText(filename) : "{}", this, GetSerializerSettings());
                }
                catch
                {
                    // Unreadable or invalid JSON falls back to the empty-object populate, and any
                    // error there is swallowed.
                    try
                    {
                        JsonConvert.PopulateObject("{}", this, GetSerializerSettings());
                    }
                    catch
                    {
                    }
                }
                IsReloading = false;
            }
        }

        /// <summary>
        /// The path is computed once per T, for example MySettings.json for a type named
        /// MySettings.
        /// </summary>
        protected virtual string GetFileName() => _fileName ?? (_fileName = Path.Combine(AssemblyHelper.UserAppDataPath, $"{typeof(T).Name}.json"));

        protected virtual JsonSerializerSettings GetSerializerSettings() => Json.SerializerSettings;

        protected override void Initialize() => Reload();
    }
}
