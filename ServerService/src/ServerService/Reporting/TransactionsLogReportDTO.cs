using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    public class TransactionsLogReportDTO
    {
        public List<SubjectLogDTO> Logins { get; set; }
        public List<SubjectLogDTO> Registers { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public DateTime StartDate { get; set; }
        /// <summary>
        /// StartDate, EveryDate and EndDate sit beside DateFrom and DateTo; Logins, Registers and
        /// Rows start null.
        /// </summary>
        public bool EveryDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Username { get; set; }
        public List<object> Rows { get; set; }
    }
}
