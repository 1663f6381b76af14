namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// Minutes and the weekday and weekend limits are int, so fractions of a minute cannot be
    /// stored. AppGroupId is nullable.
    /// </summary>
    public class ProductTime : ProductBase
    {
        public int? AppGroupId { get; set; }

        public global::SharedLib.ProductTimeExpirationOptionType ExpirationOptions { get; set; }

        public global::SharedLib.ExpireAfterType ExpireAfterType { get; set; }

        public int ExpireAtDayTimeMinute { get; set; }

        public global::SharedLib.ExpireFromOptionType ExpireFromOptions { get; set; }

        public int ExpiresAfter { get; set; }

        public int Minutes { get; set; }

        public int UsageOptions { get; set; }

        public int UseOrder { get; set; }

        public int WeekDayMaxMinutes { get; set; }

        public int WeekEndMaxMinutes { get; set; }
    }
}
