using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Users
{
    public class TopUsersReportFilterDTO
    {
        public int UserId { get; set; }
        public int ShiftId { get; set; }
        public int PosId { get; set; }
        public int User1GroupId { get; set; }
        public int User2GroupId { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// Only TopUsersNumber carries FromRouteOrQuery; being an int it is 0 when not supplied.
        /// </summary>
        [FromRouteOrQuery] public int TopUsersNumber { get; set; }
        public string Range { get; set; }
        public string Group { get; set; }
        /// <summary>
        /// FilterCategoryIds is null unless sent.
        /// </summary>
        public List<int> FilterCategoryIds { get; set; }
        public int Month { get; set; }
        public bool Accumulative { get; set; }
    }
}
