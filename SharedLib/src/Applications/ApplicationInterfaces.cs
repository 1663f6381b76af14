namespace SharedLib.Applications
{
    using System;

    /// <summary>
    /// An application group profile sent to hosts.
    /// </summary>
    public interface IAppProfile
    {
    }

    /// <summary>
    /// A CD image an executable mounts.
    /// </summary>
    public interface ICDImage
    {
    }

    /// <summary>
    /// Mount settings of a CD image.
    /// </summary>
    [Serializable]
    public class MountOptions : PropertyChangedNotificator
    {
        [NonSerialized]
        private CDImageBase container;

        public CDImageBase Container
        {
            get { return container; }
            set { container = value; }
        }
    }
}
