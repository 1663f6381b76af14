/*
 * Reads a member's notes and builds reporting exports: a per-user report put together from
 * sessions, deposit transactions, refunds, orders and cart purchases, a deposit-transaction
 * listing, a rent-product listing, and a zipped copy of the database file. The note and report
 * reads each open their own non-proxy context through GetDbNonProxyContext inside a using block,
 * so entities and queries live only for that call. The report exports fill a template, turn it
 * into bytes through DocIO and wrap them in an ExportDTO with a PDF content type.
 * ExportUserReportAsync gets all of its data from ReadUserReportAsync. The database export works
 * on files in a context's data directory and returns the zip's bytes.
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Serilog;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Users;
using SharedLib;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]
    [Export(typeof(IDBRepository))]
    [Export]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        #region User management

        /// <summary>
        /// Returns one note of one member. The member is checked first, so a missing member and a
        /// missing note raise EntityNotFoundException naming different model types (UserModel or
        /// UserNoteModel). The caller can therefore tell which of the two ids failed.
        /// </summary>
        public async Task<UserNoteModel> ReadUserNote(int id, int userNoteId)
        {
            using (var dbConext = GetDbNonProxyContext())
            {
                var userEntity = await dbConext.UsersMember.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (userEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }
                // The note must match both its own id and the member's id, so a note id that
                // exists under another member is reported as not found rather than returned.
                var noteEntity = await dbConext.UserNotes.Where(a => a.Id == userNoteId && a.UserId == id).FirstOrDefaultAsync();
                if (noteEntity == null)
                {
                    throw new EntityNotFoundException(userNoteId, typeof(UserNoteModel));
                }
                // Only Id, Text and severity are copied; the entity's Sevirity property feeds the
                // model's Severity.
                var noteModel = new UserNoteModel()
                {
                    Id = noteEntity.Id,
                    Text = noteEntity.Text,
                    Severity = noteEntity.Sevirity
                };
                return noteModel;
            }
        }

        /// <summary>
        /// Pages through a member's notes using the filter's paging settings. The member lookup
        /// runs first, so an unknown member id throws instead of returning an empty page.
        /// </summary>
        public async Task<PagedList<UserNoteModel>> ReadUserNote(int id, UserNotesFilter filter)
        {
            using (var dbConext = GetDbNonProxyContext())
            {
                var userEntity = await dbConext.UsersMember.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (userEntity == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }

                // The query is handed to PaginateAsync without being materialized here, so the
                // paging applies to the database query rather than to a loaded list.
                var noteEntities = dbConext.UserNotes.Where(a => a.UserId == id).AsQueryable();
                // PaginateAsync is typed with both the entity and the model type, but its Data
                // rows are read with entity members below, and Sevirity is mapped to Severity by
                // hand.
                var data = await noteEntities.PaginateAsync<UserNote, UserNoteModel>(filter);
                List<UserNoteModel> noteModels = new List<UserNoteModel>();
                foreach (var item in data.Data)
                {
                    noteModels.Add(new UserNoteModel()
                    {
                        Id = item.Id,
                        Text = item.Text,
                        Severity = item.Sevirity,
                    });
                }
                // The cursors of the paged result are carried over unchanged so callers can ask
                // for the neighbouring page. A member with no notes gives an empty list with
                // whatever cursors PaginateAsync returned.
                var pagedList = new PagedList<UserNoteModel>(noteModels)
                {
                    PrevCursor = data.PrevCursor,
                    NextCursor = data.NextCursor
                };
                return pagedList;
            }
        }
        #endregion

        #region Reports
        /// <summary>
        /// Builds the user report, puts it into the report template and renders it through DocIO.
        /// Exceptions from ReadUserReportAsync pass straight through to the caller.
        /// </summary>
        public async Task<ExportDTO> ExportUserReportAsync(UserReportFilterDTO filters)
        {
            var report = await ReadUserReportAsync(filters);

            ServerService.Reporting.Reports.Users.UserReportTemplate userReportTemplate = new ServerService.Reporting.Reports.Users.UserReportTemplate() { UserReport = report };

            // The PDF service is resolved from the application's composition container only to
            // read its content type. The bytes themselves come from DocIO.
            var compositionService = Program.service.Container;
            var pdfConverter = compositionService.GetExportedValue<IPdfExportService>();
            var byteArray = this.DocIO(userReportTemplate);

            return new ExportDTO() { FileData = byteArray, FileType = pdfConverter.PdfContentType };
        }

        /// <summary>
        /// Builds one member's profile, sessions and day-by-day money totals for the range from
        /// FilterDateFrom (included) to FilterDateTo (excluded), plus the organization settings.
        /// The database queries run first and are materialized into lists. The per-day join
        /// afterwards works in memory over those lists.
        /// </summary>
        public async Task<ServerService.Reporting.Reports.Users.UserReportDTO> ReadUserReportAsync(ServerService.Reporting.Reports.Users.UserReportFilterDTO filters)
        {
            using (var dbContext = GetDbNonProxyContext())
            {
                var userEntity = await dbContext.UsersMember.Where(a => a.Id == filters.UserId).FirstOrDefaultAsync();

                // Projects the member together with discount, discount product, address and
                // picture values in one query. DiscountId is cast to int? so a member without a
                // discount gets null there.
                var member = await dbContext.UsersMember.Include(a => a.Picture).Where(a => a.Id == filters.UserId).Select(
                    a => new
                    {
                        Id = a.Id,
                        FirstName = a.FirstName,
                        LastName = a.LastName,
                        Email = a.Email,
                        SignupDate = a.SignupDate,
                        DiscountId = (int?)a.Discount.Id,
                        DiscountProductKey = a.Discount.Product.Key,
                        DiscounName = a.Discount.Name,
                        DiscounProductName = a.Discount.Product.Name,
                        DiscountAmount = a.Discount.Amount,
                        UniqueId = a.Username,
                        AddressCountry = a.Address.Country,
                        AddressRegion = a.Address.Region,
                        AddressTown = a.Address.Town,
                        AddressStreet = a.Address.Street,
                        AddressNumber = a.Address.Entrance,
                        Sex = a.Sex,
                        ProfileImage = a.Picture,
                    }).FirstOrDefaultAsync();

                // A session is included when it began inside the range or ended inside it, so a
                // session crossing either edge still appears. A session that started before
                // FilterDateFrom and ended at or after FilterDateTo matches neither test and is
                // left out. To is cast to DateTime? to fit the DTO.
                var userSessions = await dbContext.NonProxyUserSessions.Where(a => ((a.UserId == filters.UserId)
                    && (a.BeginProcessingDateTime >= filters.FilterDateFrom
                    && a.BeginProcessingDateTime < filters.FilterDateTo))
                    || ((a.EndProcessingDateTime >= filters.FilterDateFrom
                    && a.EndProcessingDateTime < filters.FilterDateTo) && a.UserId == filters.UserId)).Select(a => new UserSessionDTO()
                    {
                        UserNotes = a.UserNotes,
                        From = a.BeginProcessingDateTime,
                        StationId = a.ComputerId,
                        To = (DateTime?)a.EndProcessingDateTime,
                    }).ToListAsync();

                // Sums are grouped per day and transaction type; the day rows below join them by
                // date.
                var depositTransactions = await dbContext.NonProxyDepositTransactions.Where(a => ((a.UserId == filters.UserId)
                   && (a.ProcessDateTime >= filters.FilterDateFrom
                   && a.ProcessDateTime < filters.FilterDateTo))).GroupBy(a => new { a.ProcessDateTime.Date, a.TransactionType }).Select(
                   a => new
                   {
                       Date = a.Key.Date,
                       TransactionType = a.Key.TransactionType,
                       Amount = a.Sum(b => b.Amount)
                   }).ToListAsync();

                // Refunds are fetched as whole rows and are grouped by day later, in memory.
                var refunds = await (from refund in dbContext.Refunds
                                     where ((refund.UserId == filters.UserId)
                                     && (refund.ProcessDateTime >= filters.FilterDateFrom
                                     && refund.ProcessDateTime < filters.FilterDateTo))
                                     select refund).ToListAsync();

                // Orders are summed per calendar day and product. Later, only the groups for
                // product id 1 feed the Rent column of the day rows.
                var orders = await (from order in dbContext.Orders
                                    where ((order.UserId == filters.UserId)
                                    && (order.ProcessDateTime >= filters.FilterDateFrom
                                    && order.ProcessDateTime < filters.FilterDateTo))
                                    group order by new { order.ProcessDateTime.Date, order.ProductAmount.ProductId} into g
                                    select new
                                    {
                                        Date = g.Key.Date,
                                        ProductId = g.Key.ProductId,
                                        Quantity = g.Sum(a => a.Quantity),
                                        Amount = g.Sum(a => a.Amount)
                                    }).ToListAsync();

                // Cart purchases are selected by the session's user and the cart item's creation
                // time, then summed per day and product. Quantity is each row's Amount divided by
                // its Cost, summed per group.
                var totalCartItems = await (from cartItemPurchaseInfo in dbContext.CartItemPurchaseInfos
                                            where ((cartItemPurchaseInfo.UserSession.UserId == filters.UserId)
                                            && (cartItemPurchaseInfo.CartItem.DateCreated >= filters.FilterDateFrom
                                            && cartItemPurchaseInfo.CartItem.DateCreated < filters.FilterDateTo))
                                            group cartItemPurchaseInfo by new { cartItemPurchaseInfo.CartItem.DateCreated.Date, cartItemPurchaseInfo.CartItem.ProductAmount.ProductId } into g
                                            select new
                                            {
                                                g.Key.Date,
                                                g.Key.ProductId,
                                                Quantity = g.Sum(a => a.Amount / a.Cost),
                                                Amount = g.Sum(a => a.Amount)
                                            }).ToListAsync();

                // Makes one entry per whole day between the two filter times. For example, From at
                // midnight of day D and To at midnight three days later gives D, D+1 and D+2.
                // TimeSpan.Days truncates, so a partial last day is dropped, and equal times give
                // an empty list. AddDays keeps From's time of day, which is why the joins below
                // compare day.Date.
                var days = Enumerable.Range(0, (filters.FilterDateTo - filters.FilterDateFrom).Days).Select(n => filters.FilterDateFrom.AddDays(n)).ToList();

                // Left-joins each day to every per-day total, so days without activity still get a
                // row with zeros. Each inner source is grouped so it holds at most one row per
                // date. The output therefore has exactly one row per entry of days, and dates
                // outside days are dropped. The query is deferred and runs when Reports calls
                // ToList.
                var dates = from day in days
                            join cartItemPurchaseInfo in
                            (from info in totalCartItems
                             group info by new { info.Date }
                                               into info
                             select new
                             {
                                 Date = info.Key.Date,
                                 Cost = info.Sum(a => a.Amount),
                             })
                            on day.Date equals cartItemPurchaseInfo.Date into items
                            from item in items.DefaultIfEmpty()

                            join refundOuter in
                            (from refund in refunds
                             group refund by new { refund.ProcessDateTime.Date }
                             into refundInfo
                             select new
                             {
                                 // Charge is the sum of AmountReturned over that day's refund
                                 // rows, kept apart from the Refund-type deposit totals.
                                 Date = refundInfo.Key.Date,
                                 Charge = refundInfo.Sum(a => a.AmountReturned),
                             })
                            on day.Date equals refundOuter.Date into refundOuterOuter
                            from refund in refundOuterOuter.DefaultIfEmpty()

                            join rent in
                            (from order in orders
                             where order.ProductId == 1
                             group order by new { order.Date }
                            into orderInfo
                             select new
                             {
                                 // Only orders whose ProductId equals 1 are summed into the day's
                                 // Rent amount. All other products' orders are ignored in the day
                                 // rows.
                                 Date = orderInfo.Key.Date,
                                 Amount = orderInfo.Sum(a => a.Amount),
                             })
                            on day.Date equals rent.Date into rentOuter
                            from rent in rentOuter.DefaultIfEmpty()

                            join guaranteeIn in
                            (from depositTransaction in depositTransactions
                             where depositTransaction.TransactionType == DepositTransactionType.GuaranteeIn
                             select new
                             {
                                 // depositTransactions holds at most one row per TransactionType
                                 // and day, so this join adds one match or, through
                                 // DefaultIfEmpty, a single null per day.
                                 Date = depositTransaction.Date,
                                 Amount = depositTransaction.Amount
                             })
                            on day.Date equals guaranteeIn.Date
                            into guaranteeInOuter
                            from guaranteeIn in guaranteeInOuter.DefaultIfEmpty()

                            join guaranteeOut in
                            (from depositTransaction in depositTransactions
                             where depositTransaction.TransactionType == DepositTransactionType.GuaranteeOut
                             select new
                             {
                                 // This join has the same shape as the GuaranteeIn join: either
                                 // one GuaranteeOut total for the day or a single null.
                                 Date = depositTransaction.Date,
                                 Amount = depositTransaction.Amount
                             })
                            on day.Date equals guaranteeOut.Date
                            into guaranteeOutOuter
                            from guaranteeOut in guaranteeOutOuter.DefaultIfEmpty()

                            join adjustIn in
                            (from depositTransaction in depositTransactions
                             where depositTransaction.TransactionType == DepositTransactionType.AdjustIn
                             select new
                             {
                                 Date = depositTransaction.Date,
                                 Amount = depositTransaction.Amount
                             })
                            on day.Date equals adjustIn.Date
                            into adjustInOuter
                            from adjustIn in adjustInOuter.DefaultIfEmpty()

                            join adjustOut in
                            (from depositTransaction in depositTransactions
                             where depositTransaction.TransactionType == DepositTransactionType.AdjustOut
                             select new
                             {
                                 Date = depositTransaction.Date,
                                 Amount = depositTransaction.Amount
                             })
                            on day.Date equals adjustOut.Date
                            into adjustOutOuter
                            from adjustOut in adjustOutOuter.DefaultIfEmpty()

                            join depCard in
                            (from depositTransaction in depositTransactions
                             where depositTransaction.TransactionType == DepositTransactionType.IncomeByCard
                             select new
                             {
                                 // IncomeByCard totals become DepByCard, and Refund-type deposit
                                 // totals become Refund. Refund is separate from Charge, which
                                 // comes from the Refunds table.
                                 Date = depositTransaction.Date,
                                 Amount = depositTransaction.Amount
                             })
                            on day.Date equals depCard.Date
                            into depCardOuter
                            from depCard in depCardOuter.DefaultIfEmpty()

                            join refundDepOuter in
                            (from depositTransaction in depositTransactions
                             where depositTransaction.TransactionType == DepositTransactionType.Refund
                             select new
                             {
                                 Date = depositTransaction.Date,
                                 Amount = depositTransaction.Amount
                             })
                            on day.Date equals refundDepOuter.Date
                            into refundDepOuterOuter
                            from refundDep in refundDepOuterOuter.DefaultIfEmpty()

                            select new
                            {
                                // A missing match is null from DefaultIfEmpty, and ?. with ??
                                // turns it into 0. For example, a day whose only activity is a
                                // GuaranteeIn total of 5 gives GuaranteeIn 5 and 0 in every other
                                // column.
                                Date = day.Date,
                                Cost = item?.Cost ?? 0.0m,
                                Charge = refund?.Charge ?? 0.0m,
                                GuaranteeIn = guaranteeIn?.Amount ?? 0.0m,
                                GuaranteeOut = guaranteeOut?.Amount ?? 0.0m,
                                AdjustIn = adjustIn?.Amount ?? 0.0m,
                                AdjustOut = adjustOut?.Amount ?? 0.0m,
                                DepByCard = depCard?.Amount ?? 0.0m,
                                Refund = refundDep?.Amount ?? 0.0m,
                                Rent = rent?.Amount ?? 0.0m,
                            };

                // Organization settings are a single Settings row found by name and converted with
                // DtoToType into the report's settings type.
                var organizationSettings = await dbContext.Settings.Where(a => a.Name == "ORGANIZATION_SETTINGS").FirstOrDefaultAsync();

                var settingsDto = organizationSettings.DtoToType<object, ServerService.Reporting.OrganizationSettingsDTO>(null);

                // The projected member fields are copied one to one. ProfileImageId falls back to
                // its type's default when there is no picture. Enumerating dates here runs the
                // in-memory joins once, at ToList.
                return new ServerService.Reporting.Reports.Users.UserReportDTO()
                {
                    Id = member.Id,
                    FirstName = member.FirstName,
                    LastName = member.LastName,
                    Email = member.Email,
                    SignUpDate = member.SignupDate,
                    DiscountId = member.DiscountId,
                    DiscounProductKey = member.DiscountProductKey,
                    DiscountName = member.DiscounName,
                    DiscounProductName = member.DiscounProductName,
                    DiscountAmount = member.DiscountAmount,
                    UniqueId = member.UniqueId,
                    AddressCountry = member.AddressCountry,
                    AddressRegion = member.AddressRegion,
                    AddressTown = member.AddressTown,
                    AddressStreet = member.AddressStreet,
                    AddressNumber = member.AddressNumber,
                    Sex = member.Sex,
                    ProfileImageId = member.ProfileImage != null ? member.ProfileImage.Id : default,
                    ImageUrl = member.ProfileImage?.ImageUrl,
                    Sessions = userSessions,
                    Reports = dates.Select(a => new ServerService.Reporting.Reports.Users.UserDayReportDTO(
                        a.Date,
                        a.Cost,
                        a.Charge,
                        a.DepByCard,
                        a.Refund,
                        a.GuaranteeIn,
                        a.GuaranteeOut,
                        a.AdjustIn,
                        a.AdjustOut,
                        a.Rent))?.ToList(),
                    OrganizationSettings = settingsDto
                };
            }
        }

        /// <summary>
        /// Lists deposit transactions with a non-zero amount as absolute values, with user name,
        /// station name and translated type, then renders them through DocIO. The cancellation
        /// token is passed only to the database query.
        /// </summary>
        public async Task<ExportDTO> ExportDepositTransactionsAsync(DepositTransactionsFilterDTO filters, CancellationToken cancellationToken)
        {
            using (var dbContext = GetDbNonProxyContext())
            {
                // Math.Abs makes incoming and outgoing amounts both positive, so direction shows
                // only in the translated TransactionType text. ProcessDateTime is copied into both
                // ProcessDate and ProcessTime, and Description is always empty.
                var transactions = await dbContext.NonProxyDepositTransactions.Include(a => a.User).Include(a => a.Session).Where(a => Math.Abs(a.Amount) > 0)
                    .Select(a => new ServerService.Reporting.Reports.DepositTransactionDTO()
                    {
                        Id = a.Id,
                        Description = String.Empty,
                        Amount = Math.Abs(a.Amount),
                        User = a.User.FirstName + " " + a.User.LastName,
                        Station = a.Session.Computer.Name,

                        ProcessDate = a.ProcessDateTime,
                        ProcessTime = a.ProcessDateTime,

                        TransactionType = EnumUi.TranslateItem(a.TransactionType.ToString())
                    }).ToListAsync(cancellationToken);

                ServerService.Reporting.Reports.DepositTransactionsTemplate template = new ServerService.Reporting.Reports.DepositTransactionsTemplate() { Transactions = transactions };

                // DocIO is started as a separate task and awaited while the context is still open;
                // the content type is read only afterwards.
                var byteArray = await Task.Factory.StartNew(() => this.DocIO(template));

                var compositionService = Program.service.Container;
                var pdfConverter = compositionService.GetExportedValue<IPdfExportService>();

                return new ExportDTO() { FileData = byteArray, FileType = pdfConverter.PdfContentType };
            }
        }

        /// <summary>
        /// Lists rent products that have cart items whose begin time falls in the window and whose
        /// state is Added or Unchanged. It gives one row per product and billing-plan Top value.
        /// </summary>
        public async Task<ExportDTO> ExportRentProductsListAsync(ProductsFilterDTO filters, CancellationToken cancellationToken)
        {
            using (var dbContext = GetDbNonProxyContext())
            {
                // The window is inclusive at both ends, unlike the user report. EntityState is
                // compared after casting the stored value. Cart items are grouped by product,
                // billing plan product and type, and each group's ids select the matching
                // CartItemViews rows.
                var cartItemPreBatch = from cartItemPreBatchTemp in dbContext.CartItems.Where(a => (a.BeginDateTime <= filters.DateTimeTo && a.BeginDateTime >= filters.DateTimeFrom)
                && ((EntityState)a.EntityState == EntityState.Added || (EntityState)a.EntityState == EntityState.Unchanged))
                                       group cartItemPreBatchTemp by new
                                       {
                                           cartItemPreBatchTemp.ProductAmount.ProductId,
                                           cartItemPreBatchTemp.ProductAmount.BillingPlanProductId,
                                           cartItemPreBatchTemp.ProductType
                                       } into cartItemBatches
                                       let ids = cartItemBatches.Select(a => a.Id).ToList()
                                       from cartItemView in dbContext.CartItemViews
                                       where ids.Contains(cartItemView.CartItemId)
                                       select cartItemView;

                // The query runs here. The view rows are then grouped again in memory by the same
                // three keys.
                var cartItems = cartItemPreBatch.ToList();
                var cartItemsBatches = cartItems.GroupBy(
                    a => new
                    {
                        a.ProductId,
                        a.BillingPlanProductId,
                        a.ProductType
                    },
                    a => a).ToList();

                var compositionService = Program.service.Container;
                // Billing plan products and products are read through a provider resolved from the
                // container, not through dbContext. The joins below mix the in-memory batches with
                // those sets.
                var nonProxyDbContext = compositionService.GetExportedValue<IGizmoDbContextProvider>();
                var billingPlanProducts = nonProxyDbContext.NonProxyBillingPlanProducts;

                // Rent batches are left-joined to their billing plan product, so a batch without
                // one keeps a null Top. Batches with the same product and Top then collapse into
                // one group, and that group's product id selects exactly one rent product row.
                var leftProducts = (from cartItemsBatch in cartItemsBatches
                                    join billingPlanProduct in billingPlanProducts on cartItemsBatch.Key.BillingPlanProductId equals billingPlanProduct.Id into billingPlanProductOuter
                                    from billingPlanProduct in billingPlanProductOuter.DefaultIfEmpty()
                                    where cartItemsBatch.Key.ProductType == ProductType.Rent
                                    group new
                                    {
                                        cartItemsBatch
                                    } by new { cartItemsBatch.Key.ProductId, Top = billingPlanProduct?.Top } into products
                                    let ids = products.Select(a => a.cartItemsBatch.Key.ProductId).ToList()
                                    from product in nonProxyDbContext.NonProxyProducts.Where(a => a.ProductType == ProductType.Rent && ids.Contains(a.Id))
                                    select new ServerService.Reporting.RentProductDTO()
                                    {
                                        // ProductTime shows Top as text, or a fixed label when Top
                                        // is null. RentTime is the time of the export, and
                                        // UserName stays empty.
                                        ProductId = product.Id,
                                        ProductName = product.Name,
                                        ProductTime = (products.Key.Top?.ToString() ?? "Безстрок."),
                                        RentTime = DateTime.Now,
                                        RentType = ProductType.Rent.ToString(),
                                        UserName = String.Empty
                                    }).ToList();

                ServerService.Reporting.Reports.RentProductTemplate rentProductTemplate = new ServerService.Reporting.Reports.RentProductTemplate() { Products = leftProducts };
                var byteArray = this.DocIO(rentProductTemplate);
                // The content type is read from the static PdfExportService.PdfContentType here,
                // not from an instance resolved from the container.
                return new ExportDTO() { FileData = byteArray, FileType = PdfExportService.PdfContentType };
            }
        }

        #endregion

        #region Backup management

        /// <summary>
        /// Writes a vacuumed copy of the database to the backup file, zips it to the dbName path
        /// with a .zip extension in the data directory and returns the bytes, named with a .zip extension.
        /// </summary>
        public async Task<ExportDTO> ExportDbAsync()
        {
            // Stays null only if an exception escapes the using block, and then it is never
            // returned.
            ExportDTO exportDTO = null;
            var labelIOService = Program.service.Container.GetExportedValue<ILabelIOService>();
            var dbName = "Gizmo.db3";
            var backupDbName = "Gizmo_backup.db3";
            // zipName swaps the database name's extension for .zip and is placed in the same data
            // directory as the backup.
            var zipName = Path.ChangeExtension(dbName, ".zip");
            using (IGraphicalContext db = new GraphicalDefaultContext())
            {
                // Any earlier backup file is removed first, so the vacuum writes into a fresh
                // file. File.Delete does nothing if the file is absent.
                File.Delete(Path.Combine(db.DataDir, backupDbName));
                // ExecuteSqlRaw turns the {0} placeholder into a parameter that holds the full
                // backup path. SQLite's VACUUM INTO writes a compacted copy of the main database
                // there. The blocking call runs as a separate task that is awaited before zipping
                // starts.
                var task = await Task.Factory.StartNew(() => db.Database.ExecuteSqlRaw("vacuum main into {0}", Path.Combine(db.DataDir, backupDbName)));
                // The zip is written to the path named by zipName, so the MIME type below is looked
                // up from that .zip name.
                labelIOService.ZipFile(Path.Combine(db.DataDir, backupDbName), Path.Combine(db.DataDir, zipName));
                FileInfo info = new FileInfo(Path.Combine(db.DataDir, zipName));
                var mime = MimeMapping.MimeUtility.GetMimeMapping(info.Name);
                // FileName removes the extension and adds .zip back, so it matches the zip's own
                // name. The whole file is read into memory before the context is disposed.
                exportDTO = new ExportDTO() { FileData = File.ReadAllBytes(Path.Combine(db.DataDir, zipName)), FileType = mime, FileName = Path.ChangeExtension(Path.GetFileNameWithoutExtension(info.Name), ".zip") };
            }
            return exportDTO;
        }

        #endregion
    }
}
