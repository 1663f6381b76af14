namespace Microsoft.Extensions.Options
{
    /// <summary>
    /// Reads and writes <see cref="IStoreOptions"/> kept in the database, one setting per option key of the type's group.
    /// </summary>
    public interface IOptionsStoreService
    {
        /// <summary>
        /// Raised after a write is committed.
        /// </summary>
        event EventHandler<EventArgs> Changed;

        Task WriteAsync<TOptions>(TOptions options, CancellationToken cancellationToken = default) where TOptions : class, IStoreOptions;

        Task WriteAsync(StoreOptionsWritePack optionsPack, CancellationToken cancellationToken = default);

        Task<TOptions> ReadAsync<TOptions>(CancellationToken cancellationToken = default) where TOptions : class, IStoreOptions, new();

        Task<StoreOptionsReadPack> ReadAsync(string type, CancellationToken cancellationToken = default);

        Task<StoreOptionsReadPack> ReadAsync(Type type, CancellationToken cancellationToken = default);

        Task<IEnumerable<StoreOptionsReadPack>> ReadAllAsync(CancellationToken cancellationToken = default);
    }
}
