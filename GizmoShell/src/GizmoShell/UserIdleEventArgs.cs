namespace GizmoShell
{
    /// <summary>
    /// Raised when the user becomes idle (no input for Shell.UserIdleTimeout) or active again.
    /// </summary>
    public class UserIdleEventArgs : EventArgs
    {
        public UserIdleEventArgs(bool isIdle)
        {
            IsIdle = isIdle;
        }

        public bool IsIdle { get; }
    }
}
