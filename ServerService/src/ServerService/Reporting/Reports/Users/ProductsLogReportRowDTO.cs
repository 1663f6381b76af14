using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// CreatedTime and OnHand are nullable, so a row may carry no time or stock level.
    /// </summary>
    public class ProductsLogReportRowDTO
    {
        public int Id { get; set; }
        public DateTime? CreatedTime { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public StockTransactionType Type { get; set; }
        public decimal Amount { get; set; }
        public decimal? OnHand { get; set; }
        public int OperatorId { get; set; }
    }
}
