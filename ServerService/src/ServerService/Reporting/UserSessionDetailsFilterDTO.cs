using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    public class UserSessionDetailsFilterDTO
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public object?[] UserIds { get; set; }
        public List<int> StatusIds { get; set; }
        /// <summary>
        /// PageNumber and PageSize are strings, so they must be parsed before use.
        /// </summary>
        public string PageNumber { get; set; }
        public string PageSize { get; set; }
    }
}
