/*
 * COM interface declarations for the shell tray notification service. ITrayNotifyWin8 registers an
 * INotificationCB callback under a returned cookie, sets per-icon display preferences and toggles
 * auto-tray, and the callback receives an event code with icon data.
 */
using System;
using System.Runtime.InteropServices;

namespace Gizmo.Shell
{
   [ComImport]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   [Guid("D782CCBA-AFB0-43F1-94DB-FDA3779EACCB")]
   public interface INotificationCB
   {
      [PreserveSig]
      void Notify([In] UInt64 nEvent, [In] ref TrayNotifyIcon i);
   }

   [ComImport]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   [Guid("D133CE13-3537-48BA-93A7-AFCD5D2053B4")]
   public interface ITrayNotifyWin8
   {
      int RegisterCallback([MarshalAs(UnmanagedType.Interface)] INotificationCB callback, ref ulong cookie);
      int UnregisterCallback(ulong cookie);
      int SetPreference([In] ref TrayNotifyIconComMarshallable trayNotifyIconComMarshallable);
      int EnableAutoTray(bool enable);
      int DoAction(bool show);
   }
}
