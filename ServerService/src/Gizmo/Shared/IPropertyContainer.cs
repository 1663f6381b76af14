namespace Gizmo.Shared
{
    /// <summary>
    /// Holds property groups, each reached by its type.
    /// </summary>
    public interface IPropertyContainer
    {
        T Get<T>();
    }
}
