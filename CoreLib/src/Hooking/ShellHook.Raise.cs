namespace CoreLib.Hooking
{
    public partial class ShellHook
    {
        /// <summary>
        /// Each wrapper passes the event's current delegate, so subscribers are read when the
        /// message arrives.
        /// </summary>
        private void RaiseWindowCreated(nint hwnd) => InvokeWindowEvent(WindowCreated, hwnd);

        private void RaiseWindowDestroyed(nint hwnd) => InvokeWindowEvent(WindowDestroyed, hwnd);

        private void RaiseWindowActivated(nint hwnd) => InvokeWindowEvent(WindowActivated, hwnd);

        private void RaiseWindowReplaced(nint hwnd) => InvokeWindowEvent(WindowReplaced, hwnd);

        private void RaiseWindowReplacing(nint hwnd) => InvokeWindowEvent(WindowReplacing, hwnd);

        private void RaiseWindowRedrawn(nint hwnd) => InvokeWindowEvent(WindowRedrawn, hwnd);

        private void RaiseWindowFlashing(nint hwnd) => InvokeWindowEvent(WindowFlashing, hwnd);

        private void RaiseRudeAppActivated(nint hwnd) => InvokeWindowEvent(RudeAppActivated, hwnd);
    }
}
