using System;

namespace ServerService.Reporting
{
    public class SubjectLogDTO
    {
        public int Id { get; set; }
        public string OpenedBy { get; set; }
        public DateTime OpenTime { get; set; }
        /// <summary>
        /// CloseTime is not nullable; an unset CloseTime reads as DateTime.MinValue.
        /// </summary>
        public DateTime CloseTime { get; set; }
        public string SubjectType { get; set; }
        public decimal OpenBalance { get; set; }
        public decimal CloseBalance { get; set; }
        public string Description { get; set; }
    }
}
