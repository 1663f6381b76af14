using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// Both members are plain settable values with no computation behind them.
    /// </summary>
    public class Graph
    {
        public List<object> CalculateQuarters { get; set; }
        public string RoundUpHalfMonthStart { get; set; }
    }
}
