using System;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// DateTimeTo is declared before DateTimeFrom; both default to DateTime.MinValue.
    /// </summary>
    public class ProductsFilterDTO
    {
        public DateTime DateTimeTo { get; set; }
        public DateTime DateTimeFrom { get; set; }
    }
}
