/*
 * Icon record delivered through INotificationCB.Notify; both strings marshal as null-terminated
 * UTF-16 pointers, and the other fields as handles and identifiers.
 */
using System;
using System.Runtime.InteropServices;

namespace Gizmo.Shell
{
   public struct TrayNotifyIcon
   {
      [MarshalAs(UnmanagedType.LPWStr)]
      public string pszExeName;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string pszTip;
      public IntPtr hIcon;
      public IntPtr hWnd;
      public TrayNotifyIconPreference kPreference;
      public uint uID;
      public Guid guidItem;
   }
}
