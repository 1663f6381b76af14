using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// Items sold to one named user group, split by kind. All the lists start null.
    /// </summary>
    public class FinancialReportUserGroupInvoicesDTO
    {
        public List<SoldProductDTO> ProductsSold { get; set; }
        public List<SoldProductDTO> FixedTimeProductsSold { get; set; }
        public List<SoldProductDTO> SessionTimeProductsSold { get; set; }
        public List<SoldProductDTO> TimeOffersSold { get; set; }
        public List<SoldProductDTO> BundlesSold { get; set; }
        public string Name { get; set; }
    }
}
