namespace Gizmo.DAL
{
    /// <summary>
    /// A database context handed out by a context provider.
    /// </summary>
    public interface IGizmoDBContext : IDisposable
    {
        int SaveChanges();
    }

    public interface IGizmoDbContextProvider
    {
        IGizmoDBContext GetDbContext();

        IGizmoDBContext GetDbNonProxyContext();
    }

    /// <summary>
    /// Marks the service that owns the data repositories.
    /// </summary>
    public interface IDBRepository
    {
    }

    public interface IUserNameEmail
    {
        string Username { get; }
    }

    public enum AccountType
    {
        Member,
        Guest
    }
}
