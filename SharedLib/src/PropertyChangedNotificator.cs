namespace SharedLib
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Base of the observable settings and data classes: raises PropertyChanged for a property name.
    /// </summary>
    [Serializable]
    public abstract class PropertyChangedNotificator : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected PropertyChangedNotificator()
        {
        }

        /// <summary>
        /// Raises PropertyChanged; without a name the calling member's name is used.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
