/*
 * Base for objects that raise change notifications for data binding; subclasses call
 * OnPropertyChanged from their setters, and the compiler fills in the calling member's name.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartAssembly.Attributes;

namespace CyveRel.Core
{
    [Serializable]
    [DoNotObfuscateType]
    [DoNotPruneType]
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>
        /// The backing field is excluded from serialization, so subscribers are not serialized with
        /// the object.
        /// </summary>
        [field: NonSerialized] public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Virtual so subclasses can intercept notifications; raises only when someone has
        /// subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }
    }
}
