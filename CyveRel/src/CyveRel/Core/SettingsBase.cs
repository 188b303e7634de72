/*
 * Gives each settings type T a single Default instance, created and initialized the first time the
 * type's static members are used.
 */
using SmartAssembly.Attributes;
using System;
using System.ComponentModel;

namespace CyveRel.Core
{
    [DoNotObfuscateType]
    [DoNotPruneType]
    public abstract class SettingsBase<T> : BindableBase, INotifyPropertyChanged where T : SettingsBase<T>
    {
        public static T Default { get; }

        static SettingsBase()
        {
            // T needs a public parameterless constructor, and subclasses load their data through
            // the Initialize call that follows.
            Default = Activator.CreateInstance<T>();
            Default.Initialize();
        }

        protected virtual void Initialize() { }
    }
}
