/*
 * Carries one group's assignment: group and user-group ids, application and security profile ids,
 * and a personal-storage flag. The setters are protected, so values come from the five-argument
 * constructor, a subclass or a serializer. The parameterless constructor leaves zeros and false.
 * No change notifications are raised.
 */
using SharedLib;
using System;
using System.Runtime.Serialization;

namespace SharedLib.Configuration
{
    [DataContract]
    [Serializable]
    public class GroupConfiguration
    {
        /// <summary>
        /// computerGroup is stored in GroupId; the other arguments map to the properties in order.
        /// </summary>
        public GroupConfiguration(int computerGroup, int userGroupId, int appProfile, int secProfile, bool disableStorage)
        {
            this.GroupId = computerGroup;
            this.UserGroupId = userGroupId;
            this.AppProfile = appProfile;
            this.SecurityProfile = secProfile;
            this.PersonalStorageDisabled = disableStorage;
        }

        public GroupConfiguration()
        { 
        }

        [DataMember]
        public int AppProfile
        {
            get;
            protected set;
        }

        [DataMember]
        public int SecurityProfile
        {
            get;
            protected set;
        }

        [DataMember]
        public bool PersonalStorageDisabled 
        { 
            get; 
            protected set; 
        }

        [DataMember]
        public int GroupId
        {
            get;
            protected set;
        }

        [DataMember]
        public int UserGroupId
        {
            get;
            protected set;
        }
    }
}
