namespace CoreLib.Threading
{
    /// <summary>
    /// Cooperative abort flag polled by long operations.
    /// </summary>
    public interface IAbortHandle
    {
        bool IsAborted { get; }

        void Abort();
    }
}
