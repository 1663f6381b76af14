using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Win32API.Headers.Shell32.Enumerations;
using Win32API.Modules;
using static Win32API.Headers.WinUser.Enumerations;

namespace CoreLib.Hooking
{
    public partial class ShellHook : NativeWindow, IShellHook
    {
        #region Constructors

        public ShellHook()
        {
            // The window handle must exist before RegisterShellHookWindow below, which registers
            // this window to receive shell notifications.
            CreateHandle(new CreateParams());

            // The same string gives the same message id in every process, and WndProc matches
            // incoming messages against it.
            HookMessageId = (int)User32.RegisterWindowMessage("SHELLHOOK"); //Return correct id that should be use in message processing.

            //Register for shell hook
            if (Environment.OSVersion.Version.Major < 10)
                Shell32.RegisterShellHook(IntPtr.Zero, RSH.UnRegisterShellHook); //Ensure this is registered correctly

            // Failure throws from the constructor with the Win32 error code, so no instance exists
            // without a registered window.
            if (!User32.RegisterShellHookWindow(Handle))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private int _hookMessageId = 0;

        #endregion Constructors

        #region Properties

        public int HookMessageId
        {
            get { return _hookMessageId; }
            set { _hookMessageId = value; }
        }

        #endregion Properties

        #region Message Handling

        #region Events

        public event WindowEventDelegate? WindowCreated;

        public event WindowEventDelegate? WindowDestroyed;

        public event WindowEventDelegate? WindowActivated;

        public event WindowEventDelegate? WindowReplaced;

        public event WindowEventDelegate? WindowReplacing;

        public event WindowEventDelegate? WindowRedrawn;

        public event WindowEventDelegate? WindowFlashing;

        public event WindowEventDelegate? RudeAppActivated;

        public event ShellCommandDelegate? ShellCommand;

        #endregion Events

        #region Event Raising

        /// <summary>
        /// Listeners are looked up only if someone subscribed, so the command is not decoded
        /// otherwise.
        /// </summary>
        private void RaiseShellCommand(Message m)
        {
            if (ShellCommand != null)
            {
                // The command is in the high word of LParam; for example 0x00050000 >> 16 gives 5.
                ApplicationCommandType command = (ApplicationCommandType)(int)((m.LParam.ToInt64() >> 16) & 0x0FFF);

                foreach (ShellCommandDelegate listener in ShellCommand.GetInvocationList())
                {
                    // Each listener gets its own pool task, so one slow or throwing listener never
                    // blocks another or the message loop.
                    Task.Run(() =>
                    {
                        listener(command);

                    }).ContinueWith(t =>
                    {
                        //Ignored errors as this task is detached and failing silently
                        _ = t.IsFaulted;

                    }, TaskContinuationOptions.OnlyOnFaulted).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The invocation list is a snapshot, so listeners added or removed after this call don't
        /// change this dispatch.
        /// </summary>
        private static void InvokeWindowEvent(WindowEventDelegate? handler, nint info)
        {
            //Getting the invocation list
            var subscribers = handler?.GetInvocationList();

            //Detached execution as this is considered fire and forget style event and we dont care about the listeners output at all. 
            //If they fail, they failed. It is their job to log that.
            if (subscribers == null)
                return;

            //Executing each listener in a free thread
            foreach (WindowEventDelegate listener in subscribers)
            {
                // The order and timing of listener calls are not guaranteed, and the caller never
                // waits for them.
                Task.Run(() =>
                {
                    listener(info);

                }).ContinueWith(t =>
                {
                    //Ignored exceptions as this is in a detached state
                    _ = t.IsFaulted;

                }, TaskContinuationOptions.OnlyOnFaulted).ConfigureAwait(false);
            }
        }

        #endregion Event Raising

        private void OnHookMessage(Message m)
        {
            // Exceptions are swallowed so a bad message can't stop WndProc from reaching the base
            // procedure.
            try
            {
                //Do hook message processing (This is where we respond to messages from the windows shell,
                //such as a task being created or destroyed, a task is given focus, etc.

                HSHELL hookMessage = (HSHELL)m.WParam;

                // Shell codes not listed here are ignored.
                switch (hookMessage)
                {
                    case HSHELL.WINDOWACTIVATED:
                        //Raising the windows event
                        RaiseWindowActivated(m.LParam);

                        break;
                    case HSHELL.APPCOMMAND:
                        RaiseShellCommand(m);

                        break;
                    case HSHELL.REDRAW:
                        RaiseWindowRedrawn(m.LParam);
                        break;

                    case HSHELL.WINDOWDESTROYED: //Destroy
                        RaiseWindowDestroyed(m.LParam);

                        break;

                    case HSHELL.WINDOWCREATED:
                        RaiseWindowCreated(m.LParam);

                        break;
                    case HSHELL.WINDOWREPLACED:
                        RaiseWindowReplaced(m.LParam);
                        break;

                    case HSHELL.RUDEAPPACTIVATED: //Full-Screen
                        RaiseRudeAppActivated(m.LParam);
                        break;

                    case HSHELL.FLASH: //Flash
                        RaiseWindowFlashing(m.LParam);
                        break;

                    case HSHELL.WINDOWREPLACING:
                        RaiseWindowReplacing(m.LParam);
                        break;
                }
            }
            catch (Exception) { }
        }

        protected override void WndProc(ref Message m)
        {
            //Hook messages are processed here, every message is still passed on to the base window procedure
            if (m.Msg == _hookMessageId) //Check hookmessageid
                OnHookMessage(m);

            // Runs for every message, hook messages included.
            base.WndProc(ref m);
        }

        #endregion Message Handling
    }
}
