/*
 * Mirrors one tray icon that another process registered with the shell, and sends that process the
 * mouse and balloon callbacks it expects. Refresh reads an ICONDATA record and updates only the
 * fields whose NIF_ flags are set, raising a change notification for each property so bound views
 * follow. The stored Version then picks the callback layout the mouse methods use. For version 4
 * the cursor position goes in wParam and the event code is packed with the icon id into lParam;
 * the older layouts pass the id as wParam and the bare event code as lParam. Every callback is
 * posted asynchronously to Hwnd with CallBackMessage, while PopupVisible and the mouse-enter flag
 * carry state from one call to the next.
 */
using SharedLib;
using System;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using CoreLib.Tools;
using Win32API.Headers.WinUser.Macros;
using Win32API.Headers;
using Win32API.Modules;
using Macros = Win32API.Headers.WinUser.Macros.Macros;
using MouseButton = System.Windows.Input.MouseButton;
using Win32API.Headers.ShellApi.Structures;

namespace GizmoShell
{
    public class ShellNotifyIcon : PropertyChangedNotificator, IShellNotifyIcon
    {
        private string toolTip;
        private string infoTitle;
        private string info;
        private bool isHidden;
        private bool isShared;
        private bool hasIcon;
        private uint timeOut;
        private uint id;
        private uint callBack;
        private uint version;
        private ImageSource icon;
        private ImageSource baloonIcon;
        private bool popupVisible;
        /// <summary>
        /// Raw flag taken from NIF_SHOWTIP; the IsStandartToolTip property also reports true for
        /// any version below 4.
        /// </summary>
        private bool isStandartToolTip;
        private System.Windows.Forms.ToolTipIcon toolTipIcon;
        private int processId;

        private IntPtr hWnd = IntPtr.Zero;
        private Guid guid = Guid.Empty;

        public ShellNotifyIcon(ICONDATA data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // Refresh must run first because the process lookup uses the Hwnd it sets. ProcessId
            // is resolved only here, so a later Refresh that changes Hwnd leaves the cached id
            // unchanged.
            this.Refresh(data);
            ProcessId = Shell.GetWindowProcessId(Hwnd);
        }

        #region Public Properties

        public ImageSource Icon
        {
            get { return icon; }
            protected set
            {
                icon = value;
                this.RaisePropertyChanged("Icon");
            }
        }

        public ImageSource BaloonIcon
        {
            get { return baloonIcon; }
            protected set
            {
                baloonIcon = value;
                this.RaisePropertyChanged("BaloonIcon");
            }
        }

        public System.Windows.Forms.ToolTipIcon ToolTipIcon
        {
            get { return toolTipIcon; }
            protected set
            {
                toolTipIcon = value;
                this.RaisePropertyChanged("ToolTipIcon");
            }
        }

        public string ToolTip
        {
            get { return toolTip; }
            protected set
            {
                toolTip = value;
                this.RaisePropertyChanged("ToolTip");
            }
        }

        public bool IsHidden
        {
            get { return isHidden; }
            protected set
            {
                isHidden = value;
                RaisePropertyChanged("IsHidden");
                // IsVisible is derived from isHidden, so its listeners are notified as well.
                RaisePropertyChanged("IsVisible");
            }
        }

        public bool IsVisible
        {
            get { return !IsHidden; }
        }

        public uint Version
        {
            get { return version; }
            protected set
            {
                version = value;
                RaisePropertyChanged("Version");
            }
        }

        public string InfoTitle
        {
            get { return infoTitle; }
            protected set
            {
                infoTitle = value;
                RaisePropertyChanged("InfoTitle");
            }
        }

        public uint TimeOut
        {
            get { return timeOut; }
            protected set
            {
                // Zero becomes 5000, so TimeOut is never 0 once it has been set. For example, a
                // version-0 icon whose uTimeoutOrVersion is 0 ends up with 5000.
                if (value == 0)
                    value = 5000;
                timeOut = value;
                RaisePropertyChanged("TimeOut");
            }
        }

        public string Info
        {
            get { return info; }
            protected set
            {
                info = value;
                RaisePropertyChanged("Info");
            }
        }

        public IntPtr Hwnd
        {
            get { return hWnd; }
            protected set
            {
                hWnd = value;
                RaisePropertyChanged("Hwnd");
            }
        }

        public uint Id
        {
            get { return id; }
            protected set
            {
                id = value;
                RaisePropertyChanged("Id");
            }
        }

        public Guid Guid
        {
            get { return guid; }
            protected set
            {
                guid = value;
                RaisePropertyChanged("Guid");
            }
        }

        public uint CallBackMessage
        {
            get { return callBack; }
            protected set
            {
                callBack = value;
                RaisePropertyChanged("CallBackMessage");
            }
        }

        public Process Process
        {
            // Looked up from Hwnd on every read, unlike ProcessId, which is cached at
            // construction.
            get { return Shell.GetWindowProcess(Hwnd); }
        }

        public int ProcessId
        {
            get { return processId; }
            protected set
            {
                processId = value;
                RaisePropertyChanged("ProcessId");
            }
        }

        public bool IsShared
        {
            get { return isShared; }
            protected set
            {
                isShared = value;
                RaisePropertyChanged("IsShared");
            }
        }

        public bool IsValid
        {
            get
            {
                // An icon counts only when it is not hidden and some update carried NIF_ICON.
                // HasIcon turns true even if the handle was zero or could not be converted.
                return IsVisible && HasIcon;
            }
        }

        public bool HasIcon
        {
            get { return hasIcon; }
            protected set
            {
                hasIcon = value;
                RaisePropertyChanged("HasIcon");
            }
        }

        public bool PopupVisible
        {
            get { return popupVisible; }
            protected set
            {
                popupVisible = value;
                RaisePropertyChanged("PopupVisible");
            }
        }

        public bool IsStandartToolTip
        {
            // Version starts at 0, so until an update supplies a version in the range 1 to 4, or
            // SetVersion sets 4 or more, this getter reports true whatever the flag holds.
            get { return isStandartToolTip || Version < 4; }
            protected set
            {
                isStandartToolTip = value;
                RaisePropertyChanged("IsStandartToolTip");
            }
        }

        #endregion

        /// <summary>
        /// Remembers that the enter callback was posted, so MouseEnter and MouseMove post it once
        /// until MouseLeave clears the flag.
        /// </summary>
        private bool IsMouseEnterNotified { get; set; }

        #region Events Rising
        /// <summary>
        /// Merges an update into the current state. Each block runs only when its NIF_ flag is in
        /// uFlags, so fields absent from a later update keep their earlier values. Order matters
        /// within the call: the Version set near the top decides the balloon icon branch and the
        /// timeout further down.
        /// </summary>
        public void Refresh(ICONDATA iconData)
        {
            if (iconData == null)
                throw new ArgumentNullException();

            // Acquire HWND
            Hwnd = new IntPtr(iconData.hwnd);

            // Hwnd and Id together address every callback posted later. The next field serves as
            // both timeout and version, so only values 1 to 4 are taken as a version: 3 sets
            // Version to 3, while 10000 or 0 leaves Version as it was.
            Id = iconData.uID;

            // Get the version of shell for backward compatibility
            if (iconData.uTimeoutOrVersion <= 4 && iconData.uTimeoutOrVersion != 0)
                Version = iconData.uTimeoutOrVersion;

            // CALLBACK is set
            if ((iconData.uFlags & ShellConstants.NIF_MESSAGE) == ShellConstants.NIF_MESSAGE)
                CallBackMessage = iconData.uCallbackMessage;

            // ICON is set
            if ((iconData.uFlags & ShellConstants.NIF_ICON) == ShellConstants.NIF_ICON)
            {
                // Set from the flag alone; if the conversion below fails, the failure is only
                // traced and the previous Icon stays in place.
                HasIcon = true;

                if (iconData.hIcon != 0)
                {
                    // parse icon
                    try
                    {
                        if (iconData.hIcon != 0)
                        {
                            // get icon from hIcon
                            var createIcon = Imaging.CreateBitmapSourceFromHIcon(new IntPtr(iconData.hIcon), Int32Rect.Empty, null);
                            Icon = createIcon;
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Failed extracting icon from shell notify icon " + e.Message);
                    }
                }
            }

            // TIP is set
            if ((iconData.uFlags & ShellConstants.NIF_TIP) == ShellConstants.NIF_TIP)
            {
                // get supplied ToolTip
                ToolTip = iconData.szTip;
            }

            // STATE is set
            if ((iconData.uFlags & ShellConstants.NIF_STATE) == ShellConstants.NIF_STATE)
            {
                // Visibility
                if ((iconData.dwStateMask & 1) == 1)
                {
                    // Applies only when bit 1 of the mask marks the hidden bit as meaningful. For
                    // example, mask 1 with state 0 shows the icon, while mask 0 leaves IsHidden
                    // untouched.
                    IsHidden = (iconData.dwState & 1) == 1;
                }
                // Supports Windows XP intro Shared Icons
                if ((iconData.dwState & 2) == 2 && (iconData.dwStateMask & 2) == 2)
                {
                    // Only ever set to true; an update with the shared bit cleared does not reset
                    // it.
                    IsShared = true;
                }
            }

            // GUID is set
            if ((iconData.uFlags & ShellConstants.NIF_GUID) == ShellConstants.NIF_GUID)
            {
                Guid = iconData.guidItem;
            }

            // Sets Behaviour
            if ((iconData.uFlags & ShellConstants.NIF_SHOWTIP) == ShellConstants.NIF_SHOWTIP)
            {
                // Like IsShared, this is only raised here and never cleared by a later Refresh.
                IsStandartToolTip = true;
            }

            // Flags for setting the BalloonPopup
            if ((iconData.uFlags & ShellConstants.NIF_INFO) == ShellConstants.NIF_INFO)
            {
                // Both properties are set as well as the raising of the Message
                Info = iconData.szInfo;
                InfoTitle = iconData.szInfoTitle;

                // Custom Baloon Handling
                if (Version == 4 && iconData.hBalloonIcon != 0)
                {
                    //parse icon
                    try
                    {
                        // A custom balloon image is used only for a version 4 icon that supplies
                        // its own balloon handle. Only a COMException is caught here; any other
                        // exception leaves Refresh.
                        ImageSource source = Imaging.CreateBitmapSourceFromHIcon(new IntPtr(iconData.hBalloonIcon), Int32Rect.Empty, null);
                        BaloonIcon = source;
                    }
                    catch (COMException ex)
                    {
                        Trace.WriteLine("Failed extracting icon from shell notify icon " + ex.Message);
                    }
                }
                else
                {
                    // Every other case casts dwInfoFlags straight onto the ToolTipIcon enumeration
                    // values.
                    ToolTipIcon = (System.Windows.Forms.ToolTipIcon)iconData.dwInfoFlags;
                }

                // Below version 4 the shared field is the balloon timeout, so it is copied, with 0
                // turned into 5000 by the setter. Version 4 and above use a fixed 10000.
                if (Version < 4)
                    TimeOut = iconData.uTimeoutOrVersion;
                else
                    TimeOut = 10000;

                // Shows the Balloon if there is any content
                if (!string.IsNullOrWhiteSpace(Info))
                {
                    // Posts code 1026 and marks the balloon visible, which PopUpClose and
                    // DoubleClick check before posting a close. A blank or whitespace Info posts
                    // nothing and leaves PopupVisible unchanged.
                    User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(1026));
                    PopupVisible = true;
                }
            }
        }

        /// <summary>
        /// Unlike Refresh, this takes uTimeoutOrVersion as the version with no range check, so any
        /// value, including 0 or one above 4, changes which callback layout the mouse methods use.
        /// </summary>
        public void SetVersion(ICONDATA iconData)
        {
            if (iconData == null)
                throw new ArgumentNullException();

            Version = iconData.uTimeoutOrVersion;
        }

        public void RightClick()
        {
            // The overloads without a point read the current cursor position and forward to the
            // overload that takes one.
            var clickPoint = MouseUtilities.GetMousePosition();

            RightClick(clickPoint);
        }

        public void RightClick(POINT mousePoint)
        {
            // Grants the owning process the right to set the foreground window, because the
            // messages posted below are handled there after this call has already returned.
            User32.AllowSetForegroundWindow(ProcessId);

            // Oldschool
            if (Version == 3)
            {
                // Version 3 gets down, code 123 and up; version 0 gets only down and up; version 4
                // gets the packed layout. Versions 1, 2 and anything above 4 post nothing.
                User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(ShellConstants.WM_RBUTTONDOWN));
                User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(123));
                User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(ShellConstants.WM_RBUTTONUP));
            }
            else if (Version == 0)
            {
                User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(ShellConstants.WM_RBUTTONDOWN));
                User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(ShellConstants.WM_RBUTTONUP));
            }
            else if (Version == 4)
            {
                // For version 4, wParam holds the cursor coordinates and lParam packs the event
                // code with the icon id.
                IntPtr wParam = Macros.MakeWParam(mousePoint.x, mousePoint.y);
                User32.PostMessage(Hwnd, CallBackMessage, wParam, Macros.MakeLParam(516, (int)Id));
                User32.PostMessage(Hwnd, CallBackMessage, wParam, Macros.MakeLParam(123, (int)Id));
                User32.PostMessage(Hwnd, CallBackMessage, wParam, Macros.MakeLParam(517, (int)Id));
            }
        }

        public void MouseLeave()
        {
            var mousePoint = MouseUtilities.GetMousePosition();
            MouseLeave(mousePoint);
        }

        public void MouseLeave(POINT mousePoint)
        {
            User32.AllowSetForegroundWindow(ProcessId);
            // V4
            if (Version == 4)
            {
                // Only version 4 icons get a leave callback. Clearing the flag lets the next
                // MouseEnter or MouseMove post enter again.
                User32.PostMessage(Hwnd, CallBackMessage, Macros.MakeWParam(mousePoint.x, mousePoint.y), Macros.MakeLParam(1031, (int)id));
                IsMouseEnterNotified = false;
            }
        }

        public void MouseEnter()
        {
            var mousePoint = MouseUtilities.GetMousePosition();
            MouseEnter(mousePoint);
        }

        public void MouseEnter(POINT mousePoint)
        {
            User32.AllowSetForegroundWindow(ProcessId);
            // V4
            if (Version == 4)
            {
                // The flag suppresses repeated enter codes while the cursor stays over the icon.
                if (IsMouseEnterNotified == false)
                {
                    User32.PostMessage(Hwnd, CallBackMessage, Macros.MakeWParam(mousePoint.x, mousePoint.y), Macros.MakeLParam(1030, (int)id));
                    IsMouseEnterNotified = true;
                }
            }
        }

        public void MouseMove()
        {
            var mousePoint = MouseUtilities.GetMousePosition();
            MouseMove(mousePoint);
        }

        public void MouseMove(POINT mousePoint)
        {
            User32.AllowSetForegroundWindow(ProcessId);
            // V4
            if (Version == 4)
            {
                // In version 4 a move posts the enter code only when none has been sent yet;
                // further moves post nothing.
                if (!IsMouseEnterNotified)
                {
                    User32.PostMessage(Hwnd, CallBackMessage, Macros.MakeWParam(mousePoint.x, mousePoint.y), Macros.MakeLParam(1030, (int)id));
                    IsMouseEnterNotified = true;
                }
            }
            else
            {
                // Every version other than 4 gets code 512 with the id on each move, with no
                // once-only guard.
                User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(512));
            }
        }

        public void LeftClick()
        {
            var mousePoint = MouseUtilities.GetMousePosition();

            LeftClick(mousePoint);
        }

        public void LeftClick(POINT mousePoint)
        {
            User32.AllowSetForegroundWindow(ProcessId);
            // V4 and above
            if (Version >= 4)
            {
                // Version 4 and above post three codes in order, 1024 before 513 and 514; older
                // versions get only that pair, with the id as wParam.
                var wParam = Macros.MakeWParam(mousePoint.x, mousePoint.y);
                User32.PostMessage(Hwnd, CallBackMessage, wParam, Macros.MakeLParam(1024, (int)Id));
                User32.PostMessage(Hwnd, CallBackMessage, wParam, Macros.MakeLParam(513, (int)Id));
                User32.PostMessage(Hwnd, CallBackMessage, wParam, Macros.MakeLParam(514, (int)Id));
            }
            else
            {
                User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(513));
                User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(Id), new IntPtr(514));
            }
        }

        public void DoubleClick()
        {
            DoubleClick(MouseButton.Left);
        }

        public void DoubleClick(MouseButton button)
        {
            var clickPoint = MouseUtilities.GetMousePosition();
            DoubleClick(clickPoint, button);
        }

        public void DoubleClick(POINT mousePoint, MouseButton button)
        {
            User32.AllowSetForegroundWindow(ProcessId);
            // V4 and above
            if (Version >= 4)
            {
                // Any open balloon is closed before the double-click is posted. Buttons other than
                // Left and Right post nothing in either branch.
                PopUpClose();

                if (button == MouseButton.Left)
                    User32.PostMessage(Hwnd, CallBackMessage, Macros.MakeWParam(mousePoint.x, mousePoint.y), Macros.MakeLParam(515, (int)this.id));
                else if (button == MouseButton.Right)
                    User32.PostMessage(Hwnd, CallBackMessage, Macros.MakeWParam(mousePoint.x, mousePoint.y), Macros.MakeLParam(518, (int)this.id));
            }
            else
            {
                if (button == MouseButton.Left)
                    User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(this.Id), new IntPtr(515));
                else if (button == MouseButton.Right)
                    User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(this.Id), new IntPtr(518));
            }
        }

        /// <summary>
        /// Clicked the popup 
        /// </summary>
        public void PopupClicked()
        {
            // Posts 1029 whatever the version and hides the balloon; unlike the mouse methods, it
            // does not grant foreground rights first.
            User32.PostMessage(Hwnd, CallBackMessage, new IntPtr(this.Id), new IntPtr(1029));

            PopupVisible = false;
        }

        ///<summary>
        /// Closes the Popup
        ///</summary>
        public void PopUpClose()
        {
            // Posts nothing when no balloon is marked visible, so a second call in a row sends no
            // message. Versions above 4 get 1031; all others get 1028.
            if (PopupVisible)
            {
                if (Version > 4)
                    User32.PostMessage(this.Hwnd, this.CallBackMessage, new IntPtr(this.Id), new IntPtr(1031));
                else
                    User32.PostMessage(this.Hwnd, this.CallBackMessage, new IntPtr(this.Id), new IntPtr(1028));

                PopupVisible = false;
            }
        }
        #endregion

        public override string ToString()
        {
            string title = "Unknown Process";
            // Any exception from the process lookup is swallowed, and the default title is kept.
            try { title = Process.ProcessName; }
            catch { }

            // The tooltip comes first: tip "Sync" and process "app" give "Sync (app)".
            return string.Format("{1} ({0})", title, ToolTip);
        }
    }
}
