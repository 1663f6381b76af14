/*
 * Turns a flat list of invoice lines into financial report sections, each holding five sorted
 * lists: plain products, fixed-time products, session time, time offers and bundles. Every list
 * leaves out lines marked as being inside a bundle, and the product list also leaves out bundle
 * lines themselves. The report type picks the grouping: one section for everyone, one section per
 * named user group, or one section split by tax rate. The tax-rate section is also built for any Z
 * report, so a single call can return two sections. The method reads only its arguments and keeps
 * no state between calls.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using System.Collections.Generic;
using System.Linq;
namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns the sections in a fixed order: the everyone or per-group sections first, then
        /// the tax-rate section. A report type that matches no branch, with isZReport false, gives
        /// an empty list. An empty invoice list still gives one section per branch taken, with all
        /// five lists empty. A null invoice list makes the first LINQ call throw
        /// ArgumentNullException.
        /// </summary>
        public List<FinancialReportUserGroupInvoicesDTO> GroupSales(List<Reporting.InvoiceLineDTO> invoices, FinancialReportTypes reportType, List<string> groups, bool isZReport)
        {
            // Each branch below appends to this list. The three tests are separate ifs, not
            // else-ifs, so more than one branch can add a section.
            var res = new List<FinancialReportUserGroupInvoicesDTO>();
            if (reportType == FinancialReportTypes.Everyone)
            {

                // Groups by product name alone, so lines with different prices or ids but the same
                // name share one row. UnitCost is the sum of every line's unit cost, not a
                // per-unit figure. Missing costs count as zero. The int cast drops any fractional
                // part of the summed quantity, so a sum of 2.5 becomes 2.
                var products = invoices.Where(a => a.IsProduct && !a.IsBundle && !a.IsInBundle).GroupBy(a => a.ProductName).Select(g => new SoldProductDTO
                {
                    ProductName = g.Key,
                    UnitPrice = 0,
                    UnitCost = g.Sum(item => item.UnitCost.GetValueOrDefault()),
                    TotalCost = g.Sum(item => item.TotalCost.GetValueOrDefault()),
                    Quantity = (decimal)(int)g.Sum(item => item.Quantity),
                    Value = g.Sum(item => item.Value),
                    Tax = g.Sum(item => item.Tax)
                }).OrderBy(a => a.ProductName).ToList();

                // Quantity here is the number of matching lines, not the sum of their Quantity
                // fields. Two lines with quantity 3 each give a Quantity of 2.
                var fixedTimesGroups = invoices.Where(a => a.IsFixedTime && !a.IsInBundle).GroupBy(a => a.ProductName).Select(g => new SoldProductDTO
                {
                    ProductName = g.Key,
                    UnitPrice = 0,
                    Quantity = g.Count(),
                    Value = g.Sum(item => item.Value),
                    Tax = g.Sum(item => item.Tax)
                }).OrderBy(a => a.ProductName).ToList();

                // Session lines are counted the same way as fixed-time lines: one per invoice
                // line.
                var sessions = invoices.Where(a => a.IsSession && !a.IsInBundle).GroupBy(a => a.ProductName).Select(g => new SoldProductDTO
                {
                    ProductName = g.Key,
                    UnitPrice = 0,
                    Quantity = g.Count(),
                    Value = g.Sum(item => item.Value),
                    Tax = g.Sum(item => item.Tax)
                }).OrderBy(a => a.ProductName).ToList();

                // Time offers sum their line quantities, the same way products do, rather than
                // counting lines.
                var offers = invoices.Where(a => a.IsTimeOffer && !a.IsInBundle).GroupBy(a => a.ProductName).Select(g => new SoldProductDTO
                {
                    ProductName = g.Key,
                    UnitPrice = 0,
                    UnitCost = g.Sum(item => item.UnitCost.GetValueOrDefault()),
                    TotalCost = g.Sum(item => item.TotalCost.GetValueOrDefault()),
                    Quantity = (decimal)(int)g.Sum(item => item.Quantity),
                    Value = g.Sum(item => item.Value), Tax = g.Sum(item => item.Tax)
                }).OrderBy(a => a.ProductName).ToList();

                // Only the bundle list sums UnitPrice across lines. Two bundle lines priced 10 and
                // 15 give a UnitPrice of 25. The other lists in this branch set UnitPrice to 0.
                var bundles = invoices.Where(a => a.IsBundle && !a.IsInBundle).GroupBy(a => a.ProductName).Select(g => new SoldProductDTO
                {
                    ProductName = g.Key,
                    UnitPrice = g.Sum(item => item.UnitPrice),
                    UnitCost = g.Sum(item => item.UnitCost.GetValueOrDefault()),
                    TotalCost = g.Sum(item => item.TotalCost.GetValueOrDefault()),
                    Quantity = (decimal)(int)g.Sum(item => item.Quantity),
                    Value = g.Sum(item => item.Value),
                    Tax = g.Sum(item => item.Tax)
                }).OrderBy(a => a.ProductName).ToList();

                // The single everyone section has no Name set.
                res.Add(new()
                {
                    ProductsSold = products,
                    FixedTimeProductsSold = fixedTimesGroups,
                    SessionTimeProductsSold = sessions,
                    TimeOffersSold = offers,
                    BundlesSold = bundles
                });

            }
            if (reportType == FinancialReportTypes.PerUserGroup)
            {

                // The key includes group, id, name, unit price and unit cost, so the same product
                // sold at two prices in one group gives two rows. These queries are not
                // materialized, so they are evaluated again on each pass of the group loop below.
                var productsGroups = invoices.Where(a => a.IsProduct && !a.IsBundle && !a.IsInBundle).GroupBy(g => new { g.UserGroupName, g.ProductId, g.ProductName, g.UnitPrice, g.UnitCost }).Select(n => new { n.Key.UserGroupName, n.Key.ProductId, n.Key.ProductName, n.Key.UnitPrice, n.Key.UnitCost, TotalCost = n.Sum(item => item.TotalCost), Quantity = n.Sum(item => item.Quantity), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) });
                // Fixed-time rows carry zero id, price and cost, and their quantity is a line
                // count.
                var fixedTimesGroups = invoices.Where(a => a.IsFixedTime && !a.IsInBundle).GroupBy(g => new { g.UserGroupName, g.ProductName }).Select(n => new { n.Key.UserGroupName, n.Key.ProductName, ProductId = 0, UnitPrice = 0, UnitCost = 0, Quantity = n.Count(), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) });
                var sessions = invoices.Where(a => a.IsSession && !a.IsInBundle).GroupBy(g => new { g.UserGroupName, g.ProductName }).Select(n => new { n.Key.UserGroupName, n.Key.ProductName, ProductId = 0, UnitPrice = 0, UnitCost = 0, Quantity = n.Count(), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) });
                // Time offers use the same five-part key as plain products.
                var offersGroups = invoices.Where(a => a.IsTimeOffer && !a.IsInBundle).GroupBy(g => new { g.UserGroupName, g.ProductId, g.ProductName, g.UnitPrice, g.UnitCost }).Select(n => new { n.Key.UserGroupName, n.Key.ProductId, n.Key.ProductName, n.Key.UnitPrice, n.Key.UnitCost, TotalCost = n.Sum(item => item.TotalCost), Quantity = n.Sum(item => item.Quantity), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) });
                // Bundle lines use the same key, which keeps one row per distinct bundle price.
                var bundlesGroups = invoices.Where(a => a.IsBundle && !a.IsInBundle).GroupBy(g => new { g.UserGroupName, g.ProductId, g.ProductName, g.UnitPrice, g.UnitCost }).Select(n => new { n.Key.UserGroupName, n.Key.ProductId, n.Key.ProductName, n.Key.UnitPrice, n.Key.UnitCost, TotalCost = n.Sum(item => item.TotalCost), Quantity = n.Sum(item => item.Quantity), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) });

                // Sections follow the order of the groups argument, not the invoice data. A group
                // with no sales still gets a section with empty lists. Sales from groups not named
                // here are left out. A repeated name gives a duplicate section, and a null groups
                // list throws when the loop starts.
                foreach (var currentGroup in groups)
                {
                    // Matches group names with the string == operator, which is case-sensitive and
                    // ordinal.
                    var products = productsGroups
                        .Where(a => a.UserGroupName == currentGroup)
                        .Select(a => new SoldProductDTO
                        {
                            Id = a.ProductId,
                            ProductName = a.ProductName,
                            UnitPrice = a.UnitPrice,
                            UnitCost = a.UnitCost.GetValueOrDefault(),
                            TotalCost = a.TotalCost.GetValueOrDefault(),
                            Quantity = (decimal)(int)a.Quantity,
                            Value = a.Value,
                            Tax = a.Tax
                        }).OrderBy(a => a.ProductName).ToList();

                    // Cost fields are fixed at zero for fixed-time rows.
                    var fixedTimes = fixedTimesGroups
                        .Where(a => a.UserGroupName == currentGroup)
                        .Select(a => new SoldProductDTO
                        {
                            ProductName = a.ProductName,
                            UnitPrice = 0,
                            UnitCost = 0,
                            TotalCost = 0,
                            Quantity = a.Quantity,
                            Value = a.Value,
                            Tax = a.Tax
                        }).OrderBy(a => a.ProductName).ToList();

                    // Session rows are built the same way as fixed-time rows, with zero costs and
                    // a line count as quantity.
                    var sessionProducts = sessions
                        .Where(a => a.UserGroupName == currentGroup)
                        .Select(a => new SoldProductDTO
                        {
                            ProductName = a.ProductName,
                            UnitPrice = 0,
                            UnitCost = 0,
                            TotalCost = 0,
                            Quantity = a.Quantity,
                            Value = a.Value,
                            Tax = a.Tax
                        }).OrderBy(a => a.ProductName).ToList();

                    // Keeps the product id and the per-key unit price and cost from the grouping
                    // key.
                    var offers = offersGroups
                        .Where(a => a.UserGroupName == currentGroup)
                        .Select(a => new SoldProductDTO
                        {
                            Id = a.ProductId,
                            ProductName = a.ProductName,
                            UnitPrice = a.UnitPrice,
                            UnitCost = a.UnitCost.GetValueOrDefault(),
                            TotalCost = a.TotalCost.GetValueOrDefault(),
                            Quantity = (decimal)(int)a.Quantity,
                            Value = a.Value,
                            Tax = a.Tax
                        }).OrderBy(a => a.ProductName).ToList();

                    // Unlike the everyone branch, UnitPrice here is a key value, not a sum.
                    var bundles = bundlesGroups
                        .Where(a => a.UserGroupName == currentGroup)
                        .Select(a => new SoldProductDTO
                        {
                            Id = a.ProductId,
                            ProductName = a.ProductName,
                            UnitPrice = a.UnitPrice,
                            UnitCost = a.UnitCost.GetValueOrDefault(),
                            TotalCost = a.TotalCost.GetValueOrDefault(),
                            Quantity = (decimal)(int)a.Quantity,
                            Value = a.Value,
                            Tax = a.Tax
                        }).OrderBy(a => a.ProductName).ToList();

                    // Each per-group section is named after the group string it was filtered by.
                    res.Add(new()
                    {
                        Name = currentGroup,
                        ProductsSold = products,
                        FixedTimeProductsSold = fixedTimes,
                        SessionTimeProductsSold = sessionProducts,
                        TimeOffersSold = offers,
                        BundlesSold = bundles
                    });
                }
            }

            // The isZReport flag forces this section even when the report type is Everyone or
            // PerUserGroup. In that case it is appended after the sections built above.
            if (reportType == FinancialReportTypes.PerTaxRate || isZReport)
            {
                // Adds TaxRate to the grouping key, so one product sold at two tax rates shows as
                // two rows, each with its own TaxRate. UnitPrice and UnitCost stay in the key as
                // well.
                var products = invoices.Where(a => a.IsProduct && !a.IsBundle && !a.IsInBundle).GroupBy(g => new { g.ProductId, g.ProductName, g.TaxRate, g.UnitPrice, g.UnitCost }).Select(n => new SoldProductDTO() { Id = n.Key.ProductId, ProductName = n.Key.ProductName, TaxRate = n.Key.TaxRate, UnitPrice = n.Key.UnitPrice, UnitCost = n.Key.UnitCost.GetValueOrDefault(), TotalCost = n.Sum(item => item.TotalCost.GetValueOrDefault()), Quantity = (decimal)(int)n.Sum(item => item.Quantity), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) }).OrderBy(a => a.ProductName).ToList();
                // This fixed-time list leaves the cost fields at their defaults instead of setting
                // them to zero.
                var fixedTimes = invoices.Where(a => a.IsFixedTime && !a.IsInBundle).GroupBy(g => new { g.ProductName, g.TaxRate }).Select(n => new SoldProductDTO() { ProductName = n.Key.ProductName, TaxRate = n.Key.TaxRate, UnitPrice = 0, Quantity = n.Count(), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) }).OrderBy(a => a.ProductName).ToList();
                // Sessions are split by name and tax rate, and quantity is the line count.
                var sessions = invoices.Where(a => a.IsSession && !a.IsInBundle).GroupBy(g => new { g.ProductName, g.TaxRate }).Select(n => new SoldProductDTO() { ProductName = n.Key.ProductName, TaxRate = n.Key.TaxRate, UnitPrice = 0, UnitCost = 0, TotalCost = 0, Quantity = n.Count(), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) }).OrderBy(a => a.ProductName).ToList();
                // Time offers are split by the same five-part key as plain products.
                var offers = invoices.Where(a => a.IsTimeOffer && !a.IsInBundle).GroupBy(g => new { g.ProductId, g.ProductName, g.TaxRate, g.UnitPrice, g.UnitCost }).Select(n => new SoldProductDTO() { Id = n.Key.ProductId, ProductName = n.Key.ProductName, TaxRate = n.Key.TaxRate, UnitPrice = n.Key.UnitPrice, UnitCost = n.Key.UnitCost.GetValueOrDefault(), TotalCost = n.Sum(item => item.TotalCost.GetValueOrDefault()), Quantity = (decimal)(int)n.Sum(item => item.Quantity), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) }).OrderBy(a => a.ProductName).ToList();
                // Bundles are split by id, name, tax rate, unit price and unit cost.
                var bundles = invoices.Where(a => a.IsBundle && !a.IsInBundle).GroupBy(g => new { g.ProductId, g.ProductName, g.TaxRate, g.UnitPrice, g.UnitCost }).Select(n => new SoldProductDTO() { Id = n.Key.ProductId, ProductName = n.Key.ProductName, TaxRate = n.Key.TaxRate, UnitPrice = n.Key.UnitPrice, UnitCost = n.Key.UnitCost.GetValueOrDefault(), TotalCost = n.Sum(item => item.TotalCost.GetValueOrDefault()), Quantity = (decimal)(int)n.Sum(item => item.Quantity), Value = n.Sum(item => item.Value), Tax = n.Sum(item => item.Tax) }).OrderBy(a => a.ProductName).ToList();
                // The tax-rate section has no Name, just like the everyone section.
                res.Add(new()
                {
                    ProductsSold = products,
                    FixedTimeProductsSold = fixedTimes,
                    SessionTimeProductsSold = sessions,
                    TimeOffersSold = offers,
                    BundlesSold = bundles
                });
            }

            // This can hold zero, one, two, or as many sections as groups plus one.
            return res;
        }
    }
}
