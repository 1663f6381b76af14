namespace Gizmo.DAL.Contexts
{
    public interface IGizmoDbContextProviderConcrete
    {
        /// <summary>
        /// A context whose navigation properties load lazily.
        /// </summary>
        DefaultDbContext GetDbContext();

        /// <summary>
        /// A context without lazy loading.
        /// </summary>
        DefaultDbContext GetDbNonProxyContext();

        Task<DefaultDbContext> CreateAsync() => Task.FromResult(GetDbNonProxyContext());
    }

    /// <summary>
    /// Hands out contexts on the database that <see cref="GizmoDatabase"/> opened.
    /// </summary>
    public class GizmoDbContextProvider : IGizmoDbContextProviderConcrete, IGizmoDbContextProvider
    {
        public DefaultDbContext GetDbContext() => new DefaultDbContext(true);

        public DefaultDbContext GetDbNonProxyContext() => new DefaultDbContext(false);

        IGizmoDBContext IGizmoDbContextProvider.GetDbContext() => GetDbContext();

        IGizmoDBContext IGizmoDbContextProvider.GetDbNonProxyContext() => GetDbNonProxyContext();
    }
}
