using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Shifts
{
    public class ShitsGeneralStats
    {
        /// <summary>
        /// Totals of notes used or issued are strings, and per-category counts are untyped lists.
        /// Amounts are decimals, and nothing here makes category amounts add up to totals.
        /// </summary>
        public decimal CreditNotesUsedAmount { get; set; }
        public string NoOfCreditNotesUsed { get; set; }
        public List<object> NoOfCreditNotesUsedByUsagePrepaids { get; set; }
        public decimal CreditNotesUsedByUsagePrepaidsAmount { get; set; }
        public List<object> NoOfCreditNotesUsedByTimedPasses { get; set; }
        public decimal CreditNotesUsedByTimedPassesAmount { get; set; }
        public decimal CreditNotesIssuedAmount { get; set; }
        public string NoOfCreditNotesIssued { get; set; }
        public List<object> NoOfCreditNotesIssuedByUsagePrepaids { get; set; }
        public decimal CreditNotesIssuedByUsagePrepaidsAmount { get; set; }
        public List<object> NoOfCreditNotesIssuedByTimedPasses { get; set; }
        public decimal CreditNotesIssuedByTimedPassesAmount { get; set; }
    }
}
