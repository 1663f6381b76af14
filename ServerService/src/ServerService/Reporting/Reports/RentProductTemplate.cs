using System.Collections.Generic;

namespace ServerService.Reporting.Reports
{
    public class RentProductTemplate
    {
        /// <summary>
        /// Products is an untyped list and stays null until assigned.
        /// </summary>
        public List<object> Products { get; set; }
    }
}
