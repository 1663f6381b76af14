using MessagePack;
using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user product as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserProductModel : IWebApiModel
{
    /// <summary>
    /// Bundle and TimeProduct are null unless set; nothing here ties them to ProductType.
    /// </summary>
    public UserProductBundleModel Bundle { get; set; }

    public DateTime CreatedTime { get; set; }

    public int? DefaultImageId { get; set; }

    public string Description { get; set; }

    public int DisplayOrder { get; set; }

    /// <summary>
    /// HiddenHostGroups holds host group ids as plain ints.
    /// </summary>
    public IEnumerable<int> HiddenHostGroups { get; set; }

    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsRestrictedForGuest { get; set; }

    public bool IsRestrictedForUserGroup { get; set; }

    public bool IsStockLimited { get; set; }

    public string Name { get; set; }

    public OrderOptionType OrderOptions { get; set; }

    /// <summary>
    /// The points fields are nullable while Price is not, so a product can lack a points price.
    /// </summary>
    public int? PointsAward { get; set; }

    public int? PointsPrice { get; set; }

    public decimal Price { get; set; }

    public int ProductGroupId { get; set; }

    public ProductType ProductType { get; set; }

    public ProductPurchaseAvailabilityModel PurchaseAvailability { get; set; }

    public PurchaseOptionType PurchaseOptions { get; set; }

    public UserProductTimeModel TimeProduct { get; set; }
}
