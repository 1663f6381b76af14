using System.Collections.Generic;

namespace ServerService.Reporting.Reports
{
    public class DepositTransactionsTemplate
    {
        /// <summary>
        /// Transactions holds untyped objects and is null until assigned.
        /// </summary>
        public List<object> Transactions { get; set; }
    }
}
