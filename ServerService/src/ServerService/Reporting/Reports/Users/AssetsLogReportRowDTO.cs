using System;

namespace ServerService.Reporting.Reports.Users
{
    public class AssetsLogReportRowDTO
    {
        public int Id { get; set; }
        /// <summary>
        /// CreatedTime is nullable while CheckInTime is not, so an unset CheckInTime reads as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? CreatedTime { get; set; }
        public int AssetId { get; set; }
        public string AssetTypeName { get; set; }
        public int UserId { get; set; }
        public DateTime CheckInTime { get; set; }
        public bool IsActive { get; set; }
    }
}
