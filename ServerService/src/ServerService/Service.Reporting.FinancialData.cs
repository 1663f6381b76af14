/*
 * Builds a financial report or a Z report for a date range. It reads settings, invoices, payments
 * and transactions through a non-proxy database context and the period-query helpers, then folds
 * them into per-payment-method summaries. On the Z path the range is first moved onto business-day
 * boundaries. That path then loads activity from the first day of the start year and walks that
 * history one day at a time, so each business day with activity gets a running number. Both paths
 * then share the payment method list, the deposit and register tables, the sales summaries and the
 * voided-invoice figure. The filters object is changed in place, and the adjusted range is what
 * every later query uses.
 */
using Gizmo.DAL.Contexts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Entities;
using SharedLib;
using Gizmo.DAL;

namespace ServerService
{

    public partial class Service
    {
        /// <summary>
        /// Returns a ZReportDTO when isZReport is true and a FinancialReportDTO otherwise, filling
        /// both through the shared base type. filters.DateFrom and filters.DateTo may be rewritten
        /// here, so the caller sees the adjusted range afterward. An OperatorId or RegisterId that
        /// matches no row raises EntityNotFoundException before any invoice or transaction data is
        /// loaded.
        /// </summary>
        public async Task<FinancialReportBaseDTO> GetFinancialReportDataAsync(FinancialReportFilterDTO filters, bool isZReport)
        {
            // Only the Z path fills this list. It stays null for the other report types and is
            // read only inside the Z day loop.
            List<InvoiceDTO> allInvoices = null;
            FinancialReportBaseDTO financialReport = null;
            if (isZReport)
            {
                // The Z member is created up front so the day loop can set its fields through a
                // cast without a null check.
                financialReport = new ZReportDTO() { Z = new ZDTO()};
            }
            else
            {
                // FinancialReportType later chooses the GroupSales grouping and whether the
                // deposit and register tables get one row per method or one row per amount.
                financialReport = new FinancialReportDTO() { FinancialReportType = filters.FinancialReportType };
            }
            // These are the dates as passed in. The Z path replaces them with the aligned range
            // once the business day start is known.
            financialReport.DateFrom = filters.DateFrom;
            financialReport.DateTo = filters.DateTo;

            var resourceManager = ResourceManager;

            // Localized labels are read once here. They are used to rename built-in payment
            // methods and to label the cash register rows and the pay-later row.
            var paymentMethodCashLiteral = resourceManager.GetString("REPORTS_FINANCIAL_CASH");
            var paymentMethodDepositLiteral = resourceManager.GetString("REPORTS_FINANCIAL_DEPOSIT");
            var paymentMethodCreditCard = resourceManager.GetString("REPORTS_FINANCIAL_CREDIT_CARD");
            var paymentMethodPoints = resourceManager.GetString("REPORTS_FINANCIAL_POINTS");
            var paymentMethodWithdrawal = resourceManager.GetString("REPORTS_WITHDRAWALS");
            var paymentMethodPayLater = resourceManager.GetString("REPORTS_FINANCIAL_PAY_LATER");


            // Both start at midnight on the first day of DateFrom's year. For Z reports with a
            // business day start setting, both move to that time of day. yearFirstDay bounds how
            // far back history is loaded, and currentDay is the cursor of the day loop.
            var yearFirstDay = new DateTime(filters.DateFrom.Year, 1, 1);
            var currentDay = new DateTime(filters.DateFrom.Year, 1, 1);

            // This first context serves only the header fields and the Z invoice history. It is
            // disposed before the period helper calls below run.
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                // A missing BUSINESS_NAME row or an empty value leaves CompanyName at its default.
                var business_name = await context.Settings.Where(a => a.Name == "BUSINESS_NAME").FirstOrDefaultAsync();
                {
                    if (business_name != null && !string.IsNullOrEmpty(business_name.Value))
                    {
                        financialReport.CompanyName = business_name.Value;
                    }
                    // An operator filter must match an existing operator. Its username goes on the
                    // report; otherwise the method throws.
                    if (filters.OperatorId.HasValue)
                    {
                        var filteredOperator = await context.UsersOperator.Where(a => a.Id == filters.OperatorId.Value).FirstOrDefaultAsync();
                        if (filteredOperator != null)
                        {
                            financialReport.OperatorId = filters.OperatorId.Value;
                            financialReport.OperatorName = filteredOperator.Username;
                        }
                        else
                            throw new EntityNotFoundException(filters.OperatorId.Value, typeof(UserOperator));
                    }

                    // Same rule for the register filter: the register name is copied, or
                    // EntityNotFoundException is thrown.
                    if (filters.RegisterId.HasValue)
                    {

                        var filteredRegister = await context.Registers.Where(a => a.Id == filters.RegisterId.Value).FirstOrDefaultAsync();
                        if (filteredRegister != null)
                        {
                            financialReport.RegisterId = filters.RegisterId.Value;
                            financialReport.RegisterName = filteredRegister.Name;
                        }
                        else
                            throw new EntityNotFoundException(filters.RegisterId.Value, typeof(Register));
                    }

                    if (isZReport)
                    {
                        // BUSINESS_DAY_START holds a time of day. When it is present, every day
                        // boundary in the Z report starts at that time instead of midnight.
                        var startDay = await context.Settings.Where(a => a.Name == "BUSINESS_DAY_START").FirstOrDefaultAsync();
                        if((startDay != null) && (!string.IsNullOrEmpty(startDay.Value)))
                        {
                            // The value needs three colon-separated numeric parts (hours, minutes,
                            // seconds). Fewer parts raise IndexOutOfRangeException, and
                            // non-numeric parts raise a FormatException from Convert.ToInt32.
                            // Example: "06:00:00" turns a DateFrom of the 3rd at 14:20 into the
                            // 3rd at 06:00.
                            var timeSplitted = startDay.Value.Split(':');
                            yearFirstDay = new DateTime(filters.DateFrom.Year, 1, 1, System.Convert.ToInt32(timeSplitted[0]), System.Convert.ToInt32(timeSplitted[1]), System.Convert.ToInt32(timeSplitted[2]));
                            currentDay = new DateTime(filters.DateFrom.Year, 1, 1, System.Convert.ToInt32(timeSplitted[0]), System.Convert.ToInt32(timeSplitted[1]), System.Convert.ToInt32(timeSplitted[2]));
                            // Both ends keep their calendar day but take the business start time.
                            // The range therefore spans whole business days, from DateFrom's day
                            // up to DateTo's day.
                            filters.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day, System.Convert.ToInt32(timeSplitted[0]), System.Convert.ToInt32(timeSplitted[1]), System.Convert.ToInt32(timeSplitted[2]));
                            filters.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day, System.Convert.ToInt32(timeSplitted[0]), System.Convert.ToInt32(timeSplitted[1]), System.Convert.ToInt32(timeSplitted[2]));

                            // DateTo is capped at today's date at the business start time, so the
                            // current business day is left out. Example: with a start of 06:00 and
                            // a requested end of tomorrow, the end becomes today at 06:00.
                            var localCurrent = DateTime.Now;
                            DateTime todayStart = new DateTime(localCurrent.Year, localCurrent.Month, localCurrent.Day, System.Convert.ToInt32(timeSplitted[0]), System.Convert.ToInt32(timeSplitted[1]), System.Convert.ToInt32(timeSplitted[2]));
                            if (filters.DateTo > todayStart)
                            {
                                filters.DateTo = todayStart;
                            }

                            // The report header takes the adjusted range, replacing the values
                            // copied at the top.
                            financialReport.DateFrom = filters.DateFrom;
                            financialReport.DateTo = filters.DateTo;
                        }
                        else
                        {
                            // Without the setting, both ends are cut to midnight and DateTo is
                            // capped at today's midnight, so today is not reported.
                            filters.DateFrom = new DateTime(filters.DateFrom.Year, filters.DateFrom.Month, filters.DateFrom.Day);
                            filters.DateTo = new DateTime(filters.DateTo.Year, filters.DateTo.Month, filters.DateTo.Day);

                            var localCurrent = DateTime.Now;
                            DateTime todayStart = new DateTime(localCurrent.Year, localCurrent.Month, localCurrent.Day);
                            if (filters.DateTo > todayStart)
                            {
                                filters.DateTo = todayStart;
                            }

                            financialReport.DateFrom = filters.DateFrom;
                            financialReport.DateTo = filters.DateTo;
                        }

                        // Loads all invoices from the year start up to DateTo, ordered by time. No
                        // operator or register filter is applied, because the day loop needs the
                        // whole history to number business days. Quantity is the sum of line
                        // quantities, cast to int.
                        var allInvoicesZ = await context.Invoices.Where(invoice =>
                                (invoice.CreatedTime >= yearFirstDay) && (invoice.CreatedTime < filters.DateTo))
                            .OrderBy(a => a.CreatedTime).Select(a => new InvoiceDTO()
                            {
                                InvoiceId = a.Id,
                                CreatedTime = a.CreatedTime,
                                UserId = a.UserId,
                                Tax = a.TaxTotal,
                                Value = a.Total,
                                Outstanding = a.Outstanding,
                                IsVoided = a.IsVoided,
                                Quantity = (int)a.InvoiceLines.Sum(line => line.Quantity)
                            })
                            .ToListAsync();
                        allInvoices = allInvoicesZ;
                    }

                }
            }

            // Invoice lines for the report period itself, filtered by operator and register. They
            // are grouped by user group further down.
            var filteredInvoiceLines = await GetInvoicesWithinPeriodAsync(filters.DateFrom, filters.DateTo, filters.OperatorId, filters.RegisterId);
            List<InvoiceLineDTO> filteredVoidedInvoicesLines = null;
            List<AccountTransactionDTO> filteredTransactions = null;
            // These three lists are filled by whichever branch below runs, and every later table
            // reads them.
            List<RegisterTransactionDTO> filteredRegisterTransactions = null;

            if (isZReport)
            {
                // For Z reports, voided lines, account transactions and register transactions are
                // each loaded once from the year start without operator or register filters. The
                // full lists drive the day numbering. The copies cut to DateFrom..DateTo feed the
                // report tables.
                var allVoidedInvoicesLines = await GetVoidedInvoicesWithinPeriodAsync(yearFirstDay, filters.DateTo, null, null);
                filteredVoidedInvoicesLines = allVoidedInvoicesLines.Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime < filters.DateTo).ToList();

                var allTransactions = await GetAccountTransactionsWithinPeriodAsync(yearFirstDay, filters.DateTo, null, null);
                filteredTransactions = allTransactions.Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime < filters.DateTo).ToList();

                var allRegisterTransactions = await GetRegisterTransactionsWithinPeriodAsync(yearFirstDay, filters.DateTo, null, null);
                filteredRegisterTransactions = allRegisterTransactions.Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime < filters.DateTo).ToList();

                // total counts business days with any activity since the year start and becomes
                // the Z number. Example: if the only active days so far this year are the 2nd, 5th
                // and 9th of January, the 9th gets Z number 3.
                var total = 0;

                // Each pass covers one business day, from currentDay up to but not including
                // nextDay. A day counts when it has any invoice, voided line, account transaction
                // or register transaction; days without activity get no number.
                while (currentDay < filters.DateTo)
                {
                    var nextDay = currentDay.AddDays(1);

                    var lstBusinessDayInvoicesLines = allInvoices.Where(x => x.CreatedTime >= currentDay && x.CreatedTime < nextDay);
                    var lstBusinessDayInvoicesLinesProducts = allVoidedInvoicesLines.Where(x => x.CreatedTime >= currentDay && x.CreatedTime < nextDay);
                    var lstBusinessDayTransactions = allTransactions.Where(x => x.CreatedTime >= currentDay && x.CreatedTime < nextDay);
                    var lstBusinessDayRegisterTransactions = allRegisterTransactions.Where(x => x.CreatedTime >= currentDay && x.CreatedTime < nextDay);

                    if ((lstBusinessDayInvoicesLines.Count() > 0) 
                        || (lstBusinessDayInvoicesLinesProducts.Count() > 0) 
                        || (lstBusinessDayTransactions.Count() > 0) 
                        || (lstBusinessDayRegisterTransactions.Count() > 0))
                    {
                        total++;
                        // Days before DateFrom only advance the counter. Each active day inside
                        // the range overwrites the Z fields, so after the loop Z describes the
                        // last active day before DateTo. If no day in the range is active, Z keeps
                        // its defaults.
                        if(currentDay >= filters.DateFrom)
                        {
                            // The Z figures below are net of voids. Tax and value subtract the
                            // same day's voided lines. Item count subtracts voided line
                            // quantities, except that fixed-time and session lines count as one
                            // each. Example: 10 invoiced items, a voided product line of 3 and a
                            // voided session line of 60 give 10 − (3 + 1) = 6. Invoice ids stay 0
                            // when the day has only voided lines or transactions.
                            var firstInvoiceId = 0;
                            var lastInvoiceId = 0;
                            if (lstBusinessDayInvoicesLines.Count() > 0)
                            {
                                // The first and last invoice are the earliest and latest by
                                // CreatedTime within that business day.
                                var first = lstBusinessDayInvoicesLines.OrderBy(a => a.CreatedTime).FirstOrDefault();
                                firstInvoiceId = first.InvoiceId;
                                lastInvoiceId = (lstBusinessDayInvoicesLines.OrderByDescending(a => a.CreatedTime).FirstOrDefault()).InvoiceId;
                            }
                            
                            (financialReport as ZReportDTO).Z.ZId = total;
                            (financialReport as ZReportDTO).Z.OpenTime = currentDay;
                            (financialReport as ZReportDTO).Z.CloseTime = nextDay;
                            (financialReport as ZReportDTO).Z.FirstInvoiceId = firstInvoiceId;
                            (financialReport as ZReportDTO).Z.LastInvoiceId = lastInvoiceId;
                            (financialReport as ZReportDTO).Z.InvoiceCount = lstBusinessDayInvoicesLines.Count();
                            (financialReport as ZReportDTO).Z.TotalTax = lstBusinessDayInvoicesLines.Sum(a => a.Tax) - lstBusinessDayInvoicesLinesProducts.Sum(a => a.Tax);
                            (financialReport as ZReportDTO).Z.TotalValue = lstBusinessDayInvoicesLines.Sum(a => a.Value) - lstBusinessDayInvoicesLinesProducts.Sum(a => a.Value);
                            (financialReport as ZReportDTO).Z.ItemCount = lstBusinessDayInvoicesLines.Sum(a => a.Quantity) - (int)((lstBusinessDayInvoicesLinesProducts.Where(a => !a.IsFixedTime && !a.IsSession).Sum(a => a.Quantity)) + lstBusinessDayInvoicesLinesProducts.Where(a => a.IsFixedTime || a.IsSession).Count());

                        }
                    }

                    // Advancing by exactly one day keeps every boundary at the business start
                    // time.
                    currentDay = nextDay;
                }
            }
            else
            {
                // Other report types query voided lines and both transaction kinds for the period
                // directly, applying the operator and register filters.
                filteredVoidedInvoicesLines = await GetVoidedInvoicesWithinPeriodAsync(filters.DateFrom, filters.DateTo, filters.OperatorId, filters.RegisterId);

                filteredTransactions = await GetAccountTransactionsWithinPeriodAsync(filters.DateFrom, filters.DateTo, filters.OperatorId, filters.RegisterId);
                filteredRegisterTransactions = await GetRegisterTransactionsWithinPeriodAsync(filters.DateFrom, filters.DateTo, filters.OperatorId, filters.RegisterId);
            }
                  

            // These payment queries run for every report type on the final range, with the
            // operator and register filters applied.
            var filteredInvoicePayments = await GetCurrentPaymentsWithinPeriodAsync(filters.DateFrom, filters.DateTo, filters.OperatorId, filters.RegisterId);
            var filteredVoidInvoicePayments = await GetVoidedPaymentsWithinPeriodAsync(filters.DateFrom, filters.DateTo, filters.OperatorId, filters.RegisterId);
            var filteredPastInvoicePayments = await GetPastInvoicePaymentsWithinPeriodAsync(filters.DateFrom, filters.DateTo, filters.OperatorId, filters.RegisterId);

            List<FinancialSummaryRecordDTO> financialSummaryRecords = null;
            List<string> userGroupNames = null;
            List<FinancialReportUserGroupInvoicesDTO> groupInvoices = null;
            List<FinancialReportUserGroupInvoicesDTO> groupVoidInvoices = null;
            // A second context serves the pay-later query, the user group names and the payment
            // method list.
            using (DefaultDbContext context = GetDbNonProxyContext())
            {
                // Pay-later records are invoices in the period whose payments inside the same
                // period, excluding method -4, add up to less than the invoice total. Value is the
                // unpaid remainder. For example, a total of 50 with 30 paid in the period gives
                // 20. An empty sum is 0, so an invoice with no payments counts with its full total.
                financialSummaryRecords = await context.Invoices
                    .Where(invoice => 
                        (invoice.CreatedTime >= filters.DateFrom) 
                        && (invoice.CreatedTime < filters.DateTo) 
                        && ((!filters.OperatorId.HasValue) || (invoice.CreatedById == filters.OperatorId)) 
                        && ((!filters.RegisterId.HasValue) || (invoice.RegisterId == filters.RegisterId)) 
                        && ((invoice.InvoicePayments.Where(payment => 
                                (payment.CreatedTime >= filters.DateFrom) 
                                && (payment.CreatedTime < filters.DateTo) 
                                && (payment.Payment.PaymentMethodId != -4)).Select(payment => 
                            payment.Amount).Sum()) < invoice.Total))
                    .Select(invoice => new FinancialSummaryRecordDTO()
                    {
                        Value = invoice.Total - invoice.InvoicePayments.Where(payment => 
                            (payment.CreatedTime >= filters.DateFrom) 
                            && (payment.CreatedTime < filters.DateTo) 
                            && (payment.Payment.PaymentMethodId != -4)).Select(payment => 
                                payment.Amount).Sum(),
                        InvoiceIsVoided = invoice.IsVoided
                    })
                    .ToListAsync();


                // All user group names are passed to GroupSales together with the lines.
                userGroupNames = context.UserGroups.Select(groups => groups.Name).ToList();


                // Sales and voided sales are grouped the same way, by report type and Z flag.
                groupInvoices = GroupSales(filteredInvoiceLines, filters.FinancialReportType, userGroupNames, isZReport);
                groupVoidInvoices = GroupSales(filteredVoidedInvoicesLines, filters.FinancialReportType, userGroupNames, isZReport);

                //Deposits and withdrawals by payment
                financialReport.PaymentMethods = await context.PaymentMethods
                    .Where(a => a.Id != -4)
                    .Select(a => new ListItemDTO { Id = a.Id, Name = a.Name })
                    .ToListAsync();

                // The method list leaves out id -4, so every per-method table below omits that
                // method. Built-in methods have negative ids. -1, -2 and -3 get localized names
                // here; any other id keeps its stored name.
                foreach (var paymentMethod in financialReport.PaymentMethods)
                {
                    //Replace payment name if is non persitent
                    if (paymentMethod.Id < 0)
                    {
                        switch (paymentMethod.Id)
                        {
                            case -1:
                                paymentMethod.Name = paymentMethodCashLiteral;
                                break;
                            case -2:
                                paymentMethod.Name = paymentMethodCreditCard;
                                break;
                            case -3:
                                paymentMethod.Name = paymentMethodDepositLiteral;
                                break;
                            case -4:
                                paymentMethod.Name = paymentMethodPoints;
                                break;
                        }
                    }
                }
            }

            // Detailed and Finalized reports get one row per payment method for deposits,
            // withdrawals and voided withdrawals, each skipped when both count and total are zero.
            // Other report types get rows per amount instead.
            if (filters.FinancialReportType == FinancialReportTypes.Detailed || filters.FinancialReportType == FinancialReportTypes.Finalized)
            {
                foreach (var paymentMethod in financialReport.PaymentMethods)
                {
                    // Deposits count every deposit-type transaction of this method, whether
                    // flagged IsVoid or not.
                    var deposits = new AccountTransactionDTO
                    {
                        PaymentMethodId = paymentMethod.Id,
                        PaymentMethodName = paymentMethod.Name,
                        Quantity = filteredTransactions.Where(a => a.TransactionType == DepositTransactionType.Deposit && a.PaymentMethodId == paymentMethod.Id).Count(),
                        Total = filteredTransactions.Where(a => a.TransactionType == DepositTransactionType.Deposit && a.PaymentMethodId == paymentMethod.Id).Sum(a => a?.Amount ?? 0)
                    };

                    if (deposits.Quantity != 0 || deposits.Total != 0)
                    {
                        financialReport.Deposits.Add(deposits);
                    }

                    // Withdrawals take only rows not flagged IsVoid. Withdrawal-type rows that are
                    // flagged go to DepositVoids below.
                    var withdrawals = new AccountTransactionDTO
                    {
                        PaymentMethodId = paymentMethod.Id,
                        PaymentMethodName = paymentMethod.Name,
                        Quantity = filteredTransactions.Where(a => !a.IsVoid && a.TransactionType == DepositTransactionType.Withdrawal && a.PaymentMethodId == paymentMethod.Id).Count(),
                        Total = filteredTransactions.Where(a => !a.IsVoid && a.TransactionType == DepositTransactionType.Withdrawal && a.PaymentMethodId == paymentMethod.Id).Sum(a => a?.Amount ?? 0)
                    };

                    if (withdrawals.Quantity != 0 || withdrawals.Total != 0)
                    {
                        financialReport.Withdrawals.Add(withdrawals);
                    }

                    var voidDeposits = new AccountTransactionDTO
                    {
                        PaymentMethodId = paymentMethod.Id,
                        PaymentMethodName = paymentMethod.Name,
                        Quantity = filteredTransactions.Where(a => a.IsVoid && a.TransactionType == DepositTransactionType.Withdrawal && a.PaymentMethodId == paymentMethod.Id).Count(),
                        Total = filteredTransactions.Where(a => a.IsVoid && a.TransactionType == DepositTransactionType.Withdrawal && a.PaymentMethodId == paymentMethod.Id).Sum(a => a?.Amount ?? 0)
                    };

                    if (voidDeposits.Quantity != 0 || voidDeposits.Total != 0)
                    {
                        financialReport.DepositVoids.Add(voidDeposits);
                    }
                }

                // Register deposits and withdrawals are always added as one cash row each, even
                // when count and total are zero.
                var registerTransactionOpen = new RegisterTransactionDTO
                {
                    PaymentMethodName = paymentMethodCashLiteral,
                    TransactionType = RegisterTransactionType.Deposit,
                    Quantity = filteredRegisterTransactions.Where(a => a.TransactionType == RegisterTransactionType.Deposit).Count(),
                    Total = filteredRegisterTransactions.Where(a => a.TransactionType == RegisterTransactionType.Deposit).Sum(a => a?.Amount ?? 0)
                };
  
                var registerTransactionClose = new RegisterTransactionDTO
                {
                    PaymentMethodName = paymentMethodCashLiteral,
                    TransactionType = RegisterTransactionType.Withdrawal,
                    Quantity = filteredRegisterTransactions.Where(a => a.TransactionType == RegisterTransactionType.Withdrawal).Count(),
                    Total = filteredRegisterTransactions.Where(a => a.TransactionType == RegisterTransactionType.Withdrawal).Sum(a => a?.Amount ?? 0)
                };

                financialReport.RegisterTransactions.Add(registerTransactionOpen);
                financialReport.RegisterTransactions.Add(registerTransactionClose);
            }
            else
            {
                foreach (var paymentMethod in financialReport.PaymentMethods)
                {
                    // Rows come from grouping on a Group<decimal> key made from each amount. Each
                    // group yields the key's Amount, the group count and the group sum.
                    var deposits = filteredTransactions
                        .Where(a => a.TransactionType == DepositTransactionType.Deposit && a.PaymentMethodId == paymentMethod.Id)
                        .GroupBy(g => new Group<decimal>(g.Amount))
                        .Select(n => new AccountTransactionDTO
                        {
                            PaymentMethodId = paymentMethod.Id,
                            PaymentMethodName = paymentMethod.Name,
                            Amount = n.Key.Amount,
                            Quantity = n.Count(),
                            Total = n.Sum(item => item.Amount)
                        }).ToList();

                    foreach (var transaction in deposits)
                    {
                        financialReport.Deposits.Add(transaction);
                    }

                    // Same split as the per-method branch: unflagged withdrawals here, flagged
                    // ones in the next query.
                    var withdrawals = filteredTransactions
                        .Where(a => !a.IsVoid && a.TransactionType == DepositTransactionType.Withdrawal && a.PaymentMethodId == paymentMethod.Id)
                        .GroupBy(g => new Group<decimal>(g.Amount))
                        .Select(n => new AccountTransactionDTO
                        {
                            PaymentMethodId = paymentMethod.Id,
                            PaymentMethodName = paymentMethod.Name,
                            Amount = n.Key.Amount,
                            Quantity = n.Count(),
                            Total = n.Sum(item => item.Amount)
                        }).ToList();

                    foreach (var transaction in withdrawals)
                    {
                        financialReport.Withdrawals.Add(transaction);
                    }

                    var voidDeposits = filteredTransactions
                        .Where(a => a.IsVoid && a.TransactionType == DepositTransactionType.Withdrawal && a.PaymentMethodId == paymentMethod.Id)
                        .GroupBy(g => new Group<decimal>(g.Amount))
                        .Select(n => new AccountTransactionDTO
                        {
                            PaymentMethodId = paymentMethod.Id,
                            PaymentMethodName = paymentMethod.Name,
                            Amount = n.Key.Amount,
                            Quantity = n.Count(),
                            Total = n.Sum(item => item.Amount)
                        }).ToList();

                    foreach (var transaction in voidDeposits)
                    {
                        financialReport.DepositVoids.Add(transaction);
                    }
                }

                // Register transactions are grouped the same way and always carry the cash label.
                var registerTransactionOpen = filteredRegisterTransactions
                        .Where(a => a.TransactionType == RegisterTransactionType.Deposit)
                        .GroupBy(g => new Group<decimal>(g.Amount))
                        .Select(n => new RegisterTransactionDTO
                        {
                            PaymentMethodName = paymentMethodCashLiteral,
                            TransactionType = RegisterTransactionType.Deposit,
                            Amount = n.Key.Amount,
                            Quantity = n.Count(),
                            Total = n.Sum(item => item.Amount)
                        }).ToList();

                foreach (var transaction in registerTransactionOpen)
                {
                    financialReport.RegisterTransactions.Add(transaction);
                }

                var registerTransactionClose = filteredRegisterTransactions
                        .Where(a => a.TransactionType == RegisterTransactionType.Withdrawal)
                        .GroupBy(g => new Group<decimal>(g.Amount))
                        .Select(n => new RegisterTransactionDTO
                        {
                            PaymentMethodName = paymentMethodCashLiteral,
                            TransactionType = RegisterTransactionType.Withdrawal,
                            Amount = n.Key.Amount,
                            Quantity = n.Count(),
                            Total = n.Sum(item => item.Amount)
                        }).ToList();

                foreach (var transaction in registerTransactionClose)
                {
                    financialReport.RegisterTransactions.Add(transaction);
                }

                // When no register deposit row was produced, a zero row is added, so both register
                // transaction types always appear in the report.
                if (financialReport.RegisterTransactions.Where(a => a.TransactionType == RegisterTransactionType.Deposit).Count() == 0)
                {
                    financialReport.RegisterTransactions.Add(new RegisterTransactionDTO
                    {
                        PaymentMethodName = paymentMethodCashLiteral,
                        TransactionType = RegisterTransactionType.Deposit,
                        Amount = 0,
                        Quantity = 0,
                        Total = 0
                    });
                }

                // Same zero row for register withdrawals.
                if (financialReport.RegisterTransactions.Where(a => a.TransactionType == RegisterTransactionType.Withdrawal).Count() == 0)
                {
                    financialReport.RegisterTransactions.Add(new RegisterTransactionDTO
                    {
                        PaymentMethodName = paymentMethodCashLiteral,
                        TransactionType = RegisterTransactionType.Withdrawal,
                        Amount = 0,
                        Quantity = 0,
                        Total = 0
                    });
                }
            }

            //Calculate totals
            foreach (var paymentMethod in financialReport.PaymentMethods)
            {
                // The net value per method is deposits minus all withdrawal-type transactions,
                // including those flagged IsVoid, while Quantity counts deposits only. Example:
                // deposits of 100 and withdrawals of 30 give a value of 70.
                var depositsSummary = new FinancialSummaryRecordDTO
                {
                    PaymentMethodId = paymentMethod.Id,
                    PaymentMethodName = paymentMethod.Name,
                    Quantity = filteredTransactions.Where(a => a.TransactionType == DepositTransactionType.Deposit && a.PaymentMethodId == paymentMethod.Id).Count(),
                    Value = filteredTransactions.Where(a => a.TransactionType == DepositTransactionType.Deposit && a.PaymentMethodId == paymentMethod.Id).Sum(a => a?.Amount ?? 0) -
                        filteredTransactions.Where(a => a.TransactionType == DepositTransactionType.Withdrawal && a.PaymentMethodId == paymentMethod.Id).Sum(a => a?.Amount ?? 0)
                };

                // A method appears only when it has deposits or a nonzero net value.
                if (depositsSummary.Quantity != 0 || depositsSummary.Value != 0)
                {
                    financialReport.DepositsSummary.Add(depositsSummary);
                }
            }

            foreach (var paymentMethod in financialReport.PaymentMethods)
            {
                // The sales summary sums the current-period invoice payments per payment method.
                var salesSummary = new FinancialSummaryRecordDTO
                {
                    PaymentMethodId = paymentMethod.Id,
                    PaymentMethodName = paymentMethod.Name,
                    Quantity = filteredInvoicePayments.Where(a => a.PaymentMethodId == paymentMethod.Id).Count(),
                    Value = filteredInvoicePayments.Where(a => a.PaymentMethodId == paymentMethod.Id).Sum(a => a.Amount)
                };

                if (salesSummary.Quantity != 0 || salesSummary.Value != 0)
                {
                    financialReport.SalesSummary.Add(salesSummary);
                }
            }

            // The pay-later row uses id 0 and sums the unpaid remainders found above. It is added
            // only when it has records or a nonzero value.
            var recordPayLater = new FinancialSummaryRecordDTO
            {
                PaymentMethodId = 0,
                PaymentMethodName = paymentMethodPayLater,
                Quantity = financialSummaryRecords.Count,
                Value = financialSummaryRecords.Sum(a => a.Value)
            };

            if (recordPayLater.Quantity != 0 || recordPayLater.Value != 0)
            {
                financialReport.SalesSummary.Add(recordPayLater);
            }

            foreach (var paymentMethod in financialReport.PaymentMethods)
            {
                // Payments made in the period toward earlier invoices count only when that invoice
                // is not voided.
                var salesPaymentsSummary = new FinancialSummaryRecordDTO
                {
                    PaymentMethodId = paymentMethod.Id,
                    PaymentMethodName = paymentMethod.Name,
                    Quantity = filteredPastInvoicePayments.Where(a => (!a.InvoiceIsVoided) && (a.PaymentMethodId == paymentMethod.Id)).Count(),
                    Value = filteredPastInvoicePayments.Where(a => (!a.InvoiceIsVoided) && (a.PaymentMethodId == paymentMethod.Id))
                        .Sum(a => (decimal?)a.Amount) ?? 0
                };

                if (salesPaymentsSummary.Quantity != 0 || salesPaymentsSummary.Value != 0)
                {
                    financialReport.PastSalesPaymentsSummary.Add(salesPaymentsSummary);
                }
            }

            foreach (var paymentMethod in financialReport.PaymentMethods)
            {
                // Refund rows take voided-invoice payments whose RefundStatus is anything other
                // than NotRefunded. They are matched on RefundMethodId, not on the original
                // payment method.
                var voidInvoicesPaidCash = new FinancialSummaryRecordDTO
                {
                    PaymentMethodId = paymentMethod.Id,
                    PaymentMethodName = paymentMethod.Name,
                    Quantity = filteredVoidInvoicePayments.Where(a => (a.RefundStatus != RefundStatus.NotRefunded) && (a.RefundMethodId == paymentMethod.Id))
                        .Count(),
                    Value = filteredVoidInvoicePayments.Where(a => (a.RefundStatus != RefundStatus.NotRefunded) && (a.RefundMethodId == paymentMethod.Id))
                        .Sum(a => (decimal?)a.Amount) ?? 0
                };

                if (voidInvoicesPaidCash.Quantity != 0 || voidInvoicesPaidCash.Value != 0)
                {
                    financialReport.VoidInvoicesPaidCash.Add(voidInvoicesPaidCash);
                }
            }

            // The voided-invoice figure adds three parts: invoice totals of voided payments that
            // were not refunded, outstanding amounts of refunded ones whose amount differs from
            // the invoice total, and pay-later remainders of voided invoices. Example: 40
            // unrefunded, plus a refunded void with total 50, amount 30 and outstanding 20, plus a
            // voided remainder of 15, gives 40 + 20 + 15 = 75.
            var resultSummary = new FinancialSummaryRecordDTO()
            {
                Value = (filteredVoidInvoicePayments.Where(a => a.RefundStatus == RefundStatus.NotRefunded).Sum(a => (decimal?)a.InvoiceTotal) ?? 0) + 
                filteredVoidInvoicePayments.Where(a => a.RefundStatus != RefundStatus.NotRefunded && a.InvoiceTotal != a.Amount).Sum(a=>a.InvoiceOutstanding) +
                financialSummaryRecords.Where(a => a.InvoiceIsVoided).Sum(a => a.Value)
            };

            // The group lists computed inside the second context are attached last, together with
            // the voided-invoice figure.
            financialReport.GroupInvoices = groupInvoices;
            financialReport.GroupVoidInvoices = groupVoidInvoices;
            financialReport.VoidInvoicesNoRefundOrUnpaid = resultSummary;
            

            // The returned object is the one created at the top, so its concrete type matches
            // isZReport.
            return financialReport;
        }
    }
}
