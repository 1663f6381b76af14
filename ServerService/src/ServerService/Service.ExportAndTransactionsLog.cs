/*
 * Implements report, export and lookup operations of the Service partial class; most methods open
 * their own non-proxy database context from GetDbNonProxyContext and dispose it before returning.
 * TopUsers starts one report query per requested group and merges the results into a single row
 * list. Export validates the filter, pages user members and projects each one into an export
 * record holding only the requested fields. TransactionsLog resolves heading names and, for
 * transaction type 0, pulls operator transactions through GetOperatorTransactionsAsync, which
 * opens a second context of its own. ReceiptReport groups receipt transactions and pairs them with
 * visible receipt templates, and the remaining methods read agreement states, agreements, stored
 * server settings and a table-column schema.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using ServerService.Reporting;
using ServerService.Reporting.Reports;
using ServerService.Reporting.Reports.Users;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService.Services;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ServerService
{
#pragma warning disable IDE1006 // Naming Styles
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns the agreement accept states stored for one user, copied into
        /// UserAgreementModelState objects; a user with no stored states gets an empty list.
        /// </summary>
        async Task<List<UserAgreementModelState>> GetUserStateAgreements(int userId, CancellationToken ct)
        {
            using (var c = GetDbNonProxyContext())
            {
                // The looked-up user is discarded; only the call itself matters, and it runs
                // before the state query is issued.
                _ = await c.DemandFindAsync<UserMember, UserModel>(userId, ct);
                var query = c.UserAgreementStates.Where(a => a.UserId == userId);
                List<UserAgreementState> r = await query.ToListAsync(ct);
                List<UserAgreementModelState> list = [];
                foreach (var item in r)
                {
                    list.Add(new UserAgreementModelState
                    {
                        UserId = item.UserId,
                        UserAgreementId = item.UserAgreementId,
                        AcceptState = item.AcceptState
                    });
                }
                return list;
            }
        }
        /// <summary>
        /// Builds one top-users result per entry of filters.Group, runs the per-group queries
        /// concurrently and merges their rows, in group order, into a single DTO; with no groups it
        /// returns no rows and a null summary.
        /// </summary>
        async Task<TopUsersReportDTO> IReportsService.TopUsers([FromBody] TopUsersReportFilterDTO filters, CancellationToken ct)
        {
            // filters is modified in place here and in the loop below (Range, Month,
            // Accumulative), and those values carry over from one group to the next.
            filters.Range ??= DefaultRange;
            // Both arrays are sized by the group count, so index i ties a group to its result slot
            // and its task; a null Group gives zero of each.
            TopUsersReportDTO[] r = new TopUsersReportDTO[filters.Group?.Length ?? 0];
            Task[] tasks = new Task[filters.Group?.Length ?? 0];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = new TopUsersReportDTO();
                // The group name is matched case-insensitively by lowering it and searching the
                // enum names, so a group counts as a month only when the enum names are
                // lower-case; an index below 1 means the group is not a month.
                var month = Array.IndexOf(Enum.GetNames(typeof(GizmoEnums.Months)), filters.Group?[i].ToLower() ?? "");
                // A group that parses as a TransactionType name, ignoring case, selects that type,
                // which is passed to the query upper-cased.
                IGizmoDbContextProviderExtensions.TransactionType? type =
                    Enum.TryParse(filters.Group?[i] ?? "", true, out IGizmoDbContextProviderExtensions.TransactionType parsedType)
                    ? parsedType : null;
                string[] filterCategoryIds = filters.FilterCategoryIds ?? [];
                // Any category filter overrides the transaction type, which is then sent as null.
                if (filterCategoryIds.Length > 0)
                    type = null;
                // Month is cleared for each group so that a non-month group does not inherit the
                // month set by an earlier group.
                filters.Month = null;
                if (month > 0)
                {
                    // Accumulative becomes true when the range in effect spans two different date
                    // strings; this is computed before the range is replaced by the whole month.
                    filters.Accumulative = filters.Range?.StartDate != filters.Range?.EndDate;
                    filters.Month = month;
                    var year = DateTime.Now.Year;
                    // The month always falls in the current year: for March in 2024 this gives 1
                    // March to 31 March, formatted with the current culture's short date pattern.
                    filters.Range = new()
                    {
                        StartDate = new(year, month, 1).ToShortDateString(),
                        EndDate = new(year, month, DateTime.DaysInMonth(year, month)).ToShortDateString()
                    };
                }
                // Copied to a local so the continuation uses this iteration's value rather than
                // whatever filters.Accumulative holds when the continuation runs.
                var accumulative = filters.Accumulative;
                // The continuation receives i through its state argument, so each one writes only
                // its own slot r[i]; the month flag tells the query that the range is a whole
                // month.
                tasks[i] = ReportsService
                    .GetTopUsersAsync(filters.Range.StartDate, filters.Range.EndDate, month > 0, filterCategoryIds, type?.ToString().ToUpper(), filters.Month, this, ct)
                .ContinueWith((t, o) =>
                    {
                        var i = (int)(o ?? 0);
                        // t.Result rethrows a failed query as an AggregateException, which faults
                        // this continuation and therefore the Task.WhenAll below.
                        TopUsersReportDTO r2 = t.Result;
                        for (int j = 0; j < r2.Rows?.Length; j++)
                        {
                            var up = r2.Rows?[j];
                            if (up is null)
                                continue;
                            up.Group = filters.Group?[i];
                            // No is the slot's row count before this row is added, plus one,
                            // giving a 1-based position; a row merged into an existing user entry
                            // below does not keep it.
                            up.No = (r[i].Rows?.Length ?? 0) + 1;
                            // Without accumulation, or for a row with no user, each row is kept as
                            // its own entry and shown under its filter category instead of a
                            // customer.
                            if (accumulative != true || up.UserId == null)
                            {
                                up.UserId = null;
                                up.CustomerName = up.FilterCategory;
                                r[i].Rows = [.. r[i].Rows ?? [], up];
                                continue;
                            }
                            // When accumulating, a row for a user already listed is added into
                            // that entry. For example rows (U1, 10, 1), (U2, 5, 1), (U1, 3, 2)
                            // given as user, amount, count leave U1 with 13 and 3 and U2 with 5
                            // and 1.
                            bool inserted = false;
                            for (int k = 0; k < r[i].Rows?.Length; k++)
                            {
                                var r2i = r[i].Rows?[k];
                                if (r2i is null)
                                    continue;
                                if (r2i.UserId != up.UserId)
                                    continue;
                                r2i.Amount += up.Amount;
                                r2i.Count += up.Count;
                                r2i.CustomerName = up.CustomerName;
                                inserted = true;
                                continue;
                            }
                            if (inserted)
                                continue;
                            // Only users not yet present reach this append, which keeps one entry
                            // per user in a slot.
                            r[i].Rows = [.. r[i].Rows ?? [], up];
                        }
                        // Each slot takes the summary of its own group's query.
                        r[i].ResultsSummary = r2.ResultsSummary;
                    }, i);
            }
            // All continuations must finish before r is read, since they fill it asynchronously.
            await Task.WhenAll(tasks);
            var a = r;
            // Rows are concatenated in group order; summaries are joined with a newline after
            // each, so summaries A and B give A, newline, B, newline, while zero groups leave the
            // null seed as the summary.
            TopUsersReportDTO result = new()
            {
                Rows = a.Aggregate<TopUsersReportDTO, IEnumerable<TopUsersReportDTO.TopUsersReportRow?>>(
                    [],
                    (a, r) => a.Concat(r?.Rows ?? Enumerable.Empty<TopUsersReportDTO.TopUsersReportRow?>()))
                .ToArray(),
                ResultsSummary = a.Aggregate<TopUsersReportDTO, string?>(
                    null,
                    (a, r) => a + r.ResultsSummary + '\n')
            };
            return result;
        }
        /// <summary>
        /// Exports a page of user members as UserExportRecordDTO rows, filling only the columns
        /// named in filters.Fields; invalid input yields an ExportDTO carrying a message and
        /// Successful set to false instead of data.
        /// </summary>
        async Task<ExportDTO> IReportsService.Export([FromBody] ExportFilterDTO filters, List<ExportFilterValueDTO> filterValues, CancellationToken ct)
        {
            // A range with both dates and a non-empty Fields array are required; if any part is
            // missing, the invalid-parameters result is returned without touching the database.
            var r = filters is not ({ Range: not null } and ({ Range.StartDate: not null } and { Range.EndDate: not null }))
                    || filters is not ({ Fields: not null } and { Fields.Length: not 0 })
                ? result("Invalid parameters sent")
                : filters switch
                {
                    { Take: > 10000 } => result($"The amount of records being exported exceeds the maximum amount of 10,000 records (you can be more specific in your input to pervent this error/exception)"),
                    _ => await Task.Run(async delegate
                    {
                        // The context has to live through the whole projection below, because the
                        // Level column queries it again for each record.
                        using (var c = GetDbNonProxyContext())
                        {
                            // Only members whose GroupId is 0 or below are taken, with their
                            // transfers and each transfer's Xf loaded for the referral columns;
                            // Export applies the rest of the filter.
                            var users = await c.UserMembers
                            .Include(u => u.UserXfers).ThenInclude(ux => ux.Xf)
                            .Where(u => u.GroupId <= 0)
                            .Export(filters, ct)
                            ;
                            // Reduces the listen URL to its root and then drops the trailing
                            // slash, so a URL with a path keeps only scheme, host and port, and
                            // user links are appended straight after it.
                            var baseUrl = new Uri(new Uri(WebAppSettings?.ListenURL ?? "http://localhost"), "/").ToString();
                            if (baseUrl.EndsWith('/'))
                                baseUrl = baseUrl[..(baseUrl.Length - 1)];
                            var fields = filters.Fields?.AsEnumerable();
                            // Skip and Take run in the database; the projection below runs in
                            // memory over this page only.
                            var r = await users.Skip(filters.Skip).Take(filters.Take ?? 100).ToListAsync();
                            // ToList materializes the records so that every per-record Level query
                            // runs while the context is still open.
                            var records = r.Select(p =>
                            {
                                // Balance figures come from the caller's filterValues for this
                                // user: amounts with Flags 2 are summed as added and those with
                                // Flags 3 as spent, a null amount counting as zero. Entries (2,
                                // 10), (3, 4), (2, 5) give 15 added and 4 spent.
                                var data = filterValues.Where(f => f.Userid == p.UserId).ToArray();
                                var hasBalance = data.Any();
                                var amountAdded = 0.0M;
                                var amountSpent = 0.0M;
                                foreach (var item in data)
                                {
                                    if (item.Flags == 2)
                                        amountAdded += item.Amount ?? 0.0M;
                                    if (item.Flags == 3)
                                        amountSpent += item.Amount ?? 0.0M;
                                }
                                // Fields was checked non-null above, so each column is filled only
                                // when its name appears in Fields and is null otherwise. Level
                                // takes the first level whose MinSpending to MaxSpending range,
                                // inclusive, contains TotalSpent. UserType is Regular when there
                                // is no subscription id. Each referral column takes the first
                                // admin transfer whose note matches its text exactly. Contact,
                                // Complaiments and Balance join their parts with
                                // ExportListSeperator, and with no filter values Balance holds
                                // only the separator.
                                return new
                                {
                                    Contact = (fields?.Any(f => f.Name == nameof(ExportUserColumn.Contact)) ?? true) ? $"{p.EmailAddress}{ExportListSeperator}{p.PhoneNumber}{ExportListSeperator}{p.QRCode}" : null,
                                    p.UserId,
                                    FullName = (fields?.Any(f => f.Name == nameof(ExportUserColumn.FullName)) ?? true) ? $"{p.FirstName} {p.LastName}" : null,
                                    Link = (fields?.Any(f => f.Name == nameof(ExportUserColumn.Link)) ?? true) ? $"{baseUrl}/gizmo/users?q={p.UserId}" : null,
                                    CreatedAt = (fields?.Any(f => f.Name == nameof(ExportUserColumn.CreatedAt)) ?? true) ? p.DateCreated?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)?.Trim() : null,
                                    CreatedBy = (fields?.Any(f => f.Name == nameof(ExportUserColumn.CreatedBy)) ?? true) ? p.OpId?.ToString() : null,
                                    Level = (fields?.Any(f => f.Name == nameof(ExportUserColumn.Level)) ?? true) ? c.Levels.Where(l => p.TotalSpent >= l.MinSpending && p.TotalSpent <= l.MaxSpending)?.FirstOrDefault()?.LevelId.ToString() : null,
                                    TotalSpent = (fields?.Any(f => f.Name == nameof(ExportUserColumn.TotalSpent)) ?? true) ? (p.TotalSpent ?? 0).ToString() : null,
                                    Complaiments = (fields?.Any(f => f.Name == nameof(ExportUserColumn.Complaiments)) ?? true) ? $"{p.TotalProductsCredited ?? 0}{ExportListSeperator}{p.TotalTimeCredited ?? 0}" : null,
                                    UserType = (fields?.Any(f => f.Name == nameof(ExportUserColumn.UserType)) ?? true) ? p.MemberSubscription?.MemberSubsciptionId == null ? "Regular" : p.MemberSubscription?.MemberSubsciption?.ToString() : null,
                                    ReferralLevelOne = (fields?.Any(f => f.Name == nameof(ExportUserColumn.ReferralLevelOne)) ?? true) ? p.UserXfers?
                                    .FirstOrDefault(
                                        ux =>
                                            ux.TransferType != null
                                            && ux.Xf?.XfReason == nameof(AdminTransferReason.AdminTransfer)
                                            && ux.Xf?.UserNote == "Referral Level One")?.UserReferencingId : null,
                                    ReferralLevelTwo = (fields?.Any(f => f.Name == nameof(ExportUserColumn.ReferralLevelTwo)) ?? true) ? p.UserXfers?
                                    .FirstOrDefault(
                                        ux =>
                                            ux.TransferType != null
                                            && ux.Xf?.XfReason == nameof(AdminTransferReason.AdminTransfer)
                                            && ux.Xf?.UserNote == "Referral Level Two")?.UserReferencingId : null,
                                    FlexiTime = (fields?.Any(f => f.Name == nameof(ExportUserColumn.FlexiTime)) ?? true) ? (p.UserBalance ?? 0).ToString() : null,
                                    ExpiredFunds = (fields?.Any(f => f.Name == nameof(ExportUserColumn.ExpiredFunds)) ?? true) ? p.DepositRemovedFromBalance.ToString() : null,
                                    EmailAddress = (fields?.Any(f => f.Name == nameof(ExportUserColumn.EmailAddress)) ?? true) ? p.EmailAddress : null,
                                    ContactPhoneNumber = (fields?.Any(f => f.Name == nameof(ExportUserColumn.ContactPhoneNumber)) ?? true) ? p.PhoneNumber : null,
                                    QRCode = (fields?.Any(f => f.Name == nameof(ExportUserColumn.QRCode)) ?? true) ? p.QRCode : null,
                                    DateOfBirth = (fields?.Any(f => f.Name == nameof(ExportUserColumn.DateOfBirth)) ?? true) ? p.DateOfBirth?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)?.Trim() : null,
                                    Address = (fields?.Any(f => f.Name == nameof(ExportUserColumn.Address)) ?? true) ? p.StreetAddress : null,
                                    City = (fields?.Any(f => f.Name == nameof(ExportUserColumn.City)) ?? true) ? p.City : null,
                                    Country = (fields ?? []).Any(f => f.Name == nameof(ExportUserColumn.Country)) ? p.Country : null,
                                    PostalCode = (fields?.Any(f => f.Name == nameof(ExportUserColumn.PostalCode)) ?? true) ? p.PostalCode : null,
                                    Balance = (fields?.Any(f => f.Name == nameof(ExportUserColumn.Balance)) ?? true) ? $"{(hasBalance ? amountAdded : null)}{ExportListSeperator}{(hasBalance ? amountSpent : null)}" : null,
                                    ReferredBy = (fields?.Any(f => f.Name == nameof(ExportUserColumn.ReferredBy)) ?? true) ? p.IdNumber : null,
                                    DisplayName = (fields?.Any(f => f.Name == nameof(ExportUserColumn.DisplayName)) ?? true) ? p.Notes : null,
                                    RoyalPrestigeStaff = (fields?.Any(f => f.Name == nameof(ExportUserColumn.RoyalPrestigeStaff)) ?? true) ? (p.IsGizmoAdmin ?? false).ToString() : null,
                                };
                            }).ToList();
                            // The anonymous records are re-projected column by column, and
                            // Translate maps each one to a UserExportRecordDTO; the data half of
                            // the pair it returns becomes the export payload.
                            var (error, data) =
                            (
                                from p in records
                                select new
                                {
                                    p.Contact,
                                    p.UserId,
                                    p.FullName,
                                    p.Link,
                                    p.CreatedAt,
                                    p.CreatedBy,
                                    p.Level,
                                    p.TotalSpent,
                                    p.Complaiments,
                                    p.UserType,
                                    p.ReferralLevelOne,
                                    p.ReferralLevelTwo,
                                    p.FlexiTime,
                                    p.ExpiredFunds,
                                    p.EmailAddress,
                                    p.ContactPhoneNumber,
                                    p.QRCode,
                                    p.DateOfBirth,
                                    p.Address,
                                    p.City,
                                    p.Country,
                                    p.PostalCode,
                                    p.Balance,
                                    p.ReferredBy,
                                    p.DisplayName,
                                    p.RoyalPrestigeStaff
                                }
                            ).Translate((data, brackets) => new UserExportRecordDTO
                            {
                                UserId = data.UserId.ToString(),
                                Contact = data.Contact,
                                FullName = data.FullName,
                                Link = $"{data.Link}",
                                CreatedAt = data.CreatedAt,
                                CreatedBy = data.CreatedBy,
                                Level = data.Level,
                                TotalSpent = data.TotalSpent?.ToString(),
                                Complaiments = data.Complaiments,
                                UserType = data.UserType,
                                ReferralLevelOne = data.ReferralLevelOne,
                                ReferralLevelTwo = data.ReferralLevelTwo,
                                FlexiTime = data.FlexiTime,
                                ExpiredFunds = data.ExpiredFunds,
                                EmailAddress = data.EmailAddress,
                                ContactPhoneNumber = data.ContactPhoneNumber,
                                QRCode = data.QRCode,
                                DateOfBirth = data.DateOfBirth,
                                Address = data.Address,
                                City = data.City,
                                Country = data.Country,
                                PostalCode = data.PostalCode,
                                Balance = data.Balance,
                                ReferredBy = data.ReferredBy,
                                DisplayName = data.DisplayName,
                                RoyalPrestigeStaff = data.RoyalPrestigeStaff
                            });
                            // Message and Successful are not set here, so they keep ExportDTO's
                            // defaults.
                            return new ExportDTO
                            {
                                Data = data
                            };
                        }
                    }),
                };
            return r;
            // Builds the early-exit result; Successful defaults to false, so both call sites above
            // produce a failed export carrying their message.
            static ExportDTO result(string? message = null, bool successfull = false) => new()
            {
                Message = message,
                Successful = successfull
            };
        }
        /// <summary>
        /// Builds the transactions log for a date range, optionally narrowed to one user, register
        /// and payment method; rows are produced only when TransactionType is 0, otherwise the log
        /// carries just the heading fields.
        /// </summary>
        async Task<TransactionsLogReportDTO> IReportsService.TransactionsLog(TransactionsLogReportFilterDTO filters, CancellationToken ct)
        {
            filters.Range ??= DefaultRange;
            var result = default(TransactionsLogReportDTO);
            using (var c = GetDbNonProxyContext())
            {
                var user = default(UserMember);
                // A given user id is resolved through DemandFindAsync; without one, userId stays
                // null and the transaction query gets no user filter.
                if (filters.UserId != null)
                    user = await c.DemandFindAsync<UserMember, UserModel>(filters.UserId, ct);
                var userId = user?.UserId;
                var group = user == null ? null : await c.UserGroups.FirstOrDefaultAsync(u => u.GroupId == user.GroupId, ct);
                // Heading text is the group name and " -- " when a group is found, followed by
                // last name and first name separated by a space; it is empty when no user is
                // given.
                var username = (group == null ? string.Empty : group.GroupName + " -- ") + (user == null ? string.Empty : string.Format("{0} {1}", user.LastName, user.FirstName));
                var startDate = filters.Range.StartDate;
                var endDate = filters.Range.EndDate;
                var register = default(Register);
                if (filters.RegisterId != null)
                    register = await c.Registers.FirstOrDefaultAsync(r => r.RegisterId == filters.RegisterId, ct);
                var paymentMethod = default(PaymentMethod);
                if (filters.PaymentMethodId != null)
                    paymentMethod = await c.PaymentMethods.FirstOrDefaultAsync(r => r.PaymentMethodId == filters.PaymentMethodId, ct);
                var xfData = new List<OperatorTransactionDTO>();
                if (filters.TransactionType == 0)
                {
                    // Receipt indexes are numbered 1, 2, 3 and so on in the order the query
                    // returns the transactions, before the rows are sorted newest first below, so
                    // the displayed order need not follow the indexes.
                    xfData = await GetOperatorTransactionsAsync(startDate, endDate, userId, filters.RegisterId, filters.PaymentMethodId, ct);
                    var rIndex = 1;
                    foreach (var item in xfData)
                    {
                        item.ReceiptIndex = rIndex;
                        rIndex++;
                    }
                }
                // EveryDate is true when the start and end date strings are equal.
                result = new TransactionsLogReportDTO()
                {
                    StartDate = startDate,
                    EveryDate = startDate == endDate,
                    EndDate = endDate,
                    Username = username,
                    Rows =
                    [
                        ..
                        from r in xfData
                        orderby r.Date descending
                        select new TransactionsLogReportDTO.TransactionsLogReportRow
                        {
                            XfId = r.XfId,
                            XfReason = r.XfReason,
                            LocationId = r.LocationId,
                            TransactionItem = r.Item,
                            FromUsername = r.XfFrom,
                            AccumulatedBy = r.OpName,
                            PaidBy = r.XfTo,
                            XfClass = r.XfClass,
                            ReceiptIndex = r.ReceiptIndex,
                            Date = r.Date?.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
                            Amount = r.Amount,
                            Notes = r.UserNote,
                        }
                    ]
                };
            }
            // result is assigned before the using block ends, so it is not null here.
            return result!;
        }

        /// <summary>
        /// Opens its own context, separate from the caller's, checks the user when one is given,
        /// then returns the operator transactions for the dates, user, register and payment method,
        /// with the other filters passed as null.
        /// </summary>
        async Task<List<OperatorTransactionDTO>> GetOperatorTransactionsAsync(string? startDate, string? endDate, int? userId, int? registerId, int? paymentMethodId, CancellationToken ct)
        {
            using (var c = GetDbNonProxyContext())
            {
                // When userId is given, that user must exist.
                if (userId != null)
                    _ = await c.DemandFindAsync<User, UserModel>(userId.Value, ct);
                return await c.PagedOperatorTransactionsListAsync(startDate, endDate, userId, null, null, null, registerId, paymentMethodId, null, true);
            }
#pragma warning restore IDE0060 // Remove unused parameter
        }

        /// <summary>
        /// Reads the ServerSettings row named GizmoServerSettings and converts it through
        /// GetSchema; returns null when no such row exists.
        /// </summary>
        async Task<GizmoServerSettings?> GetWebAppSettings(CancellationToken ct)
        {
            using (var c = GetDbNonProxyContext())
            {
                var si = await c.ServerSettings.Where(s => s.Name == nameof(GizmoServerSettings)).FirstOrDefaultAsync();
                return si?.GetSchema<GizmoServerSettings>();
            }
        }
        /// <summary>
        /// Runs TableModel.Query as a raw SQL statement and flattens the Columns of every returned
        /// row into one array; an empty array comes back when nothing is found.
        /// </summary>
        async Task<DbTableColumn[]> GetSchema(CancellationToken ct)
        {
            using (var c = GetDbNonProxyContext())
            {
                var stringResults = await c.SqlStatement(Gizmo.Server.Models.TableModel.Query).ToListAsync();
                if (stringResults == null)
                    return [];
                var columns = stringResults.SelectMany(s => s.Columns)?.ToList() ?? new List<DbTableColumn>();
                return columns.ToArray() ?? [];
            }
        }

        /// <summary>
        /// Copies all UserAgreement entities from DemandSetEnumerableAsync into a list before the
        /// context is disposed.
        /// </summary>
        async Task<List<UserAgreement>> ISettingsService.GetUserAgreements(CancellationToken ct)
        {
            using (var c = GetDbNonProxyContext())
            {
                var r = await c.DemandSetEnumerableAsync<UserAgreement>(ct);
                return [.. r];
            }
        }

        /// <summary>
        /// Builds the receipt report as one column per visible receipt template, each column
        /// holding the receipt contents of its type; returns null when no templates exist at all.
        /// </summary>
        async Task<ExportDTO> IReportsService.ReceiptReport(ReceiptReportFilterDTO? filters, string? language, OperatingSystem? os, CancellationToken ct)
        {
            using (var c = GetDbNonProxyContext())
            {
                if (!c.ReceiptTemplates.Any())
                {
                    return null!;
                }
                // Without filters the report uses DefaultRange and no other criteria.
                filters ??= new()
                {
                    Range = DefaultRange
                };
                var i = await c.Receipts
                    .TranslateIntoReceiptTransactions(filters)
                    .ToListAsync();
                // Transactions are grouped once, and the groups are shared by every template
                // column below.
                var ig = i.ToGroupedReceiptTransactions();
                // Each shown template maps by ReceiptType: Opening to GocReceipt, Closing to
                // GicReceipt, Additional to GarReceipt, any other type to an empty array; a
                // missing group leaves Receipt null, and templates of the same type get the same
                // contents.
                var ct1 = c.ReceiptTemplates
                    .Where(z => z.ShowTemplate)
                    .AsEnumerable()
                    .Select(a => new ReceiptReportDTO.ReceiptReportColumn
                    {
                        Header = a.HeaderText,
                        ReceiptType = a.ReceiptType,
                        Width = a.Size,
                        Receipt = (
                            a.ReceiptType == ReceiptType.Opening ?
                            ig.GocReceipt?.Select(a => a.Content)
                            : a.ReceiptType == ReceiptType.Closing ?
                            ig.GicReceipt?.Select(a => a.Content)
                            : a.ReceiptType == ReceiptType.Additional ?
                            ig.GarReceipt?.Select(a => a.Content)
                            : new string[] { }
                        )?.ToArray()
                    });
                // ct1 is lazy, so ToArray is where the template query runs and the columns are
                // built, which must happen while the context is still open.
                var ct2 = ct1.ToArray();
                var r = new ExportDTO()
                {
                    Data = ct2
                };
                return r;
            }
        }
    }
}
#pragma warning restore IDE1006 // Naming Styles
