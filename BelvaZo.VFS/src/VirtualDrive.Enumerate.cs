using System;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using callback.CBFSConnect;

using BelvaZo.Core;

namespace BelvaZo.VFS {
    public partial class VirtualDrive {
        /// <summary>
        /// Answers one entry per call. The first call (or a restart) opens a listing of the folder
        /// and keeps it as the enumeration context, which OnCloseDirectoryEnumeration frees.
        /// </summary>
        protected virtual void OnEnumerateDirectory(object sender, CbfsEnumerateDirectoryEventArgs e) {
            this.RunImpersonatedIfRequired(() => {
                try {
                    // A restart drops the open listing and frees its handle, so the entries start
                    // over from a fresh one.
                    if (e.Restart && e.EnumerationContext != IntPtr.Zero) {
                        var previous = GCHandle.FromIntPtr(e.EnumerationContext);
                        (previous.Target as IEnumerationContext)?.Close();
                        previous.Free();
                        e.EnumerationContext = IntPtr.Zero;
                    }

                    if (e.EnumerationContext == IntPtr.Zero) {
                        IcyDirectoryInfo directoryInfo = this.Root.GetChildDirectoryInfo(e.DirectoryName, false);
                        // The handle stays allocated between calls, keeping the listing alive
                        // until a restart or OnCloseDirectoryEnumeration frees it.
                        e.EnumerationContext = (IntPtr)GCHandle.Alloc(directoryInfo.GetEnumerationContext());
                    }

                    var context = (IEnumerationContext)GCHandle.FromIntPtr(e.EnumerationContext).Target;
                    IcyFileSystemInfo info = context.FindNextEntry();
                    // Entries whose names fail the mask are skipped, ignoring case. A null or
                    // empty mask accepts every entry.
                    while (info != null && !string.IsNullOrEmpty(e.Mask) &&
                           !FileSystemName.MatchesSimpleExpression(e.Mask, info.Name, true)) {
                        info = context.FindNextEntry();
                    }

                    // A null entry means the listing is exhausted, which is reported as no file
                    // found.
                    e.FileFound = info != null;
                    if (e.FileFound) {
                        e.FileName       = info.Name;
                        e.Attributes     = (long)info.Attributes;
                        e.CreationTime   = info.CreationTime;
                        e.LastAccessTime = info.LastAccessTime;
                        e.LastWriteTime  = info.LastWriteTime;
                        if (!info.IsDirectory) {
                            e.Size           = info.Length;
                            e.AllocationSize = info.Length;
                        }
                    }
                }
                catch (Exception ex) {
                    e.ResultCode = ParseNativeError(ex);
                }
            });
        }

        protected virtual void OnDeleteFile(object sender, CbfsDeleteFileEventArgs e) {
            if (this.IsReadOnly) {
                e.ResultCode = ERROR_ACCESS_DENIED;
                return;
            }

            this.RunImpersonatedIfRequired(() => {
                try {
                    IcyFileInfo fileInfo = this.Root.GetChildFileInfo(e.FileName);
                    // Directories are deleted through their directory info rather than the file
                    // info.
                    if (fileInfo.IsDirectory) {
                        this.Root.GetChildDirectoryInfo(e.FileName).Delete();
                    }
                    else {
                        fileInfo.Delete();
                    }
                }
                catch (Exception ex) {
                    e.ResultCode = ParseNativeError(ex);
                }
            });
        }
    }
}
