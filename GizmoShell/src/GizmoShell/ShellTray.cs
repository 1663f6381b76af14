/*
 * Stands in for the Windows taskbar window. Install registers five window classes that share one
 * window procedure, creates the tray window with its notify, rebar, task switch and clock
 * children, and registers for shell hook messages. Tray requests arrive as WM_COPYDATA, and
 * Shell_TrayWnd_WndProc routes them by dwData to handlers that parse the payload into ICONDATA and
 * then add, modify, remove or re-version entries in TrayIcons. Changes to the icon and process
 * lists happen under opLock, and adds, removes and updates raise public events whose subscribers
 * run on thread pool tasks. Icons are dropped when their owning process exits, destroying the tray
 * window clears all icons, and Uninstall removes the windows before unregistering their classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using CoreLib.Tools;
using Gizmo.Shell;

using Win32API.Headers;
using Win32API.Headers.ShellApi.Structures;
using Win32API.Headers.Shell32.Enumerations;
using static Win32API.Headers.WinUser.Enumerations;
using Win32API.Headers.WinUser.Structures;
using Win32API.Modules;
namespace GizmoShell
{
   public partial class ShellTray : WindowInfo
   {
      /// <summary>
      /// Each class name is used by RegisterClassEx, CreateWindowEx and UnregisterClass, so all
      /// three calls must see the same value; Shell_TrayWnd is the top-level taskbar class.
      /// </summary>
      private  string TRAY_WINDOW_CLASS_NAME = "Shell_TrayWnd";
      private  string TRAY_NOTIFY_WINDOW_CLASS_NAME = "TrayNotifyWnd";
      private  string TRAY_REBAR_WINDOW_CLASS_NAME = "ReBarWindow32";
      private  string TRAY_TASK_SWITCH_WINDOW_CLASS_NAME = "MSTaskSwWClass";
      private  string TRAY_CLOCK_WINDOW_CLASS_NAME = "TrayClockWClass";
      /// <summary>
      /// Registered icons, identified by the pair of icon uID and owner window handle; the list is
      /// changed only while opLock is held.
      /// </summary>
      private List<ShellNotifyIcon> trayIcons;
      private List<ShellAppBar> appBars;
      /// <summary>
      /// Processes whose Exited event is hooked, so that their icons can be dropped when they end.
      /// </summary>
      private List<Process> processList;
      /// <summary>
      /// Keeps the window procedure delegate reachable while the registered classes point at it.
      /// The garbage collector cannot see the native function pointer, so a collected delegate
      /// would crash the next message.
      /// </summary>
      private WndProc trayWndProcDelegate;
      /// <summary>
      /// Stays false until the window procedure sees WM.CreateProc, and until then every message
      /// goes straight to DefWindowProc; Uninstall resets it.
      /// </summary>
      private bool windowCreated;
      /// <summary>
      /// Guards the icon and process lists. Monitor locks are reentrant, so the nested calls
      /// between the Internal* methods on one thread do not deadlock.
      /// </summary>
      private object opLock = new object();
      /// <summary>
      /// Raised through Task.Run once per subscriber, so handlers run on thread pool threads and
      /// may run after the triggering message has been answered.
      /// </summary>
      public event ShellNotifyIconEventDelegate ShellNotifyIconAdded;
      public event ShellNotifyIconEventDelegate ShellNotifyIconRemoved;
      public event ShellNotifyIconEventDelegate ShellNotifyIconUpdated;
      public event ShellNotifyIconEventDelegate ShellNotifyIconVersionSet;
      /// <summary>
      /// Unlike the icon events, RaiseTrayWindowMessage invokes this synchronously on the calling
      /// thread.
      /// </summary>
      public event WindowMessageDlegeate TaryWindowMessage;

      private List<ShellNotifyIcon> TrayIcons
      {
         get
         {
            // Lazy initialize for performance
            if (trayIcons == null)
            {
               lock (opLock)
               {
                  // Tested again inside the lock because another thread may have created the list
                  // between the unlocked test and acquiring opLock.
                  if (trayIcons == null)
                  {
                     trayIcons = new List<ShellNotifyIcon>();
                  }
               }
            }
            return trayIcons;
         }
      }

      /// <summary>
      /// Uses the same double-checked creation as TrayIcons.
      /// </summary>
      private List<Process> Processes
      {
         get
         {
            // Lazy initialize for performance
            if (processList == null)
            {
               lock (opLock)
               {
                  if (processList == null)
                  {
                     processList = new List<Process>();
                  }
               }
            }
            return processList;
         }
      }

      private List<ShellAppBar> AppBars
      {
         get
         {
            // Lazy initialize for performance
            if (appBars == null)
            {
               lock (opLock)
               {
                  if (appBars == null)
                  {
                     appBars = new List<ShellAppBar>();
                  }
               }
            }
            return appBars;
         }
      }

      /// <summary>
      ///    Notification Area Window Handle (Right hand side of the task bar)
      /// </summary>
      public nint NotifyWindowHandle { get;  protected set; }

      /// <summary>
      ///    Re Bar Wnd Handle (Housing the Start and task switch buttons
      /// </summary>
      public nint RebarWindowHandle { get; protected set; }

      /// <summary>
      ///    Task switch window handle (The container housing all the buttons
      /// </summary>
      public nint TaskSwitchWindowHandle { get; protected set; }

      /// <summary>
      ///    Clock window handle. Cotained by the notification area
      /// </summary>
      public nint ClockWindowHandle { get; protected set; }

      /// <summary>
      /// Each access wraps the current handle in a new WindowInfo; before Install runs, these
      /// handles are zero.
      /// </summary>
      public WindowInfo TrayNotifyWindow => new WindowInfo(NotifyWindowHandle);
      public WindowInfo ReBarWindow => new WindowInfo(RebarWindowHandle);
      public WindowInfo TaskSwicthWindow => new WindowInfo(TaskSwitchWindowHandle);
      public WindowInfo ClockWindow => new WindowInfo(ClockWindowHandle);

      /// <summary>
      ///    Adds And Enables the native tray window on Windows initialization
      /// </summary>
      public void Install()
      {
         // All five classes are registered from one WNDCLASSEX with only the name changed, so
         // every window created below shares Shell_TrayWnd_WndProc.
         WNDCLASSEX trayClassParams = GetTrayWndClassParams();
         if (User32.RegisterClassEx(trayClassParams) == 0)
         {
            // Win32Exception built without arguments takes the last Win32 error, so the code of
            // the failing call is reported.
            throw new Win32Exception();
         }
         trayClassParams.lpszClassName = TRAY_NOTIFY_WINDOW_CLASS_NAME;
         if (User32.RegisterClassEx(trayClassParams) == 0)
         {
            throw new Win32Exception();
         }
         trayClassParams.lpszClassName = TRAY_TASK_SWITCH_WINDOW_CLASS_NAME;
         if (User32.RegisterClassEx(trayClassParams) == 0)
         {
            throw new Win32Exception();
         }
         trayClassParams.lpszClassName = TRAY_REBAR_WINDOW_CLASS_NAME;
         if (User32.RegisterClassEx(trayClassParams) == 0)
         {
            throw new Win32Exception();
         }
         trayClassParams.lpszClassName = TRAY_CLOCK_WINDOW_CLASS_NAME;
         if (User32.RegisterClassEx(trayClassParams) == 0)
         {
            throw new Win32Exception();
         }

         // Creation order matters. The tray window must exist before the notify and rebar windows
         // it parents, the rebar window before the task switch window, and the notify window
         // before the clock. The first message of this call sets windowCreated.
         Handle = User32.CreateWindowEx(0x80, TRAY_WINDOW_CLASS_NAME, null, 0x80000000, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, Shell.ModuleHandle, IntPtr.Zero);
         if (Handle == IntPtr.Zero)
        {
            throw new Win32Exception();
         }
         NotifyWindowHandle = User32.CreateWindowEx(0, TRAY_NOTIFY_WINDOW_CLASS_NAME, null, 0x40000000, 0, 0, 0, 0, Handle, IntPtr.Zero, Shell.ModuleHandle, IntPtr.Zero);
         if (NotifyWindowHandle == IntPtr.Zero)
         {
            throw new Win32Exception();
         }
         RebarWindowHandle = User32.CreateWindowEx(0, TRAY_REBAR_WINDOW_CLASS_NAME, null, 0x40000000, 0, 0, 0, 0, Handle, IntPtr.Zero, Shell.ModuleHandle, IntPtr.Zero);
         if (RebarWindowHandle == IntPtr.Zero)
         {
            throw new Win32Exception();
         }
         TaskSwitchWindowHandle = User32.CreateWindowEx(0, TRAY_TASK_SWITCH_WINDOW_CLASS_NAME, null, 0x40000000, 0, 0, 0, 0, RebarWindowHandle, IntPtr.Zero, Shell.ModuleHandle, IntPtr.Zero);
         if (TaskSwitchWindowHandle == IntPtr.Zero)
         {
            throw new Win32Exception();
         }
         ClockWindowHandle = User32.CreateWindowEx(0, TRAY_CLOCK_WINDOW_CLASS_NAME, null, 0x40000000, 0, 0, 0, 0, NotifyWindowHandle, IntPtr.Zero, Shell.ModuleHandle, IntPtr.Zero);
         if (ClockWindowHandle == IntPtr.Zero)
         {
            throw new Win32Exception();
         }

         // Registers the tray window for both shell hook and auto-hide hook messages; a zero
         // return throws the last error.
         if (Shell32.RegisterShellHook(Handle, RSH.ShellHook) == 0)
         {
            Shell.ThrowLastException();
         }
         if (Shell32.RegisterShellHook(Handle, RSH.AutoHideHook) == 0)
         {
            Shell.ThrowLastException();
         }
         // Tags the tray window with named properties; TaskBandHWND is set to the tray window's
         // own handle.
         User32.SetProp(Handle, "AllowConsentToStealFocus", (IntPtr)1);
         User32.SetProp(Handle, "TaskBandHWND", Handle);
      }

      /// <summary>
      ///    Removes and disables the native tray window on Windows shut down
      /// </summary>
      public void Uninstall()
      {
         // Close is tried first, and Destroy only if Close fails. A window that resists both
         // throws here, which leaves the later windows and all the classes in place.
         if (!TrayNotifyWindow.Close() && !TrayNotifyWindow.Destroy())
         {
            Shell.ThrowLastException();
         }
         if (!ReBarWindow.Close() && !ReBarWindow.Destroy())
         {
            Shell.ThrowLastException();
         }
         if (!ClockWindow.Close() && !ClockWindow.Destroy())
         {
            Shell.ThrowLastException();
         }
         if (!TaskSwicthWindow.Close() && !TaskSwicthWindow.Destroy())
         {
            Shell.ThrowLastException();
         }
         if (!Close() && !Destroy())
         {
            Shell.ThrowLastException();
         }
         // Classes are unregistered only after their windows are gone, because UnregisterClass
         // fails while a window of the class still exists.
         if (!User32.UnregisterClass(TRAY_WINDOW_CLASS_NAME, Shell.ModuleHandle))
         {
            Shell.ThrowLastException();
         }
         if (!User32.UnregisterClass(TRAY_NOTIFY_WINDOW_CLASS_NAME, Shell.ModuleHandle))
         {
            Shell.ThrowLastException();
         }
         if (!User32.UnregisterClass(TRAY_TASK_SWITCH_WINDOW_CLASS_NAME, Shell.ModuleHandle))
         {
            Shell.ThrowLastException();
         }
         if (!User32.UnregisterClass(TRAY_REBAR_WINDOW_CLASS_NAME, Shell.ModuleHandle))
         {
            Shell.ThrowLastException();
         }
         if (!User32.UnregisterClass(TRAY_CLOCK_WINDOW_CLASS_NAME, Shell.ModuleHandle))
         {
            Shell.ThrowLastException();
         }
         // Later messages go straight to DefWindowProc again.
         windowCreated = false;
      }

      /// <summary>
      ///    Get all the registered tray icons
      /// </summary>
      /// <returns></returns>
      public IEnumerable<IShellNotifyIcon> GetTrayIcons()
      {
         // Returns a copy taken under the lock, so callers can enumerate it while icons are added
         // or removed.
         lock (opLock)
         {
            return TrayIcons.ToArray();
         }
      }

      private WNDCLASSEX GetTrayWndClassParams()
      {
         // RegisterClassEx accepts the structure only when cbSize holds its size.
         WNDCLASSEX trayClassParams = new WNDCLASSEX
                                      {
                                         lpszClassName = TRAY_WINDOW_CLASS_NAME,
                                         cbSize = (uint)Marshal.SizeOf(typeof(WNDCLASSEX)),
                                      };
         // The delegate is stored in the field before assignment so that it outlives this method.
         trayWndProcDelegate = Shell_TrayWnd_WndProc;
         trayClassParams.lpfnWndProc = trayWndProcDelegate;
         trayClassParams.hInstance = Shell.ModuleHandle;
         trayClassParams.style = 0x8;
         trayClassParams.hIcon = IntPtr.Zero;
         trayClassParams.hIconSm = IntPtr.Zero;
         trayClassParams.hCursor = IntPtr.Zero;
         trayClassParams.hbrBackground = IntPtr.Zero;
         return trayClassParams;
      }

      /// <summary>
      /// Replies 1 when a new icon is stored. It replies 0 when the uID/hwnd pair is already
      /// present, when the icon is shared but has no icon handle, or when it is not valid. The
      /// value becomes the WM_COPYDATA result.
      /// </summary>
      private nint InternalAdd(ICONDATA iconData, IntPtr hwnd)
      {
         lock (opLock)
         {
            nint returnValue = IntPtr.Zero;
            if (!ContainsIcon(iconData.uID, hwnd))
            {
               ShellNotifyIcon nI = new ShellNotifyIcon(iconData);
               if (nI.IsShared && nI.HasIcon == false)
               {
                  return returnValue;
               }
               if (nI.IsValid)
               {
                  returnValue = (IntPtr)1;
                  // Process exit is hooked before the icon is listed and announced.
                  AttachProcessExit(nI.Process);
                  TrayIcons.Add(nI);
                  RaiseIconAdded(nI);

               }
            }
            return returnValue;
         }
      }

      /// <summary>
      /// Replies 1 whenever the uID/hwnd pair is known, whatever the refresh does, and 0 otherwise.
      /// </summary>
      private nint InternalModifyIcon(ICONDATA iconData, IntPtr hwnd)
      {
         lock (opLock)
         {
            IntPtr returnValue = IntPtr.Zero;
            if (ContainsIcon(iconData.uID, hwnd))
            {
               returnValue = (IntPtr)1;
               ShellNotifyIcon nI = GetIconSafe(iconData.uID, hwnd);
               // Validity before and after Refresh decides the outcome. An icon that stays valid
               // raises Updated, one that turns invalid is removed and raises Removed, and one
               // that turns valid goes through InternalAdd.
               var wasNotifyIconValid = nI.IsValid;
               nI.Refresh(iconData);
               if (nI.IsValid)
               {
                  if (wasNotifyIconValid == false)
                  {
                     InternalAdd(iconData, hwnd);
                  }
                  else
                  {
                     RaiseIconUpdated(nI);
                  }
               }
               else
               {
                  if (wasNotifyIconValid)
                  {
                     InternalRemoveIcon(iconData, hwnd);

                  }
               }
            }
            return returnValue;
         }
      }

      /// <summary>
      /// Looks the icon up by uID and owner window; replies 0 when no entry matches.
      /// </summary>
      private nint InternalRemoveIcon(ICONDATA iconData, IntPtr hwnd)
      {
         lock (opLock)
         {
            IntPtr returnValue = IntPtr.Zero;
            ShellNotifyIcon nI = GetIconSafe(iconData.uID, hwnd);
            if (nI != null)
            {
               return InternalRemoveIcon(nI);
            }
            return returnValue;
         }
      }

      /// <summary>
      /// Removes the entry and raises Removed; a null icon replies 0.
      /// </summary>
      private nint InternalRemoveIcon(ShellNotifyIcon icon)
      {
         lock (opLock)
         {
            IntPtr returnValue = IntPtr.Zero;
            if (icon != null)
            {
               TrayIcons.Remove(icon);
               RaiseIconRemoved(icon);
               returnValue = (IntPtr)1;
            }
            return returnValue;
         }
      }

      /// <summary>
      /// Always replies 1. A known icon gets its version updated and VersionSet raised, and an
      /// unknown one is passed to InternalAdd, whose result is discarded.
      /// </summary>
      private IntPtr InternalSetVersion(ICONDATA iconData, IntPtr hwnd)
      {
         lock (opLock)
         {
            uint id = iconData.uID;
            if (ContainsIcon(id, hwnd))
            {
               ShellNotifyIcon nI = GetIconSafe(id, hwnd);
               nI.SetVersion(iconData);
               RaiseIconVersionSet(nI);
            }
            else
            {
               InternalAdd(iconData, hwnd);
            }
            return (IntPtr)1;
         }
      }

      /// <summary>
      /// Matches on both icon Id and owner window while scanning a snapshot of the list.
      /// </summary>
      private bool ContainsIcon(uint id, IntPtr hwnd)
      {
         lock (opLock)
         {
            foreach (ShellNotifyIcon i in TrayIcons.ToArray())
            {
               if (i.Id == id)
               {
                  if (i.Hwnd.ToInt32() == hwnd.ToInt32())
                  {
                     return true;
                  }
               }
            }
         }
         return false;
      }

      private ShellNotifyIcon GetIcon(uint id, IntPtr hwnd)
      {
         lock (opLock)
         {
            foreach (ShellNotifyIcon i in TrayIcons.ToArray())
            {
               if (i.Id == id)
               {
                  if (i.Hwnd.ToInt32() == hwnd.ToInt32())
                  {
                     return i;
                  }
               }
            }
         }
         return null;
      }

      /// <summary>
      /// Returns null when no entry matches the pair.
      /// </summary>
      private ShellNotifyIcon GetIconSafe(uint id, IntPtr hwnd)
      {
         lock (opLock)
         {
            return ContainsIcon(id, hwnd) ? GetIcon(id, hwnd) : null;
         }
      }
      /// <summary>
      /// Reads an Int32 NIM action at byte 4 and the notify icon data starting at byte 8. A payload
      /// shorter than 8 bytes plus NID_BASE replies 0.
      /// </summary>
      private IntPtr HandleTrayMessage(COPYDATASTRUCT data)
      {
         if (!HasPayload(data, 8, Marshal.SizeOf(typeof(NID_BASE))))
         {
            return IntPtr.Zero;
         }
         NIM action = (NIM)Marshal.ReadInt32(new IntPtr(data.lpData.ToInt64() + 4));
         var iconData = new ICONDATA();
         NID_BASE nidBase = (NID_BASE)Marshal.PtrToStructure(new IntPtr(data.lpData.ToInt64() + 8), typeof(NID_BASE));

         // cbSize in the common header picks the layout, and the payload must be long enough for
         // that layout before it is read. Only NID_7W carries hBalloonIcon. If cbSize matches
         // neither layout, iconData keeps its default values, so the action runs with uID 0 and
         // hwnd 0.
         if (nidBase.cbSize == Marshal.SizeOf(typeof(NID_6W)) && HasPayload(data, 8, Marshal.SizeOf(typeof(NID_6W))))
         {
            NID_6W nID_6W = (NID_6W)Marshal.PtrToStructure(new IntPtr(data.lpData.ToInt64() + 8), typeof(NID_6W));
            iconData.cbSize = nID_6W.cbSize;
            iconData.dwInfoFlags = nID_6W.dwInfoFlags;
            iconData.dwState = nID_6W.dwState;
            iconData.dwStateMask = nID_6W.dwStateMask;
            iconData.guidItem = nID_6W.guidItem;
            iconData.hIcon = nID_6W.hIcon;
            iconData.hwnd = nID_6W.hwnd;
            iconData.szInfo = nID_6W.szInfo;
            iconData.szInfoTitle = nID_6W.szInfoTitle;
            iconData.szTip = nID_6W.szTip;
            iconData.uCallbackMessage = nID_6W.uCallbackMessage;
            iconData.uFlags = nID_6W.uFlags;
            iconData.uID = nID_6W.uID;
            iconData.uTimeoutOrVersion = nID_6W.uTimeoutOrVersion;
         }
         else if (nidBase.cbSize == Marshal.SizeOf(typeof(NID_7W)) && HasPayload(data, 8, Marshal.SizeOf(typeof(NID_7W))))
         {
            NID_7W nID_7W = (NID_7W)Marshal.PtrToStructure(new IntPtr(data.lpData.ToInt64() + 8), typeof(NID_7W));
            iconData.cbSize = nID_7W.cbSize;
            iconData.dwInfoFlags = nID_7W.dwInfoFlags;
            iconData.dwState = nID_7W.dwState;
            iconData.dwStateMask = nID_7W.dwStateMask;
            iconData.guidItem = nID_7W.guidItem;
            iconData.hBalloonIcon = nID_7W.hBalloonIcon;
            iconData.hIcon = nID_7W.hIcon;
            iconData.hwnd = nID_7W.hwnd;
            iconData.szInfo = nID_7W.szInfo;
            iconData.szInfoTitle = nID_7W.szInfoTitle;
            iconData.szTip = nID_7W.szTip;
            iconData.uCallbackMessage = nID_7W.uCallbackMessage;
            iconData.uFlags = nID_7W.uFlags;
            iconData.uID = nID_7W.uID;
            iconData.uTimeoutOrVersion = nID_7W.uTimeoutOrVersion;
         }

         // SetFocus is handled like Modify; any other action replies 0.
         switch (action)
         {
            case NIM.Add:
            {
               return InternalAdd(iconData, new IntPtr(iconData.hwnd));
            }
            case NIM.Delete:
            {
               return InternalRemoveIcon(iconData, new IntPtr(iconData.hwnd));
            }
            case NIM.Modify:
            {
               return InternalModifyIcon(iconData, new IntPtr(iconData.hwnd));
            }
            case NIM.SetFocus:
            {
               return InternalModifyIcon(iconData, new IntPtr(iconData.hwnd));
            }
            case NIM.SetVersion:
            {
               return InternalSetVersion(iconData, new IntPtr(iconData.hwnd));
            }
         }  
         
        return IntPtr.Zero;        
      }


      /// <summary>
      /// Requires a NOTIFYICONIDENTIFIER at the start of the payload and replies with a packed
      /// pair. For dwMessage 2 this is MakeLong(16, 16) = 16 | (16 &lt;&lt; 16) = 1048592;
      /// otherwise the cursor's x goes in the low 16 bits and its y in the high 16 bits.
      /// </summary>
      private nint HandleIconIdentifierMessage(COPYDATASTRUCT data)
      {
         if (!HasPayload(data, 0, Marshal.SizeOf(typeof(NOTIFYICONIDENTIFIER))))
         {
            return IntPtr.Zero;
         }
         POINT mousePosition = MouseUtilities.GetMousePosition();
         byte[] buffer = new byte[(int)data.cbData];
         NOTIFYICONIDENTIFIER iconIdentifier = (NOTIFYICONIDENTIFIER)Marshal.PtrToStructure(data.lpData, typeof(NOTIFYICONIDENTIFIER));
         Marshal.Copy(data.lpData, buffer, 0, buffer.Length);

         if (iconIdentifier.dwMessage == 2)
         {
            return MakeLong(16, 16);
         }
         else
         {
            return MakeLong(mousePosition.x, mousePosition.y);
         }
      }

      /// <summary>
      /// True only for a non-null buffer whose cbData covers offset plus size bytes; for example,
      /// offset 8 with size 20 needs a cbData of at least 28.
      /// </summary>
      private static bool HasPayload(COPYDATASTRUCT data, long offset, int size)
      {
         return data.lpData != IntPtr.Zero && (long)data.cbData >= offset + size;
      }

      /// <summary>
      /// Acknowledges with 1 without reading the payload.
      /// </summary>
      private IntPtr HandleInproc(COPYDATASTRUCT data)
      {
         return (IntPtr)1;
      }

      /// <summary>
      /// Called under opLock from InternalAdd. If subscribing or enabling exit events throws, the
      /// subscription and the list entry are rolled back, and the icon is still added by the
      /// caller.
      /// </summary>
      private void AttachProcessExit(Process iconProcess)
      {
         if (iconProcess != null)
         {
            try
            {
               Processes.Add(iconProcess);
               iconProcess.Exited += OnIconProcessExited;
               iconProcess.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
               Trace.WriteLine(String.Format("GizmoShell:Tray:AttachProcessExit:{0}", ex));
               try
               {
                  iconProcess.Exited -= OnIconProcessExited;
                  Processes.Remove(iconProcess);
               }
               catch
               {
                  // ignore
               }
            }
         }
      }

      /// <summary>
      /// Reverses AttachProcessExit; failures are logged and swallowed.
      /// </summary>
      private void DetachProcessExit(Process iconProcess)
      {
         if (iconProcess != null)
         {
            try
            {
               Processes.Remove(iconProcess);
               iconProcess.Exited -= OnIconProcessExited;
               iconProcess.EnableRaisingEvents = false;
            }
            catch (Exception ex)
            {
               Trace.WriteLine(String.Format("GizmoShell:Tray:DetachProcessExit:{0}", ex));
            }
         }

      }

      /// <summary>
      /// Packs two values into one int, with lowPart in bits 0-15 and highPart shifted into bits
      /// 16-31; for example, (100, 200) gives 100 | 13107200 = 13107300.
      /// </summary>
      private int MakeLong(int lowPart, int highPart)
      {
         return (lowPart | (highPart << 16));
      }

      /// <summary>
      /// Unhooks every tracked process, then removes every icon, raising Removed once per icon.
      /// </summary>
      private void Clear()
      {
         lock (opLock)
         {
            foreach (Process p in Processes.ToArray())
            {
               DetachProcessExit(p);
            }
         }
         lock (opLock)
         {
            foreach (ShellNotifyIcon icon in TrayIcons.ToArray())
            {
               InternalRemoveIcon(icon);
            }
         }
      }

      /// <summary>
      /// Copying the event to a local keeps the null check and the invocation list consistent if a
      /// subscriber unsubscribes meanwhile. Each subscriber runs in its own task, so their order is
      /// not fixed and a throwing handler does not reach the window procedure.
      /// </summary>
      private void RaiseIconAdded(ShellNotifyIcon icon)
      {
         var handler = ShellNotifyIconAdded;

         if (handler != null)
         {
            foreach (ShellNotifyIconEventDelegate dlg in handler.GetInvocationList())
            {
               // foreach gives each iteration its own dlg, so every task calls a different
               // subscriber.
               Task.Run(() => dlg(icon));
            }
         }
      }

      private void RaiseIconRemoved(ShellNotifyIcon icon)
      {
         var handler = ShellNotifyIconRemoved;
         if (handler != null)
         {
            foreach (ShellNotifyIconEventDelegate dlg in handler.GetInvocationList())
            {
               Task.Run(() => dlg(icon));
            }
         }
      }

      private void RaiseIconUpdated(ShellNotifyIcon icon)
      {
         var handler = ShellNotifyIconUpdated;
         if (handler != null)
         {
            foreach (ShellNotifyIconEventDelegate dlg in handler.GetInvocationList())
            {
               Task.Run(() => dlg(icon));
            }
         }
      }

      private void RaiseIconVersionSet(ShellNotifyIcon icon)
      {
         var handler = ShellNotifyIconVersionSet;
         if (handler != null)
         {
            foreach (ShellNotifyIconEventDelegate dlg in handler.GetInvocationList())
            {
               Task.Run(() => dlg(icon));
            }
         }
      }

      /// <summary>
      /// Runs the subscribers synchronously on the calling thread.
      /// </summary>
      private void RaiseTrayWindowMessage(ref Message m)
      {
         if (TaryWindowMessage != null)
         {
            TaryWindowMessage(m);
         }
      }

      #region Event Handlers

      /// <summary>
      /// Raised on a thread pool thread when a hooked process ends. It removes the icons owned by
      /// that process and also every icon with ProcessId 0, then unhooks the process; errors are
      /// logged.
      /// </summary>
      private void OnIconProcessExited(object sender, EventArgs e)
      {
         try
         {
            lock (opLock)
            {
               Process p = (Process)sender;

               foreach (ShellNotifyIcon icon in TrayIcons.ToArray())
               {
                  if (icon.ProcessId == p.Id || icon.ProcessId == 0)
                  {
                     InternalRemoveIcon(icon);
                  }
               }
               DetachProcessExit(p);
            }
         }
         catch (Exception ex)
         {
            Trace.Write(String.Format("GizmoShell:Tray:AttachProcessExit:{0}", ex));
         }
      }


      /// <summary>
      /// Shared by all five window classes; the value it returns for WM_COPYDATA goes back to the
      /// sender of the message.
      /// </summary>
      private nint Shell_TrayWnd_WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
      {
         WM wm = (WM)(int)msg;
         if (wm == WM.CreateProc)
         {
            windowCreated = true;
            return User32.DefWindowProc(hWnd, msg, wParam, lParam);
         }
         if (windowCreated == false)
         {
            return User32.DefWindowProc(hWnd, msg, wParam, lParam);
         }
         
         // Only destruction of the top-level tray window clears the icons; destruction of a child
         // window passes through.
         if (wm == WM.Destroy & hWnd == Handle)
         {
            Clear();
         }
         // Respond to WM_COPYDATA
         if (wm == WM.CopyData) 
         {
            // lParam points to the COPYDATASTRUCT, whose dwData selects the handler; unmatched
            // values are logged and fall through to DefWindowProc.
            COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
            TRAY_MESSAGE param = (TRAY_MESSAGE)cds.dwData.ToInt32();
            switch (param)
            {
               case TRAY_MESSAGE.AppBar:
               {
                  return HandleAppBarrMessage(cds);
               }
               case TRAY_MESSAGE.TrayIcon:
               {
                  return HandleTrayMessage(cds);
               }
               case TRAY_MESSAGE.Inproc:
               {
                  return HandleInproc(cds);
               }
               case TRAY_MESSAGE.IconIdentifier:
               {
                  return HandleIconIdentifierMessage(cds);
               }
                  
            }
            Trace.WriteLine(String.Format("ShellTray:Unhaneled WM_COPYDATA Message {0}", wm));
         }
         // For message 70, lParam points to a WINDOWPOS. Its hwndInsertAfter is replaced with 1
         // and written back before default processing sees it.
         if (msg == 70)
         {
            WINDOWPOS structure = (WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(WINDOWPOS));
            structure.hwndInsertAfter = (IntPtr)1;
            Marshal.StructureToPtr(structure, lParam, fDeleteOld: true);
         }
         return User32.DefWindowProc(hWnd, msg, wParam, lParam);
      }

      #endregion
   }
}
