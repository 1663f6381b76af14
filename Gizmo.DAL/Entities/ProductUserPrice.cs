namespace Gizmo.DAL.Entities
{
    public partial class ProductUserPrice : EntityBase
    {
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Price, points price and purchase options may each be null, meaning the field is not
        /// overridden.
        /// </summary>
        public int? PointsPrice { get; set; }
        public decimal? Price { get; set; }
        public int ProductId { get; set; }
        public global::SharedLib.PurchaseOptionType? PurchaseOptions { get; set; }
        /// <summary>
        /// Both the group and the user may be null.
        /// </summary>
        public int? UserGroupId { get; set; }
        public int? UserId { get; set; }
    }
}
