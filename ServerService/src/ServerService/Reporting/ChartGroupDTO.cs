using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// A named series of chart records. GroupRecords starts null, not empty.
    /// </summary>
    public class ChartGroupDTO
    {
        public string Name { get; set; }
        public List<ChartRecordDTO> GroupRecords { get; set; }
    }
}
