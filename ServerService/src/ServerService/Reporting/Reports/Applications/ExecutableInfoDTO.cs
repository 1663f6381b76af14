using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Applications
{
    public class ExecutableInfoDTO
    {
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public int ExecutableId { get; set; }
        public string ExecutableName { get; set; }
        /// <summary>
        /// Executions holds untyped objects and stays null until assigned.
        /// </summary>
        public List<object> Executions { get; set; }
    }
}
