/*
 * Models an application entry for a UI. ApplicationProfileBase holds descriptive fields that raise
 * property-change notifications, creates its collections lazily on the UI dispatcher's thread,
 * builds an image brush from raw bytes, and expands environment variables in the title and
 * description under a shared lock. ApplicationProfile adds operations on the whole entry: finding
 * and removing references across its executables, resetting identity, building a template, and
 * cloning. Clone copies the object, then copies the image bytes and each executable separately,
 * and has each executable call ReplaceReferences on every earlier executable in the list. Fields
 * marked NonSerialized are left out of serialization, and the derived ones are rebuilt lazily on
 * the next read.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace SharedLib.Applications
{
    [Serializable]
    public class ApplicationProfileBase : AddRemoveBase, IApplicationProfile, IHasVisualOptions
    {
        private bool haltOnError;

        private int category;
        private int publisher;
        private int developer;
        private int agerating;

        private String title, description, version, globalversion, identifier;
        
        /// <summary>
        /// The raw image bytes are not serialized, so a deserialized profile has no image until
        /// ImageData is set again.
        /// </summary>
        [NonSerialized]
        private byte[] imageData;
        /// <summary>
        /// Caches for EVTitle and EVDescription. They are not serialized, so the first read after
        /// deserialization recomputes them from Title and Description.
        /// </summary>
        [NonSerialized]
        private string evtitle;
        [NonSerialized]
        private string evdescription;
        
        private DateTime releasedate, adddate;
        private ItemVisualOptions visualOptions;
        /// <summary>
        /// Not serialized; the Similar getter recreates it empty on the next read.
        /// </summary>
        [NonSerialized]
        private ObservableCollection<ApplicationProfile> similar;
        private ObservableCollection<Executable> executables;
        private ObservableCollection<Link> links;
        [NonSerialized]
        private System.Windows.Media.ImageBrush imageSource;
        /// <summary>
        /// Empty means not yet assigned; the Guid getter replaces it with a fresh value on first
        /// read.
        /// </summary>
        private Guid guid = Guid.Empty;

        private String publisherName, devleoperName;
        
        /// <summary>
        /// Cached view, not serialized; HierarchicalView builds it on the first read.
        /// </summary>
        [NonSerialized]
        private System.Windows.Data.ListCollectionView hierarchicalView;

        /// <summary>
        /// Reading VisualOptions creates the options object before its container is set. Reading
        /// Executables creates the collection before the change handler is attached, so both are in
        /// place from construction.
        /// </summary>
        public ApplicationProfileBase()
        {
            VisualOptions.Container = this;

            this.Executables.CollectionChanged += OnItemCollectionChnaged;
        }

        /// <summary>
        /// Returns the field directly, without lazy creation; it is non-null once the constructor
        /// has run, because the constructor reads VisualOptions.
        /// </summary>
        IItemVisualOptions IHasVisualOptions.VisualOptions
        {
            get { return visualOptions; }
        }

        public bool HaltOnError
        {
            get
            {
                return haltOnError;
            }
            set
            {
                haltOnError = value;
                RaisePropertyChanged("HaltOnError");
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
                RaisePropertyChanged("Description");
            }
        }

        public byte[] ImageData
        {
            get { return imageData; }
            set
            {
                imageData = value;
                RaisePropertyChanged("ImageData");
                // Clearing the cached brush raises an ImageSource change, and the next ImageSource
                // read decodes the new bytes.
                ImageSource = null;
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
                RaisePropertyChanged("Version");
            }
        }

        public int Category
        {
            get
            {
                return category;
            }
            set
            {
                category = value;
                RaisePropertyChanged("Category");
                // CategoryName is announced as well, so bindings to it refresh together with
                // Category.
                RaisePropertyChanged("CategoryName");
            }
        }

        public int Developer
        {
            get
            {
                return developer;
            }
            set
            {
                developer = value;
                RaisePropertyChanged("Developer");
            }
        }

        public int Publisher
        {
            get
            {
                return publisher;
            }
            set
            {
                publisher = value;
                RaisePropertyChanged("Publisher");
            }
        }

        public int AgeRating
        {
            get
            {
                return agerating;
            }
            set
            {
                agerating = value;
                RaisePropertyChanged("AgeRating");
            }
        }

        public string GlobalVersion
        {
            get
            {
                return globalversion;
            }
            set
            {
                globalversion = value;
                RaisePropertyChanged("GlobalVersion");
            }
        }

        public DateTime ReleaseDate
        {
            get
            {
                return releasedate;
            }
            set
            {
                releasedate = value;
                RaisePropertyChanged("ReleaseDate");
            }
        }

        public DateTime AddDate
        {
            get { return adddate; }
            set
            {
                adddate = value;
                RaisePropertyChanged("AddDate");
            }
        }

        public ItemVisualOptions VisualOptions
        {
            get
            {
                if (visualOptions == null)
                {
                    visualOptions = new ItemVisualOptions();
                }
                return visualOptions;
            }
        }

        public string Identifier
        {
            get { return identifier; }
            set
            {
                identifier = value;
                RaisePropertyChanged("Identifier");
            }
        }

        public ObservableCollection<ApplicationProfile> Similar
        {
            get
            {
                if (similar == null)
                {
                    // The collection is created on the dispatcher's thread. If there is no
                    // dispatcher or the caller already has access, it is created inline; otherwise
                    // a synchronous Invoke creates it. Executables, Links and ImageSource use the
                    // same pattern.
                    MethodInvoker invoker = delegate ()
                    {
                        this.similar = new ObservableCollection<ApplicationProfile>();
                    };
                    if (UIDispatcher == null || UIDispatcher.CheckAccess())
                    {
                        invoker.Invoke();
                    }
                    else
                    {
                        UIDispatcher.Invoke(invoker);
                    }
                }
                return similar;
            }
        }

        public ObservableCollection<Executable> Executables
        {
            get
            {
                if (executables == null)
                {
                    MethodInvoker invoker = delegate ()
                    {
                        executables = new ObservableCollection<Executable>();
                    };
                    if (UIDispatcher == null || UIDispatcher.CheckAccess())
                    {
                        invoker.Invoke();
                    }
                    else
                    {
                        UIDispatcher.Invoke(invoker);
                    }
                }
                return executables;
            }
        }

        public ObservableCollection<Link> Links
        {
            get
            {
                if (links == null)
                {
                    MethodInvoker invoker = delegate ()
                    {
                        links = new ObservableCollection<Link>();
                    };
                    if (UIDispatcher == null || UIDispatcher.CheckAccess())
                    {
                        invoker.Invoke();
                    }
                    else
                    {
                        UIDispatcher.Invoke(invoker);
                    }
                }
                return links;
            }
        }

        public Guid Guid
        {
            get
            {
                // The generated value raises no change notification. For example, after Reset
                // assigns Guid.Empty, the next read yields a new Guid.
                if (guid == Guid.Empty)
                    guid = Guid.NewGuid();
                return guid;
            }
            set
            {
                guid = value;
                RaisePropertyChanged("Guid");
            }
        }

        public AgeRatingType AgeRatingType
        {
            get
            {
                // The sign and range of AgeRating pick the scheme: 0 gives None, any positive
                // value FSK, -1 to -20 USK, -21 to -40 PEGI, and anything below -40 None. For
                // example, -30 fails the USK check, then passes -30 < 20 and -30 >= -40, so it is
                // PEGI.
                if (AgeRating == 0)
                    return AgeRatingType.None;
                if (AgeRating > 0)
                    return AgeRatingType.FSK;
                if (AgeRating < 0 & AgeRating >= -20)
                    return AgeRatingType.USK;
                if (AgeRating < 20 & AgeRating >= -40)
                    return AgeRatingType.PEGI;
                return AgeRatingType.None;

            }
        }

        public System.Windows.Data.ListCollectionView HierarchicalView
        {
            get
            {
                if (hierarchicalView == null)
                {
                    // The view lists a single element, the Executables collection itself, not the
                    // individual executables; it is built once and cached.
                    ObservableCollection<Object> collections = new ObservableCollection<Object>();

                    collections.Add(this.Executables);

                    hierarchicalView = new System.Windows.Data.ListCollectionView(collections);
                }
                return hierarchicalView;
            }
        }

        /// <summary>
        /// Always "Unknown", whatever Category holds.
        /// </summary>
        public string CategoryName { get { return "Unknown"; } }
        public string PublisherName
        {
            // Falls back to "Unknown" when unset; neither name setter raises a change
            // notification.
            get { return publisherName ?? "Unknown"; }
            set { publisherName = value; }
        }

        public string DeveloperName
        {
            get { return devleoperName ?? "Unknown"; }
            set { devleoperName = value; }
        }

        public System.Windows.Media.ImageBrush ImageSource
        {
            get
            {
                // Decodes only when no brush is cached and bytes exist; with null ImageData the
                // result is null. A BitmapImage is initialised from a MemoryStream over the bytes
                // and wrapped in an ImageBrush, on the dispatcher's thread like the collections.
                if (imageSource == null && ImageData != null)
                {
                    MethodInvoker invoker = delegate ()
                    {
                        System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(ImageData);
                        System.Windows.Media.Imaging.BitmapImage imageSoyurce = new System.Windows.Media.Imaging.BitmapImage();
                        imageSoyurce.BeginInit();
                        imageSoyurce.StreamSource = memoryStream;
                        imageSoyurce.EndInit();
                        imageSource = new System.Windows.Media.ImageBrush(imageSoyurce);
                    };
                    if (UIDispatcher == null || UIDispatcher.CheckAccess())
                    {
                        invoker.Invoke();
                    }
                    else
                    {
                        UIDispatcher.Invoke(invoker);
                    }
                }
                return imageSource;
            }
            protected set
            {
                imageSource = value;
                RaisePropertyChanged("ImageSource");
            }
        }

        public string EVTitle
        {
            get
            {
                // Expanded once and then cached: while the cache is non-blank, later Title changes
                // do not refresh it. A blank Title leaves the stored value, which may be null, as
                // the result.
                if (string.IsNullOrWhiteSpace(evtitle) && !string.IsNullOrWhiteSpace(Title))
                {

                    // The shared lock keeps SetVariables, the expansion and UnsetVariables
                    // together as one step, because ExpandEnvironmentVariables reads the
                    // process-wide environment that every thread shares.
                    lock (SharedFunctions.ENVIRONMENT_LOCK)
                    {
                        SharedFunctions.SetVariables(this);
                        evtitle = Environment.ExpandEnvironmentVariables(Title);
                        SharedFunctions.UnsetVariables(this);
                    }
                }
                return evtitle;
            }
        }

        public string EVDescription
        {
            get
            {
                // Same caching and locking as EVTitle, applied to Description.
                if (string.IsNullOrWhiteSpace(evdescription) && !string.IsNullOrWhiteSpace(Description))
                {

                    lock (SharedFunctions.ENVIRONMENT_LOCK)
                    {
                        SharedFunctions.SetVariables(this);
                        evdescription = Environment.ExpandEnvironmentVariables(Description);
                        SharedFunctions.UnsetVariables(this);
                    }
                }
                return evdescription;
            }
        }

        /// <summary>
        /// Reports children even when Executables is empty.
        /// </summary>
        public override bool HasChildren { get { return true; } }

        public override string ToString()
        {
            return string.Format("Title {0}", Title);
        }
    }

    [Serializable]
    public class ApplicationProfile : ApplicationProfileBase
    {
        public ApplicationProfile()
        {

        }

        /// <summary>
        /// IsVirtual is set after the base constructor has already created the visual options and
        /// the executables collection.
        /// </summary>
        public ApplicationProfile(bool isVirtual)
        {
            IsVirtual = isVirtual;
        }

        /// <summary>
        /// True when any executable reports a copy of the item; a null item throws through
        /// FindReferenceCopy.
        /// </summary>
        public bool IsItemAssigned<T>(T item) where T : ItemBase
        {
            return FindReferenceCopy(item) != null;
        }

        public T FindReferenceCopy<T>(T reference) where T : ItemBase
        {
            T ret = null;
            if (reference == null)
            {
                throw new ArgumentNullException("Reference", "Reference Item cannot be null.");
            }
            // Executables are asked in list order while the collection is locked, and the first
            // non-null copy wins; with no executables the result is null.
            lock (Executables)
            {
                foreach (var item in Executables)
                {
                    ret = item.FindReferenceCopy(reference);
                    if (ret != null)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        public void RemoveReference<T>(T reference) where T : ItemBase
        {
            if (reference == null)
            {
                throw new ArgumentNullException("Reference", "Reference Item cannot be null.");
            }
            // Every executable is asked to remove the reference; the loop does not stop after the
            // first one that held it.
            lock (Executables)
            {
                foreach (var item in Executables)
                {
                    item.RemoveReference(reference);
                }
            }
        }

        /// <summary>
        /// Gives the profile a new identity: ID 0, a new random Identifier, and Guid.Empty, which
        /// the Guid getter turns into a fresh value on the next read. Each executable is reset,
        /// each link's ID is zeroed, and all of them get this profile as their container.
        /// </summary>
        public void Reset()
        {
            ID = 0;
            Identifier = RandomGenerator.RandomString(5, 65, 90);
            Guid = Guid.Empty;
            foreach (var item in Executables)
            {
                item.Reset();
                item.Container = this;
            }
            foreach (var item in Links)
            {
                item.ID = 0;
                item.Container = this;
            }

        }

        public ApplicationProfile Clone()
        {
            return Clone(this);
        }

        /// <summary>
        /// Builds an initialized profile stamped with the current time for both dates, with a
        /// random Identifier and HaltOnError off.
        /// </summary>
        public static ApplicationProfile GetTemplate()
        {
            var ret = new ApplicationProfile
            {
                Title = "New application",
                AddDate = DateTime.Now,
                ReleaseDate = DateTime.Now,
                IsInitialized = true,
                Identifier = RandomGenerator.RandomString(5, 65, 90),
                HaltOnError = false,

            };
            return ret;
        }

        /// <summary>
        /// A null profile throws NullReferenceException rather than ArgumentNullException.
        /// </summary>
        public static ApplicationProfile Clone(ApplicationProfile profile)
        {
            if (profile != null)
            {
                // ObjectCopier makes the main copy; ImageData is NonSerialized, so it is copied
                // separately below.
                ApplicationProfile ret = CoreLib.ObjectCopier.Clone(profile);
                if (profile.ImageData != null)
                {
                    ret.ImageData = CoreLib.ObjectCopier.Clone(profile.ImageData);
                }
                // The copied executables are discarded and replaced by each source executable's
                // own Clone, in the same order.
                ret.Executables.Clear();
                foreach (var executable in profile.Executables)
                {
                    ret.Executables.Add(executable.Clone());
                }
                
                // Each executable calls ReplaceReferences with every earlier executable, nearest
                // first. With three executables A, B, C: A gets no calls, B gets A, and C gets B
                // and then A. Iterating a ToArray snapshot keeps the loop separate from the live
                // collection.
                foreach (var executable in ret.Executables.ToArray())
                {
                    int indexOf = ret.Executables.IndexOf(executable);
                    if (indexOf > 0)
                    {
                        for (int ic = indexOf; ic > 0; ic--)
                        {
                            Executable exec = ret.Executables[ic - 1];
                            executable.ReplaceReferences(exec);
                        }
                    }
                }
                return ret;
            }
            else
            {
                throw new NullReferenceException("Application profile cannot be null.");
            }
        }
    }
}
