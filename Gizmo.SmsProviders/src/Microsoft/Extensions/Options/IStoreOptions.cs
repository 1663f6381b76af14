namespace Microsoft.Extensions.Options;

/// <summary>
/// Marks an options class whose values are kept in the options store (see <see cref="StoreOptionKeyAttribute"/>).
/// </summary>
public interface IStoreOptions
{
}
