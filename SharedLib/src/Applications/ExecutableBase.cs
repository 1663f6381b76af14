/*
 * Holds the launch settings of one executable: path, name, working directory, arguments, run mode
 * and child-process flags, each raising a property-change notification when set. It also owns
 * lazily created collections of CD images, tasks, personal user files, deployment profiles and
 * license profiles. Each collection is created on the UI dispatcher's thread when a dispatcher is
 * present. A cached ListCollectionView over four of the collections serves hierarchical display,
 * and WindowStyle translates RunMode into the System.Diagnostics process window style.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Windows.Threading;
using SharedLib.Tasks;

namespace SharedLib.Applications
{
    /// <summary>
    /// Contains all virtulization options and executable virtual application profile data.
    /// </summary>
    [Serializable]
    public class ExecutableBase : ItemBaseWithDispatcher, IHasVisualOptions
    {
        private ApplicationModes modes;

        private string executablePath, executableName, workingDirectory, arguments;

        private bool multiRun, monitorChildren, killChildren, autoLaunch;

        private RunMode runMode;
        private DeploymentProfile defaultDeploymentProfile;
        /// <summary>
        /// Created on first read of VisualOptions; the constructor forces that read.
        /// </summary>
        private ItemVisualOptions visualOptions;

        private ObservableCollection<CDImage> virtualImages;
        private ObservableCollection<Tasks.Task> tasks;
        private ObservableCollection<PersonalUserFile> personalUserFiles;
        private ObservableCollection<DeploymentProfile> deploymentProfiles;
        private ObservableCollection<LicenseProfile> licenseProfiles;
        private LicenseReservationType reservationType;

        /// <summary>
        /// Marked optional for serialization, so serialized data that lacks this field still loads
        /// and leaves it false.
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        private bool shellExecute;

        /// <summary>
        /// Not serialized; after deserialization Options holds the enum's default value.
        /// </summary>
        [NonSerialized]
        private ExecutableOptionType options;

        /// <summary>
        /// Cached view, not serialized; HierarchicalView builds it on the first read.
        /// </summary>
        [NonSerialized]
        private System.Windows.Data.ListCollectionView hierarchicalView;
 
        /// <summary>
        /// Reading VisualOptions creates the options object and sets this executable as its
        /// container; the explicit interface property relies on that.
        /// </summary>
        public ExecutableBase()
        {
            VisualOptions.Container = this;
        }

        public DeploymentProfile DefaultDeploymentProfile
        {
            get
            {
                return defaultDeploymentProfile;
            }
            set
            {
                defaultDeploymentProfile = value;
                RaisePropertyChanged("DefaultDeploymentProfile");
            }
        }

        public ApplicationModes Modes
        {
            get
            {
                return modes;
            }
            set
            {
                modes = value;
                RaisePropertyChanged("Modes");
            }
        }

        public string ExecutablePath
        {
            get
            {
                return executablePath;
            }
            set
            {
                executablePath = value;
                RaisePropertyChanged("ExecutablePath");
            }
        }

        public string ExecutableName
        {
            get
            {
                return executableName;
            }
            set
            {
                executableName = value;
                RaisePropertyChanged("ExecutableName");
            }
        }

        public string WorkingDirectory
        {
            get
            {
                return workingDirectory;
            }
            set
            {
                // Guarantees a trailing directory separator: on Windows "C:\Apps" is stored as
                // "C:\Apps\". A value already ending in the separator, or a null or empty value,
                // is stored unchanged.
                if (!string.IsNullOrEmpty(value) && value[value.Length - 1] != Path.DirectorySeparatorChar)
                {
                    value = value = value + Path.DirectorySeparatorChar;
                }
                workingDirectory = value;
                RaisePropertyChanged("WorkingDirectory");
            }
        }

        public string Arguments
        {
            get
            {
                return arguments;
            }
            set
            {
                arguments = value;
                RaisePropertyChanged("Arguments");
            }
        }

        public bool MultiRun
        {
            get { return multiRun; }
            set
            {
                multiRun = value;
                RaisePropertyChanged("MultiRun");
            }
        }

        public RunMode RunMode
        {
            get
            {
                return runMode;
            }
            set
            {
                runMode = value;
                RaisePropertyChanged("RunMode");
            }
        }

        public bool ShellExecute
        {
            get { return shellExecute; }
            set
            {
                shellExecute = value;
                RaisePropertyChanged("ShellExecute");
            }
        }

        /// <summary>
        /// Computed on each read; setting RunMode raises no WindowStyle change notification.
        /// </summary>
        public ProcessWindowStyle WindowStyle
        {
            get
            {
                // Each RunMode with a matching window style maps to it; any other value falls back
                // to Normal.
                switch (RunMode)
                {
                    case RunMode.Maximized:
                        return System.Diagnostics.ProcessWindowStyle.Maximized;
                    case RunMode.Minimized:
                        return System.Diagnostics.ProcessWindowStyle.Minimized;
                    case RunMode.Normal:
                        return System.Diagnostics.ProcessWindowStyle.Normal;
                    case RunMode.Hidden:
                        return System.Diagnostics.ProcessWindowStyle.Hidden;
                }
                return System.Diagnostics.ProcessWindowStyle.Normal;
            }
        }

        public bool MonitorChildren
        {
            get { return monitorChildren; }
            set
            {
                monitorChildren = value;
                RaisePropertyChanged("MonitorChildren");
            }
        }

        public bool KillChildren
        {
            get { return killChildren; }
            set
            {
                killChildren = value;
                RaisePropertyChanged("KillChildren");
            }
        }

        public bool AutoLaunch
        {
            get
            {
                return autoLaunch;
            }
            set
            {
                autoLaunch = value;
                RaisePropertyChanged("AutoLaunch");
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

        public ObservableCollection<CDImage> VirtualImages
        {
            get
            {
                if (virtualImages == null)
                {
                    // Created on the dispatcher's thread: inline when there is no dispatcher or
                    // the caller already has access, otherwise by a synchronous Invoke, so the
                    // caller gets the collection either way. Tasks and the other collections
                    // repeat this pattern.
                    MethodInvoker invoker = delegate ()
                    {
                        virtualImages = new ObservableCollection<CDImage>();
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
                return virtualImages;
            }
        }

        public ObservableCollection<Tasks.Task> Tasks
        {
            get
            {
                if (tasks == null)
                {
                    MethodInvoker invoker = delegate ()
                    {
                        tasks = new ObservableCollection<Tasks.Task>();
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
                return tasks;
            }
        }

        public ObservableCollection<PersonalUserFile> PersonalUserFiles
        {
            get
            {
                if (personalUserFiles == null)
                {
                    MethodInvoker invoker = delegate ()
                    {
                        personalUserFiles = new ObservableCollection<PersonalUserFile>();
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
                return personalUserFiles;
            }
            // The setter accepts null; the next read then creates a new empty collection. The same
            // holds for DeploymentProfiles and LicenseProfiles.
            set
            {
                personalUserFiles = value;
                RaisePropertyChanged("PersonalUserFiles");
            }
        }

        public ObservableCollection<DeploymentProfile> DeploymentProfiles
        {
            get
            {
                if (deploymentProfiles == null)
                {
                    MethodInvoker invoker = delegate ()
                    {
                        deploymentProfiles = new ObservableCollection<DeploymentProfile>();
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
                return deploymentProfiles;
            }
            set
            {
                deploymentProfiles = value;
                RaisePropertyChanged("DeploymentProfiles");
            }
        }

        public ObservableCollection<LicenseProfile> LicenseProfiles
        {
            get
            {
                if (licenseProfiles == null)
                {
                    MethodInvoker invoker = delegate ()
                    {
                        licenseProfiles = new ObservableCollection<LicenseProfile>();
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
                return licenseProfiles;
            }
            set
            {
                licenseProfiles = value;
                RaisePropertyChanged("LicenseProfiles");
            }
        }

        public LicenseReservationType ReservationType
        {
            get 
            {
                return reservationType;
            }
            set
            {
                reservationType = value;
                RaisePropertyChanged("ReservationType");
            }
        }

        public ExecutableOptionType Options
        {
            get 
            {
                return options;
            }
            set 
            {
                options = value;
                RaisePropertyChanged("Options");
            }
        }

        IItemVisualOptions IHasVisualOptions.VisualOptions
        {
            // Returns the field without lazy creation; the constructor has already created it.
            get { return visualOptions; }
        }

        public System.Windows.Data.ListCollectionView HierarchicalView
        {
            get
            {
                if (hierarchicalView == null)
                {
                    // The view's items are the four collections themselves, in this fixed order:
                    // personal user files, virtual images, deployment profiles, license profiles.
                    // Tasks is not included, and the view is built once and cached.
                    ObservableCollection<Object> collections = new ObservableCollection<Object>();

                    collections.Add(this.PersonalUserFiles);
                    collections.Add(this.VirtualImages);
                    collections.Add(this.DeploymentProfiles);
                    collections.Add(this.LicenseProfiles);

                    hierarchicalView = new System.Windows.Data.ListCollectionView(collections);
                }
                return hierarchicalView;
            }
        }
    }
}
