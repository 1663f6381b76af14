using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace ServerService.Reporting
{
    /// <summary>
    /// A filter property that a report route names (e.g. product/{ProductId}) takes the route's
    /// value; without it in the route, it takes the query's value as the other properties do.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class FromRouteOrQueryAttribute : System.Attribute, IBindingSourceMetadata
    {
        public BindingSource BindingSource { get; } = CompositeBindingSource.Create(new[] { BindingSource.Path, BindingSource.Query }, nameof(FromRouteOrQueryAttribute));
    }
}
