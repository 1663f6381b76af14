namespace SharedLib
{
    using System;

    public interface IItemVisualOptions
    {
        object Container { get; set; }
    }

    public interface IHasVisualOptions
    {
        IItemVisualOptions VisualOptions { get; }
    }

    /// <summary>
    /// Display options of a catalogue item; Container is the item they belong to.
    /// </summary>
    [Serializable]
    public class ItemVisualOptions : PropertyChangedNotificator, IItemVisualOptions
    {
        [NonSerialized]
        private object container;

        public object Container
        {
            get { return container; }
            set { container = value; }
        }
    }
}
