/*
 * Builds one sales summary report from the database for an optional time window, operator and
 * register. It opens a single context, starts several entity queries, and narrows each one by
 * whichever filters are given. It then reads totals and counts with database aggregates and loads
 * rows into memory to group them by payment method or by operator. Deposit, withdrawal, pay-in/out
 * and refund figures are merged into the per-method and per-operator dictionaries in a fixed
 * order. Every query runs before the context is disposed, so the returned report holds only plain
 * values.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerService
{


    public partial class Service
    {
        /// <summary>
        /// Each null argument means that filter is skipped. With all four null, every row in each
        /// table counts, apart from the payment and refund methods excluded by id further down.
        /// </summary>
        public SaleSummaryReport SaleSummaryReportGet(DateTime? start, DateTime? end, int? employeeId, int? registerId)
        {
            // All IQueryable values below are deferred. They must be enumerated or aggregated
            // inside this block, because the context is disposed at its end.
            using (var context = GetDbNonProxyContext())
            {
                // Both lookups are loaded in full, once, so names can be resolved in memory later.
                // Any method or operator id used as an index further down must exist here, or the
                // indexer throws KeyNotFoundException.
                var paymentMethods = context.PaymentMethods.Select(x => new { x.Id, x.Name }).ToDictionary(a => a.Id, a => a.Name);
                var operators = context.UsersOperator.Select(x => new { x.Id, x.Username }).ToDictionary(a => a.Id, a => a.Username);

                var invoicesQuery = context.Invoices.AsQueryable();
                var invoiceVoidQuery = context.InvoiceVoids.AsQueryable();
                // Invoice payments with method id -3 or -4 are left out of this query. It feeds
                // the proceeds figures (payments2, ProceedsCurrent, ProceedsPrevious) and does not
                // feed the per-invoice payment set built later.
                var invoicePaymentQuery = context.InvoicePayments.Where(x => x.Payment.PaymentMethodId != -3).Where(x => x.Payment.PaymentMethodId != -4).AsQueryable();
                var depositPaymentQuery = context.DepositPayments.AsQueryable();
                // Only withdrawals are kept, so Withdrawals and WithdrawalsByOperator never
                // include other deposit transaction types.
                var depositTransactions = context.DepositTransactions.Where(x => x.Type == SharedLib.DepositTransactionType.Withdraw).AsQueryable();
                var registerTransactions = context.RegisterTransactions.AsQueryable();
                // Refunds with method -4 are dropped here, before any refund total or grouping
                // below.
                var refundsQuery = context.InvoicePaymentRefund.Where(refund => refund.RefundMethodId != -4).AsQueryable();

                // The start bound is inclusive and applies to all seven queries.
                if (start != null)
                {
                    invoicesQuery = invoicesQuery.Where(invoice => invoice.CreatedTime >= start);
                    invoiceVoidQuery = invoiceVoidQuery.Where(invoiceVoid => invoiceVoid.CreatedTime >= start);
                    depositPaymentQuery = depositPaymentQuery.Where(payment => payment.CreatedTime >= start);
                    depositTransactions = depositTransactions.Where(transaction => transaction.CreatedTime >= start);
                    invoicePaymentQuery = invoicePaymentQuery.Where(transaction => transaction.CreatedTime >= start);
                    refundsQuery = refundsQuery.Where(refund => refund.CreatedTime >= start);
                    registerTransactions = registerTransactions.Where(a => a.CreatedTime >= start);
                }
                // The end bound is inclusive too, so a row stamped exactly at end is counted.
                if (end != null)
                {
                    invoicesQuery = invoicesQuery.Where(invoice => invoice.CreatedTime <= end);
                    invoiceVoidQuery = invoiceVoidQuery.Where(invoiceVoid => invoiceVoid.CreatedTime <= end);
                    depositPaymentQuery = depositPaymentQuery.Where(payment => payment.CreatedTime <= end);
                    depositTransactions = depositTransactions.Where(transaction => transaction.CreatedTime <= end);
                    invoicePaymentQuery = invoicePaymentQuery.Where(transaction => transaction.CreatedTime <= end);
                    refundsQuery = refundsQuery.Where(refund => refund.CreatedTime <= end);
                    registerTransactions = registerTransactions.Where(a => a.CreatedTime <= end);
                }
                // The operator filter skips refundsQuery and registerTransactions. Refund and
                // pay-in/out figures are therefore narrowed only by the time bounds.
                if (employeeId != null)
                {
                    invoicesQuery = invoicesQuery.Where(invoice => invoice.CreatedById == employeeId);
                    invoiceVoidQuery = invoiceVoidQuery.Where(invoiceVoid => invoiceVoid.CreatedById == employeeId);
                    depositPaymentQuery = depositPaymentQuery.Where(payment => payment.CreatedById == employeeId);
                    depositTransactions = depositTransactions.Where(transaction => transaction.CreatedById == employeeId);
                    invoicePaymentQuery = invoicePaymentQuery.Where(transaction => transaction.CreatedById == employeeId);
                }
                // The register filter covers the same five queries as the operator filter, and
                // also leaves refunds and register transactions untouched.
                if (registerId != null)
                {
                    invoicesQuery = invoicesQuery.Where(invoice => invoice.RegisterId == registerId);
                    invoiceVoidQuery = invoiceVoidQuery.Where(invoiceVoid => invoiceVoid.RegisterId == registerId);
                    depositPaymentQuery = depositPaymentQuery.Where(payment => payment.RegisterId == registerId);
                    depositTransactions = depositTransactions.Where(transaction => transaction.RegisterId == registerId);
                    invoicePaymentQuery = invoicePaymentQuery.Where(transaction => transaction.RegisterId == registerId);
                }

                // A voided invoice drops out only when it has a void inside both bounds. A null
                // start or end is not applied as a bound. Invoice count
                // and the invoiced totals use invoicesQuery, which keeps voided invoices; tax,
                // cost, outstanding and per-operator figures use this narrower set.
                var invoices = invoicesQuery
                    .Where(invoice => !invoice.IsVoided || !invoice.Voids.Any(invoiceVoid => (start != null ? invoiceVoid.CreatedTime >= start : true)
                    && (end != null ? invoiceVoid.CreatedTime <= end : true)));

                // These are the payments on the non-voided invoice set, minus method -4. Method -3
                // is not excluded here, unlike invoicePaymentQuery. Operator and register apply
                // only through the parent invoice, not through the payment's own columns.
                var payments = invoices.SelectMany(invoice => invoice.InvoicePayments).Where(invoicePayment => invoicePayment.Payment.PaymentMethodId != -4);

                // A payment made before start is dropped even when its invoice falls inside the
                // window.
                if (start != null)
                {
                    payments = payments.Where(invoicePayment => invoicePayment.CreatedTime >= start);
                }

                if (end != null)
                {
                    payments = payments.Where(invoicePayment => invoicePayment.CreatedTime <= end);
                }

                // The rows are loaded into memory so they can be grouped by method with a lookup
                // into paymentMethods, which only exists client-side.
                var paymentsTable = payments.AsQueryable().Select(invoicePayment => new { PaymentMethodId = invoicePayment.Payment.PaymentMethodId, Amount = invoicePayment.Amount, CreatedById = invoicePayment.CreatedById }).ToList();
                var depositPaymentTable = depositPaymentQuery.Select(payment => new { PaymentMethodId = payment.Payment.PaymentMethodId, Amount = payment.Payment.Amount, CreatedById = payment.CreatedById }).ToList();

                // Count and totals use invoicesQuery, so voided invoices created in the window are
                // still counted. Voids are subtracted separately in the revenue formula.
                var invoiceCount = invoicesQuery.Count();
                var invoicedTotal = invoicesQuery.Select(x => x.Total).Sum();
                var invoicedSubTotal = invoicesQuery.Select(x => x.SubTotal).Sum();
                // Invoices with no creating operator are collected here. They later feed the "Auto
                // Invoice" entry stored under key 0.
                var invoiceListForAutoinvoicing = invoicesQuery.Where(iv => iv.CreatedById == null).Select(iv => iv.Total).ToList();

                var taxTotal = invoices.Select(x => x.TaxTotal).Sum();
                // Lines with a null Cost are skipped. With no matching lines, DefaultIfEmpty
                // yields a single 0, so costTotal is 0.
                var costTotal = invoices.SelectMany(invoice => invoice.InvoiceLines.Where(il => il.Cost != null).Select(il => il.Cost ?? 0)).DefaultIfEmpty().Sum();

                var invoicePaymentTotal = payments.Select(invoicePayment => invoicePayment.Amount).Sum();
                // Example: non-voided invoices total 300 and payments in the window on them sum to
                // 250, so Outstanding is 50. A payment made before start is not subtracted.
                var outstandingTotal = invoices.Select(x => x.Total).Sum() - invoicePaymentTotal;
                var invoicePaymentCount = payments.Count();

                var depositPaymentTotal = depositPaymentQuery.Select(payment => payment.Payment.Amount).Sum();
                var depositPaymentCount = depositPaymentQuery.Count();

                // Void figures count void records created in the window and take the voided
                // invoice's own SubTotal and Total, whenever that invoice was created.
                var voidedInvoicesCount = invoiceVoidQuery.Count();
                var voidedInvocesSubTotal = invoiceVoidQuery.Select(iv => iv.Invoice.SubTotal).Sum();
                var voidedInvocesTotal = invoiceVoidQuery.Select(iv => iv.Invoice.Total).Sum();

                // Example: invoiced 500, voided 50, tax 40, cost 100 gives revenue 310. Because
                // invoicedTotal still includes voided invoices, the void total is taken off here.
                var totalRevenue = invoicedTotal - voidedInvocesTotal - taxTotal - costTotal;

                // Net is the invoiced subtotal plus deposit payments, less cost. Example: subtotal
                // 100, deposits 20, cost 30 gives Net 90.
                invoicedSubTotal += depositPaymentTotal - costTotal;

                SaleSummaryReport report = new SaleSummaryReport()
                {
                    Invoiced = invoicedTotal,
                    InvoiceCount = invoiceCount,
                    InvoicePaymentTotal = invoicePaymentTotal,
                    InvoicePaymentCount = invoicePaymentCount,
                    VoidedInvoicesCount = voidedInvoicesCount,
                    VoidedInvocesSubTotal = voidedInvocesSubTotal,
                    VoidedInvocesTotal = voidedInvocesTotal,
                    DepositPaymentTotal = depositPaymentTotal,
                    DepositPaymentCount = depositPaymentCount,
                    Revenue = totalRevenue,
                    Net = invoicedSubTotal,
                    Tax = taxTotal,
                    Outstanding = outstandingTotal,
                    Cost = costTotal
                };

                // Deposit counts and totals per payment method, merged later into PaymentsByMethod
                // and ProceedsByMethod.
                var depositPaymentTotalTable = depositPaymentTable
                    .GroupBy(x => x.PaymentMethodId)
                    .ToDictionary(x => x.Key, y =>
                    new
                    {
                        Count = y.Count(),
                        Total = y.Select(dp => dp.Amount).DefaultIfEmpty().Sum()
                    });

                // Deposits with no creator are filtered out first, so the ?? 0 fallback never
                // produces key 0 here.
                var depositPaymentOperatorTable = depositPaymentTable
                    .Where(x => x.CreatedById != null)
                    .GroupBy(x => x.CreatedById)
                    .ToDictionary(x => x.Key ?? 0, y =>
                    new
                    {
                        Count = y.Count(),
                        Total = y.Select(dp => dp.Amount).DefaultIfEmpty().Sum()
                    });

                // Only methods that have invoice payments get an entry here. Deposit figures are
                // attached just for those methods, so a method used only for deposits is absent
                // from PaymentsByMethod.
                report.PaymentsByMethod = paymentsTable
                    .GroupBy(x => x.PaymentMethodId)
                    .ToDictionary(x => x.Key, invoicePayment =>
                    {
                        var a = new InvoicePaymentSummary()
                        {
                            PaymentMethodId = invoicePayment.Key,
                            PaymentMethodName = paymentMethods[invoicePayment.Key],
                            InvoicePaymentTotal = invoicePayment.Sum(payment => payment.Amount),
                            InvoicePaymentCount = invoicePayment.Count()
                        };
                        if (depositPaymentTotalTable.TryGetValue(invoicePayment.Key, out var value))
                        {
                            a.DepositPaymentCount = value.Count;
                            a.DepositPaymentTotal = value.Total;
                        }
                        return a;
                    });

                // Per-operator invoice figures come from the non-voided set. InvoicePaymentCount
                // is filled with the invoice count, not a payment count.
                report.InvoicedByOperator = invoices
                    .Where(iv => iv.CreatedById != null)
                    .GroupBy(iv => iv.CreatedById)
                    .Select(iv => new { CreatedById = iv.Key, Count = iv.Count(), Total = iv.Select(ip => ip.Total).Sum() })
                    .ToList()
                    .ToDictionary(iv => iv.CreatedById ?? 0, iv => new OperatorInvoicePaymentSummary()
                    {
                        OperatorId = iv.CreatedById ?? 0,
                        OperatorName = operators[iv.CreatedById ?? 0],
                        InvoiceCount = iv.Count,
                        InvoicePaymentCount = iv.Count,
                        InvoicePaymentTotal = iv.Total,
                    });
                // Add throws if key 0 already exists, so operator id 0 must not appear among the
                // grouped creators above. The Auto Invoice entry uses invoicesQuery, which keeps
                // voided invoices, while the operator entries above do not.
                report.InvoicedByOperator.Add(0, new OperatorInvoicePaymentSummary() { OperatorId = 0, OperatorName = "Auto Invoice", InvoiceCount = invoiceListForAutoinvoicing.Count, InvoicePaymentTotal = invoiceListForAutoinvoicing.DefaultIfEmpty(0).Sum() });

                // The void rows are loaded before grouping, and null creators are removed first,
                // so GetValueOrDefault never maps anyone to 0 here.
                report.VoidsByOperator = invoiceVoidQuery.Where(x => x.CreatedById != null).Select(x => new { x.CreatedById, x.Invoice.Total }).ToList()
                 .GroupBy(x => x.CreatedById.GetValueOrDefault()).ToDictionary(iv => iv.Key, iv => new OperatorBasicSummary()
                 {
                     OperatorId = iv.Key,
                     OperatorName = operators[iv.Key],
                     Count = iv.Count(),
                     Total = iv.Select(x => x.Total).DefaultIfEmpty(0).Sum()
                 });

                // This is the sum of withdrawal amounts within all the filters applied to
                // depositTransactions.
                report.Withdrawals = depositTransactions.Select(x => x.Amount).Sum();

                // Same pattern as voids: filter out null creators, load the rows, then group and
                // look up operator names in memory.
                report.WithdrawalsByOperator = depositTransactions.Where(x => x.CreatedById != null).Select(x => new { x.CreatedById, x.Amount }).ToList()
                    .GroupBy(x => ((int?)x.CreatedById).GetValueOrDefault())
                    .ToDictionary(withdrawal => withdrawal.Key, withdrawal => new OperatorBasicSummary()
                    {
                        Count = withdrawal.Count(),
                        OperatorId = withdrawal.Key,
                        OperatorName = operators[withdrawal.Key],
                        Total = withdrawal.Select(transaction => transaction.Amount).DefaultIfEmpty(0).Sum()
                    });

                // Example: pay-ins 100 and pay-outs 30 give 70. Only the time bounds narrow these
                // rows.
                report.PayInsOutsTotal = registerTransactions.Where(a => a.Type == SharedLib.RegisterTransactionType.PayIn).Select(a => a.Amount).Sum() - registerTransactions.Where(a => a.Type == SharedLib.RegisterTransactionType.PayOut).Select(a => a.Amount).Sum();

                // Pay-outs are negated before grouping, so each operator's Total is net pay-ins.
                // Count covers both types.
                report.PayInsOutsByOperator = registerTransactions.Where(a => a.CreatedBy != null).Select(a => new
                {
                    a.CreatedById,
                    Amount = a.Type == SharedLib.RegisterTransactionType.PayOut ? (a.Amount * -1) : (a.Amount)
                }).GroupBy(a => new { a.CreatedById }).Select(y => new
                {
                    CreatedById = ((int?)y.Key.CreatedById)!.Value,
                    Count = y.Count(),
                    Total = y.Sum(item => item.Amount)
                })
                    .ToDictionary(a => a.CreatedById, a => new OperatorBasicSummary()
                    {
                        OperatorId = a.CreatedById,
                        OperatorName = operators[a.CreatedById],
                        Count = a.Count,
                        Total = a.Total
                    });


                // The cash and deposit totals below pick out refund methods -1 and -2 from the
                // same filtered refund set.
                report.RefundsTotal = refundsQuery.Select(refund => refund.Amount).Sum();
                report.CashRefunds = refundsQuery.Where(refund => refund.RefundMethodId == -1).Select(refund => refund.Amount).Sum();
                report.DepositRefunds = refundsQuery.Where(refund => refund.RefundMethodId == -2).Select(refund => refund.Amount).Sum();
                // RefundsByMethod reuses InvoicePaymentSummary, with refund counts and totals
                // stored in the invoice payment fields. Every refund method id must exist in
                // paymentMethods.
                report.RefundsByMethod = refundsQuery.GroupBy(refund => refund.RefundMethodId)
                    .Select(refund => new { Key = refund.Key, Count = refund.Count(), Total = refund.Select(rf => rf.Amount).Sum() }).ToList()
                    .ToDictionary(refund => refund.Key, refund => new InvoicePaymentSummary()
                    {
                        PaymentMethodId = refund.Key,
                        PaymentMethodName = paymentMethods[refund.Key],
                        InvoicePaymentCount = refund.Count,
                        InvoicePaymentTotal = refund.Total
                    });

                // Refunds without a creator are excluded. Refunds are grouped in the database, and
                // the key is converted to a plain int in memory.
                report.RefundsByOperator = refundsQuery.Where(refund => refund.CreatedBy != null)
                    .GroupBy(refund => refund.CreatedById).Select(refund => new { CreatedById = refund.Key, Count = refund.Count(), Total = refund.Select(rf => rf.Amount).Sum() }).ToList()
                    .Select(refund => new { CreatedById = ((int?)refund.CreatedById).GetValueOrDefault(), refund.Count, refund.Total })
                    .ToDictionary(refund => refund.CreatedById, refund => new OperatorBasicSummary()
                    {
                        OperatorId = refund.CreatedById,
                        OperatorName = operators[refund.CreatedById],
                        Count = refund.Count,
                        Total = refund.Total
                    });

                // Two copies of the payment query are split by the parent invoice's creation time:
                // current means the invoice falls inside the window, previous means it was created
                // before start.
                var invoicePaymentsQuery = invoicePaymentQuery.AsQueryable();
                // When start is null, no filter is added to this copy, so ProceedsPrevious covers
                // every payment in invoicePaymentQuery.
                var previousPaymentsQuery = invoicePaymentQuery.AsQueryable();

                if (start != null)
                {
                    invoicePaymentsQuery = invoicePaymentsQuery.Where(x => x.Invoice.CreatedTime >= start.Value);
                    previousPaymentsQuery = previousPaymentsQuery.Where(x => x.Invoice.CreatedTime < start.Value);
                }
                if (end != null)
                {
                    invoicePaymentsQuery = invoicePaymentsQuery.Where(x => x.Invoice.CreatedTime <= end.Value);
                }

                // Proceeds are keyed on the payment's own time, operator and register, whatever
                // the invoice's date. Only PaymentId is kept beyond what grouping needs, for the
                // distinct count below.
                var payments2 = invoicePaymentQuery.Select(x => new
                {
                    PaymentId = x.PaymentId,
                    Amount = x.Amount,
                    PaymentMethodId = x.Payment.PaymentMethodId,
                    CreatedById = x.CreatedById,
                }).ToList();

                report.NonDepositSales = payments2.Select(x => x.Amount).DefaultIfEmpty(0).Sum();
                // Proceeds add deposit payments to the non-deposit invoice payments.
                report.Proceeds = report.NonDepositSales + depositPaymentTotal;

                report.ProceedsByMethod = payments2.GroupBy(x => x.PaymentMethodId)
                    .ToDictionary(proceed => proceed.Key, proceed => new InvoicePaymentSummary()
                    {
                        PaymentMethodName = paymentMethods[proceed.Key],
                        PaymentMethodId = proceed.Key,
                        InvoicePaymentTotal = proceed.Select(xa => xa.Amount).DefaultIfEmpty(0).Sum(),
                        InvoicePaymentCount = proceed.Select(x => x.PaymentId).DefaultIfEmpty(0).Distinct().Count(),
                    });

                // Deposit figures are merged into existing method entries. Methods with only
                // deposits are added with zero invoice payment fields.
                foreach (var a in depositPaymentTotalTable)
                {
                    if (report.ProceedsByMethod.TryGetValue(a.Key, out var item))
                    {
                        item.DepositPaymentCount = a.Value.Count;
                        item.DepositPaymentTotal = a.Value.Total;
                        continue;
                    }
                    item = new InvoicePaymentSummary()
                    {
                        PaymentMethodName = paymentMethods[a.Key],
                        PaymentMethodId = a.Key,
                        DepositPaymentCount = a.Value.Count,
                        DepositPaymentTotal = a.Value.Total
                    };
                    report.ProceedsByMethod.Add(a.Key, item);
                }

                // Payments with no creator are left out of per-operator proceeds, but they still
                // count in NonDepositSales.
                report.ProceedsByOperator = payments2.Where(x => x.CreatedById != null).GroupBy(x => x.CreatedById ?? 0)
                    .ToDictionary(proceed => proceed.Key, proceed => new OperatorInvoicePaymentSummary()
                    {
                        OperatorId = proceed.Key,
                        OperatorName = operators[proceed.Key],
                        InvoicePaymentTotal = proceed.Select(xa => xa.Amount).DefaultIfEmpty(0).Sum(),
                        InvoicePaymentCount = proceed.Count(),
                    });

                // Merges the deposit operator table the same way as the method loop above.
                // Operators with only deposits get new entries.
                foreach (var a in depositPaymentOperatorTable)
                {
                    if (report.ProceedsByOperator.TryGetValue(a.Key, out var item))
                    {
                        item.DepositPaymentCount = a.Value.Count;
                        item.DepositPaymentTotal = a.Value.Total;
                        continue;
                    }
                    item = new OperatorInvoicePaymentSummary()
                    {
                        OperatorId = a.Key,
                        OperatorName = operators[a.Key],
                        DepositPaymentCount = a.Value.Count,
                        DepositPaymentTotal = a.Value.Total
                    };
                    report.ProceedsByOperator.Add(a.Key, item);
                }

                // This must run after both merge loops so that deposit-only operators are
                // included. Each operator's withdrawals are subtracted only if the operator
                // already has proceeds; withdrawals by operators without proceeds never reach
                // TotalsByOperator.
                report.TotalsByOperator = report.ProceedsByOperator.ToDictionary(proceed => proceed.Key, proceed =>
                {
                    var operatorBasicSummary = new OperatorBasicSummary()
                    {
                        OperatorId = proceed.Key,
                        OperatorName = operators[proceed.Key],
                        Total = proceed.Value.PaymentTotal,
                    };

                    if (report.WithdrawalsByOperator.TryGetValue(proceed.Key, out var value))
                    {
                        operatorBasicSummary.Total -= value.Total;
                    }
                    return operatorBasicSummary;
                });

                // Net pay-ins are added next. Operators with pay-ins or pay-outs but no proceeds
                // get their own entry.
                foreach (var i in report.PayInsOutsByOperator)
                {
                    if (report.TotalsByOperator.TryGetValue(i.Key, out var item))
                    {
                        item.Total += i.Value.Total;
                        continue;
                    }
                    item = new OperatorBasicSummary()
                    {
                        OperatorId = i.Key,
                        OperatorName = operators[i.Key],
                        Total = i.Value.Total
                    };
                    report.TotalsByOperator.Add(i.Key, item);
                }

                // Only refund methods -1, -2 or positive ids reduce operator totals. Other
                // negative method ids are ignored here but still appear in RefundsTotal.
                refundsQuery.Where(refund => refund.CreatedById != null).Where(refund => refund.RefundMethodId == -1 || refund.RefundMethodId == -2 || refund.RefundMethodId > 0)
                        .GroupBy(refund => refund.CreatedById).Select(refund =>
                         new { CreatedById = refund.Key, Total = refund.Select(rf => rf.Amount).Sum() }).ToList()
                         .ForEach(
                    refund =>
                    {
                        var refundCreatedById = ((int?)refund.CreatedById).GetValueOrDefault();
                        if (report.TotalsByOperator.TryGetValue(refundCreatedById, out var item))
                        {
                            item.Total -= refund.Total;
                            return;
                        }
                        item = new OperatorBasicSummary()
                        {
                            OperatorId = refundCreatedById,
                            OperatorName = operators[refundCreatedById],
                        };
                        // A refund-only operator starts at the default total, so the entry ends up
                        // negative. Example: refunds of 20 give -20. Worked through the whole
                        // chain: proceeds 200, withdrawals 50, net pay-ins 30, refunds 20 give
                        // 160.
                        item.Total -= refund.Total;
                        report.TotalsByOperator.Add(refundCreatedById, item);
                    }
                    );



                // Current proceeds are the window's payments on invoices created in the window,
                // plus every deposit payment in the window.
                report.ProceedsCurrent = invoicePaymentsQuery.Select(x => x.Amount).Sum();
                report.ProceedsCurrent += depositPaymentTotal;

                // Previous proceeds are payments made in the window on invoices created before
                // start. Deposits are not added here.
                report.ProceedsPrevious = previousPaymentsQuery.Select(x => x.Amount).Sum();

                return report;
            }
        }
    }
}
