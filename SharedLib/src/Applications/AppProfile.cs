/*
 * A serializable item holding a name and a set of integer profile numbers; only a change to the
 * name raises a property-change notification.
 */
using System.Collections.Generic;

namespace SharedLib.Applications {
    [System.Serializable]
    public class AppProfile : ItemObject, IAppProfile
    {
        private HashSet<int> profiles;
        private string name;

        public AppProfile()
        {
    
        }

        public HashSet<int> Profiles{
            get
            {
                // Created on first read, so callers never get null, even after null was assigned.
                if (profiles == null)
                {
                    profiles = new HashSet<int>();
                }
                return profiles;
            }
            set
            {
                profiles = value;
            }
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                this.name = value;
                RaisePropertyChanged("Name");
            }
        }
    }
}
