/*
 * Builds reporting data for the service: the list of fields a user export can output or filter on,
 * a product pick list, and a stock movement report over a date range. The field list is built in
 * memory with display names from ResourceManager, and only the group filter reads its choices from
 * the database. The stock report loads every stock transaction in the window once. It then works
 * out each product's opening, closing and movement figures in memory from that list and from each
 * product's latest transaction before the window. Each method opens its own non-proxy context in a
 * using block, so the context is disposed before the result is returned.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using ServerService.Reporting;
using SharedLib;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Net.WebSockets;
using System.Resources;
using System.Security.Policy;
using System.Security.Principal;

namespace ServerService;

[Export(typeof(IDBRepository))]
[Export(typeof(IGizmoDbContextProvider))]
[Export(typeof(IGizmoDbContextProviderConcrete))]
[Export(typeof(IHostService))]
[Export(typeof(IGizmoService))]
[Export(typeof(IGizmoServiceLog))]
[Export(typeof(ILicenseManagmentService))]
[Export(typeof(IConfigurableService))]
[Export(typeof(IUserService))]
[Export]
public partial class Service: IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{
    
    #region reporting

    /// <summary>
    /// Returns the user export field catalogue in a fixed order. Ids do not follow list order (for
    /// example 6, 19, 5, 23), so callers should match fields by Id or FieldName, not by position.
    /// Selectable marks fields that can be output columns and Filterable marks fields that can be
    /// used as filter criteria; some fields are both.
    /// </summary>
    public List<ExportFieldDTO> GetUserExportAvailableFields()
    {
        var fields = new List<ExportFieldDTO>();
        // ResourceManager.GetString returns null for a key it cannot find, so a missing resource
        // entry leaves that field's DisplayName null rather than throwing.
        var rm = ResourceManager;
        fields.Add(new ExportFieldDTO()
        {
            Id = 1,
            FieldType = ExportFieldTypes.Integer,
            FieldName = "Id",
            DisplayName = rm.GetString("REPORTS_USER_ID"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 2,
            FieldType = ExportFieldTypes.String,
            FieldName = "UserName",
            DisplayName = rm.GetString("REPORTS_USER_NAME"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 3,
            FieldType = ExportFieldTypes.String,
            FieldName = "FirstName",
            DisplayName = rm.GetString("REPORTS_FIRST_NAME"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 4,
            FieldType = ExportFieldTypes.String,
            FieldName = "LastName",
            DisplayName = rm.GetString("REPORTS_LAST_NAME"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 6,
            FieldType = ExportFieldTypes.DateTimeRange,
            FieldName = "Registered",
            DisplayName = rm.GetString("REPORTS_REGISTRATION_DATE"),
            Selectable = true,
            Filterable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 19,
            FieldType = ExportFieldTypes.DateRange,
            FieldName = "LastLogin",
            DisplayName = rm.GetString("REPORTS_LAST_LOGIN"),
            Selectable = true,
            Filterable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 5,
            FieldType = ExportFieldTypes.DateTimeRange,
            FieldName = "BirthDate",
            DisplayName = rm.GetString("REPORTS_BIRTH_DATE"),
            Selectable = true,
            Filterable = true,
        });

        // Age is the only field with bounds, giving a filter input range of 0 to 99.
        fields.Add(new ExportFieldDTO()
        {
            Id = 23,
            FieldType = ExportFieldTypes.Integer,
            FieldName = "Age",
            DisplayName = rm.GetString("REPORTS_AGE"),
            Selectable = true,
            Filterable = true,
            Min = 0,
            Max = 99,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 8,
            FieldType = ExportFieldTypes.String,
            FieldName = "GroupName",
            DisplayName = rm.GetString("REPORTS_GROUP_NAME"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 9,
            FieldType = ExportFieldTypes.String,
            FieldName = "Country",
            DisplayName = rm.GetString("REPORTS_COUNTRY"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 10,
            FieldType = ExportFieldTypes.String,
            FieldName = "City",
            DisplayName = rm.GetString("REPORTS_CITY"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 11,
            FieldType = ExportFieldTypes.String,
            FieldName = "Address",
            DisplayName = rm.GetString("REPORTS_ADDRESS"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 12,
            FieldType = ExportFieldTypes.String,
            FieldName = "Email",
            DisplayName = rm.GetString("REPORTS_EMAIL"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 13,
            FieldType = ExportFieldTypes.String,
            FieldName = "Phone",
            DisplayName = rm.GetString("REPORTS_PHONE"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 14,
            FieldType = ExportFieldTypes.String,
            FieldName = "MobilePhone",
            DisplayName = rm.GetString("REPORTS_MOBILE"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 15,
            FieldType = ExportFieldTypes.String,
            FieldName = "PostCode",
            DisplayName = rm.GetString("REPORTS_ZIP_CODE"),
            Selectable = true,
        });

        // The gender lookup Ids 0, 1 and 2 stand for unspecified, male and female, and are the
        // values a filter on Sex would carry.
        fields.Add(new ExportFieldDTO()
        {
            Id = 16,
            FieldType = ExportFieldTypes.List,
            FieldName = "Sex",
            DisplayName = rm.GetString("REPORTS_GENDER"),
            Selectable = true,
            Filterable = true,
            LookupValues = new List<ListItemDTO>()
            {
                new ListItemDTO() {Id = 0, Name = rm.GetString("REPORTS_UNSPECIFIED") },
                new ListItemDTO() {Id = 1, Name = rm.GetString("REPORTS_MALE") },
                new ListItemDTO() {Id = 2, Name = rm.GetString("REPORTS_FEMALE") },
            }
        });

        // IsBanned is the only field typed Custom; it is both selectable and filterable but has no
        // lookup values or bounds here.
        fields.Add(new ExportFieldDTO()
        {
            Id = 18,
            FieldType = ExportFieldTypes.Custom,
            FieldName = "IsBanned",
            DisplayName = rm.GetString("REPORTS_BANNED"),
            Selectable = true,
            Filterable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 20,
            FieldType = ExportFieldTypes.Decimal,
            FieldName = "Balance",
            DisplayName = rm.GetString("REPORTS_BALANCE"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 21,
            FieldType = ExportFieldTypes.Decimal,
            FieldName = "TimeBalance",
            DisplayName = rm.GetString("REPORTS_TIME_BALANCE"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 22,
            FieldType = ExportFieldTypes.Decimal,
            FieldName = "Deposits",
            DisplayName = rm.GetString("REPORTS_DEPOSITS"),
            Selectable = true,
        });

        fields.Add(new ExportFieldDTO()
        {
            Id = 24,
            FieldType = ExportFieldTypes.Integer,
            FieldName = "Points",
            DisplayName = rm.GetString("REPORTS_POINTS"),
            Selectable = true,
        });

        // This field is filter-only, since Selectable is never set here. It shares the Balance
        // display name with field 20 but offers Ids 1 to 3 for a negative, zero or positive
        // balance instead of an amount.
        fields.Add(new ExportFieldDTO()
        {
            Id = 25,
            FieldType = ExportFieldTypes.List,
            FieldName = "BalanceNegativePositive",
            DisplayName = rm.GetString("REPORTS_BALANCE"),
            Filterable = true,
            LookupValues = new List<ListItemDTO>()
            {
                new ListItemDTO { Id = 1, Name = rm.GetString("REPORTS_BALANCE_NEGATIVE") },
                new ListItemDTO { Id = 2, Name = rm.GetString("REPORTS_BALANCE_ZERO")},
                new ListItemDTO { Id = 3, Name = rm.GetString("REPORTS_BALANCE_POSITIVE") },
            }
        });

        // The group filter is built apart from the list because its choices come from the
        // database. Id 7 filters on GroupId, while field 8 outputs GroupName.
        var userGroupFilterField = new ExportFieldDTO()
        {
            Id = 7,
            FieldType = ExportFieldTypes.List,
            FieldName = "GroupId",
            DisplayName = rm.GetString("REPORTS_GROUP_NAME"),
            Filterable = true,
        };
        // ToList runs the query inside the using block, so the lookup list is complete before the
        // context is disposed.
        using (var cx = GetDbNonProxyContext())
        {
            userGroupFilterField.LookupValues = cx.UserGroups
                .Select(a => new ListItemDTO()
                {
                    Id = a.Id,
                    Name = a.Name,
                })
                .ToList();
        }
        // Added last, so the group filter always ends the returned list, with one lookup entry per
        // user group row.
        fields.Add(userGroupFilterField);

        return fields;
    }

    /// <summary>
    /// Returns every product as an Id/Name pair with no filter, so deleted products are included
    /// too.
    /// </summary>
    public async Task<List<ListItemDTO>> GetProductsAsync()
    {
        List<ListItemDTO> products = null;
        using (var cx = GetDbNonProxyContext())
        {
            products = await cx.Products
                .Select(a => new ListItemDTO
                {
                    Id = a.Id,
                    Name = a.Name
                })
                .ToListAsync();
        }

        return products;
    }

    /// <summary>
    /// Builds the stock report for the window from DateFrom (inclusive) to DateTo (exclusive).
    /// Products are added in the order the product query returns them.
    /// </summary>
    public async Task<StockReportDTO> GetStockReportAsync(StockReportFilterDTO filters)
    {
        var report = new StockReportDTO();
        report.DateFrom = filters.DateFrom;
        report.DateTo = filters.DateTo;

        int[] productIds;
        using (var cx = GetDbNonProxyContext())
        {
            report.Products = new List<ProductStockDTO>();

            // The window is half-open, so a transaction stamped exactly at DateTo belongs to the
            // next window. Every per-product figure below is computed from this in-memory list.
            var stockTransactions = await cx.StockTransactions
                .Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime < filters.DateTo)
                .ToListAsync();

            var productsWithTransactions = stockTransactions.Select(a => a.ProductId)
                .Distinct()
                .ToArray();

            // A product is reported if it was created before the window ends and either had
            // transactions in the window or has the Enabled stock option flag. It must also be
            // undeleted, or have a ModifiedTime on or after DateFrom.
            var productsWithStock = await cx.Products
                .Where(a =>
                    a.CreatedTime < filters.DateTo
                    && (productsWithTransactions.Contains(a.Id) || (a.StockOptions & StockOptionType.Enabled) == StockOptionType.Enabled)
                    && (
                        !a.IsDeleted
                        || (a.IsDeleted && a.ModifiedTime >= filters.DateFrom)
                    )
                ).ToListAsync();

            productIds = productsWithStock.Select(a => a.Id).ToArray();

            // Gets each product's latest transaction before DateFrom; its OnHand is taken as the
            // product's stock at the start of the window.
            var initialTransactions = await cx.StockTransactions
                .Where(a => a.CreatedTime < filters.DateFrom)
                .GroupBy(a => a.ProductId)
                .Select(x => x.OrderByDescending(y => y.CreatedTime).FirstOrDefault())
                .ToListAsync();

            foreach (var product in productsWithStock)
            {
                // Grouping by ProductId gives at most one entry per product, so this lookup finds
                // that single entry or null.
                var productInitialTransaction = initialTransactions.Where(a => a.ProductId == product.Id)
                    .OrderBy(a => a.CreatedTime)
                    .FirstOrDefault();

                // A product with no earlier transaction and none in the window gets an all-zero
                // row. Id is not set on that row.
                if (productInitialTransaction == null)
                {
                    var productTransactionCount = stockTransactions.Where(a => a.ProductId == product.Id).Count();
                    if (productTransactionCount == 0)
                    {
                        report.Products.Add(new ProductStockDTO()
                        {
                            ProductName = product.Name,
                            Initial = 0,
                            Added = 0,
                            Removed = 0,
                            Returned = 0,
                            Sold = 0,
                            Set = 0,
                            Final = 0,
                            Diff = 0,
                        });
                        continue;
                    }
                }

                // Without an earlier transaction, opening stock counts as 0.
                decimal initialOnHand = 0;
                if (productInitialTransaction != null)
                {
                    initialOnHand = productInitialTransaction.OnHand;
                }

                // Closing stock is the OnHand of the product's latest transaction in the window.
                // With none, it stays equal to opening stock.
                var productLastTransaction = stockTransactions.Where(a => a.ProductId == product.Id)
                    .OrderByDescending(a => a.CreatedTime)
                    .FirstOrDefault();
                decimal finalOnHand = initialOnHand;
                if (productLastTransaction != null)
                {
                    finalOnHand = productLastTransaction.OnHand;
                }

                // Set totals the stock change caused by manual sets. Each one adds its OnHand
                // minus the OnHand just before it. For example, opening 10, a sale leaving 7, then
                // a manual set to 12 adds 12 - 7 = 5.
                decimal set = 0;
                var productSetTransactions = stockTransactions.Where(a => a.ProductId == product.Id && a.Type == StockTransactionType.SetManually)
                    .ToList();
                foreach (var item in productSetTransactions)
                {
                    // This finds the latest window transaction for the product strictly earlier
                    // than the set. A transaction with the same CreatedTime is not treated as
                    // earlier.
                    var previousTransaction = stockTransactions.Where(a => a.ProductId == item.ProductId && a.CreatedTime < item.CreatedTime)
                        .OrderBy(a => a.CreatedTime)
                        .LastOrDefault();

                    if (previousTransaction == null)
                    {
                        // If there is no earlier window transaction, the comparison falls back to
                        // the last transaction before the window.
                        previousTransaction = productInitialTransaction;
                    }

                    if (previousTransaction != null)
                    {
                        set += item.OnHand - previousTransaction.OnHand;
                    }
                    else
                    {
                        // With no earlier transaction anywhere, the set's own OnHand is taken as
                        // its change, measured from zero.
                        set = item.OnHand;
                    }
                }

                // Added, Removed, Returned and Sold each sum Amount over the product's window
                // transactions of that type, and an empty match sums to 0. Diff is Final minus
                // Initial, so opening 10 and closing 12 give Diff 2.
                report.Products.Add(new ProductStockDTO()
                {
                    Id = product.Id,
                    ProductName = product.Name,
                    Initial = initialOnHand,
                    Added = stockTransactions.Where(a => a.ProductId == product.Id && a.Type == StockTransactionType.Adding).Sum(a => a.Amount),
                    Removed = stockTransactions.Where(a => a.ProductId == product.Id && a.Type == StockTransactionType.Removing).Sum(a => a.Amount),
                    Returned = stockTransactions.Where(a => a.ProductId == product.Id && a.Type == StockTransactionType.Returning).Sum(a => a.Amount),
                    Sold = stockTransactions.Where(a => a.ProductId == product.Id && a.Type == StockTransactionType.Selling).Sum(a => a.Amount),
                    Set = set,
                    Final = finalOnHand,
                    Diff = finalOnHand - initialOnHand,
                });
            }
        }

        return report;
    }

    #endregion
}
