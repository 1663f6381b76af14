using System;

namespace ServerService.Reporting
{
    public class UserSessionDTO
    {
        public string UserNotes { get; set; }
        public DateTime From { get; set; }
        public int StationId { get; set; }
        /// <summary>
        /// To, StartTime and EndTime are nullable; From always holds a value.
        /// </summary>
        public DateTime? To { get; set; }
        public int Id { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public decimal TotalMinutes { get; set; }
    }
}
