namespace SharedLib
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Observable base whose setters go through SetProperty.
    /// </summary>
    [Serializable]
    public abstract class PropertyChangedBase : PropertyChangedNotificator
    {
        /// <summary>
        /// Stores the value and raises PropertyChanged when it differs from the current one.
        /// </summary>
        /// <returns>True when the value changed.</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
