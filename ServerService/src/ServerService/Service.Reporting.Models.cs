using System;
using System.Collections.Generic;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Reports;
using SharedLib;

namespace Gizmo.Server.Services.Reports
{
    /// <summary>
    /// Report data: ShiftSummaryReport.
    /// </summary>
    public class ShiftSummaryReport
    {
        public int ShiftId { get; set; }
        public decimal StartCash { get; set; }
        public decimal PayIns { get; set; }
        public decimal PayOuts { get; set; }
        /// <summary>
        /// None of these dictionaries is initialized here, so each stays null until it is assigned.
        /// </summary>
        public Dictionary<int, PaymentSummary> Payments { get; set; }
        public Dictionary<int, PaymentSummary> Refunds { get; set; }
        public Dictionary<int, PaymentSummary> DepositPayments { get; set; }
        public Dictionary<int, PaymentSummary> Withdrawals { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Report data: ShiftReport.
    /// </summary>
    public class ShiftReport
    {
        /// <summary>
        /// This repeats the ShiftSummaryReport fields and adds Counts plus operator, register and
        /// start/end data; the two classes share no base, so a field added to one is absent from
        /// the other.
        /// </summary>
        public string CreatedBy { get; set; }
        public int CreatedById { get; set; }
        public string EndedBy { get; set; }
        public int EndedById { get; set; }
        /// <summary>
        /// ShiftEnd can be null, but EndedById is a plain int that reads 0 when unset and EndedBy
        /// reads null.
        /// </summary>
        public DateTime? ShiftEnd { get; set; }
        public bool IsActive { get; set; }
        public bool IsEnding { get; set; }
        public string Operator { get; set; }
        public int OperatorId { get; set; }
        public string RegisterName { get; set; }
        public int RegisterNumber { get; set; }
        public int RegisterId { get; set; }
        public DateTime ShiftStart { get; set; }
        public int ShiftId { get; set; }
        public decimal StartCash { get; set; }
        public decimal PayIns { get; set; }
        public decimal PayOuts { get; set; }
        public Dictionary<int, PaymentSummary> Payments { get; set; }
        public Dictionary<int, PaymentSummary> Refunds { get; set; }
        public Dictionary<int, PaymentSummary> DepositPayments { get; set; }
        public Dictionary<int, ShiftCountSummary> Counts { get; set; }
        public Dictionary<int, PaymentSummary> Withdrawals { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Report data: SaleSummaryReport.
    /// </summary>
    public class SaleSummaryReport
    {
        public string InvoicesByMopAndOperator { get; set; }
        public string InvoicesByPaymentMethod { get; set; }
        public string WithdrawalsByPaymentMethod { get; set; }
        public Dictionary<int, OperatorBasicSummary> WithdrawalsByOperator { get; set; }
        /// <summary>
        /// These lists are typed object, so any element shape can be stored and readers must cast.
        /// </summary>
        public List<object> Refunds { get; set; }
        public List<object> OperatorsRefunds { get; set; }
        public string ChargingsByPaymentMethod { get; set; }
        public string ChargingsByOperator { get; set; }
        /// <summary>
        /// This is a single decimal, not a per-method grouping like PaymentsByMethod.
        /// </summary>
        public decimal DepositsByPaymentMethod { get; set; }
        public decimal InvoicedWithCashTotal { get; set; }
        public Dictionary<int, OperatorBasicSummary> TotalsByOperator { get; set; }
        public decimal Invoiced { get; set; }
        public int InvoiceCount { get; set; }
        public decimal InvoicePaymentTotal { get; set; }
        public int InvoicePaymentCount { get; set; }
        public int VoidedInvoicesCount { get; set; }
        public decimal VoidedInvocesSubTotal { get; set; }
        public decimal VoidedInvocesTotal { get; set; }
        public decimal DepositPaymentTotal { get; set; }
        public int DepositPaymentCount { get; set; }
        public decimal Revenue { get; set; }
        public decimal Net { get; set; }
        public decimal Tax { get; set; }
        public decimal Outstanding { get; set; }
        public decimal Cost { get; set; }
        public Dictionary<int, InvoicePaymentSummary> PaymentsByMethod { get; set; }
        public Dictionary<int, OperatorInvoicePaymentSummary> InvoicedByOperator { get; set; }
        public Dictionary<int, OperatorBasicSummary> VoidsByOperator { get; set; }
        public decimal Withdrawals { get; set; }
        public decimal PayInsOutsTotal { get; set; }
        public Dictionary<int, OperatorBasicSummary> PayInsOutsByOperator { get; set; }
        public decimal RefundsTotal { get; set; }
        public decimal CashRefunds { get; set; }
        public decimal DepositRefunds { get; set; }
        public Dictionary<int, InvoicePaymentSummary> RefundsByMethod { get; set; }
        public Dictionary<int, OperatorBasicSummary> RefundsByOperator { get; set; }
        public decimal NonDepositSales { get; set; }
        public decimal Proceeds { get; set; }
        public Dictionary<int, InvoicePaymentSummary> ProceedsByMethod { get; set; }
        public Dictionary<int, OperatorInvoicePaymentSummary> ProceedsByOperator { get; set; }
        public decimal ProceedsCurrent { get; set; }
        public decimal ProceedsPrevious { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Report data: SaleReport.
    /// </summary>
    public class SaleReport
    {
        /// <summary>
        /// Products is an IEnumerable and may hold a deferred sequence that runs again on each
        /// enumeration; the other two are lists.
        /// </summary>
        public IEnumerable<SaleReportProductEntry> Products { get; set; }
        public List<SaleReportProductEntry> DeletedTimeProducts { get; set; }
        public List<SaleReportProductEntry> FixedTime { get; set; }
        public int SessionTime { get; set; }
        public decimal SessionTimeTotal { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Report data: UserGeneralReport.
    /// </summary>
    public class UserGeneralReport
    {
        public int UserId { get; set; }
        public DateTime Created { get; set; }
        public decimal TotalDeposits { get; set; }
        public decimal TotalWitdrawals { get; set; }
        public decimal TotalPoints { get; set; }
        public decimal TotalPointsRedeemed { get; set; }
        public double TotalSessionTime { get; set; }
        public decimal TotalSpent { get; set; }
        public decimal TotalProductSpent { get; set; }
        public decimal TotalSessionSpent { get; set; }
        public decimal TotalTimeProductSpent { get; set; }
        public decimal TotalFixedTimeSpent { get; set; }
        public int TotalSessions { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Report data: FinancialsReportData.
    /// </summary>
    public class FinancialsReportData
    {
        /// <summary>
        /// This holds one row of totals per group, identified by GroupId and GroupName.
        /// </summary>
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public decimal TotalDiscounts { get; set; }
        public decimal TotalReturns { get; set; }
        public decimal TotalSales { get; set; }
        public decimal TotalTaxes { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Report data: SaleReportProductEntry.
    /// </summary>
    public class SaleReportProductEntry
    {
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal Total { get; set; }
        public string Type { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Report data: ShiftCountSummary.
    /// </summary>
    public class ShiftCountSummary
    {
        public int ShiftId { get; set; }
        public int PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; }
        public decimal StartCash { get; set; }
        public decimal Sales { get; set; }
        public decimal Deposits { get; set; }
        public decimal Withdrawals { get; set; }
        public decimal Refunds { get; set; }
        public decimal Voids { get; set; }
        public decimal PayIns { get; set; }
        public decimal PayOuts { get; set; }
        /// <summary>
        /// Expected, Actual and Difference are stored separately, and nothing here recomputes
        /// Difference when either of the others changes.
        /// </summary>
        public decimal Expected { get; set; }
        public decimal Actual { get; set; }
        public decimal Difference { get; set; }
        public string Note { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Invoice payments and deposit payments are counted and totalled separately for each payment
    /// method.
    /// </summary>
    public class InvoicePaymentSummary
    {
        public int PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; }
        public int InvoicePaymentCount { get; set; }
        public decimal InvoicePaymentTotal { get; set; }
        public int DepositPaymentCount { get; set; }
        public decimal DepositPaymentTotal { get; set; }
    }

    public class OperatorInvoicePaymentSummary
    {
        public int OperatorId { get; set; }
        public string OperatorName { get; set; }
        /// <summary>
        /// InvoiceCount counts invoices, while InvoicePaymentCount counts payments, and one invoice
        /// can take several payments.
        /// </summary>
        public int InvoiceCount { get; set; }
        public int InvoicePaymentCount { get; set; }
        /// <summary>
        /// PaymentTotal is derived from the two totals and cannot be set; for example, 120 + 30
        /// gives 150.
        /// </summary>
        public decimal InvoicePaymentTotal { get; set; }
        public int DepositPaymentCount { get; set; }
        public decimal DepositPaymentTotal { get; set; }
        /// <summary>
        /// Invoice and deposit payments together.
        /// </summary>
        public decimal PaymentTotal => InvoicePaymentTotal + DepositPaymentTotal;
    }

    /// <summary>
    /// This shared shape holds a count and a total per operator for withdrawals, voids,
    /// pay-ins/outs and refunds in SaleSummaryReport.
    /// </summary>
    public class OperatorBasicSummary
    {
        public int OperatorId { get; set; }
        public string OperatorName { get; set; }
        public int Count { get; set; }
        public decimal Total { get; set; }
    }
}
