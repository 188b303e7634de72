/*
 * Adds automatic saving to JSON settings. Each property change restarts a two-second one-shot
 * timer, and when it fires, Save writes the whole object to the settings file under the shared
 * lock, so a burst of changes produces one write.
 */
using Newtonsoft.Json;
using SmartAssembly.Attributes;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace CyveRel.Core
{
    [DoNotObfuscateType]
    [DoNotPruneType]
    public abstract class SerializedSettingsBase<T> : JsonSettingsBase<T> where T : SerializedSettingsBase<T>
    {
        private Timer _saveTimer;
        private System.DateTime _lastWriteTime;

        public virtual void Save()
        {
            // Stops any pending timer, so a manual Save is not followed by a redundant timed one.
            _saveTimer.Change(-1, -1);
            lock (SaveLock)
            {
                string filename = GetFileName();
                try
                {
                    File.WriteAllText(filename, JsonConvert.SerializeObject(this, GetSerializerSettings()));
                    _lastWriteTime = File.GetLastWriteTime(filename);
                }
                catch
                {
                    // One retry of the same write, for example when the file is briefly locked. A
                    // second failure is swallowed.
                    try
                    {
                        File.WriteAllText(filename, JsonConvert.SerializeObject(this, GetSerializerSettings()));
                        _lastWriteTime = File.GetLastWriteTime(filename);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public virtual void StartSaveTimer()
        {
            if (!IsReloading)
            {
                // Debounce: each change pushes the save back to two seconds after the latest one.
                // Changes made while reloading never schedule a save.
                _saveTimer.Change(2000, -1);
            }
        }

        protected override void Initialize()
        {
            // Created stopped and before the first Reload, so the timer exists by the time any
            // save is requested.
            _saveTimer = new Timer(OnSaveTimerElapsed, null, -1, -1);
            base.Initialize();
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            StartSaveTimer();
        }

        /// <summary>
        /// Timer callbacks run on a thread-pool thread, which is why Save takes SaveLock.
        /// </summary>
        private void OnSaveTimerElapsed(object state) => Save();
    }
}
