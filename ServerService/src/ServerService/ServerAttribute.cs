/*
 * Attribute for any target that records whether a PIN is required and which user information types
 * are required.
 */
using SharedLib;
using System;
using System.Linq;

namespace ServerService
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ServerAttribute : Attribute
    {
        public bool IsPinRequired { get; }
        public UserInfoTypes RequiredUserInfo { get; }

        public ServerAttribute(bool IsPinRequired, UserInfoTypes RequiredUserInfo)
        {
            this.IsPinRequired = IsPinRequired;
            this.RequiredUserInfo = RequiredUserInfo;
        }
    }
}
