namespace SharedLib
{
    using System;
    using System.Collections.Specialized;

    /// <summary>
    /// Item whose collections are created on the UI dispatcher when one is set.
    /// </summary>
    [Serializable]
    public abstract class ItemBaseWithDispatcher : ItemBase
    {
        [NonSerialized]
        private System.Windows.Threading.Dispatcher uiDispatcher;

        public System.Windows.Threading.Dispatcher UIDispatcher
        {
            get { return uiDispatcher; }
            set { uiDispatcher = value; }
        }
    }

    /// <summary>
    /// Catalogue item that holds child items.
    /// </summary>
    [Serializable]
    public abstract class AddRemoveBase : ItemBaseWithDispatcher
    {
        private bool isVirtual;
        private bool isInitialized;

        public bool IsVirtual
        {
            get { return isVirtual; }
            set
            {
                isVirtual = value;
                RaisePropertyChanged("IsVirtual");
            }
        }

        public bool IsInitialized
        {
            get { return isInitialized; }
            set
            {
                isInitialized = value;
                RaisePropertyChanged("IsInitialized");
            }
        }

        public virtual bool HasChildren { get { return false; } }

        /// <summary>
        /// A child collection changed: HasChildren may have changed with it.
        /// </summary>
        protected virtual void OnItemCollectionChnaged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("HasChildren");
        }
    }
}

namespace SharedLib.Applications
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// An executable of an application profile.
    /// </summary>
    [Serializable]
    public class Executable : ExecutableBase
    {
        [NonSerialized]
        private ApplicationProfile container;

        public ApplicationProfile Container
        {
            get { return container; }
            set { container = value; }
        }

        /// <summary>
        /// The item of the executable with the reference's type and ID, or null.
        /// </summary>
        public T FindReferenceCopy<T>(T reference) where T : ItemBase
        {
            return VirtualImages.Cast<ItemBase>().Concat(PersonalUserFiles).Concat(DeploymentProfiles).Concat(LicenseProfiles)
                .OfType<T>().FirstOrDefault(item => item.ID == reference.ID);
        }

        /// <summary>
        /// Removes the items with the reference's type and ID.
        /// </summary>
        public void RemoveReference<T>(T reference) where T : ItemBase
        {
            Remove(VirtualImages, reference);
            Remove(PersonalUserFiles, reference);
            Remove(DeploymentProfiles, reference);
            Remove(LicenseProfiles, reference);
        }

        /// <summary>
        /// Makes items that equal (by type and ID) an item of the source executable refer to the
        /// source's instance, so clones share them as the original did.
        /// </summary>
        public void ReplaceReferences(Executable source)
        {
            Replace(VirtualImages, source);
            Replace(PersonalUserFiles, source);
            Replace(DeploymentProfiles, source);
            Replace(LicenseProfiles, source);
        }

        /// <summary>
        /// Marks the executable as not stored yet.
        /// </summary>
        public void Reset()
        {
            ID = 0;
        }

        public Executable Clone()
        {
            return CoreLib.ObjectCopier.Clone(this);
        }

        private static void Remove<TItem, T>(ObservableCollection<TItem> items, T reference) where TItem : ItemBase where T : ItemBase
        {
            foreach (var item in items.OfType<T>().Where(item => item.ID == reference.ID).Cast<TItem>().ToArray())
                items.Remove(item);
        }

        private static void Replace<TItem>(ObservableCollection<TItem> items, Executable source) where TItem : ItemBase
        {
            for (int i = 0; i < items.Count; i++)
            {
                var copy = source.FindReferenceCopy(items[i]);
                if (copy != null)
                    items[i] = copy;
            }
        }
    }

    /// <summary>
    /// A link of an application profile.
    /// </summary>
    [Serializable]
    public class Link : ItemBase
    {
        [NonSerialized]
        private ApplicationProfile container;

        public ApplicationProfile Container
        {
            get { return container; }
            set { container = value; }
        }
    }
}
