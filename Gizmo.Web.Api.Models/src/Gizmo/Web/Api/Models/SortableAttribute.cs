namespace Gizmo.Web.Api.Models;

/// <summary>
/// Marks a model property that lists can be sorted by; <see cref="Name"/> names the entity
/// property when it differs.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class SortableAttribute : Attribute
{
    public SortableAttribute()
    {
    }

    public SortableAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
