/*
 * Holds a username and password for file-server access, with each assignment raising
 * PropertyChanged. Neither field is marked NonSerialized, so both are written during binary
 * serialization.
 */
using SharedLib;
using System;

namespace SharedLib.Configuration
{
    [Serializable]
    public class FileServerSettings : PropertyChangedNotificator
    {
        private string mstrUsername;
        private string mstrPassword;

        public string Username
        {
            get { return mstrUsername; }
            set 
            {
                mstrUsername = value;
                RaisePropertyChanged("Username");
            }
        }

        public string Password
        {
            get { return mstrPassword; }
            set
            {
                mstrPassword = value;
                RaisePropertyChanged("Password");
            }
        }
    }
}
