namespace Gizmo.DAL.Entities
{
    /// <summary>
    /// Base of every entity: the integer key, stored in the column named after the entity (<c>&lt;Entity&gt;Id</c>).
    /// </summary>
    public abstract class EntityBase
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Image entities (their events are handled together by image id).
    /// </summary>
    public abstract class ImageBase : EntityBase
    {
        public byte[] Image { get; set; }
    }

    /// <summary>
    /// Entities that record the operator who created them.
    /// </summary>
    public abstract class CreatedByOperatorBase : EntityBase
    {
        public int? CreatedById { get; set; }

        public virtual UserOperator CreatedBy { get; set; }
    }

    /// <summary>
    /// Entities that are marked deleted instead of being removed.
    /// </summary>
    public interface IDeletable
    {
        bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Time lines that are used up by usage.
    /// </summary>
    public interface ITimeDepletable
    {
        bool IsDepleted { get; set; }
    }

    /// <summary>
    /// Invoice lines that refer back to the order line they were billed from.
    /// </summary>
    public interface IOrderLineReference
    {
        int OrderLineId { get; set; }
    }
}
