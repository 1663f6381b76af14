/*
 * Builds the shifts log report for a date range, optionally narrowed to one operator and one
 * register, each of which must exist in the database or the call throws EntityNotFoundException.
 * One query loads the matching shifts, each with its payment, refund, deposit and withdrawal
 * lines, its shift counts and its pay-in and pay-out sums. GetShiftDto turns each row into a shift
 * DTO while the database context is still open. After the context is disposed, the method
 * recomputes each shift's Expected figure and sums the report totals, keeping active and closed
 * shifts apart.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using ReportEngine.Converters;
using Gizmo.Server.Services.Reports;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Shifts;
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        public async Task<ShiftsLogReportDTO> GenerateShiftsLogReportDataAsync(ShiftsLogReportFilterDTO filters)
        {
            // The report echoes the requested range and report type, so the caller gets back the
            // filters that produced it.
            ShiftsLogReportDTO report = new ShiftsLogReportDTO
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo,
                ShiftsLogReportType = filters.ShiftsLogReportType
            };
            ResourceManager rm = ResourceManager;
            string cashText = rm.GetString("REPORTS_FINANCIAL_CASH");
            string creditCardText = rm.GetString("REPORTS_FINANCIAL_CREDIT_CARD");
            using (var db = GetDbNonProxyContext())
            {
                // A filter id that matches no operator throws instead of quietly giving an empty
                // report.
                if (filters.OperatorId != null)
                {
                    var @operator = db.UsersOperator.Where(a => a.Id == filters.OperatorId.Value).FirstOrDefault();
                    if (@operator != null)
                    {
                        report.OperatorId = filters.OperatorId.Value;
                        report.OperatorName = @operator.Username;
                    }
                    else
                        throw new EntityNotFoundException(filters.OperatorId.Value, typeof(UserOperator));
                }
                // The same check as for the operator: a missing register throws
                // EntityNotFoundException.
                if (filters.RegisterId != null)
                {
                    var register = db.Registers.Where(a => a.Id == filters.RegisterId.Value).FirstOrDefault();
                    if (register != null)
                    {
                        report.RegisterId = filters.RegisterId.Value;
                        report.RegisterName = register.Name;
                    }
                    else
                        throw new EntityNotFoundException(filters.RegisterId.Value, typeof(Register));
                }
                var paymentMethods = db.PaymentMethods
                                            .AsNoTracking()
                                            .Where(a => a.Id >= -2)
                                            .Select(a => new ListItemDTO
                                            {
                                                Id = a.Id,
                                                Name = a.Name
                                            })
                                            .ToList();
                foreach (var paymentMethod in paymentMethods)
                {
                    if (paymentMethod.Id < 0)
                    {
                        switch (paymentMethod.Id)
                        {
                            case -2:
                                paymentMethod.Name = creditCardText;
                                break;
                            case -1:
                                paymentMethod.Name = cashText;
                                break;
                        }
                    }
                }
                // A shift is included when it overlaps the range: it is still open or ended at or
                // after DateFrom, and it was created strictly before DateTo. With DateFrom 10:00
                // and DateTo 18:00, a shift created at 08:00 and ended at 11:00 is included, while
                // one created at exactly 18:00 is not. A null operator or register filter matches
                // every shift.
                var shiftsQuery = db.Shifts
                    .Where(a => (a.EndTime == null || (a.EndTime != null && a.EndTime.Value >= filters.DateFrom)) &&
                                a.CreatedTime < filters.DateTo &&
                                (filters.OperatorId == null || a.OperatorId == filters.OperatorId) &&
                                (filters.RegisterId == null || a.RegisterId == filters.RegisterId));
                // The whole projection is sent as one query, and ToListAsync materializes it
                // before any in-memory work starts.
                var shifts = await shiftsQuery
                    .Select(a => new
                    {
                        ShiftId = a.Id,
                        a.IsActive,
                        StartCash = a.StartCash,
                        RegisterId = a.RegisterId,
                        Register = a.Register.Name,
                        Operator = a.Operator.Username,
                        EndedBy = a.EndedBy.Username,
                        StartTime = a.Start,
                        EndTime = a.EndTime,
                        // One line per payment, refund or deposit, not per method: MariaDB cannot
                        // group inside this projection (no lateral joins), and GetShiftDto sums the
                        // lines per method anyway.
                        Payments = a.Payments
                            .Select(p => new PaymentSummary
                            {
                                PaymentMethodId = p.PaymentMethodId,
                                PaymentMethodName = p.PaymentMethod.Name,
                                Amount = p.Amount,
                                Count = 1
                            }).ToList(),
                        Refunds = a.Refunds
                            .Where(refund => !db.DepositPaymentRefunds.Any(x => x.Id == refund.Id && x.DepositPaymentId == null))
                            .Select(rf => new PaymentSummary
                            {
                                PaymentMethodId = rf.RefundMethodId,
                                PaymentMethodName = rf.RefundMethod.Name,
                                Amount = rf.Amount,
                                Count = 1
                            }).ToList(),
                        Deposits = a.DepositPayments
                            .Select(p => new PaymentSummary
                            {
                                PaymentMethodId = p.Payment.PaymentMethodId,
                                PaymentMethodName = p.Payment.PaymentMethod.Name,
                                Amount = p.Payment.Amount,
                                Count = 1
                            }).ToList(),
                        Counts = a.ShiftCounts.Select(count => new ShiftCountSummary
                        {
                            PaymentMethodId = count.PaymentMethodId,
                            PaymentMethodName = count.PaymentMethod.Name,
                            Actual = count.Actual,
                            Deposits = count.Deposits,
                            Difference = count.Difference,
                            Expected = count.Expected,
                            Note = count.Note,
                            PayIns = count.PayIns,
                            PayOuts = count.PayOuts,
                            Refunds = count.Refunds,
                            Voids = count.Voids,
                            Sales = count.Sales,
                            ShiftId = count.ShiftId,
                            StartCash = count.StartCash,
                            Withdrawals = count.Withdrawals
                        }),
                        Withdrawals = a.Refunds
                            .Where(refund => db.DepositPaymentRefunds.Any(x => x.Id == refund.Id && x.DepositPaymentId == null))
                            .Select(refund => new PaymentSummary
                            {
                                PaymentMethodId = refund.RefundMethodId,
                                PaymentMethodName = refund.RefundMethod.Name,
                                Amount = refund.Amount,
                                Count = 1
                            }).ToList(),
                        PayIns = a.RegisterTransactions.Where(rt => rt.Type == SharedLib.RegisterTransactionType.PayIn)
                            .Select(rt => rt.Amount)
                            .Sum(),
                        PayOuts = a.RegisterTransactions.Where(rt => rt.Type == SharedLib.RegisterTransactionType.PayOut)
                            .Select(rt => rt.Amount)
                            .Sum()
                    })
                    .ToListAsync();
                // GetShiftDto receives the open context, so this step must stay inside the using
                // block. Shifts are sorted by ascending id after conversion, not in the query.
                report.Shifts = shifts
                    .Select(a => GetShiftDto(db, a.ShiftId, a.IsActive, a.StartCash, a.RegisterId, a.Register,
                                    a.Operator, a.EndedBy, a.StartTime, a.EndTime, a.Payments,
                                    a.Refunds, a.Deposits, a.Counts, a.Withdrawals, a.PayIns, a.PayOuts))
                    .OrderBy(a => a.ShiftId)
                    .ToList();
            }
            // This runs after the context is disposed and uses only values already held in the
            // DTOs.
            foreach (var shift in report.Shifts)
            {
                // Expected is start cash plus sales and deposits, minus withdrawals and refunds.
                // For example, 100 + 250 + 50 − 30 − 20 = 350. Pay-ins and pay-outs are not part
                // of this formula.
                shift.Expected = shift.StartCash + shift.Sales + shift.Deposits - shift.Withdrawals - shift.Refunds;
                // Detail rows get the same formula, but only for the Sessions report type. Other
                // types leave the details as GetShiftDto built them.
                if (filters.ShiftsLogReportType == ShiftsLogReportTypes.Sessions)
                {
                    //Details
                    foreach (var detail in shift.Details)
                    {
                        detail.Expected = detail.StartCash + detail.Sales + detail.Deposits - detail.Withdrawals - detail.Refunds;
                    }
                }
            }
            // For active shifts, the total is what came in since each shift opened: Expected minus
            // StartCash. A shift with Expected 350 and StartCash 100 adds 250.
            report.TotalExpectedExcludingStartCashActive = report.Shifts
                .Where(a => a.IsActive)
                .Sum(a => a.Expected - a.StartCash);
            // Only closed shifts count toward the total duration. Their minutes are summed, and
            // DateConverters formats the sum as an hours string.
            report.TotalDuration = DateConverters.MinutesToHoursString(
                report.Shifts
                .Where(a => a.IsActive == false)
                .Sum(a => a.DurationMinutes));

            // This is the same sum as the active-shift total above, but for closed shifts only.
            report.TotalExpectedExcludingStartCash = report.Shifts
                .Where(a => a.IsActive == false)
                .Sum(a => a.Expected - a.StartCash);
            // The difference total also covers closed shifts only. Active shifts add nothing to
            // it.
            report.TotalDifference = report.Shifts
                .Where(a => a.IsActive == false)
                .Sum(a => a.Difference);

            //End
            return report;
        }

    }
}
