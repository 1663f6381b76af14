/*
 * Provides a base for a mountable virtual drive that can run its work under other Windows
 * credentials. When UseCredentials is set, the ImpersonatedIdentity getter logs on with Username
 * and Password the first time it is read and caches the result. The RunImpersonatedIfRequired
 * helpers then run a delegate under that token, or run it directly otherwise. Subclasses supply
 * Mount and Unmount(bool), and GetFileAccessFlags turns IsReadOnly into access rights.
 */
using System;
using IO = System.IO;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Security.Principal;

using Win32API.Headers.Winbase.Defenitions;
using Win32API.Modules;

using Microsoft.Win32.SafeHandles;

using BelvaZo.Core;

namespace BelvaZo.VFS {
    public abstract class VirtualDriveBase : IcyMapping {
        #region Access right constants
        private const int STANDARD_RIGHTS_ALL = 0x001F0000;
        private const int READ_CONTROL = 0x00020000;
        private const int FILE_READ_ATTRIBUTES = 0x00000080;
        #endregion

        #region Private fields
        /// <summary>
        /// Cached once built and never rebuilt, so changing Username or Password after first use
        /// has no effect.
        /// </summary>
        private WindowsIdentity identity = null;
        #endregion

        #region Impersonation fields
        public bool UseCredentials { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool IsReadOnly { get; set; }
        #endregion

        #region Public readonly properties
        public bool IsMounted { get; protected set; }
        #endregion

        #region Impersonation properties
        protected WindowsIdentity ImpersonatedIdentity {
            get {
                if (UseCredentials && identity == null) {
                    // Attempt to create the new identity
                    IntPtr hToken = IntPtr.Zero;

                    // LOGON32_LOGON_NEW_CREDENTIALS with an empty domain makes Windows use these
                    // credentials only for outbound network access. On failure, the Win32 error is
                    // kept in the inner exception.
                    bool ok = AdvApi32.LogonUser(Username, string.Empty, Password,
                                                 LOGON_TYPE.LOGON32_LOGON_NEW_CREDENTIALS,
                                                 LOGON_PROVIDER.LOGON32_PROVIDER_WINNT50,
                                                 out hToken);

                    if (!ok) {
                        throw new Exception("Could not create specified identity.",
                                            new Win32Exception());
                    }

                    identity = new WindowsIdentity(hToken);
                }

                return identity;
            }
        }

        private SafeAccessTokenHandle AccessToken {
            get {
                // The zero-handle fallback is only reached when UseCredentials is false, and the
                // helpers never read this property in that case.
                return ImpersonatedIdentity?.AccessToken ?? new SafeAccessTokenHandle(IntPtr.Zero);
            }
        }
        #endregion

        #region Impersonation helpers

        protected virtual T RunImpersonatedIfRequired<T>(Func<T> func) {
            if (UseCredentials) {
                return WindowsIdentity.RunImpersonated(AccessToken, func);
            }
            else {
                return func();
            }
        }

        protected virtual void RunImpersonatedIfRequired(Action action) {
            if (UseCredentials) {
                WindowsIdentity.RunImpersonated(AccessToken, action);
            }
            else {
                action();
            }
        }
        #endregion

        #region Public virtual methods
        public abstract void Mount();

        /// <summary>
        /// Requests a normal, non-forced unmount.
        /// </summary>
        public virtual void Unmount() => Unmount(false);

        public abstract void Unmount(bool force);
        #endregion

        #region Protected methods

        /// <summary>
        /// Raw Win32 rights bits are cast into FileAccess. Read-only gives read plus READ_CONTROL
        /// and FILE_READ_ATTRIBUTES; otherwise it gives read, write and all standard rights.
        /// </summary>
        protected IO.FileAccess GetFileAccessFlags() {
            if (IsReadOnly) {
                return IO.FileAccess.Read | (IO.FileAccess)READ_CONTROL | (IO.FileAccess)FILE_READ_ATTRIBUTES;
            }
            else {
                return IO.FileAccess.Read | IO.FileAccess.Write | (IO.FileAccess)STANDARD_RIGHTS_ALL;
            }
        }
        #endregion
    }
}
