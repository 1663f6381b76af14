using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// Recursive: SubGroupSessionsEstimations holds rows of this same type and starts null.
    /// Duration is text.
    /// </summary>
    public class GroupSessionsEstimationDTO
    {
        public string Name { get; set; }
        public decimal Value { get; set; }
        public decimal Quantity { get; set; }
        public decimal EstimatedRevenuePercentage { get; set; }
        public long TotalMinutes { get; set; }
        public string Duration { get; set; }
        public decimal HoursPercentage { get; set; }
        public List<GroupSessionsEstimationDTO> SubGroupSessionsEstimations { get; set; }
    }
}
