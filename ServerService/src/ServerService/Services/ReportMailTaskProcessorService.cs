/*
 * Emails scheduled reports as PDF attachments. LoadAsync reads the scheduler tasks from the server
 * configuration, turns each task's time of day into a daily cron expression, and works out the
 * sender address. ProcessScheduledTasksAsync checks every active task against the clock, picks one
 * period (monthly, weekly or daily) for each task that is due, and starts
 * ProcessReportMailerTaskAsync for it. That method has ProcessReport build every report of the
 * task concurrently. Each report's data is fetched from IGizmoService, rendered to HTML, converted
 * to PDF and returned as an attachment, and the collected attachments are then mailed to each
 * active recipient. The task list and the sender are shared state set by LoadAsync, so it must run
 * before any processing.
 */
using CoreLib;
using Microsoft.Extensions.DependencyInjection;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Serilog;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;
using ServerService.Reporting.Reports.Financial;
using ServerService.Reporting.Reports.Hosts;
using ServerService.Reporting.Reports.Overview;
using ServerService.Reporting.Reports.Shifts;
using ServerService.Reporting.Reports.Users;
using SharedLib;
using SharedLib.Configuration;
using ConfigurationRoot = SharedLib.Configuration.ConfigurationRoot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService.Services
{
    [Register(typeof(ISheduledTaskProcessorService))]
    public sealed class ReportMailTaskProcessorService : ISheduledTaskProcessorService
    {
        /// <summary>
        /// Source of configuration, settings, logging and all report data queries.
        /// </summary>
        private readonly IGizmoService _service;
        private readonly Gizmo.Server.Services.IViewRenderService _renderer;
        private readonly IHtmlToPdfConverterService _htmlToPdfConverterService;
        private readonly Gizmo.Server.Services.IEmailDeliveryService _mailerService;
        /// <summary>
        /// Runtime state per configured task: its cron expression and its next and previous run
        /// times. It is null until LoadAsync finds tasks, and while it is null
        /// ProcessScheduledTasksAsync does nothing.
        /// </summary>
        private List<ReportScheduledTaskExecution> _scheduledTasks;
        /// <summary>
        /// Fallback sender display name, used when the BUSINESS_NAME setting is empty or
        /// whitespace.
        /// </summary>
        private static readonly string BUSINESS_DEFAULT_NAME = "E-Sport center";
        /// <summary>
        /// From address for every report mail, set by LoadAsync from the SMTP configuration.
        /// </summary>
        private string SENDER;

        public ReportMailTaskProcessorService(
            IGizmoService service,
            Gizmo.Server.Services.IViewRenderService renderer,
            IHtmlToPdfConverterService htmlToPdfConverterService,
            Gizmo.Server.Services.IEmailDeliveryService mailerService)
        {
            _service = service;
            _renderer = renderer;
            _htmlToPdfConverterService = htmlToPdfConverterService;
            _mailerService = mailerService;
        }

        /// <summary>
        /// Rebuilds the task list and sender from configuration. Any exception is logged rather
        /// than thrown, so a bad configuration leaves the service loaded with whatever state it
        /// reached.
        /// </summary>
        public Task LoadAsync(CancellationToken cancellationToken)
        {
            // Cleared first so that a reload that fails or finds no tasks leaves nothing scheduled
            // from an earlier load.
            _scheduledTasks = null;

            try
            {
                // A single reference time for the whole load, so every task's first NextExecution
                // is computed from the same instant.
                var now = DateTime.Now;
                ConfigurationRoot configuration = _service.ConfigurationGet();
                SchedulerConfig schedulerConfig = configuration.Service.Scheduler;
                if (schedulerConfig != null)
                {
                    var tasks = schedulerConfig.Tasks;
                    if (tasks != null)
                        _scheduledTasks = tasks.Select(a => new ReportScheduledTaskExecution { Task = a }).ToList();
                }

                if (_scheduledTasks != null)
                {
                    foreach (var item in _scheduledTasks)
                    {
                        // A task without a time of day cannot be scheduled, so it is switched off
                        // on the configuration object itself and never becomes due.
                        if (!item.Task.Time.HasValue)
                            item.Task.IsActive = false;
                        else
                        {
                            try
                            {
                                String hours = item.Task.Time.Value.Hours.ToString();
                                String minutes = item.Task.Time.Value.Minutes.ToString();
                                // Builds a five-field cron expression (minute, hour, any day, any
                                // month, any weekday) that fires once a day. For example, a Time
                                // of 08:30 gives "30 8 * * *".
                                item.Schedule = minutes + " " + hours + " * * *";
                                ServerService.Reports.CronSchedule schedule = new ServerService.Reports.CronSchedule(item.Schedule);
                                // The first run is the next match after now, so a task whose time
                                // has already passed today is not sent until the next matching
                                // time.
                                item.NextExecution = schedule.NextRun(now);

                            }
                            catch (Exception e)
                            {
                                // A time that cannot be turned into a schedule disables only this
                                // task, and the other tasks still load.
                                item.Task.IsActive = false;
                                _service.LogAddError("Parse cron expression error: " + e.Message, LogCategories.SERVICE);
                            }
                        }
                    }
                }

                // The SMTP ReplyToAddress is preferred as the sender. The SMTP Username is used
                // only when that address is null, empty or whitespace.
                SENDER = configuration?.Service.SMTP?.ReplyToAddress;
                if (string.IsNullOrWhiteSpace(SENDER))
                {
                    SENDER = configuration?.Service.SMTP?.Username;
                }
            }
            catch (Exception e)
            {
                _service.LogAddError("An error occurred while loading report mail task processor service: " + e.Message, LogCategories.SERVICE);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs every task that is due and waits for all the report mails started in this call. A
        /// task is due when it is active and its NextExecution is not later than now, as judged by
        /// CompareToMinute.
        /// </summary>
        public async Task ProcessScheduledTasksAsync(CancellationToken cancellationToken)
        {
            var now = DateTime.Now;

            // Mail jobs are collected and awaited together, so several tasks due in the same call
            // run concurrently.
            var asyncTasks = new List<Task>();
            if (_scheduledTasks != null)
            {
                foreach (var item in _scheduledTasks)
                {
                    if (item.Task.IsActive && item.NextExecution.CompareToMinute(now) <= 0)
                    {
                        // Skips a task that already ran in the same minute according to
                        // CompareToMinute, so a second call within that minute does not send the
                        // reports twice.
                        if (item.PreviousExecution.HasValue)
                            if (item.PreviousExecution.Value.CompareToMinute(now) == 0)
                                continue;

                        // Run times are recorded and the schedule is advanced before the period
                        // checks. A due task therefore moves to its next day even when no period
                        // matches and nothing is sent.
                        item.PreviousExecution = now;

                        ServerService.Reports.CronSchedule schedule = new ServerService.Reports.CronSchedule(item.Schedule);
                        item.NextExecution = schedule.NextRun(now);
                               
                        // Only one period is sent per run, checked in the order monthly, weekly,
                        // daily, with each match ending with continue. For example, a task flagged
                        // Monthly and Daily sends only the monthly report on the 1st and the daily
                        // report on every other day.
                        if(item.Task.ReportPeriodType.HasFlag(ReportPeriodTypes.Monthly))
                        {
                            // Monthly reports go out only when the current day of the month is 1.
                            if (DateTime.Now.Day == 1)
                            {
                                _service.LogAddInformation($"Background task executed at {now} rescheduled for {item.NextExecution}", LogCategories.SERVICE);
                                asyncTasks.Add(ProcessReportMailerTaskAsync(item.Task, ReportPeriodTypes.Monthly));
                                continue;
                            }
                        }

                        if (item.Task.ReportPeriodType.HasFlag(ReportPeriodTypes.Weekly))
                        {
                            // Weekly reports go out only on the business's configured
                            // start-of-week day.
                            if (DateTime.Now.DayOfWeek == _service.GetBusinessStartWeekDay())
                            {
                                _service.LogAddInformation($"Background task executed at {now} rescheduled for {item.NextExecution}", LogCategories.SERVICE);
                                asyncTasks.Add(ProcessReportMailerTaskAsync(item.Task, ReportPeriodTypes.Weekly));
                                continue;
                            }
                        }

                        // Daily needs no date check because the cron schedule already fires once
                        // per day.
                        if (item.Task.ReportPeriodType.HasFlag(ReportPeriodTypes.Daily))
                        {
                            _service.LogAddInformation($"Background task executed at {now} rescheduled for {item.NextExecution}", LogCategories.SERVICE);
                            asyncTasks.Add(ProcessReportMailerTaskAsync(item.Task, ReportPeriodTypes.Daily));
                            continue;
                        }
                    }
                }
            }
            await Task.WhenAll(asyncTasks);
        }

        /// <summary>
        /// Builds all reports of one task for the given period and mails them. Every failure is
        /// logged here and nothing is thrown, so one task cannot fault the Task.WhenAll in
        /// ProcessScheduledTasksAsync.
        /// </summary>
        private async Task ProcessReportMailerTaskAsync(ReportScheduledTask scheduledTask, ReportPeriodTypes reportPeriodType)
        {
            try
            {
                // With no active recipients the method returns before any report is queried or
                // rendered.
                if (scheduledTask.Recipients.Where(a => a.IsActive).Count() == 0)
                    return;

                string SENDER_NAME = _service.SettingGet<string>("BUSINESS_NAME");
                if (string.IsNullOrWhiteSpace(SENDER_NAME))
                    SENDER_NAME = BUSINESS_DEFAULT_NAME;

                // The display name becomes, for example, "E-Sport center - Reports" when no
                // business name is set.
                SENDER_NAME += " - Reports";

                List<Gizmo.Server.Services.MailAttachement> attachements = new List<Gizmo.Server.Services.MailAttachement>();
                List<Task<Gizmo.Server.Services.MailAttachement>> asyncTasks = new List<Task<Gizmo.Server.Services.MailAttachement>>();
                foreach (var item in scheduledTask.ReportMailTasks)
                {
                    // Reports are started together, so their data queries, rendering and PDF
                    // conversion can overlap.
                    asyncTasks.Add(ProcessReport(item, reportPeriodType));
                }

                await Task.WhenAll(asyncTasks);

                // Every task has already finished, so awaiting each one again only reads its
                // result, in the same order as ReportMailTasks.
                foreach (var index in asyncTasks)
                {
                    Gizmo.Server.Services.MailAttachement attachement = await index;
                    // ProcessReport returns null for a report that failed, which is left out so
                    // that the other reports can still be sent.
                    if (attachement != null)
                        attachements.Add(attachement);
                }

                // If every report failed, or the task has no reports, no mail is sent.
                if (attachements.Count > 0)
                {
                    // One message per active recipient, each carrying the same set of attachments.
                    foreach (var recipient in scheduledTask.Recipients.Where(a => a.IsActive))
                    {
                        try
                        {
                            // The task name and the recipient address are each passed twice to
                            // SendMailAsync. Each call is awaited before the next recipient.
                            await _mailerService.SendMailAsync(scheduledTask.Name, SENDER, SENDER_NAME,
                                recipient.Email, recipient.Email, scheduledTask.Name, attachements);
                        }
                        catch (Exception e)
                        {
                            // A failed send is logged and the loop moves on, so one bad address
                            // does not stop delivery to the rest.
                            _service.LogAddError("An error occurred while sending report email " + e.Message + ".", LogCategories.SERVICE);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _service.LogAddError("An error occurred while processing report email " + e.Message + ".", LogCategories.SERVICE);
            }
        }

        /// <summary>
        /// Turns one report definition into a PDF attachment covering the period that ends now. It
        /// queries the data, picks a view, renders HTML and converts it to PDF. Any exception is
        /// logged and null is returned.
        /// </summary>
        private async Task<Gizmo.Server.Services.MailAttachement> ProcessReport(ReportMailTask reportTask,
            ReportPeriodTypes reportPeriodType)
        {
            string view = "";
            object model = null;
            Gizmo.Server.Services.MailAttachement result = null;

            // Each report takes its own now, so reports started in the same run can end at
            // slightly different instants.
            DateTime now = DateTime.Now;

            try
            {
                var displayParameters = new Dictionary<string, string>();
                // Parameters are comma-separated key:value pairs with whitespace trimmed around
                // keys and values. For example, "ReportSubType: 2" maps ReportSubType to "2".
                if (!String.IsNullOrEmpty(reportTask.Parameters))
                {
                    var parameters = reportTask.Parameters.Split(",");
                    foreach (var par in parameters)
                    {
                        // A pair without a colon has no prs[1], so the indexing throws and the
                        // catch below logs it. That report then produces no attachment.
                        var prs = par.Split(":");
                        if (!displayParameters.ContainsKey(prs[0]))
                            displayParameters.Add(prs[0].Trim(), prs[1].Trim());
                    }
                }

                // Starts as the default DateTime, which is January 1 of year 1, and keeps that
                // value if the period type matches no case.
                DateTime periodStart = new DateTime();
                switch (reportPeriodType)
                {
                    case ReportPeriodTypes.Daily:
                        periodStart = now.AddDays(-1);
                        break;
                    case ReportPeriodTypes.Weekly:
                        periodStart = now.AddDays(-7);
                        break;
                    case ReportPeriodTypes.Monthly:
                        // Calendar month rather than a fixed number of days. For example, a run on
                        // 1 March at 09:00 covers from 1 February at 09:00.
                        periodStart = now.AddMonths(-1);
                        break;
                    case ReportPeriodTypes.Yearly:
                        periodStart = now.AddYears(-1);
                        break;
                }

                HtmlToPdfConverterSettings htmlToPdfConverterSettings = new HtmlToPdfConverterSettings();
                // Every case follows the same pattern: a filter from periodStart to now, one
                // IGizmoService query, and a view path plus model for the renderer. A report type
                // with no case leaves view empty and model null, and both are still passed to the
                // renderer below.
                switch (reportTask.ReportType)
                {
                    case ReportTypes.ApplicationReport:
                        {
                            ApplicationReportFilterDTO filter = new ApplicationReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            ApplicationReportDTO data = await _service.GetApplicationReportAsync(filter);

                            view = "Reports/ApplicationReportView";
                            model = data;

                            break;
                        }
                    case ReportTypes.ApplicationsReport:
                        {
                            ApplicationsReportFilterDTO filter = new ApplicationsReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            ApplicationsReportDTO data = await _service.GetApplicationsReportAsync(filter);

                            view = "Reports/ApplicationsReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.AssetsLogReport:
                        {
                            AssetsLogReportFilterDTO filter = new AssetsLogReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            AssetsLogReportDTO data = await _service.GetAssetsLogReportAsync(filter);

                            view = "Reports/AssetsLogReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.BalanceReport:
                        {
                            FinancialReportFilterDTO filter = new FinancialReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            // The optional ReportSubType value is converted to a short and cast to
                            // the financial report type. Text that is not a number throws and is
                            // logged by the catch.
                            if (displayParameters.ContainsKey("ReportSubType"))
                                filter.FinancialReportType = (ServerService.Reporting.Reports.Financial.FinancialReportTypes)Convert.ToInt16(displayParameters["ReportSubType"]);

                            FinancialReportDTO data = await _service.GetFinancialReportAsync(filter);

                            view = "Reports/FinancialReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.HostUsageReport:
                        {
                            HostUsageReportFilterDTO filter = new HostUsageReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            // Same ReportSubType handling as the balance report, cast here to the
                            // host usage report type.
                            if (displayParameters.ContainsKey("ReportSubType"))
                                filter.HostUsageReportType = (ServerService.Reporting.Reports.Hosts.HostUsageReportTypes)Convert.ToInt16(displayParameters["ReportSubType"]);

                            HostUsageReportDTO data = await _service.GetHostUsageReportAsync(filter);

                            view = "Reports/HostUsageReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.InvoiceReport:
                        {
                            InvoiceReportFilterDTO filter = new InvoiceReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;

                            InvoiceReportDTO data = await _service.GetInvoiceReportAsync(filter);

                            view = "Reports/InvoiceReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.InvoicesLogReport:
                        {
                            InvoicesLogReportFilterDTO filter = new InvoicesLogReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            InvoicesLogReportDTO data = await _service.GetInvoicesLogReportAsync(filter);

                            view = "Reports/InvoicesLogReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.LicenseReport:
                        {
                            LicenseReportFilterDTO filter = new LicenseReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            LicenseReportDTO data = await _service.GetLicenseReportAsync(filter);

                            view = "Reports/LicenseReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.LicensesReport:
                        {
                            LicensesReportFilterDTO filter = new LicensesReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            LicensesReportDTO data = await _service.GetLicensesReportAsync(filter);

                            view = "Reports/LicensesReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.OverviewReport:
                        {
                            OverviewReportFilterDTO filter = new OverviewReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            OverviewReportDTO data = await _service.GetOverviewReportAsync(filter);

                            view = "Reports/OverviewReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.ProductReport:
                        {
                            ProductReportFilterDTO filter = new ProductReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            ProductReportDTO data = await _service.GetProductReportAsync(filter);

                            view = "Reports/ProductReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.ProductsReport:
                        {
                            ProductsReportFilterDTO filter = new ProductsReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            ProductsReportDTO data = await _service.GetProductsReportAsync(filter);

                            view = "Reports/ProductsReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.ProductsLogReport:
                        {
                            ProductsLogReportFilterDTO filter = new ProductsLogReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            ProductsLogReportDTO data = await _service.GetProductsLogReportAsync(filter);

                            view = "Reports/ProductsLogReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.SessionsLogReport:
                        {
                            SessionsLogReportFilterDTO filter = new SessionsLogReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            SessionsLogReportDTO data = await _service.GetSessionsLogReportAsync(filter);

                            view = "Reports/SessionsLogReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.ShiftsLogReport:
                        {
                            ShiftsLogReportFilterDTO filter = new ShiftsLogReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            // Same ReportSubType handling, cast to the shifts log report type.
                            if (displayParameters.ContainsKey("ReportSubType"))
                                filter.ShiftsLogReportType = (ServerService.Reporting.Reports.Shifts.ShiftsLogReportTypes)Convert.ToInt16(displayParameters["ReportSubType"]);

                            ShiftsLogReportDTO data = await _service.GetShiftsLogReportAsync(filter);

                            view = "Reports/ShiftsLogReportView";
                            model = data;

                            // Only this report sets the converter viewport. It is fixed at 1366 by
                            // 768, and every other report keeps the default
                            // HtmlToPdfConverterSettings.
                            htmlToPdfConverterSettings.ViewportWidth = 1366;
                            htmlToPdfConverterSettings.ViewportHeight = 768;

                            break;
                        }
                    case ReportTypes.StockReport:
                        {
                            StockReportFilterDTO filter = new StockReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            StockReportDTO data = await _service.GetStockReportAsync(filter);

                            view = "Reports/StockReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.TopUsersReport:
                        {
                            TopUsersReportFilterDTO filter = new TopUsersReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            TopUsersReportDTO data = await _service.GetTopUsersReportAsync(filter);

                            view = "Reports/TopUsersReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.TransactionsLogReport:
                        {
                            TransactionsLogReportFilterDTO filter = new TransactionsLogReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            TransactionsLogReportDTO data = await _service.GetTransactionsLogReportAsync(filter);

                            view = "Reports/TransactionsLogReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.UserReport:
                        {
                            UserReportFilterDTO filter = new UserReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            UserReportDTO data = await _service.GetUserReportAsync(filter);

                            view = "Reports/UserReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.ZLogReport:
                        {
                            ZLogReportFilterDTO filter = new ZLogReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            ZLogReportDTO data = await _service.GetZLogReportAsync(filter);

                            view = "Reports/ZLogReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.ZReport:
                        {
                            ZReportFilterDTO filter = new ZReportFilterDTO();
                            // The Z report takes a single date rather than a range, namely the
                            // start of the period, and it is rendered with the financial report
                            // view.
                            filter.Date = periodStart;

                            ZReportDTO data = await _service.GetZReportAsync(filter);

                            view = "Reports/FinancialReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.OrdersLogReport:
                        {
                            OrdersReportFilterDTO filter = new OrdersReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            OrdersLogReportDTO data = await _service.GetOrdersLogReportAsync(filter);

                            view = "Reports/OrdersLogReportView";
                            model = data;
                            break;
                        }
                    case ReportTypes.OrdersStatisticsReport:
                        {
                            OrdersReportFilterDTO filter = new OrdersReportFilterDTO();
                            filter.DateFrom = periodStart;
                            filter.DateTo = now;
                            OrdersStatisticsReportDTO data = await _service.GetOrdersStatisticsReportAsync(filter);

                            view = "Reports/OrdersStatisticsReportView";
                            model = data;
                            break;
                        }
                }

                // Renders the chosen view with the report model to an HTML string, which is the
                // input to the PDF conversion.
                string content = await _renderer.RenderToStringAsync(view, model);

                using (MemoryStream stream = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(content,
                    htmlToPdfConverterSettings))
                {
                    // The attachment is named after the report type, for example "ZReport.pdf".
                    // ToArray copies the PDF bytes, so they stay valid after the using block
                    // disposes the stream.
                    result = new Gizmo.Server.Services.MailAttachement { FileName = reportTask.ReportType.ToString() + ".pdf", Data = stream.ToArray() };
                }

            }
            catch (Exception e)
            {
                // Any failure in parsing, querying, rendering or conversion ends up here, leaving
                // result null so the caller skips this attachment.
                _service.LogAddError("Error while exporting to pdf: " + e.Message, LogCategories.SERVICE);
            }

            return result;
        }
    }
}
