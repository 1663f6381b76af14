/*
 * A serializable item naming a CD image path and owning mount options whose container is kept
 * pointing back to it; CDImage adds only a template factory.
 */
using System;

namespace SharedLib.Applications {

    [Serializable]
    public class CDImageBase : ItemBase
    {
        private MountOptions mountOptions;
        private string mCdImagePath;

        public CDImageBase()
        {
            this.MountOptions.Container = this;
        }

        public MountOptions MountOptions
        {
            get
            {
                if (mountOptions == null)
                {
                    mountOptions = new MountOptions();
                }
                return mountOptions;
            }
            set
            {
                // Assigning null still leaves valid options, because the getter on the next line
                // creates a fresh MountOptions and gives it this item as container.
                mountOptions = value;
                this.MountOptions.Container = this;
                RaisePropertyChanged("MountOptions");
            }
        }

        public string CDImagePath
        {
            get { return mCdImagePath; }
            set
            {
                mCdImagePath = value;
                RaisePropertyChanged("CDImagePath");
            }
        }
    }

    [Serializable]
    public class CDImage : CDImageBase, ICDImage
    {
        public static CDImage GetTemplate()
        {
            return new CDImage();
        }
    }
}
