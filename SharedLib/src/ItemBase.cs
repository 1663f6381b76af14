namespace SharedLib
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Base of the data items that carry a database ID.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class ItemBase : PropertyChangedNotificator
    {
        private int id;

        [DataMember]
        public int ID
        {
            get { return id; }
            set
            {
                id = value;
                RaisePropertyChanged("ID");
            }
        }
    }

    /// <summary>
    /// Base of the data objects sent to hosts that carry an entity Id.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class ItemObject : PropertyChangedNotificator
    {
        [DataMember]
        public int Id { get; set; }
    }
}
