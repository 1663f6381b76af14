using System;
using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class UserReportDTO
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public DateTime SignUpDate { get; set; }
        public int DiscountId { get; set; }
        /// <summary>
        /// The discount fields sit on the report row itself rather than in a nested object.
        /// </summary>
        public string DiscounProductKey { get; set; }
        public string DiscountName { get; set; }
        public string DiscounProductName { get; set; }
        public decimal DiscountAmount { get; set; }
        public int UniqueId { get; set; }
        public string AddressCountry { get; set; }
        public string AddressRegion { get; set; }
        public string AddressTown { get; set; }
        public string AddressStreet { get; set; }
        public string AddressNumber { get; set; }
        public string Sex { get; set; }
        public int ProfileImageId { get; set; }
        public string ImageUrl { get; set; }
        public decimal Sessions { get; set; }
        public List<object> Reports { get; set; }
        public List<object> OrganizationSettings { get; set; }
        /// <summary>
        /// DateFrom and DateTo are nullable here, unlike the DateTime pair on the filter.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int Logins { get; set; }
        /// <summary>
        /// LoginTime is text, while Logins is a count.
        /// </summary>
        public string LoginTime { get; set; }
        public decimal Deposits { get; set; }
        public decimal Withdrawals { get; set; }
        public decimal FixedTime { get; set; }
        public decimal TimeProducts { get; set; }
        public decimal Products { get; set; }
        public decimal PointsEarned { get; set; }
        public int Redeemed { get; set; }
        public decimal MoneySpend { get; set; }
        public int CheckOutItems { get; set; }
        /// <summary>
        /// Photo holds raw image bytes, kept beside ImageUrl and ProfileImageId.
        /// </summary>
        public byte[] Photo { get; set; }
        public UserDTO User { get; set; }
        /// <summary>
        /// The two chart lists start empty, not null, unlike Reports and OrganizationSettings,
        /// which have no initialiser.
        /// </summary>
        public List<ChartRecordDTO> SessionTimeChartRecords { get; set; } = new();
        public List<ChartRecordDTO> InvoicesChartRecords { get; set; } = new();
    }
}
