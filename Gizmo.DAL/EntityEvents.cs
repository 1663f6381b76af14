using System.Collections;

namespace Gizmo.DAL
{
    /// <summary>
    /// Entities of one type added, modified or removed by one save.
    /// </summary>
    public interface IEntityEventArgs
    {
        Type EntityType { get; }

        SharedLib.EntityEventType Type { get; }

        IEnumerable AddedItems { get; }

        IEnumerable RemovedItems { get; }

        IEnumerable<object> AllItems { get; }
    }

    /// <summary>
    /// The items are copied into lists at construction, so later changes to the source sequences do
    /// not show.
    /// </summary>
    public class EntityEventArgs<T> : EventArgs, IEntityEventArgs
    {
        /// <summary>
        /// Cast&lt;T&gt; throws InvalidCastException on an item that is not a T, and a null
        /// sequence throws ArgumentNullException. Empty sequences give empty lists.
        /// </summary>
        public EntityEventArgs(SharedLib.EntityEventType type, IEnumerable<object> addedItems, IEnumerable<object> removedItems)
        {
            Type = type;
            AddedItems = addedItems.Cast<T>().ToList();
            RemovedItems = removedItems.Cast<T>().ToList();
        }

        public Type EntityType => typeof(T);

        public SharedLib.EntityEventType Type { get; }

        public IEnumerable<T> AddedItems { get; }

        public IEnumerable<T> RemovedItems { get; }

        /// <summary>
        /// Added items come first and removed items follow, so an entity in both lists appears
        /// twice.
        /// </summary>
        public IEnumerable<object> AllItems => AddedItems.Concat(RemovedItems).Cast<object>();

        /// <summary>
        /// These expose the typed lists through the non-generic interface members.
        /// </summary>
        IEnumerable IEntityEventArgs.AddedItems => AddedItems;

        IEnumerable IEntityEventArgs.RemovedItems => RemovedItems;
    }
}
