namespace SharedLib.Commands
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A request sent through a dispatcher that the caller waits on; Data holds the last reply.
    /// The waits throw when the other side reports that the operation failed.
    /// </summary>
    public interface ISyncOperation
    {
        object Data { get; }

        void StartEx();
        void WaitCompleteEx();
        Task StartAsync(CancellationToken cancellationToken = default);
        Task WaitCompleteAsync(CancellationToken cancellationToken = default);
        void SendUpdate(params object[] parameters);
        void WaitUpdateEx();
        void Release();
    }
}
