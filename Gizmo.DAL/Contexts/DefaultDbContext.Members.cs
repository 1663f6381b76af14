namespace Gizmo.DAL.Contexts
{
    public partial class DefaultDbContext
    {
        /// <summary>
        /// Saves the pending changes, raising their entity events like <see cref="SaveChangesAsync(bool, CancellationToken)"/>.
        /// </summary>
        public Task<int> SaveChangesAsyncCore(CancellationToken cancellationToken = default)
        {
            return SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// The context as it is, for checks that must not wait on retries.
        /// </summary>
        public DefaultDbContext Instant()
        {
            return this;
        }

        /// <summary>
        /// Whether the database of this context answers.
        /// </summary>
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        {
            return Database.CanConnectAsync(cancellationToken);
        }
    }
}
