/*
 * Builds the legacy financial and usage reports on the shared Service class: sale summaries,
 * monthly totals, invoice and Z-log listings, orders, host usage, product revenue and transferred
 * payments. Most public methods build their report inside a lambda handed to GetListReport, open a
 * DefaultDbContext there, page the query with QF.ApplyPaging and then adjust rows in memory. The
 * summary helpers (invoice payments, refunds, deposits, chargings, withdrawals) feed both
 * getSaleSummary and getMonthlySaleSummary with the same date, operator and register filters.
 * getMonthlySaleSummary also calls getZLogReport and adds its rows to the activities it buckets by
 * month.
 */
using Gizmo.DAL.Entities;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Microsoft.EntityFrameworkCore;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Hosts;
using Serilog;
using Gizmo.Server.Services.Repositories;
using ServerService.Reporting.Reports.Financial;

namespace ServerService
{
	public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, Gizmo.DAL.IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, Gizmo.DAL.IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
	{
		/// <summary>
		/// Key for the name-keyed deposit summary that fills InvoicedWithCashTotal; it must equal
		/// that dictionary's key character for character, or the cash total falls back to 0.
		/// </summary>
		const string cashTransaction_paymentMethodName = "كاش";

		/// <summary>
		/// Gathers invoice payments, deposits, chargings, refunds and withdrawals for one date
		/// range into a SaleSummaryReport, then nets them per operator. The operatorId and
		/// registerId filters are passed unchanged to every helper.
		/// </summary>
		SaleSummaryReport getSaleSummary(DefaultDbContext cx, DateTime dateFrom, DateTime dateTo, int? operatorId, int? registerId)
		{
			// Maps operator id to name, and the first name wins when an id repeats. The indexer
			// lookups below need every invoicing operator id to be present here, or they throw
			// KeyNotFoundException.
			var operators = cx.GetWorkingOperatorIdsByDate()
				.GroupBy(x => x.OperatorId)
				.ToDictionary(x => x.Key, x => x.First().OperatorName);

			var invoices = getInvoicePaymentSummary(cx, dateFrom, dateTo, operatorId, registerId);



			// Invoices without a payment method are left out of the per-method figures; each
			// method's count and amount sum come from its rows, and its name from the first row.
			var invoicesByPaymentMethod = invoices.Where(x => x.MethodId != null).GroupBy(x => x.MethodId)
				.ToDictionary(x => x.Key!, x => new InvoicePaymentSummaryByPaymentMethod() { PaymentMethodId = x.Key!.Value, PaymentMethodName = x.First().Method!, InvoicePaymentCount = x.Count(), InvoicePaymentTotal = x.Sum(x => x.Amount)! });

			// Rows with no operator are left out of the per-operator groups but still count in the
			// per-method totals above.
			var invoicesOperators = invoices.Where(x => x.OperatorId != null)!
				.GroupBy(x => x.OperatorId!.Value);



			var depositsByPaymentMethod = getDepositSummaryByPaymentMethod(cx, dateFrom, dateTo, operatorId, registerId);
			var chargingsByPaymentMethod = getChargingSummaryByPaymentMethod(cx, dateFrom, dateTo, operatorId, registerId);


			// Only the refund helper receives the operator map; the other helpers get just the
			// filters.
			var refunds = getInvoiceRefundSummary(cx, dateFrom, dateTo, operators, operatorId, registerId);

			// Refunds with no creator are left out of this per-operator map, though the loop
			// further down files them under id 0.
			var operatorsRefunds = refunds.Where(y => y.CreatedById != null).GroupBy(x => x.CreatedById)
				.ToDictionary(x => x.Key!.Value, x => new OperatorBasicSummary() { OperatorId = x.Key!.Value, Total = x.Sum(x => x.Total)  });

			var withdrawalsByPaymentMethod = getWithdrawalSummaryByPaymentMethod(cx, dateFrom, dateTo, operatorId, registerId);

			// WithdrawalsByOperator and ChargingsByOperator regroup the per-method dictionaries by
			// operator and sum their totals. InvoicedWithCashTotal reads only the deposit entry
			// under the cash key.
			var report = new SaleSummaryReport()
			{
				InvoicesByMopAndOperator = invoicesOperators.Select(proceed => { OperatorInvoicePaymentSummary invoicesOperator = new OperatorInvoicePaymentSummary()
					{
						OperatorId = proceed.Key,
						OperatorName = operators[proceed.Key],
						InvoicePaymentTotal = proceed.Select(xa => xa.Amount).DefaultIfEmpty().Sum(),
						InvoicePaymentCount = proceed.Count()
					};




				return invoicesOperator; }).ToList(),

				InvoicesByPaymentMethod = invoicesByPaymentMethod.Values.ToList(),

				WithdrawalsByPaymentMethod = withdrawalsByPaymentMethod.Values.ToList(),
				WithdrawalsByOperator = withdrawalsByPaymentMethod.GroupBy(x => x.Value.OperatorId).Select(x => new OperatorBasicSummary() { OperatorId = x.First().Value.OperatorId, OperatorName = x.First().Value.OperatorName, Total = x.Sum(x => x.Value.Total) }).ToDictionary(x => x.OperatorId, x => x),
				Refunds = refunds,
				OperatorsRefunds = operatorsRefunds,



				ChargingsByPaymentMethod = chargingsByPaymentMethod.Values.ToList(),
				ChargingsByOperator = chargingsByPaymentMethod.GroupBy(x => x.Value.OperatorId).Select(x => new OperatorBasicSummary() { OperatorId = x.First().Value.OperatorId, OperatorName = x.First().Value.OperatorName, Total = x.Sum(x => x.Value.Total) }).ToDictionary(x => x.OperatorId, x => x),
				DepositsByPaymentMethod = depositsByPaymentMethod.Values.ToList(),
				InvoicedWithCashTotal = depositsByPaymentMethod.ContainsKey(cashTransaction_paymentMethodName) ? depositsByPaymentMethod[cashTransaction_paymentMethodName].Total : 0
			};

			// Net per operator starts at the invoice payment total and subtracts that operator's
			// withdrawals. An operator with withdrawals but no invoices gets no entry, so their
			// withdrawals are not netted anywhere.
			report.TotalsByOperator = report.InvoicesByMopAndOperator.ToDictionary(x => x.OperatorId, x => x).Select(proceed => { OperatorBasicSummary useByOp = new OperatorBasicSummary(){OperatorId = proceed.Key, OperatorName = operators[proceed.Key], Total = proceed.Value.PaymentTotal }; OperatorBasicSummary operatorWithdrawal;
				if (report.WithdrawalsByOperator.TryGetValue(proceed.Key, out operatorWithdrawal))
				{
					useByOp.Total = useByOp.Total - operatorWithdrawal.Total;
				}
				
				return useByOp; }).ToDictionary(x => x.OperatorId, x => x);

			// Refunds are subtracted after withdrawals; for example, 500 in invoices, 100
			// withdrawn and a 50 refund leave a total of 350.
			refunds.ToList().ForEach(refund =>
			{
				// A refund with no creator is booked under operator id 0.
				int refundOperatorId = refund.CreatedById.GetValueOrDefault();

				OperatorBasicSummary operatorTotal;
				if (report.TotalsByOperator.TryGetValue(refundOperatorId, out operatorTotal))
				{
					operatorTotal.Total = operatorTotal.Total - refund.Total;
				}
				else
				{
					// An operator who only has refunds gets an entry with a negative total; the
					// name is left empty if the id is missing from the working-operator list.
					operatorTotal = new OperatorBasicSummary() { OperatorId = refundOperatorId, OperatorName = operators.GetValueOrDefault(refundOperatorId) };
					operatorTotal.Total = operatorTotal.Total - refund.Total;
					report.TotalsByOperator.Add(refundOperatorId, operatorTotal);
				}
			});

			return report;

		}
		/// <summary>
		/// Splits all financial activity in the range into one row per calendar month, with the
		/// invoice count, average invoice grand total and month total, plus a summary over all
		/// rows.
		/// </summary>
		public MonthlyReport getMonthlySaleSummary(DateTime dateFrom, DateTime dateTo, int? operatorId, int? registerId)
		{
			var report = GetListReport<MonthlyReport, MonthlyReportRow>(() =>
			{
				MonthlyReport r = new()
				{
					Error = null,
					Rows = new List<MonthlyReportRow>()
				};


				var cx = GetDefaultDbContext();

				var invoices = getInvoicePaymentSummary(cx, dateFrom, dateTo, operatorId, registerId);
				var refunds = getInvoiceRefundSummary(cx, dateFrom, dateTo, null, operatorId, registerId);
				var deposits = getDepositSummary(cx, dateFrom, dateTo, operatorId, registerId);
				var chargings = getChargingSummary(cx, dateFrom, dateTo, operatorId, registerId);
				var withdrawals = getWithdrawalSummary(cx, dateFrom, dateTo, operatorId, registerId);

				// Z-log rows are fetched with the same filters; if that report carries an error,
				// the monthly report returns it with no rows.
				var zLog = getZLogReport(new ZLogReportFilterDTO() { DateFrom = dateFrom, DateTo = dateTo, OperatorId = operatorId, RegisterId = registerId });

				if (zLog.Error != ErrorViewModel.NoError)
				{
					r.Error = zLog.Error;
					return r;
				}

				// Z-log rows are cast to the common activity type and clipped to the half-open
				// range [dateFrom, dateTo).
				var zLogFinantional = zLog.Rows.Select(x => (FinantialActivityDTO)x).ToList().Where(x => x.CreatedTime >= dateFrom && x.CreatedTime < dateTo);
				// Union, unlike the Concat calls, also drops Z-log entries that equal an earlier
				// item under the default equality of the activity type.
				var allFinantionalActivity = invoices.Select(x => x as FinantialActivityDTO).Concat(refunds).Concat(deposits).Concat(chargings).Concat(withdrawals).Union(zLogFinantional).ToList();


				// Buckets start on the first day of dateFrom's month. For 15 March to 2 May, rows
				// are built for March, April and May, since 1 May is still <= dateTo.
				var currentDate = new DateTime(dateFrom.Year, dateFrom.Month, 1);

				while (currentDate <= dateTo)
				{

					var nextMonth = currentDate.AddMonths(1);
					// Each bucket is half-open, so an activity stamped exactly on the first of a
					// month falls into that month only.
					var factivities = allFinantionalActivity.Where(x => x.CreatedTime >= currentDate && x.CreatedTime < nextMonth);

					// For a month with no invoices, DefaultIfEmpty makes the average 0 instead of
					// throwing.
					MonthlyReportRow monthlyReportRow = new MonthlyReportRow()
					{
						CreatedTime = currentDate,
						InvoicePaymentCount = factivities.OfType<InvoiceDTO>().Count(),
						InvoicePaymentsMedia =  factivities.OfType<InvoiceDTO>().Select(x => x.GrandTotal).DefaultIfEmpty().Average(),
						MonthTotal = getMonthTotalExpression(factivities)
					};

					r.Rows.Add(monthlyReportRow);

					currentDate = nextMonth;
				}

				r.RowsSummary = new MonthlyReportRowSummary();
				r.RowsSummary.MonthTotal = r.Rows.Select(x => x.MonthTotal).DefaultIfEmpty().Sum();
				r.RowsSummary.CountTotal = r.Rows.Select(x => x.InvoicePaymentCount).DefaultIfEmpty().Sum();
				// PaymentsMedia is the unweighted mean of the monthly averages, and empty months
				// count as 0; averages of 10 and 0 give 5.
				r.RowsSummary.PaymentsMedia = r.Rows.Select(x => x.InvoicePaymentsMedia).DefaultIfEmpty().Average();

				return r;

			});

			return report;

		}
		/// <summary>
		/// Lists financial invoices matching the filters, one InvoiceBasicDTO per invoice, after
		/// the filter is applied and then paged. The localized literals are looked up before the
		/// report runs.
		/// </summary>
		public LogReportDTO getLogReport(InvoicesLogReportFilterDTO filters)
		{

			string guestLiteral = LM.GetString("logs", "guest");
			string clientLiteral = LM.GetString("logs", "client");
			string unknownLiteral = LM.GetString("logs", "unknown");
			string posLiteral = LM.GetString("logs", "pos");
			string autoOrderLiteral = LM.GetString("logs", "auto");
			string webLiteral = LM.GetString("logs", "web");



			var report = GetListReport<LogReportDTO, InvoiceBasicDTO>(() => {

				using var cx = GetDefaultDbContext();

				var response = new LogReportDTO();
				response.Rows = new List<InvoiceBasicDTO>();

				// QueryForFinancial is called with true here but with its default in
				// getInvoiceReport. Filtering comes before paging, so page counts refer to
				// filtered rows.
				var query = ReportEngine.QueryFilters.Converters.QF.ApplyPaging(cx.QueryForFinancial(filters, true).Select(InvoiceBasicDTO.Init).ApplyFilter(filters), filters.PageSize, filters.PageNumber, response);

				response.Rows = query.ToList();


				return response;

			});

			return report;
		}
		/// <summary>
		/// Same listing pattern as getLogReport, but each invoice is mapped with Mapper.MapTypes
		/// and its refunds are loaded before projection.
		/// </summary>
		public LogReportDTO getInvoiceReport(InvoiceReportFilterDTO filters)
		{

			string guestLiteral = LM.GetString("logs", "guest");
			string clientLiteral = LM.GetString("logs", "client");
			string unknownLiteral = LM.GetString("logs", "unknown");
			string posLiteral = LM.GetString("logs", "pos");
			string autoOrderLiteral = LM.GetString("logs", "auto");
			string webLiteral = LM.GetString("logs", "web");


			int NO_REFUND_ID = -1;
			string noRefundLiteral = LM.GetString("logs", "notRefunded");

			var report = GetListReport<LogReportDTO, InvoiceBasicDTO>(() => {

				using var cx = GetDefaultDbContext();

				var response = new LogReportDTO();
				response.Rows = new List<InvoiceBasicDTO>();

				// Include(Refunds) has the refund rows loaded along with each invoice, so the
				// InvoiceBasicDTO projection can read them.
				var query = ReportEngine.QueryFilters.Converters.QF.ApplyPaging(cx.QueryForFinancial(filters).Select(Mapper.MapTypes)
				.Include(x => x.Refunds)
				.Select(InvoiceBasicDTO.Init).ApplyFilter(filters), filters.PageSize, filters.PageNumber, response);

				response.Rows = query.ToList();


				return response;

			});

			return report;


		}

		/// <summary>
		/// Merges invoice rows and other financial rows into one list, filters it, sorts it by
		/// creation time and pages it. It then attaches today's and the year-to-date invoice
		/// summaries.
		/// </summary>
		public ZLogReportDTO getZLogReport(ZLogReportFilterDTO filters)
		{
			var report = GetListReport<ZLogReportDTO, ZLogReportBasicDetailDTO>(() => {


				var response = new ZLogReportDTO();
				response.Rows = new List<RowDTO>();

				var invoiceData = getZLogActivityInvoiceData(filters);
				var finantialData = getZLogActivityFinantialData(filters);

				var values = new List<RowDTO>();

				values.AddRange(invoiceData);
				values.AddRange(finantialData);

				// Sorting happens before paging, so pages follow creation time across both
				// sources.
				var query = ReportEngine.QueryFilters.Converters.QF.ApplyPaging(values!.AsQueryable().ApplyFilter(filters).OrderBy(x => x.CreatedTime), filters.PageSize, filters.PageNumber, response);

				response.Rows = query.ToList();

				return response;

			});

		
			// The two summaries ignore the filter dates and use the local clock; only
			// filters.OperatorId narrows the payment summaries.
			var yearFirstDay = new DateTime(DateTime.Now.Year, 1, 1);
			var currentDay = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

			{
				// Today runs from local midnight to the next midnight.
				var nextDay = DateTime.Now.Date.AddDays(1);
				var invoices = getInvoiceSummary(dapperDbContext, currentDay, nextDay, null);
				InvoicesReport summary = getInvoicePaymentSummary(dapperDbContext, currentDay, nextDay, filters.OperatorId, null);
				// The count and total are derived by summing the per-method figures; methods with
				// counts 3 and 2 give InvoiceCount 5.
				summary.InvoiceCount = summary.PaymentMethods.ToList().Sum(x => x.InvoicePaymentCount);
				summary.InvoiceTotal = summary.PaymentMethods.ToList().Sum(x => x.InvoicePaymentTotal);
				report.ResultSummary.TodayInvoices = summary;
				report.ResultSummary.Today1 = new ZLogInvoicesTodayReportBasicSummaryDTO(invoices, nextDay);

			}

			{
				// Year to date runs from 1 January up to the next midnight, so today is included.
				var nextDay = currentDay.AddDays(1);
				var invoices = getInvoiceSummary(dapperDbContext, yearFirstDay, nextDay, null);
				InvoicesReport summary = getInvoicePaymentSummary(dapperDbContext, yearFirstDay, nextDay, filters.OperatorId, null);
				summary.InvoiceCount = summary.PaymentMethods.ToList().Sum(x => x.InvoicePaymentCount);
				summary.InvoiceTotal = summary.PaymentMethods.ToList().Sum(x => x.InvoicePaymentTotal);
				report.ResultSummary.YearInvoices = summary;
				report.ResultSummary.Year1 = new ZLogInvoicesTodayReportBasicSummaryDTO(invoices, nextDay);

			}


			return report;
		
		
		}

		/// <summary>
		/// Pages orders, then derives each row's source label, effective status, delivery time and
		/// operator in memory, and only then applies the status and operator filters.
		/// </summary>
		public OrdersReportDTO getOrdersReport(OrdersReportFilterDTO filters)
		{
			string guestLiteral = LM.GetString("logs", "guest");
			string clientLiteral = LM.GetString("logs", "client");
			string unknownLiteral = LM.GetString("logs", "unknown");
			string posLiteral = LM.GetString("logs", "pos");
			string autoOrderLiteral = LM.GetString("logs", "auto");
			string webLiteral = LM.GetString("logs", "web");

         
            string onHoldLiteral = LM.GetString("logs", "onHold");
            string canceledLiteral = LM.GetString("logs", "cancelled");
            string acceptedLiteral = LM.GetString("logs", "accepted");
            string completedLiteral = LM.GetString("logs", "completed");




            var report = GetListReport<OrdersReportDTO, OrderDTO>(() => {

				using var cx = GetDefaultDbContext();

				var response = new OrdersReportDTO();
				response.Rows = new List<OrderDTO>();

				// Paging runs before the in-memory changes and the filters at the end, so a page
				// can hold fewer rows than PageSize.
				var query = ReportEngine.QueryFilters.Converters.QF.ApplyPaging(cx.Queryable<Order>().Select(OrderDTO.Init).ApplyFilter(filters),  filters.PageSize, filters.PageNumber, response);

				var orders = query.ToList();

				orders.ForEach(order =>
				{



					// Client orders read "client: host" (or the unknown literal when no host is
					// set), POS orders read "pos: register", a POS order without a register gets
					// the auto literal, and any other source gets the web literal.
					order.OrderSourceLiteral = order.OrderSource == SharedLib.OrderSource.Client ? clientLiteral + ": " + (order.HostId != null ? order.HostName : unknownLiteral) : 
					order.OrderSource == SharedLib.OrderSource.Pos ? (order.RegisterId != null ? posLiteral + ": " + order.RegisterName : autoOrderLiteral) : webLiteral;

					// A non-completed order whose invoice is voided is shown as Canceled;
					// Completed stays as it is.
					order.OrderStatus = order.OrderStatus != SharedLib.OrderStatus.Completed ? (order.Invoice != null && order.Invoice.IsVoided ? SharedLib.OrderStatus.Canceled : order.OrderStatus) : order.OrderStatus;

					// Any status other than OnHold, Canceled or Accepted gets the completed
					// literal.
					order.OrderStatusName = order.OrderStatus == SharedLib.OrderStatus.OnHold ? onHoldLiteral : order.OrderStatus == SharedLib.OrderStatus.Canceled ? canceledLiteral : order.OrderStatus == SharedLib.OrderStatus.Accepted ? acceptedLiteral : completedLiteral;

					order.DeliverySeconds =  order.DeliveredTime != null ? (decimal)order.DeliveredTime.Value.Subtract(order.CreatedTime).TotalSeconds : null;

					// A delivery stamped before creation is clamped to 0 seconds.
					if(order.DeliverySeconds < 0)
					{
						order.DeliverySeconds = 0;
					}

					// Seconds are turned into whole minutes by truncation; 150 seconds gives 2.5,
					// which becomes 2 minutes.
					order.DeliveryTime = order.DeliverySeconds == null ? "" : ReportEngine.Converters.DateConverters.MinutesToHoursString((long)(order.DeliverySeconds / (decimal)60.0));

					// The operator comes from the invoice only for accepted or completed orders,
					// or for any POS order.
					if(order.Invoice != null)
                    {
						if (order.OrderStatus == SharedLib.OrderStatus.Accepted ||
						  order.OrderStatus == SharedLib.OrderStatus.Completed ||
						  order.OrderSource == SharedLib.OrderSource.Pos)
						{
							order.OperatorId = order.Invoice.OperatorId;
							order.OperatorName = order.Invoice.OperatorName;
						}

					}

					// After the invoice id is copied, the invoice object is removed from the row.
					order.InvoiceId = order.Invoice?.InvoiceId;
					order.Invoice = null;
				});

				// These filters run after the derivations, so they compare against the recomputed
				// status and the operator copied from the invoice.
				response.Rows = orders.Where(order => {
					if (filters.OrderStatus != null && filters.OrderStatus != order.OrderStatus)
					{
						return false;
					}


					if (filters.OperatorId != null && (filters.OperatorId != order.OperatorId))
					{
						return false;
					}


					return true;
				}).ToList();


				return response;

			});

			return report;
		}

		/// <summary>
		/// Builds per-host usage totals, per-group session lists and a bar chart from the user
		/// sessions that match the filters.
		/// </summary>
		public HostUsageReportDTO getHostUsageReport(HostUsageReportFilterDTO filters)
		{
			using var cx = GetDefaultDbContext();

			var report = new HostUsageReportDTO();

			// Sessions are loaded once and reused for the host totals, the group breakdown and the
			// session list.
			var userSessions = cx.Queryable<UserSession>().ApplyFilter(filters).Select(UserSessionDetailsDTO.Init).ToList();

			var hosts = cx.Queryable<Host>().Select(HostDTO.Init)
				.Where(cx.QueryForDeletionFilter(filters))
				.Where(g => {

					// A host that is not deleted is kept if it was created before DateTo. A
					// deleted one is kept only if its ModifiedTime is set and not before DateFrom.
					if (g.IsDeleted == false)
					{
						if (g.CreatedTime >= filters.DateTo)
						{
							return false;
						}
					}
					else
					{
						if (g.ModifiedTime == null || g.ModifiedTime < filters.DateFrom)
						{
							return false;
						}
					}

					return true;
				})
				.ApplyFilter(filters)
				.ApplyOrder(filters)
				.ToList();


			// Dates are formatted with the current culture's month names.
			report.ReportTitle = $"Usage Report [{filters.DateFrom.ToString("dd MMMM yyyy")} - {filters.DateTo.ToString("dd MMMM yyyy")}]";

			// Quantity sums BilledSpan and Value sums TimeUsage per host id.
			report.HostTotals = userSessions
				.GroupBy(x => x.HostId)
				.ToDictionary(n => n.Key, n => new HostUsageReportHostTotals()
				{
					HostId = n.Key,
					Quantity = n.Sum(a => a.BilledSpan),
					Value = n.Sum(a => a.TimeUsage)

				});

			report.Rows = hosts.Select(host =>
			{
				// Card is cleared on each host before it goes into its row.
				host.Card = null!;


				var result = new HostUsageReportRow()
				{
					Host = host
				};


				HostUsageReportHostTotals groupTotal;
				// A host with no sessions keeps the row's default quantity and total; Id must be
				// non-null here.
				if (report.HostTotals.TryGetValue(host.Id!.Value, out groupTotal))
				{
					result.Quantity = (decimal)Math.Round(groupTotal.Quantity, 2);
					result.Total = (decimal)Math.Round(groupTotal.Value, 2);
				}


				return result;



			}).ToList();


			report.UserSessions = userSessions;

			// Sessions are grouped by user group; a session with no group id would throw at
			// Key!.Value.
			report.UsageByGroup = userSessions.GroupBy(x => x.UserGroupId)
				.ToDictionary(n => n.Key!.Value, n => new HostUsageByGroupReport()
				{
					UserGroupId = n.Key!.Value,
					Quantity = Math.Round((decimal)n.Sum(a => a.BilledSpan), 2),
					Total = Math.Round((decimal)n.Sum(a => a.TimeUsage), 2),
					UserSessions = n.ToList()
				});



			// One chart series per host group name, with one rounded quantity per host in that
			// group.
			report.Chart = report.Rows.GroupBy(x => x.Host.Group.Name).Select(x => new ReportEngine.Rendering.Html.BarChartSeries()
			{
				SeriesLiteral = x.Key,
				Values = x.Select(x => Math.Round(x.Quantity, 2))
			}).ToList();




			return report;



		}


		

        /// <summary>
        /// Totals quantity, discount and line value per product from non-voided lines of closed
        /// invoices created in [DateFrom, DateTo), optionally for one operator.
        /// </summary>
        public RevenueSummaryReport getProductSumary(ProductSumaryReportFilterDTO filters)
        {
            var report = GetListReport<RevenueSummaryReport, ProductSumaryReportRow>(() =>
            {
                 
                var cx = GetDefaultDbContext();

                var products = cx.Queryable<Product>()
                .Select(ProductDTO.Init)
                .ApplyFilter(filters)
                .ApplyOrder(filters)
                .ToList();

                // The lines are loaded with ToList first, so the projection and grouping run in
                // memory; line value is UnitPrice times Quantity.
                var invoicesLines = cx.Queryable<InvoiceLine>()
                .Where(x => x.Invoice.InvoiceStatus == InvoiceStatus.Closed && x.IsVoided == false && x.Invoice.CreatedTime >= filters.DateFrom && x.Invoice.CreatedTime < filters.DateTo && (filters.OperatorId == null || x.Invoice.OperatorId == filters.OperatorId))
                .ToList()
                .Select(x => new
                {
                    Key = (x.ProductId, x.ProductName),
                    Value = new
                    {
                        Quantity = x.Quantity,
                        Discount = x.Discount,
                        Value = x.UnitPrice * x.Quantity,
                    }
                });

                var report = new RevenueSummaryReport();

                // The key name comes from the filtered product list when the id is found, else
                // from the first line's stored name. Cost is fixed at 0.
                report.TotalsByProduct = invoicesLines.GroupBy(x => x.Key.ProductId)
                .ToDictionary(g => new { ProductName = products.FirstOrDefault(p => p.Id == g.Key)?.Name ?? g.First().Key.ProductName, ProductId = g.First().Key.ProductId }, g => new RevenueSummaryByProduct()
                {
                    Quantity = g.Select(s => s.Value.Quantity).DefaultIfEmpty().Sum(),
                    Value = g.Select(s => s.Value.Value).DefaultIfEmpty().Sum(),
                    Cost = 0,
                    Discount = g.Select(s => s.Value.Discount).DefaultIfEmpty().Sum()
                });

               

                report.Rows = products.Select(host =>
                {
                    host.Image = null!;

                    var result = new ProductSumaryReportRow()
                    {
                        Product = host
                    };


                    RevenueSummaryByProduct productTotal;
                    // Anonymous-type keys compare by value, so both the name and the id must match
                    // for a product to get its totals.
                    if (report.TotalsByProduct.TryGetValue(new { ProductName = host.Name, ProductId = host.Id!.Value }, out productTotal))
                    {
                        result.Quantity = productTotal.Quantity;
                        result.Total = productTotal.Total;
                        result.Discount = productTotal.Discount;
                        result.CostUnit = 0;
                        result.TotalCost = 0;
                        // Since cost is 0, profit equals the product total.
                        result.TotalProfit = productTotal.Total - 0;

                    }

                    return result;



                }).ToList();



                  return report;

            });

            return report;
        }



        /// <summary>
        /// Lists payment transfers with their method names, filtered and finally sorted by creation
        /// time.
        /// </summary>
        public PaymentsTransferReportDTO getTransferedPaymentsReport(TransferedPaymentsReportFilterDTO filters)
        {

            var cx = GetDefaultDbContext();
            // Payment method names are read into a dictionary; an id missing from it leaves
            // PaymentMethodName at its default.
            Dictionary<int, string> paymentmethodData = cx.Queryable<PaymentMethod>()
            .Select(PaymentMethodDTO.Init)
            .ApplyFilter(filters)
            .ToDictionary(x => x.Id!.Value, x => x.Name);

            // The raw SQL joins each activity with its payment method and keeps only rows with
            // TransactionType 3.
            cx.TableAs<FinantialActivity>("SELECT `FinantialActivity`.`TransactionType`, `FinantialActivity`.`PaymentMethodId`, `FinantialActivity`.`FinantialActivityId`, `FinantialActivity`.`CreditAccountId`, `FinantialActivity`.`DebitAccountId`, `FinantialActivity`.`CreatedById`, `FinantialActivity`.`ApprovedById`, `FinantialActivity`.`CreatedTime`, `FinantialActivity`.`ApprovedTime`, `FinantialActivity`.`Amount`, `FinantialActivity`.`Reference`, `FinantialActivity`.`RefId1`, `FinantialActivity`.`RefId2`, `IsCreditDisabled`, `IsDebitDisabled`, `IsAmountDisabled`, `PaymentMethodName` FROM `FinantialActivity` INNER JOIN `PaymentMethod` USING ( `PaymentMethodId` ) WHERE FinantialActivity.PaymentMethodId=PaymentMethod.PaymentMethodId AND `FinantialActivity`.`TransactionType` = 3");
            
            // The final in-memory OrderBy makes creation time the result order; because it is
            // stable, the order from ApplyOrder survives only among equal times.
            return new PaymentsTransferReportDTO()
            {
                Values = cx.Queryable<FinantialActivity>().Select(PaymentsTransferReportRow.Init)
                .Select(x => { x.PaymentMethodName = paymentmethodData.GetValueOrDefault(x.PaymentMethodId.GetValueOrDefault()); return x; })
                .ApplyFilter(filters)
                .ApplyOrder(filters)
                .ToList()
                .OrderBy(x => x.CreatedTime).ToList()
            };



        }




    }
}
