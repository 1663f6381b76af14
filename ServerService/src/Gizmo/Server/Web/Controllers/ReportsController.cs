/*
 * Serves the operator-only report pages under /Reports. Most reports have two actions: one builds
 * a filter page with default dates, business-day values and pick lists, and the other takes the
 * bound filter, checks the date range, asks IGizmoService for the report and returns it in one of
 * three forms. With Pdf true, the report view is rendered to an HTML string, passed through
 * EmbedResources and converted, and the bytes are sent as report.pdf. With Partial true, only the
 * inner report view is returned; otherwise the full page view is. Dispatcher actions pick between
 * two reports, or redirect to a single-item report when an id is chosen, and forward only the
 * fields the target reads.
 */
using Gizmo.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using ServerService;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;
using ServerService.Reporting.Reports.Financial;
using ServerService.Reporting.Reports.Hosts;
using ServerService.Reporting.Reports.Overview;
using ServerService.Reporting.Reports.Shifts;
using ServerService.Reporting.Reports.Users;
using ServerService.Services;
using SharedLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Controllers;

/// <summary>
/// Hidden from API description tools. The route prefix is the controller name, so every action
/// answers under /Reports/. A caller must be signed in with the Cookies scheme, hold the Operator
/// role and satisfy the access-reports policy; all three requirements apply together to every
/// action in the class.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[Route("[controller]")]
[Authorize(AuthenticationSchemes = "Cookies", Roles = "Operator",
    Policy = "access-reports")]
public class ReportsController : Controller
{
    /// <summary>
    /// Turns a rendered report's HTML into PDF bytes. Every Pdf branch in the class calls it, and
    /// ShiftsLogReport is the one call that also passes settings.
    /// </summary>
    private IHtmlToPdfConverterService _htmlToPdfConverterService;
    /// <summary>
    /// Main back end for this controller. Every report query, the pick lists on the filter pages,
    /// the business-day values, the user lookup and the error log entries go through it.
    /// </summary>
    private IGizmoService _service;
    /// <summary>
    /// Renders a named Razor view with a model into an HTML string. The PDF path needs the markup
    /// as text, not as an ActionResult.
    /// </summary>
    private IViewRenderService _renderer;
    /// <summary>
    /// Read only by UserExport, to produce the plain-text output.
    /// </summary>
    private IReportExporter _reportExporter;
    /// <summary>
    /// Read only by UserExportFilter, to fetch the localized page title.
    /// </summary>
    private IViewLocalizerService _viewLocalizerService;

    /// <summary>
    /// All five services arrive through dependency injection, and each is stored once in a field
    /// and never reassigned afterwards.
    /// </summary>
    public ReportsController(IGizmoService _service, IViewRenderService renderer,
                              IHtmlToPdfConverterService htmlToPdfConverterService, IReportExporter reportExporter, IViewLocalizerService viewLocalizerService)
    {
        // The parameter has the same name as the field and hides it, so this assignment needs the
        // this qualifier. Without it, the parameter would be assigned to itself and the field
        // would stay null.
        this._service = _service;
        _renderer = renderer;
        _htmlToPdfConverterService = htmlToPdfConverterService;
        _reportExporter = reportExporter;
        _viewLocalizerService = viewLocalizerService;
    }

    /// <summary>
    /// The empty route makes the bare /Reports path reach this action; [action] adds
    /// /Reports/Index. Under attribute routing, without the first route only the second path would
    /// match.
    /// </summary>
    [Route("")]
    [Route("[action]")]
    public ViewResult Index()
    {
        // Renders the view named after the action, Index, without a model.
        return View();
    }

    /// <summary>
    /// Financial filter page. It has no HTTP verb attribute, so any method reaches it, while the
    /// report actions below are limited to GET.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> FinancialReportFilter()
    {
        // The date defaults run from the first of the current month at 00:00:00 to today at
        // 23:59:59. If today is the 14th, the range covers the 1st through the last second of the
        // 14th. BusinessStartWeekDay takes the Day of the value GetFirstBusinessDayOfWeek returns
        // and pads it to two characters, so 7 becomes 07 and 15 stays 15. BusinessDayStart keeps
        // the first five characters of GetBusinessDayStart: 08:30:00 would become 08:30, and a
        // shorter string makes Substring throw.
        var filters = new FinancialReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Operators = await _service.GetOperatorsAsync(),
            Registers = await _service.GetRegistersAsync()
        };

        // Shows the ReportFilter view named after this action, with the defaults as its model.
        return View(filters);
    }

    /// <summary>
    /// The filter is model-bound from the values of the GET request. Pdf and Partial are nullable
    /// flags, and only an explicit true changes the output; null and false both give the full page.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> FinancialReport(FinancialReportFilterViewModel filters)
    {
        // A start later than the end is refused before any query runs. Equal values pass, so a
        // zero-length range still reaches the service.
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // One report model feeds all three outputs below, so the query runs once whichever form is
        // returned.
        var report = await _service.GetFinancialReportAsync(filters);

        // Pdf is tested before Partial, so a request with both flags set gets the PDF.
        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            // Rendering sits outside the try. A failure here is neither logged nor turned into the
            // error view; it propagates out of the action.
            var reportHtml = await _renderer.RenderToStringAsync("Reports/FinancialReportView", report);
            try
            {
                // The rendered string is replaced by the result of EmbedResources, and only that
                // result reaches the converter.
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                // Uses the converter overload without settings, as every report except
                // ShiftsLogReport does.
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                // The converter's result goes through ToArray and is sent as application/pdf under
                // the fixed name report.pdf, so every report downloads with the same file name.
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                // Only the exception message is written to the log, under the Webserver category.
                // The user sees a fixed text without details.
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            // Returns the report view alone, under the name the PDF branch also renders, without
            // the full page around it.
            return View("FinancialReportView", report);
        }

        // With neither flag true, the full page view named after the action, FinancialReport, is
        // used.
        return View(report);
    }

    /// <summary>
    /// Overview filter page. It uses the same date and business-day defaults as the financial page,
    /// loads no pick lists, and presets the period type to daily.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> OverviewReportFilter()
    {
        // PeriodType is the one field this page adds. It travels back inside the filter to
        // OverviewReport.
        var filters = new OverviewReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            PeriodType = "daily"
        };

        return View(filters);
    }

    /// <summary>
    /// Follows the same validate, query, then PDF, partial or full page order as FinancialReport,
    /// using the overview views.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> OverviewReport(OverviewReportFilterViewModel filters)
    {
        // Same date rule as the other reports: only a start after the end is refused.
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The period type chosen on the filter page reaches the service inside filters.
        var report = await _service.GetOverviewReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            // As in the other reports, a render failure here escapes the try below and is not
            // logged.
            var reportHtml = await _renderer.RenderToStringAsync("Reports/OverviewReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        // Reached only when Pdf is not true.
        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("OverviewReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Host usage filter page. On top of the usual defaults it loads the host groups for the filter
    /// form.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> HostUsageReportFilter()
    {
        // HostGroups is awaited inside the initializer, so the model is only complete once that
        // call finishes.
        var filters = new HostUsageReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            HostGroups = await _service.GetHostGroupsAsync(),
        };

        return View(filters);
    }

    /// <summary>
    /// Same sequence as FinancialReport, with the host usage views.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> HostUsageReport(HostUsageReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The chosen host group and the dates go to the service together in the one filter object.
        var report = await _service.GetHostUsageReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/HostUsageReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            // Returns the partial host usage view, the same name the PDF branch renders.
            return View("HostUsageReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Users filter page. It loads the active members for the single-user choice and presets the
    /// top-users count to 10.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> UsersReportFilter()
    {
        // The same filter type later carries the report type, user id, user name and count into
        // UsersReport.
        var filters = new UsersReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Users = await _service.GetActiveMembersAsync(),
            TopUsersNumber = 10,
        };

        return View(filters);
    }

    /// <summary>
    /// A dispatcher rather than a report. After the date check it redirects to TopUsersReport or
    /// UserReport and never renders a report itself.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> UsersReport(UsersReportFilterViewModel filters)
    {
        // Checked here, and again by TopUsersReport after a redirect. UserReport does not check
        // dates on its own.
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The top-users choice is tested before any user check, so no user has to be picked for
        // it.
        if (filters.UserReportType == UserReportTypes.TopUsers)
        {
            // The whole filter object becomes route values. The browser makes a new GET, and
            // TopUsersReport rebinds the fields from that request, including Pdf and Partial when
            // they are set.
            return RedirectToAction("TopUsersReport", "Reports", filters);
        }

        // A single-user report needs either an id or a non-empty name. With neither, the error
        // view is returned and no redirect happens.
        if (!filters.UserId.HasValue && string.IsNullOrEmpty(filters.UserName))
            return View("Error", new ErrorDTO { ErrorMessage = "User is required!" });

        // Only the dates, the id and the name are forwarded. Pdf and Partial are left out, so
        // UserReport opens as a full page.
        return RedirectToAction("UserReport", "Reports", new UserReportFilterViewModel()
        {
            DateFrom = filters.DateFrom,
            DateTo = filters.DateTo,
            UserId = filters.UserId,
            UserName = filters.UserName,
        });
    }

    /// <summary>
    /// Reachable directly or through the UsersReport redirect, and it binds the same filter type as
    /// that dispatcher.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> TopUsersReport(UsersReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The service gets a separate DTO with only the two dates and the count. TopUsersNumber
        // defaults to 10 on the filter page, but any bound value, zero included, is passed through
        // unchanged.
        var report = await _service.GetTopUsersReportAsync(new TopUsersReportFilterDTO
        {
            DateFrom = filters.DateFrom,
            DateTo = filters.DateTo,
            TopUsersNumber = filters.TopUsersNumber,
        });

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            // Renders the top-users view for the PDF; like the other reports, rendering stays
            // outside the try.
            var reportHtml = await _renderer.RenderToStringAsync("Reports/TopUsersReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("TopUsersReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Products filter page. It loads the product list and starts with HideUnused set to true.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> ProductsReportFilter()
    {
        // HideUnused and the optional ProductId come back in this model and decide, in
        // ProductsReport, between the list report and the single-product redirect.
        var filters = new ProductsReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Products = await _service.GetProductsAsync(),
            HideUnused = true,
        };

        return View(filters);
    }

    /// <summary>
    /// Shows every product when none is picked; a picked product is handed over to ProductReport by
    /// redirect.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> ProductsReport(ProductsReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // A null ProductId selects the multi-product report. Any value, including zero, takes the
        // redirect at the end of the action.
        if (!filters.ProductId.HasValue)
        {
            // The whole filter goes to the service, HideUnused included.
            var report = await _service.GetProductsReportAsync(filters);

            if (filters.Pdf.HasValue && filters.Pdf.Value)
            {
                var reportHtml = await _renderer.RenderToStringAsync("Reports/ProductsReportView", report);
                try
                {
                    reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                    var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                    return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
                }
                catch (Exception ex)
                {
                    _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                    return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
                }
            }

            if (filters.Partial.HasValue && filters.Partial.Value)
            {
                return View("ProductsReportView", report);
            }

            return View(report);
        }

        // A selected product switches to the single-product report. The dates, the business day
        // start it reads and the product id are forwarded. HideUnused, Pdf and Partial are dropped,
        // so the target opens as a full page.
        return RedirectToAction("ProductReport", "Reports",
            new ProductReportFilterViewModel
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo,
                BusinessDayStart = filters.BusinessDayStart,
                ProductId = filters.ProductId.Value
            });
    }

    /// <summary>
    /// Single-product filter page. It has the same product list as the products page but no
    /// HideUnused default.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> ProductReportFilter()
    {
        var filters = new ProductReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Products = await _service.GetProductsAsync(),
        };

        return View(filters);
    }

    /// <summary>
    /// Reached from its own filter page, or from the ProductsReport redirect, which supplies the
    /// dates, BusinessDayStart and the product id.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> ProductReport(ProductReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The product id and the dates reach the service inside filters.
        var report = await _service.GetProductReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/ProductReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("ProductReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Stock filter page. It sets only the date and business-day defaults and loads no lists.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> StockReportFilter()
    {
        var filters = new StockReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5)
        };

        return View(filters);
    }

    /// <summary>
    /// Same sequence as FinancialReport, with the stock views.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> StockReport(StockReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The dates bound from the request go to the service unchanged after the range check.
        var report = await _service.GetStockReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/StockReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("StockReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Transactions filter page. Operators, registers and active members are loaded one after
    /// another before the model is returned.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> TransactionsLogReportFilter()
    {
        var filters = new TransactionsLogReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Operators = await _service.GetOperatorsAsync(),
            Registers = await _service.GetRegistersAsync(),
            Users = await _service.GetActiveMembersAsync()
        };
        // Puts an entry with id -1 labelled (Auto) at index 0, ahead of the operators the service
        // returned. Insert needs Operators to be a non-null list that accepts changes; otherwise
        // this line throws.
        filters.Operators.Insert(0, new ListItemDTO { Id = -1, Name = "(Auto)" });
        return View(filters);
    }

    /// <summary>
    /// Same sequence as FinancialReport, with the transactions views.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> TransactionsLogReport(TransactionsLogReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // Whichever operator id was chosen, -1 included, reaches the service unchanged inside
        // filters.
        var report = await _service.GetTransactionsLogReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/TransactionsLogReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("TransactionsLogReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Shifts filter page. It loads operators and registers, but unlike the transactions and
    /// invoices pages it adds no (Auto) entry.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> ShiftsLogReportFilter()
    {
        var filters = new ShiftsLogReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Operators = await _service.GetOperatorsAsync(),
            Registers = await _service.GetRegistersAsync()
        };

        return View(filters);
    }

    /// <summary>
    /// Same sequence as FinancialReport, except for the converter settings in the PDF branch.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> ShiftsLogReport(ShiftsLogReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The filter's operator and register choices reach the service together with the dates.
        var report = await _service.GetShiftsLogReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/ShiftsLogReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                // The only conversion in the class that passes settings, with a viewport of 1366
                // by 768.
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml, new HtmlToPdfConverterSettings()
                {
                    ViewportWidth = 1366,
                    ViewportHeight = 768,
                });
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("ShiftsLogReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Assets filter page. It loads asset types, assets and operators, each call awaited before the
    /// next starts.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> AssetsLogReportFilter()
    {
        var filters = new AssetsLogReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            AssetTypes = await _service.GetAssetTypesAsync(),
            Assets = await _service.GetAssetsAsync(),
            Operators = await _service.GetOperatorsAsync()
        };

        return View(filters);
    }

    /// <summary>
    /// Same sequence as FinancialReport, with the assets views.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> AssetsLogReport(AssetsLogReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The asset type, asset and operator choices go to the service inside filters.
        var report = await _service.GetAssetsLogReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/AssetsLogReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("AssetsLogReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Invoices filter page. It loads operators and registers.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> InvoicesLogReportFilter()
    {
        var filters = new InvoicesLogReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Operators = await _service.GetOperatorsAsync(),
            Registers = await _service.GetRegistersAsync()
        };
        // Adds the same (Auto) entry, id -1, at the front of the operators as the transactions
        // page does.
        filters.Operators.Insert(0, new ListItemDTO { Id = -1, Name = "(Auto)" });
        return View(filters);
    }

    /// <summary>
    /// Same sequence as FinancialReport, with the invoices log views.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> InvoicesLogReport(InvoicesLogReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // An operator id of -1 from the (Auto) entry is passed on as it is.
        var report = await _service.GetInvoicesLogReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/InvoicesLogReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("InvoicesLogReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Single-invoice report. It binds InvoiceReportFilterViewModel and follows the same date check
    /// and three-way output.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> InvoiceReport(InvoiceReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The invoice choice and the dates reach the service inside filters.
        var report = await _service.GetInvoiceReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/InvoiceReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("InvoiceReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Z log filter page. It has only the date and business-day defaults.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> ZLogReportFilter()
    {
        var filters = new ZLogReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5)
        };

        return View(filters);
    }

    /// <summary>
    /// Same sequence as FinancialReport, with the Z log views.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> ZLogReport(ZLogReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // Runs only after the date check has passed.
        var report = await _service.GetZLogReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/ZLogReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("ZLogReportView", report);
        }

        return View(report);
    }

    /// <summary>
    /// Builds a FinancialReportFilterViewModel, not a ZReportFilterViewModel. DateFrom is today at
    /// 00:00:00, and DateTo is left at its default because no value is set.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> ZReportFilter()
    {
        // Only the start date, the week-day text and the day start are filled, so any other field
        // of this model stays at its default.
        var filters = new FinancialReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5)
        };

        return View(filters);
    }

    /// <summary>
    /// Binds ZReportFilterViewModel and reuses the financial report views for all three outputs.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> ZReport(ZReportFilterViewModel filters)
    {
        // No date check here: the bound filter goes straight to the service, so an unset or
        // reversed range is not stopped in this action.
        var report = await _service.GetZReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            // Reuses the financial views for the PDF and partial forms, so the model
            // GetZReportAsync returns must be one those views accept.
            var reportHtml = await _renderer.RenderToStringAsync("Reports/FinancialReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("FinancialReportView", report);
        }

        // The full page is named explicitly, because the view named after the action would be
        // ZReport, not FinancialReport.
        return View("FinancialReport", report);
    }

    /// <summary>
    /// Applications filter page. The list is loaded with the argument false, while the licenses
    /// page passes true, and HideUnused starts as true.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> ApplicationsReportFilter()
    {
        var filters = new ApplicationsReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Applications = await _service.GetApplicationsAsync(false),
            HideUnused = true,
        };

        return View(filters);
    }

    /// <summary>
    /// Shows all applications when none is picked, otherwise redirects to ApplicationReport.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> ApplicationsReport(ApplicationsReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // Same null test as ProductsReport: a null ApplicationId gives the list report, and any
        // value, zero included, takes the redirect.
        if (!filters.ApplicationId.HasValue)
        {
            // HideUnused and the dates reach the service inside filters.
            var report = await _service.GetApplicationsReportAsync(filters);

            if (filters.Pdf.HasValue && filters.Pdf.Value)
            {
                var reportHtml = await _renderer.RenderToStringAsync("Reports/ApplicationsReportView", report);
                try
                {
                    reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                    var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                    return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
                }
                catch (Exception ex)
                {
                    _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                    return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
                }
            }

            if (filters.Partial.HasValue && filters.Partial.Value)
            {
                return View("ApplicationsReportView", report);
            }

            // Named explicitly, though the name matches the action anyway.
            return View("ApplicationsReport", report);
        }

        // Forwards only the dates and the id. Unlike the product redirect, BusinessDayStart is not
        // carried over, and Pdf and Partial are dropped, so the target opens as a full page.
        return RedirectToAction("ApplicationReport", "Reports",
            new ApplicationReportFilterViewModel
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo,
                ApplicationId = filters.ApplicationId.Value
            });
    }

    /// <summary>
    /// Reached from the ApplicationsReport redirect or requested directly, and it checks the dates
    /// again.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> ApplicationReport(ApplicationReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The application id and the dates reach the service inside filters.
        var report = await _service.GetApplicationReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/ApplicationReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("ApplicationReportView", report);
        }

        return View("ApplicationReport", report);
    }

    /// <summary>
    /// Sessions filter page. It loads members, hosts and operators, each awaited in turn.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> SessionsLogReportFilter()
    {
        var filters = new SessionsLogReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Users = await _service.GetActiveMembersAsync(),
            Hosts = await _service.GetHostsAsync(),
            Operators = await _service.GetOperatorsAsync()
        };

        return View(filters);
    }

    /// <summary>
    /// Returns as JSON the users that GetUsersByUsernameAsync finds for term. The term is passed on
    /// unchanged, so null or empty input is left to the service. The ! after _service only silences
    /// a nullable warning and checks nothing at run time.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> UsersFilter(string term)
    {
        var users = await _service!.GetUsersByUsernameAsync(term);
        return Json(users);
    }

    /// <summary>
    /// Same sequence as FinancialReport, with the sessions views and an explicitly named full page.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> SessionsLogReport(SessionsLogReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The user, host and operator choices reach the service inside filters.
        var report = await _service.GetSessionsLogReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/SessionsLogReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("SessionsLogReportView", report);
        }

        return View("SessionsLogReport", report);
    }

    /// <summary>
    /// Licenses filter page. Applications are loaded with true, licenses are loaded too, and
    /// HideUnused starts as true.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> LicensesReportFilter()
    {
        var filters = new LicensesReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Applications = await _service.GetApplicationsAsync(true),
            Licenses = await _service.GetLicensesAsync(),
            HideUnused = true,
        };

        return View(filters);
    }

    /// <summary>
    /// Shows every license when none is picked, otherwise redirects to LicenseReport.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> LicensesReport(LicensesReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // A null LicenseId gives the list report; any value takes the redirect.
        if (!filters.LicenseId.HasValue)
        {
            // HideUnused, the application choice and the dates reach the service inside filters.
            var report = await _service.GetLicensesReportAsync(filters);

            if (filters.Pdf.HasValue && filters.Pdf.Value)
            {
                var reportHtml = await _renderer.RenderToStringAsync("Reports/LicensesReportView", report);
                try
                {
                    reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                    var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                    return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
                }
                catch (Exception ex)
                {
                    _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                    return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
                }
            }

            if (filters.Partial.HasValue && filters.Partial.Value)
            {
                return View("LicensesReportView", report);
            }

            return View("LicensesReport", report);
        }

        // Only the dates and the license id are forwarded, so Pdf, Partial and HideUnused do not
        // reach LicenseReport.
        return RedirectToAction("LicenseReport", "Reports", new LicenseReportFilterViewModel
        {
            DateFrom = filters.DateFrom,
            DateTo = filters.DateTo,
            LicenseId = filters.LicenseId.Value
        });
    }

    /// <summary>
    /// Single-license report, reached by the redirect above or directly.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> LicenseReport(LicenseReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // The license id and the dates reach the service inside filters.
        var report = await _service.GetLicenseReportAsync(filters);

        if (filters.Pdf.HasValue && filters.Pdf.Value)
        {
            var reportHtml = await _renderer.RenderToStringAsync("Reports/LicenseReportView", report);
            try
            {
                reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
            }
            catch (Exception ex)
            {
                _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
            }
        }

        if (filters.Partial.HasValue && filters.Partial.Value)
        {
            return View("LicenseReportView", report);
        }

        return View("LicenseReport", report);
    }

    /// <summary>
    /// There is no date check. The whole action, rendering included, sits inside an outer try, so
    /// errors become error views instead of propagating.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> UserReport(UserReportFilterViewModel filters)
    {
        try
        {
            // An EntityNotFoundException thrown here or later in the try maps to the Invalid user!
            // message below.
            var report = await _service.GetUserReportAsync(filters);

            if (filters.Pdf.HasValue && filters.Pdf.Value)
            {
                var reportHtml = await _renderer.RenderToStringAsync("Reports/UserReportView", report);
                try
                {
                    reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                    var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                    return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
                }
                catch (Exception ex)
                {
                    // Failures in EmbedResources or the converter are caught and logged here
                    // first. The outer catches see only errors from the query and from rendering,
                    // and those are not logged.
                    _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                    return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
                }
            }

            if (filters.Partial.HasValue && filters.Partial.Value)
            {
                return View("UserReportView", report);
            }

            return View(report);
        }
        catch (Gizmo.DAL.EntityNotFoundException)
        {
            // Catch order matters: the specific exception must come before the general one, or C#
            // rejects the code.
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid user!" });
        }
        catch (Exception ex)
        {
            // Any other error gives a generic message; the exception is neither logged nor shown.
            return View("Error", new ErrorDTO { ErrorMessage = "An error occurred while generating report!" });
        }
    }

    /// <summary>
    /// Builds the shared export filter page. It sets a localized title, the fields the service
    /// offers and preselected field ids 1 to 6 and 8.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> UserExportFilter()
    {
        var filters = new ExportFilterViewModel()
        {
            Title = _viewLocalizerService.GetLocalizedStringValue("REPORTS_USER_EXPORT_TITLE"),
            AvailableFields = _service.GetUserExportAvailableFields(),
            SelectedFields = new List<int> { 1, 2, 3, 4, 5, 6, 8 }
        };

        // The view name is given because the shared ExportFilter view is used instead of one named
        // after the action.
        return View("ExportFilter", filters);
    }

    /// <summary>
    /// The only POST action. The filter is bound from the posted values, and FilterValues holds a
    /// JSON array as text.
    /// </summary>
    [HttpPost]
    [Route("[action]")]
    public async Task<IActionResult> UserExport(ExportFilterViewModel filters)
    {
        // Newtonsoft parses FilterValues into a list of ExportFilterValueDTO. Malformed JSON
        // throws here, before any export work, and this action does not catch it.
        var fValues = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ExportFilterValueDTO>>(filters.FilterValues);
        // The selected fields inside filters and the parsed values go to the service together.
        // There is no date check in this action.
        var report = await _service.GetUserExportAsync(filters, fValues);
        // Plain text skips the view, PDF and partial paths entirely.
        if (filters.ExportType == ExportTypes.PlainText)
        {
            // The exporter turns the report into text content, and ToArray produces the bytes sent
            // under the name export.txt.
            var reportStr = _reportExporter.Export(report);
            return File(reportStr.ToArray(), "application/pdf", "export.txt");
        }
        else
        {
            // Other export types take the same PDF, partial or full page choice as the reports,
            // with the ExportView and Export views.
            if (filters.Pdf.HasValue && filters.Pdf.Value)
            {
                var reportHtml = await _renderer.RenderToStringAsync("Reports/ExportView", report);
                try
                {
                    reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                    var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                    return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
                }
                catch (Exception ex)
                {
                    _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                    return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
                }
            }

            if (filters.Partial.HasValue && filters.Partial.Value)
            {
                return View("ExportView", report);
            }

            // The full page is named Export, not UserExport, so the action name does not pick the
            // view.
            return View("Export", report);
        }
    }


    /// <summary>
    /// Orders filter page. It loads members and operators.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> OrdersReportFilter()
    {
        var filters = new OrdersReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Users = await _service.GetActiveMembersAsync(),
            Operators = await _service.GetOperatorsAsync()
        };

        return View(filters);
    }

    /// <summary>
    /// One filter page feeds two reports. The report type decides which service call and which pair
    /// of views are used.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> OrdersReport(OrdersReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        // Only Weekday selects the orders log report; every other type value falls through to the
        // statistics branch.
        if (filters.OrdersLogReportType == OrdersLogReportTypes.Weekday)
        {
            // Each branch declares its own report variable, since the two service calls return
            // different report models.
            var report = await _service.GetOrdersLogReportAsync(filters);

            if (filters.Pdf.HasValue && filters.Pdf.Value)
            {
                var reportHtml = await _renderer.RenderToStringAsync("Reports/OrdersLogReportView", report);
                try
                {
                    reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                    var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                    return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
                }
                catch (Exception ex)
                {
                    _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                    return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
                }
            }

            if (filters.Partial.HasValue && filters.Partial.Value)
            {
                return View("OrdersLogReportView", report);
            }

            // Named explicitly, because the action name OrdersReport matches neither branch's
            // view.
            return View("OrdersLogReport", report);
        }
        else
        {
            // The statistics report receives the same filter object as the log report.
            var report = await _service.GetOrdersStatisticsReportAsync(filters);

            if (filters.Pdf.HasValue && filters.Pdf.Value)
            {
                var reportHtml = await _renderer.RenderToStringAsync("Reports/OrdersStatisticsReportView", report);
                try
                {
                    reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                    var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                    return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
                }
                catch (Exception ex)
                {
                    _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                    return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
                }
            }

            if (filters.Partial.HasValue && filters.Partial.Value)
            {
                return View("OrdersStatisticsReportView", report);
            }

            // Full statistics page, named explicitly for the same reason as the log branch.
            return View("OrdersStatisticsReport", report);
        }
    }

    /// <summary>
    /// Products log filter page. It loads products and operators.
    /// </summary>
    [Route("[action]")]
    public async Task<IActionResult> ProductsLogReportFilter()
    {
        var filters = new ProductsLogReportFilterViewModel()
        {
            DateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
            DateTo = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59),
            BusinessStartWeekDay =
                    _service.GetFirstBusinessDayOfWeek(DateTime.Now, _service.GetBusinessStartWeekDay()).Day.ToString()
                            .PadLeft(2, '0'),
            BusinessDayStart = _service.GetBusinessDayStart().Substring(0, 5),
            Products = await _service.GetProductsAsync(),
            Operators = await _service.GetOperatorsAsync()
        };

        return View(filters);
    }

    /// <summary>
    /// Checks the dates before the try, then handles errors the same way UserReport does, with its
    /// own message for a missing entity.
    /// </summary>
    [HttpGet]
    [Route("[action]")]
    public async Task<IActionResult> ProductsLogReport(ProductsLogReportFilterViewModel filters)
    {
        if (filters.DateFrom > filters.DateTo)
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid Dates!" });

        try
        {
            // An EntityNotFoundException from this call or from later steps maps to Invalid
            // filters!
            var report = await _service.GetProductsLogReportAsync(filters);

            if (filters.Pdf.HasValue && filters.Pdf.Value)
            {
                var reportHtml = await _renderer.RenderToStringAsync("Reports/ProductsLogReportView", report);
                try
                {
                    reportHtml = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(reportHtml);
                    var pdfBytes = _htmlToPdfConverterService.ConvertToPdfFromHtmlString(reportHtml);
                    return File(pdfBytes.ToArray(), "application/pdf", "report.pdf");
                }
                catch (Exception ex)
                {
                    // Only export failures are logged; the outer catches below write nothing to
                    // the log.
                    _service.LogAddError($"Error while exporting to pdf: {ex.Message}", LogCategories.Webserver);
                    return View("Error", new ErrorDTO { ErrorMessage = $"Cannot export to pdf!" });
                }
            }

            if (filters.Partial.HasValue && filters.Partial.Value)
            {
                return View("ProductsLogReportView", report);
            }

            return View(report);
        }
        catch (Gizmo.DAL.EntityNotFoundException)
        {
            // Unlike UserReport, the message names the filters rather than the user.
            return View("Error", new ErrorDTO { ErrorMessage = "Invalid filters!" });
        }
        catch (Exception ex)
        {
            // Every other failure, rendering included, ends in this generic error view.
            return View("Error", new ErrorDTO { ErrorMessage = "An error occurred while generating report!" });
        }
    }
}
