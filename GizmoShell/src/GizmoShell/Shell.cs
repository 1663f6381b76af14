/*
 * Lets the current process take over as the Windows shell and release that role again, and offers
 * window, registry and file helpers used around it. Start hides minimized windows, installs the
 * tray, starts shell service objects, begins a one-second idle poll and initialises shell DDE;
 * Stop sets minimized windows to bottom-left arrangement, stops the services, removes the tray,
 * disposes the timer and calls ShellDDEInit(false). OP_LOCK guards the running flag, Start, Stop,
 * the TaskbarCreated broadcast and each idle tick. Services holds the COM objects that
 * StartService created and StopShellServices releases. The install and query helpers read and
 * write the Winlogon shell value under both HKLM and HKCU.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32;
using System.ComponentModel;
using System.Threading;
using System.IO;

using Out = System.Runtime.InteropServices.OutAttribute;

using Marshal = System.Runtime.InteropServices.Marshal;

using Guid = System.Guid;
using Type = System.Type;


using Win32API.Headers.Shell32.Enumerations;

using Win32API.Com.Shell32;
using Win32API.Headers;
using Win32API.Headers.ShellApi.Structures;
using static Win32API.Headers.WinUser.Enumerations;
using Win32API.Headers.WinUser.Structures;

using Win32API.Modules;

namespace GizmoShell
{

    public static partial class Shell
    {
        /// <summary>
        /// Raised by the WorkingArea setter after the new area has been applied, and by
        /// RaiseWorkingAreaChanged.
        /// </summary>
        public static event WorkingAreaChnagedDelegate WorkingAreaChanged;
        public static event ShellExceptionDelegate ShellException;

        /// <summary>
        /// Raised from the idle timer only when the idle state flips, not on every tick.
        /// </summary>
        public static event UserIdleDelegate UserIdle;

        public static nint ModuleHandle => Kernel32.GetModuleHandle(null);

        static readonly string[] START_MENU_NAMES = ["Start", "Начальный экран"];

        static readonly string[] SEARCH_WINDOW_NAMES = ["Search"];

        private static readonly string WIN_LOGON_PATH = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\";
        private static readonly string EXPLORER_PATH = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer";

        private static readonly string PROGMAN_WINDOW_TITLE = "Program Manager";
        private static readonly string PROGMAN_WINDOW_NAME = "Progman";

        private static readonly string SHELLDLL_DefView_NAME = "SHELLDLL_DefView";

        private static readonly string WORKER_WINDOW_TITLE = "WorkerW";

        private static readonly string SHELL_KEY = "shell";

        static bool isRunning;

        /// <summary>
        /// Created lazily by the Tray property on first access.
        /// </summary>
        static ShellTray tray;

        public static ShellTray Tray => tray ??= new ShellTray();

        /// <summary>
        /// Time without input after which a tick treats the user as idle; the default is ten
        /// seconds.
        /// </summary>
        static TimeSpan userIdleTimeout = TimeSpan.FromSeconds(10);

        static Timer idleTimer;

        /// <summary>
        /// COM shell service objects that accepted command 2 in StartService; each is released in
        /// StopShellServices.
        /// </summary>
        static List<IOleCommandTarget> services;

        /// <summary>
        /// Last idle state reported, so UserIdle fires once per change instead of once per second.
        /// </summary>
        static bool IS_IDLE = false;

        /// <summary>
        /// Shared by IsRunning, Start, Stop, NotifyTaskBarCreated and the idle tick, so these never
        /// overlap on different threads.
        /// </summary>
        static object OP_LOCK = new object();

        public static bool IsRunning
        {
            get { lock (OP_LOCK) { return isRunning; } }
            private set { lock (OP_LOCK) { isRunning = value; } }
        }

        /// <summary>
        /// Gets/Sets the work area.
        /// </summary>
        public static unsafe Rectangle WorkingArea
        {
            get
            {
                // SystemParametersInfo fills this struct through the pointer; if the call fails,
                // ThrowLastException turns the Win32 error into a Win32Exception.
                RECT rect = default;

                if (!User32.SystemParametersInfo(SPI.SPI_GETWORKAREA, 0, &rect, 0))
                {
                    ThrowLastException();
                }

                return Rectangle.FromLTRB(rect.left, rect.top, rect.right, rect.bottom);
            }
            set
            {
                // The rectangle is rebuilt from its edges, so a Rectangle(0, 0, 1920, 1040)
                // becomes left 0, top 0, right 1920, bottom 1040.
                RECT rect = new()
                {
                    bottom = value.Bottom,
                    left = value.Left,
                    right = value.Right,
                    top = value.Top
                };

                if (!User32.SystemParametersInfo(SPI.SPI_SETWORKAREA, 0, &rect, 0))
                {
                    ThrowLastException();
                }

                // Reached only when the set call succeeds, because a failure throws before this
                // line.
                RaiseWorkingAreaChanged(value);
            }
        }


        /// <summary>
        /// Gets/Sets Timeout duration for <see cref="UserIdle"/> event
        /// </summary>
        public static TimeSpan UserIdleTimeout { 
            get => userIdleTimeout;
            set => userIdleTimeout = value;
        }

        static Timer IdleTimer
        {
            get => idleTimer;
            set => idleTimer = value;
        }

        static List<IOleCommandTarget> Services => services ??= [];

        internal static void RaiseWorkingAreaChanged(Rectangle area) => WorkingAreaChanged?.Invoke(area);

        static void RaiseShellException(Exception ex)
        {
            if (ex is not null)
                ShellException?.Invoke(ex);
        }

        static void RaiseUserIdle(UserIdleEventArgs args)
        {
            if (args is not null)
                UserIdle?.Invoke(args);
        }

        private static void StartShellServices()
        {
            // Version 6 or later starts one fixed class id; older versions start every CLSID
            // listed under the ShellServiceObjectDelayLoad key.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                StartService(new Guid("35CEC8A3-2BE6-11D2-8773-92E220524153"));
            }
            else
            {
                using var key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\ShellServiceObjectDelayLoad");

                if (key is not null)
                {
                    foreach (var valueName in key.GetValueNames())
                    {
                        // Non-string and empty values are skipped, and strings that do not parse
                        // as a GUID are ignored instead of throwing.
                        if (key.GetValue(valueName) is string g && !string.IsNullOrEmpty(g))
                        {
                            var guid = Guid.Empty;
                            if (Guid.TryParse(g, out guid))
                            {
                                StartService(guid);
                            }
                        }
                    }
                }
            }
        }

        private static void StopShellServices()
        {
            var CGID_ShellServiceObject = new Guid("000214D2-0000-0000-C000-000000000046");

            // Iterates over a copy because each service is removed from Services inside the loop.
            foreach (var service in Services.ToArray())
            {
                object in1 = null;
                object in2 = null;

                // Sends command 3 of the CGID_ShellServiceObject group; a non-zero HRESULT is only
                // traced, and the service is still removed and released.
                var hresult = service.Exec(
                    ref CGID_ShellServiceObject,
                    3 /*CommandId*/,
                    nCmdExecOpt: 0x0,
                    pvarargIn: ref in1,
                    pvarargOut: ref in2);

                if (hresult != 0)
                {
                    Trace.WriteLine("FAILED STOPPING SHELL SERVICE");
                }

                Services.Remove(service);

                // Drops every runtime reference to the COM object so it can unload.
                Marshal.FinalReleaseComObject(service);
            }
        }

        static bool StartService(Guid guid)
        {
            try
            {

                Guid CGID_ShellServiceObject = new Guid("000214D2-0000-0000-C000-000000000046");

                Guid IID_IOleCommandTarget = new Guid("b722bccb-4e68-101b-a2bc-00aa00404770");

                object ppv = new object();

                // Creates the object in-process and asks for IOleCommandTarget; any non-zero
                // HRESULT means the service is not started.
                var hresult = Ole32.CoCreateInstance(guid, null, CLSCTX.INPROC_SERVER | CLSCTX.INPROC_HANDLER, IID_IOleCommandTarget, out ppv);

                if (hresult != 0)
                {
                    return false;
                }

                object pvarargIn = null;
                object pvarargOut = null;

                IOleCommandTarget oleCommandTarget = (IOleCommandTarget)ppv;

                // Command 2 of the CGID_ShellServiceObject group; only a zero HRESULT keeps the
                // object in Services for the later stop.
                hresult = oleCommandTarget.Exec(
                    ref CGID_ShellServiceObject,
                    2 /*CommandId*/,
                    nCmdExecOpt: 0x0,
                    pvarargIn: ref pvarargIn,
                    pvarargOut: ref pvarargOut);

                if (hresult == 0)
                {
                    Services.Add(oleCommandTarget);
                    return true;
                }

                return false;
            }
            catch { return false; }
        }

        public static void Start()
        {
            Start(false);
        }

        /// <summary>
        /// When broadCastReady is true, also signals shell readiness and broadcasts TaskbarCreated
        /// so other programs re-add their tray icons.
        /// </summary>
        public static void Start(bool broadCastReady)
        {
            lock (OP_LOCK)
            {
                // A second Start while running does nothing.
                if (!IsRunning)
                {
                    try
                    {
                        // Hides minimized windows, 150 pixels wide, while this process is the
                        // shell.
                        SetMetrics(ARW.ARW_HIDE, 150);

                        Tray.Install();

                        StartShellServices();

                        // First tick fires immediately, then every 1000 ms.
                        IdleTimer = new Timer(OnIdleTimertTick, null, 0, 1000);

                        // Called with false and then true, so any earlier DDE state is cleared
                        // before it is re-initialised.
                        Shell32.ShellDDEInit(false);
                        Shell32.ShellDDEInit(true);

                        if (broadCastReady)
                        {
                            ShellReadyBroadCast();
                            NotifyTaskBarCreated();
                        }
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // Set in finally, so IsRunning becomes true even when a step above throws,
                        // and later Start calls then skip the whole sequence.
                        IsRunning = true;
                    }
                }
            }
        }
        
        public static void Stop()
        {
            lock (OP_LOCK)
            {
                // Runs only if Start has run; the steps mirror Start in reverse order.
                if (IsRunning)
                {
                    try
                    {

                        // Puts minimized windows back at the bottom-left.
                        SetMetrics(ARW.ARW_BOTTOMLEFT, 150);

                        StopShellServices();

                        Tray.Uninstall();

                        IdleTimer?.Dispose();

                        Shell32.ShellDDEInit(false);
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // Cleared in finally, so a throwing teardown still leaves the shell marked
                        // as stopped.
                        IsRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Launches explorer.exe from the Windows folder with that folder as its working directory.
        /// </summary>
        public static Process StartDefault(string arguments)
        {
            ProcessStartInfo procInfo = new()
            {
                FileName = DefaultShellPath
            };

            procInfo.WorkingDirectory = Path.GetDirectoryName(procInfo.FileName);

            procInfo.UseShellExecute = true;

            procInfo.Arguments = arguments;

            return Process.Start(procInfo);
        }

        public static Process StartDefault() => StartDefault(string.Empty);

        public static void NotifyTaskBarCreated()
        {
            lock (OP_LOCK)
            {
                // Registers or looks up the named system-wide message; zero means failure and
                // throws.
                uint cmdMsg = User32.RegisterWindowMessage("TaskbarCreated");

                if (cmdMsg != 0)
                {
                    // 0xFFFF is the Win32 broadcast handle, so the message goes to all top-level
                    // windows without waiting for them.
                    if (!User32.SendNotifyMessage(
                        hWnd: new nint(0xFFFF),
                        Msg: cmdMsg,
                        wParam: 0,
                        lParam: 0))
                    {
                        ThrowLastException();
                    }
                }
                else
                {
                    ThrowLastException();
                }
            }

        }

        public static TimeSpan LastUserInput
        {
            get
            {
                LASTINPUTINFO lastInputInfo = new()
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO))
                };

                // GetLastInputInfo reports the tick of the last input, and the result is the time
                // elapsed since then.
                if (User32.GetLastInputInfo(out lastInputInfo))
                {
                    // The unchecked uint subtraction survives tick counter wraparound: with
                    // TickCount at 100 and dwTime at 4294967200, the difference wraps to 196 ms.
                    return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - lastInputInfo.dwTime));
                }
                else
                {
                    ThrowLastException();
                }
                // Not reached, because ThrowLastException always throws.
                return default;
            }
        }

        public static bool SetMetrics(ARW metrics, int width = 150)
        {
            MINIMIZEDMETRICS w = new()
            {
                iArrange = metrics,
                iWidth = width,
                cbSize = (uint)Marshal.SizeOf(typeof(MINIMIZEDMETRICS))
            };

            return SetMetrics(w);
        }

        /// <summary>
        /// Passes the struct size as uiParam; the bool mirrors the Win32 call result and no
        /// exception is thrown here.
        /// </summary>
        public static unsafe bool SetMetrics(MINIMIZEDMETRICS mm) => User32.SystemParametersInfo(SPI.SPI_SETMINIMIZEDMETRICS, mm.cbSize, &mm, 0);

        public static nint CurrentShellPointer => User32.GetShellWindow();

        /// <summary>
        /// Writes the command to the Winlogon shell value under HKLM and HKCU and sets the Explorer
        /// DesktopProcess and SeparateProcess flags to 1 under HKCU.
        /// </summary>
        public static void InstallAsShell(string modulePath, string arguments = "")
        {
            if (string.IsNullOrWhiteSpace(modulePath))
                throw new ArgumentException("Module path cannot be null or empty", nameof(modulePath));

            // A null argument string is treated like an empty one.
            if (arguments == null)
                arguments = string.Empty;

            string content = string.Empty;

            if (string.IsNullOrWhiteSpace(arguments))
            {
                content = modulePath;
            }
            else
            {
                // Arguments are lowercased, so "/Kiosk" is stored as "path /kiosk"; IsSetAsShell
                // compares against this exact text.
                content = $"{modulePath} {arguments.ToLower()}";
            }
            
            // A missing key is skipped silently; opening the HKLM key for writing can throw if the
            // process lacks rights.
            using (var logon = Registry.LocalMachine.OpenSubKey(WIN_LOGON_PATH, true))
            {
                if (logon is not null)
                {
                    logon.SetValue(SHELL_KEY, content);
                    logon.Close();
                }
            }

            using (var explorer = Registry.CurrentUser.OpenSubKey(EXPLORER_PATH, true))
            {
                if(explorer is not null)
                {
                    explorer.SetValue("DesktopProcess", 1, RegistryValueKind.DWord);
                    explorer.SetValue("SeparateProcess", 1, RegistryValueKind.DWord);
                    explorer.Close();
                }
            }

                using (var logon = Registry.CurrentUser.OpenSubKey(WIN_LOGON_PATH, true))
            {
                if (logon is not null)
                {
                    logon.SetValue(SHELL_KEY, content);
                    logon.Close();
                }
            }
        }

        public static void InstallAsShell(string parametes = "")
        {
            InstallAsShell(Process.GetCurrentProcess().MainModule.FileName, parametes);
        }

        public static void InstallDefault(string parametes = "")
        {
            InstallAsShell(DefaultShellPath, parametes);
        }

        /// <summary>
        /// True only when both the HKLM and HKCU shell values name this executable and begin with
        /// its full path plus the optional parameters.
        /// </summary>
        public static bool IsSetAsShell(string parameters = "")
        {
            bool localMachine = false, currentUser = false;

            var lshell = CurrentShellPath;
            var cshell = CurrentUserShellPath;

            // With parameters "-x" the path becomes "C:\app\g.exe -x", and gname is then "g.exe
            // -x", because the parameters form part of the last path segment.
            var cPath = string.IsNullOrWhiteSpace(parameters) ? Process.GetCurrentProcess().MainModule.FileName : $"{Process.GetCurrentProcess().MainModule.FileName} {parameters}";
            var gname = Path.GetFileName(cPath);

            // If either shell value is missing or blank, the result is false.
            if (string.IsNullOrWhiteSpace(lshell) | string.IsNullOrWhiteSpace(cshell))
            {
                return false;
            }

            var lname = Path.GetFileName(lshell);
            // Requires a case-insensitive file-name match and a case-sensitive prefix match, so a
            // stored value differing in path case fails.
            localMachine = string.Compare(gname, lname, true) == 0 & lshell.StartsWith(cPath);

            var cname = Path.GetFileName(cshell);
            currentUser = string.Compare(gname, cname, true) == 0 & cshell.StartsWith(cPath);

            return currentUser & localMachine;
        }

        public static string DefaultShellPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        public static string DefaultModuleName => Path.GetFileName(DefaultShellPath);

        public static string CurrentShellPath
        {
            get
            {
                using (var logon = Registry.LocalMachine.OpenSubKey(WIN_LOGON_PATH, false))
                {
                   return logon is not null ? (logon.GetValue("shell", string.Empty) as string): string.Empty;
                }
            }
        }

        public static string CurrentUserShellPath
        {
            get
            {
                using (var logon = Registry.CurrentUser.OpenSubKey(WIN_LOGON_PATH, true))
                {
                    return logon is not null ? (logon.GetValue("shell", string.Empty) as string) : string.Empty;
                }
            }
        }
       
        /// <summary>
        /// False when no shell window exists, since the owner id is then 0.
        /// </summary>
        public static bool IsShell => Process.GetCurrentProcess().Id == GetWindowProcessId(CurrentShellPointer);

        public static bool IsAutoRestartShellEnabled
        {
            get
            {
                using (var logon = Registry.LocalMachine.OpenSubKey(WIN_LOGON_PATH, false))
                {
                    if (logon is not null)
                    {
                        var value = logon.GetValue("AutoRestartShell");

                        if (value == null) 
                            return false;

                        // Parses via ToString, so both a DWORD 1 and a string "1" count as
                        // enabled; any other value or a missing key counts as disabled.
                        if (int.TryParse(value.ToString(), out int result))
                        {
                            return result == 1;
                        }
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Get the process id that created the window.
        /// </summary>
        /// <param name="hWnd">The window handle.</param>
        /// <returns>The process id of the process that created the window.</returns>
        public static int GetWindowProcessId(nint hWnd)
        {
            // Returns 0 for a null handle without calling into User32.
            if (hWnd == nint.Zero)
                return 0;

            User32.GetWindowThreadProcessId(hWnd, out int id);

            return id;
        }

        public static Process GetWindowProcess(nint hWnd)
        {
            try
            {
                // A zero id, a process that has already exited, or any other error all return
                // null.
                int pid = GetWindowProcessId(hWnd);

                if (pid != 0)
                    return Process.GetProcessById(pid);

                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the id of the thread that created the window; the process id output is
        /// discarded.
        /// </summary>
        public static int GetWindowThreadId(nint hWnd)
        {
            try
            {
                int pid;
                var tid = User32.GetWindowThreadProcessId(hWnd, out pid);
                return tid;
            }
            catch
            {
                return 0;
            }
        }

        public static void ThrowLastException()
        {
            // Uses the error code saved by the last failing P/Invoke call.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public static void ThrowWin32Error(int errorCode)
        {
            throw new Win32Exception(errorCode);
        }

        public static void EnumWindows(User32.EnumThreadWindowsCallback callBack)
        {
            // A callback that stops enumeration early can also make EnumWindows return false,
            // which then throws here.
            if (!User32.EnumWindows(callBack, 0))
            {
                ThrowLastException();
            }
        }


        /// <summary>
        /// Returns false when DwmIsCompositionEnabled returns 1; otherwise returns the window's
        /// DWMWA_CLOAKED attribute read as a bool.
        /// </summary>
        public static bool IsCloackedWindow(nint hWnd)
        {
            bool enabled;

            if (DwmApi.DwmIsCompositionEnabled(out enabled) == 1)
            {
                return false;
            }

            bool isCloacked;

            if (DwmApi.DwmGetWindowAttribute(
                hWnd,
                DWMWINDOWATTRIBUTE.DWMWA_CLOAKED,
                pvAttribute: out isCloacked,
                cbAttribute: Marshal.SizeOf<bool>()) == 1)
            {
                throw new Win32Exception();
            }

            return isCloacked;
        }

        /// <summary>
        /// Joins entries with NUL and adds a final NUL, so ["a", "b"] becomes "a\0b\0\0"; null
        /// gives "" without terminators.
        /// </summary>
        static string StringArrayToMultiString(string[] stringArray)
        {
            string multiString = "";

            if (stringArray == null)
                return "";

            for (int i = 0; i < stringArray.Length; i++)
                multiString = multiString + stringArray[i] + '\0';

            multiString = multiString + '\0';

            return multiString;
        }

        /// <summary>
        /// Runs a blocking SHFileOperation with a simple progress dialog owned by dialogOwner.
        /// </summary>
        public static bool ShellFileOperation(string[] pFrom, string[] pTo, FO opType, nint dialogOwner)
        {
            SHFILEOPSTRUCT shellOP = new SHFILEOPSTRUCT
            {
                hwnd = dialogOwner,
                wFunc = opType
            };


            string sFrom = StringArrayToMultiString(pFrom);

            string sTo = StringArrayToMultiString(pTo);

            // Both lists are copied into unmanaged UTF-16 memory, because the struct carries them
            // as pointers.
            shellOP.pFrom = Marshal.StringToHGlobalUni(sFrom);
            shellOP.pTo = Marshal.StringToHGlobalUni(sTo);

            shellOP.fFlags = FOF.SIMPLEPROGRESS;
            shellOP.hNameMappings = nint.Zero;

            // Succeeds only when the call returns 0 and the user did not cancel any part of the
            // operation.
            return Shell32.SHFileOperation(ref shellOP) == 0 && shellOP.fAnyOperationsAborted == 0;
        }

        /// <summary>
        /// Runs ShellFileOperation via delegate BeginInvoke; the callback ends the call and traces
        /// any exception, so the boolean result is not passed back to the caller.
        /// </summary>
        public static IAsyncResult AsyncShellFileOperation(string[] pFrom, string[] pTo, FO opType, nint dialogOwner)
        {
            var dlg = new ShellFileOperationDelegate(ShellFileOperation);

            var handle = dlg.BeginInvoke(pFrom, pTo, opType, dialogOwner, (result) =>
            {
                try
                {
                    ((ShellFileOperationDelegate)result.AsyncState).EndInvoke(result);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"GizmoShell:{ex.ToString()}");
                }
            }, dlg);

            return handle;

        }


        /// <summary>
        /// Returns false when no Shell_TrayWnd window exists; otherwise returns whether message
        /// 0x5B4 was posted to it.
        /// </summary>
        public static bool TrySafeExitExplorer()
        {
            var hwnd = User32.FindWindow("Shell_TrayWnd", null);

            if(hwnd == nint.Zero)
                return false;

            return User32.PostMessage(hwnd, 0X5B4, 0, 0);
        }

        public static void TryHideDesktop()
        {
            // Both the DefView and the SysListView handles must be found, but only DefView is
            // hidden.
            if (!TryFindDefViewHandle(out var hDefView))
                return;

            if (!TryFindSysListHandle(out var hSysListView))
                return;

            User32.ShowWindow(hDefView, SW.SW_HIDE);
        }

        public static void TryShowDesktop()
        {
            if (!TryFindDefViewHandle(out var hDefView))
                return;

            // Same lookups as TryHideDesktop; shows DefView only when both handles are found.
            if (!TryFindSysListHandle(out var hSysListView))
                return;

            User32.ShowWindow(hDefView, SW.SW_SHOW);
        }

        /// <summary>
        /// Does nothing if the button cannot be found.
        /// </summary>
        public static void TryHideShowDesktopButton()
        {
            if (TryFindShowDesktopButton(out var hwnd))
                User32.ShowWindow(hwnd, SW.SW_HIDE);
        }

        public static void TryShowShowDesktopButton()
        {
            if (TryFindShowDesktopButton(out var hwnd))
                User32.ShowWindow(hwnd, SW.SW_SHOW);
        }

        /// <summary>
        /// Returns false when the tray window is absent; otherwise true when style bit 0x10000000
        /// is cleared.
        /// </summary>
        public static bool IsTrayWindowHidden()
        {
            var hwnd = User32.FindWindow("Shell_TrayWnd", null);

            if (hwnd == nint.Zero)
                return false;

            WINDOWINFO info = default;

            info.cbSize = (uint)Marshal.SizeOf(info);

            User32.GetWindowInfo(hwnd, ref info);

            return (info.dwStyle & 0x10000000) != 0x10000000;
        }

        /// <summary>
        /// True only for a window whose class is Windows.UI.Core.CoreWindow (case-insensitive) and
        /// whose parent is the desktop window.
        /// </summary>
        public static bool IsCoreWindow(nint hwnd)
        {
            if (hwnd == nint.Zero) return false;

            StringBuilder cls = new StringBuilder(256);

            if (User32.GetClassName(hwnd, cls, cls.Capacity) > 0 && string.Compare(cls.ToString(), "Windows.UI.Core.CoreWindow", true) == 0)
            {
                var owner = User32.GetAncestor(hwnd, GA.GA_PARENT);

                if (owner == nint.Zero) return false;

                return User32.GetDesktopWindow() == owner;

            }

            return false;
        }

        static void OnIdleTimertTick(object sender)
        {
            // TryEnter skips a tick while Start, Stop or a previous tick holds the lock, instead
            // of letting timer callbacks pile up.
            if (Monitor.TryEnter(OP_LOCK))
            {
                try
                {
                    // With a 10 s timeout, input 12 s ago marks the user idle and raises
                    // UserIdle(true) once; the next input after that raises UserIdle(false) once.
                    if (LastUserInput >= UserIdleTimeout)
                    {
                        if (!IS_IDLE)
                        {
                            IS_IDLE = true;
                            RaiseUserIdle(new UserIdleEventArgs(IS_IDLE));
                        }
                    }
                    else
                    {
                        if (IS_IDLE)
                        {
                            IS_IDLE = false;
                            RaiseUserIdle(new UserIdleEventArgs(IS_IDLE));
                        }
                    }
                }
                catch { throw; }
                finally
                {
                    // Always releases the lock taken by TryEnter, even when LastUserInput or a
                    // handler throws.
                    Monitor.Exit(OP_LOCK);
                }
            }
        }

        public static string GetWindowClass(nint hwnd)
        {
            // Class names longer than the 255-character buffer are cut off; a failed call returns
            // an empty string.
            StringBuilder cls = new(255);
            User32.GetClassName(hwnd, cls, cls.Capacity);
            return cls.ToString();
        }
    }

}
