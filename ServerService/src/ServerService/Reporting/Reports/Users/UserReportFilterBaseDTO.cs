using System;

namespace ServerService.Reporting.Reports.Users
{
    public class UserReportFilterBaseDTO
    {
        /// <summary>
        /// UserId is nullable; DateFrom and DateTo default to DateTime.MinValue.
        /// </summary>
        [FromRouteOrQuery] public int? UserId { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
    }
}
