namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// The entity <typeparamref name="TEntity"/> with the given id cannot be changed or deleted while in use.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.EntityInUseException)]
    public class EntityInUseException<TEntity> : Exception
    {
        public EntityInUseException(int id, string message) : base(message)
        {
            Id = id;
        }

        public int Id { get; }
    }

    /// <summary>
    /// <typeparamref name="TEntity"/> with the given id is already referenced by <typeparamref name="TReferencing"/> with the given id.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.EntityAlreadyReferencedException)]
    public class EntityAlreadyReferencedException<TEntity, TReferencing> : Exception
    {
        public EntityAlreadyReferencedException(int id, int referencingId)
            : base($"{typeof(TEntity).Name} ({id}) is already referenced by {typeof(TReferencing).Name} ({referencingId}).")
        {
        }
    }

    /// <summary>
    /// <typeparamref name="TEntity"/> with the given id is not referenced by <typeparamref name="TReferencing"/> with the given id.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.EntityNotReferencedException)]
    public class EntityNotReferencedException<TEntity, TReferencing> : Exception
    {
        public EntityNotReferencedException(int id, int referencingId)
            : base($"{typeof(TEntity).Name} ({id}) is not referenced by {typeof(TReferencing).Name} ({referencingId}).")
        {
        }
    }
}
