using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting.Reports.Users
{
    public class ReportScheduledTaskExecution
    {
        public ReportScheduledTask Task { get; set; }
        public string Schedule { get; set; }
        public DateTime NextExecution { get; set; }
        /// <summary>
        /// PreviousExecution is nullable, while NextExecution always holds a DateTime.
        /// </summary>
        public DateTime? PreviousExecution { get; set; }
    }
}
