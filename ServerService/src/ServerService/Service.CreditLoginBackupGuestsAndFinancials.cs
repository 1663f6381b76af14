/*
 * Handles credit-entry logins, guest reservation on host session slots, database backup and
 * restore, user lookups, ban notes and per-user-group financial report queries for the Service
 * class. Most methods open and dispose their own context through GetDbNonProxyContext. The
 * overloads of GetUserInfo and ReserveGuest that take a DefaultDbContext run on the caller's
 * context instead. Both ReserveGuest versions choose a free slot and write the guest's reservation
 * inside one serializable transaction, and UnReserveGuest clears it again. The two financial
 * report methods return unexecuted IQueryable queries over DBProvider, so they run only when the
 * caller enumerates them.
 */
namespace ServerService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using System.ComponentModel.Composition;

    using Gizmo.Server;
    using Gizmo.DAL;
    using Gizmo.DAL.Contexts;
    using Gizmo;
    using Gizmo.Web.Api.Models;
    using Gizmo.DAL.Entities;
    using Microsoft.Extensions.Caching.Memory;
    using Gizmo.Shared;
    using System.Security.Cryptography;
    using System.Security.Claims;
    using SharedLib;
    using CoreLib;
    using Gizmo.Server.Models;
    using Gizmo.Web;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Configuration;
    using Gizmo.Server.Services;

#nullable enable

    using Services;
    using Gizmo.Server.Services.Repositories;
    using Microsoft.Extensions.Logging;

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
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Takes one of two paths. When isCredit is true, the user is found by CreditEntryId alone
        /// and the password is not compared. Otherwise both username and encrypted password must
        /// match. A null or empty username returns null without querying.
        /// </summary>
        public async Task<User?> AuthenticateUser(string? username, string? password, bool? isCredit, bool withProfiles)
        {
            // The password is turned into its encrypted byte form before the username is checked,
            // because the stored Password column is compared against these bytes and not against
            // plain text.
            var passwordByteString = StringEncryptor.GetInstance(password).EncryptedBytes;
            User? result = null;
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                if (username?.Length > 0)
                {
                    if (isCredit == true)
                    {
                        // Projecting to int? makes FirstOrDefaultAsync yield null rather than 0
                        // when no row matches, so a missing entry can be told apart from an id of
                        // 0.
                        var entryId = await cx.Users.Where(_x => !_x.IsDeleted && _x.CreditEntryId == username)
                        .Select(x => new int?(x.Id))
                        .FirstOrDefaultAsync();

                        if (!entryId.HasValue)
                        {
                            return null;
                        }

                        // The credit path returns a new, untracked User holding only Id, with
                        // IsBanned forced to false, so the ban-note lookup below is skipped for
                        // credit logins.
                        result = new User()
                        {
                            Id = entryId.Value,
                            IsBanned = false,
                        };
                    }
                    else
                    {
                        // SingleOrDefaultAsync throws if more than one non-deleted user has the
                        // same username and password bytes; no match returns null.
                        result = (await cx.Users
                        .Where(_x => !_x.IsDeleted && _x.Username == username && _x.Password == passwordByteString)
                        .SingleOrDefaultAsync());
                        if (result == null)
                        {
                            return null;
                        }
                    }

                    if (result != null)
                    {
                        if (result.IsBanned)
                        {
                            // All notes for the user are grouped under the constant key 1, and the
                            // groups are then flattened. The result is a plain list of note texts,
                            // taken from a query ordered by BannedOn newest first. If the user has
                            // no notes, the list is empty.
                            result.BanNotes = (from c in cx.UserBanNotes
                                               where c.UserId == result.Id
                                               orderby c.BannedOn descending
                                               group c by 1 into g
                                               select new
                                               {
                                                   notes = g.Select(s => s.Notes)
                                               }).ToList().SelectMany(s => s.notes).ToList();
                        }
                        return result;
                    }
                }
            }
            return null;

        }

        /// <summary>
        /// Decides whether a credit entry can log in, going by the user's State only. The result is
        /// NotExist for an empty username or an unknown entry, Success only for the two credited
        /// states, and NotCredited for every other state.
        /// </summary>
        public async Task<UserCredentialLoginResult> AuthenticateCredentialLogin(string? username)
        {
            var resultModel = new UserCredentialLoginResult();
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                if (!(username?.Length > 0))
                {
                    resultModel.Result = CredentialLoginResult.NotExist;
                    return resultModel;
                }

                var selection = await cx.Users
                    .Where(_x => !_x.IsDeleted && _x.CreditEntryId == username)
                    .Select(x => new
                    {
                        UserId = x.Id,
                        IsBanned = x.IsBanned,
                        State = x.State,
                        Credit = x.Credit
                    }).FirstOrDefaultAsync();

                if (selection == null)
                {
                    resultModel.Result = CredentialLoginResult.NotExist;
                    return resultModel;
                }

                // On Success the result carries the user id and the current Credit as the balance;
                // the other outcomes leave those fields unset.
                if (selection.State == UserState.AutoCredited || selection.State == UserState.ManuallyCredited)
                {
                    resultModel.Result = CredentialLoginResult.Success;
                    resultModel.UserId = selection.UserId;
                    resultModel.BalanceAmount = selection.Credit;
                    return resultModel;
                }
                else
                {
                    resultModel.Result = CredentialLoginResult.NotCredited;
                    return resultModel;
                }
            }
        }


        /// <summary>
        /// Ends a credit session by setting State to NotCredited, so a later
        /// AuthenticateCredentialLogin for the same entry returns NotCredited. This lookup does not
        /// filter deleted users. The method returns false only when no user has that id.
        /// </summary>
        public async Task<bool> FinishCredit(int userId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var user = await cx.Users.SingleOrDefaultAsync(x => x.Id == userId);

                if (user == null)
                {
                    return false;
                }

                user.State = UserState.NotCredited;
                await cx.SaveChangesAsync();
                return true;
            }
        }

        #region IBackupService

        /// <summary>
        /// EnsureCreated runs first so a database exists before its connection string is passed to
        /// BackupDatabase.
        /// </summary>
        public async Task Backup()
        {
            using (var cx = GetDbContext())
            {
                cx.Database.EnsureCreated();
                await BackupDatabase.BackupAsync(cx.Database.GetDbConnection().ConnectionString);
            }
        }

        public async Task<List<string>> GetBackupsAsync()
        {
            return await BackupDatabase.GetBackupsAsync();
        }

        /// <summary>
        /// Returns true whenever Restore completes; an exception from Restore propagates to the
        /// caller instead of producing false.
        /// </summary>
        public async Task<bool> RestoreBackup(string name)
        {
            await BackupDatabase.Restore(name);
            return true;
        }

        #endregion

        /// <summary>
        /// Reserves a guest account, optionally pinned to a host slot. A missing host gives
        /// HostNotFound. With a host, either the requested slot or the lowest free slot below
        /// MaximumSessions is used. Without a host, the guest is reserved with no slot. The work
        /// runs on a pool thread under a serializable transaction, so slot checking and the write
        /// happen together.
        /// </summary>
        public async Task<UserReserveResult> ReserveGuest(int? hostId, int? userGroupId, int? slot)
        {
            var result = UserReserveResult.None;

            int hostMaximumSessions = 0;

            if (hostId != null)
            {
                var host = HostGet(hostId.Value);

                if (host == null)
                {
                    result = UserReserveResult.HostNotFound;
                    return result;
                }

                // A host whose MaximumSessions is null counts as 0, so an automatic slot pick on
                // it always ends in MaximumSessionsReached.
                hostMaximumSessions = (int?)host.MaximumSessions ?? 0;
            }

            int? guestUserId = 0;
            UserGuest guestUser = null;
            bool createdNewGuest = false;
            await Task.Run(() =>
            {
                using (var cx = GetDbNonProxyContext())
                {
                    // The query is deferred and first runs at the usedSlots step, after the
                    // serializable transaction has started.
                    var usersGuestReserved = cx.UsersGuest
                    .Where(user => user.IsReserved)
                    .Where(user => user.ReservedHostId == hostId)
                    .Where(user => user.ReservedSlot != null);

                    // Every early return below leaves this transaction uncommitted, so disposing
                    // it rolls back without writing.
                    using (var dbTransaction = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                    {
                        int? slotToBeReserved = null;

                        if (hostId != null)
                        {
                            // The cast to int is safe because the query keeps only rows whose
                            // ReservedSlot is not null.
                            var usedSlots = usersGuestReserved.Select(x => (int)x.ReservedSlot).ToList();
                            IEnumerable<int>? vacantSlots = null;

                            // A requested slot is accepted as long as no reserved guest on this
                            // host holds it; it is not compared with MaximumSessions.
                            if (slot != null)
                            {
                                if (usedSlots.Any(s => s == slot))
                                {
                                    result = UserReserveResult.HostSlotInUse;
                                    return;
                                }
                            }
                            else
                            {
                                // Candidate slots run from 0 to MaximumSessions minus 1. For
                                // example, with 3 sessions and used slots {0, 2}, the only vacant
                                // slot is 1.
                                var range = Enumerable.Range(0, hostMaximumSessions);
                                vacantSlots = range.Where(rangeSlot =>
                                !usedSlots.Any(usedSlot => usedSlot == rangeSlot));

                                if (vacantSlots.Count() <= 0)
                                {
                                    result = UserReserveResult.MaximumSessionsReached;
                                    return;
                                }
                            }

                            // vacantSlots is null only when a slot was requested, so First() runs
                            // only on the checked, non-empty vacant set.
                            slotToBeReserved = slot ?? vacantSlots.First();
                        }

                        // GetGuest supplies the guest entity through out parameters. A null id
                        // from it ends the call with NotSuccessful.
                        guestUserId = GetGuest(hostId, userGroupId, null, cx, out guestUser, out createdNewGuest);

                        if (guestUserId == null)
                        {
                            result = UserReserveResult.NotSuccessful;
                            return;
                        }

                        if (!createdNewGuest)
                        {
                        }

                        // The reservation fields are set, IsDeleted is cleared so a deleted guest
                        // is brought back, and the four properties are flagged modified so
                        // SaveChanges writes them whatever the tracker detected.
                        guestUser.IsReserved = true;
                        guestUser.ReservedHostId = hostId;
                        guestUser.ReservedSlot = slotToBeReserved;
                        guestUser.IsDeleted = false;
                        cx.Entry(guestUser).Property(x => x.IsReserved).IsModified = true;
                        cx.Entry(guestUser).Property(x => x.ReservedHostId).IsModified = true;
                        cx.Entry(guestUser).Property(x => x.ReservedSlot).IsModified = true;
                        cx.Entry(guestUser).Property(x => x.IsDeleted).IsModified = true;
                        cx.SaveChanges();
                        dbTransaction.Commit();
                        result = UserReserveResult.Success;
                    }
                }
            });
            // result is assigned inside the Task.Run lambda, and the method reads it only after
            // that task has finished.
            return result;
        }

        public async Task<UserInfo?> GetUserInfo(int userId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return await cx.Users
                    .GetUserInfoQuery()
                    .SingleOrDefaultAsync(x => !x.IsDeleted && x.Id == userId);
            }
        }

        /// <summary>
        /// Uses the caller's context and leaves it open; like the other overload, it yields null
        /// for a deleted or unknown user.
        /// </summary>
        public async Task<UserInfo?> GetUserInfo(int userId, DefaultDbContext cx)
        {
            return await cx.Users.GetUserInfoQuery().SingleOrDefaultAsync(x => !x.IsDeleted && x.Id == userId);
        }

        /// <summary>
        /// All matching rows are loaded first, and SingleOrDefault then runs in memory. No match
        /// gives null, and more than one match throws.
        /// </summary>
        public async Task<UserInfo?> GetUserInfo(string? username, string? password)
        {
            var passwordByteString = StringEncryptor.GetInstance(password).EncryptedBytes;
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                return (await cx.Users.GetUserInfoQuery().Where(_x => !_x.IsDeleted && _x.Username == username && _x.Password == passwordByteString).ToListAsync()).SingleOrDefault();
            }
        }

        /// <summary>
        /// Returns an empty array when no non-deleted root group exists.
        /// </summary>
        public async Task<int[]> GetRootUserGroupIds()
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                return (await cx.UserGroups.Where(x => x.IsRoot && !x.IsDeleted)
                    .Select(x => x.Id)
                    .ToListAsync()).ToArray();
            }
        }

        /// <summary>
        /// Clears the reservation of one reserved guest on the given host, skipping UserMember
        /// rows. If several guests are reserved there, only the first one found is released per
        /// call. IsDeleted is left unchanged.
        /// </summary>
        public async Task UnReserveGuest(int? hostId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var usersGuestReserved = cx.UsersGuest
                    .Where(x => !(x is UserMember))
                .Where(user => user.IsReserved)
                .Where(user => user.ReservedHostId == hostId);

                using (var dbTransaction = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    // When no reserved guest is found, nothing is saved and the transaction is
                    // disposed without commit.
                    var guestUser = await usersGuestReserved.FirstOrDefaultAsync();

                    if (guestUser != null)
                    {
                        lock (usersGuestReserved)
                        {
                            guestUser.IsReserved = false;
                            guestUser.ReservedHostId = null;
                            guestUser.ReservedSlot = null;
                            cx.Entry(guestUser).Property(x => x.IsReserved).IsModified = true;
                            cx.Entry(guestUser).Property(x => x.ReservedHostId).IsModified = true;
                            cx.Entry(guestUser).Property(x => x.ReservedSlot).IsModified = true;
                            cx.SaveChanges();
                            dbTransaction.Commit();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs the same slot selection and reservation steps as the other ReserveGuest, but on the
        /// caller's context, which the caller owns and disposes. The guestUser argument is replaced
        /// by the entity that GetGuest returns. The context is used from a pool thread, so the
        /// caller must not use it concurrently until the returned task completes.
        /// </summary>
        public async Task<UserReserveResult> ReserveGuest(int? hostId, int? userGroupId, int? slot, DefaultDbContext cx, UserGuest guestUser)
        {
            var result = UserReserveResult.None;

            int hostMaximumSessions = 0;

            if (hostId != null)
            {
                var host = HostGet(hostId.Value);

                if (host == null)
                {
                    result = UserReserveResult.HostNotFound;
                    return result;
                }

                hostMaximumSessions = (int?)host.MaximumSessions ?? 0;
            }

            int? guestUserId = 0;
            var createdNewGuest = false;
            await Task.Run(() =>
            {
                var usersGuestReserved = cx.UsersGuest
                    .Where(user => user.IsReserved)
                    .Where(user => user.ReservedHostId == hostId)
                    .Where(user => user.ReservedSlot != null);

                using (var dbTransaction = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    int? slotToBeReserved = null;

                    if (hostId != null)
                    {
                        var usedSlots = usersGuestReserved.Select(x => (int)x.ReservedSlot).ToList();
                        IEnumerable<int>? vacantSlots = null;

                        if (slot != null)
                        {
                            if (usedSlots.Any(s => s == slot))
                            {
                                result = UserReserveResult.HostSlotInUse;
                                return;
                            }
                        }
                        else
                        {
                            var range = Enumerable.Range(0, hostMaximumSessions);
                            vacantSlots = range.Where(rangeSlot =>
                            !usedSlots.Any(usedSlot => usedSlot == rangeSlot));

                            if (vacantSlots.Count() <= 0)
                            {
                                result = UserReserveResult.MaximumSessionsReached;
                                return;
                            }
                        }

                        slotToBeReserved = slot ?? vacantSlots.First();
                    }

                    guestUserId = GetGuest(hostId, userGroupId, null, cx, out guestUser, out createdNewGuest);

                    if (guestUserId == null)
                    {
                        result = UserReserveResult.NotSuccessful;
                        return;
                    }

                    if (!createdNewGuest)
                    {
                    }

                    guestUser.IsReserved = true;
                    guestUser.ReservedHostId = hostId;
                    guestUser.ReservedSlot = slotToBeReserved;
                    guestUser.IsDeleted = false;
                    cx.Entry(guestUser).Property(x => x.IsReserved).IsModified = true;
                    cx.Entry(guestUser).Property(x => x.ReservedHostId).IsModified = true;
                    cx.Entry(guestUser).Property(x => x.ReservedSlot).IsModified = true;
                    cx.Entry(guestUser).Property(x => x.IsDeleted).IsModified = true;
                    cx.SaveChanges();

                    dbTransaction.Commit();

                    result = UserReserveResult.Success;
                }
            });

            return result;
        }

        /// <summary>
        /// Runs a synchronous query on a pool thread. The exact-type check keeps only users whose
        /// runtime type is UserGuest, which leaves out types derived from it.
        /// </summary>
        public Task<List<UserInfo>> GetReservedGuestUsers()
        {
            Task<List<UserInfo>> task = Task.Run(() =>
            {
                using (var cx = GetDbNonProxyContext())
                {
                    return cx.Users
                    .Where(user => !user.IsDeleted)
                    .Where(user => user.GetType() == typeof(UserGuest))
                    .Where(user => ((UserGuest)user).IsReserved)
                    .GetUserInfoQuery()
                    .ToList();
                }
            });
            return task;
        }

        #region Users, Members

        /// <summary>
        /// No IsDeleted filter is applied here, so deleted users are returned too; an unknown id
        /// gives null.
        /// </summary>
        public async Task<User> GetUserOrDefault(int userId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return await cx.Users.Where(user => user.Id == userId).SingleOrDefaultAsync();
            }
        }

        /// <summary>
        /// Returns null both when the user does not exist and when the user has no fingerprint
        /// stored.
        /// </summary>
        public async Task<string?> GetUserFingerPrint(int userId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return await cx.Users.Where(user => user.Id == userId).Select(x => x.Fingerprint).SingleOrDefaultAsync();
            }
        }

        /// <summary>
        /// Only records a ban note, stamped with the current time and the thread's operator id, or
        /// 0 when there is none. It does not change the user's IsBanned flag.
        /// </summary>
        public async Task SetUserBanningNote(int memberUserId, string notes)
        {
            using (var cx = GetDbNonProxyContext())
            using (var tr = cx.Database.BeginTransaction())
            {
                cx.UserBanNotes.Add(new UserBanNote()
                {
                    Notes = notes,
                    BannedOn = InternalDate.Now,
                    UserId = memberUserId,
                    UserOperatorId = CurrentThreadOperatorId ?? 0
                });

                await cx.SaveChangesAsync();

                tr.Commit();
            }

        }

        #endregion

        /// <summary>
        /// Builds the all-time report for users whose UserType is Self, with no date filter.
        /// Invoices are joined to these users and grouped by the user's current group. The outer
        /// query groups again on the same key and re-sums the totals.
        /// </summary>
        public IQueryable<FinancialsReportData> GetFinancialReports()
        {
            var users = this.DBProvider.Users.Where(_x => _x.UserType == SharedLib.UserType.Self);
            // d holds the summed non-membership discounts of each invoice. For invoices without
            // any, d.Amount is null, which the null checks on d.Amount turn into 0.
            var reportData =
                (from i in
                     (
                         from i in this.DBProvider.Invoices
                         let d = new { Amount = i.Discounts.Where(_x => _x.ForMembership == false).Sum(_x => (decimal?)_x.Amount) }
                         join u in users on i.UserId equals u.Id

                         group new { i, d } by new { GroupId = u.UserGroupId, u.UserGroup.Name } into g
                         select new ReportDataItem()
                         {
                             // Sales is gross: non-membership discounts are added back to
                             // TotalAmount. For example, an invoice with TotalAmount 90 and 10 of
                             // discounts adds 100 to Sales and 10 to TotalDiscounts.
                             Sales = g.Sum(
                                 s =>
                                     ((decimal?)((s.d.Amount == null ? 0m : s.d.Amount) + s.i.TotalAmount)) ??
                                     0m),

                             // gross sales
                             Returns = g.Sum(s => ((decimal?)(s.i.Returns ? s.i.PaymentsAmount : 0)) ?? 0m),
                             // returns
                             Taxes = g.Sum(s => ((decimal?)s.i.TotalTaxAmount)??0m),
                             // Tax Collected
                             TotalDiscounts = g.Sum(s => ((decimal?)(s.d.Amount == null ? 0m : s.d.Amount)) ?? 0m),
                             GroupId = g.Key.GroupId,
                             GroupName = g.Key.Name
                         }
                     )
                 group i by new { i.GroupId, i.GroupName } into grGroup
                 select new FinancialsReportData()
                 {
                     // Each output row has one group id and name, with the four totals summed over
                     // that group's intermediate items.
                     GroupId = grGroup.Key.GroupId,
                     GroupName = grGroup.Key.GroupName,
                     TotalDiscounts = grGroup.Sum(s => s.TotalDiscounts),
                     TotalReturns = grGroup.Sum(s => s.Returns),
                     TotalSales = grGroup.Sum(s => s.Sales),
                     TotalTaxes = grGroup.Sum(s => s.Taxes)
                 });
            return reportData;
        }




        /// <summary>
        /// Builds the report for invoices whose AddedOn falls inside from to to, with both ends
        /// included. It groups by the invoice's own UserGroupId rather than the user's current
        /// group. The inner join drops invoices with no group or with a deleted group.
        /// </summary>
        public IQueryable<FinancialsReportData> GetFinancialReportsNew(DateTime from, DateTime to )
        {
           
            // Only the id and name of non-deleted groups are projected, which is all the join and
            // the output need.
            var usergroups = this.DBProvider.UserGroups.Where(_ => _.IsDeleted == false).Select(s => (new { GroupId = s.Id, GroupName = s.Name }));


            var reportData =
                from i in this.DBProvider.Invoices.Where(_ => _.AddedOn >= @from && _.AddedOn <= to)
                join u in usergroups on i.UserGroupId equals u.GroupId
       
                select new ReportDataItem()
                {
                    // One item is produced per invoice. Returns counts PaymentsAmount only on
                    // invoices flagged as returns, and otherwise counts 0.
                    Sales = i.TotalAmount,

                    Returns = i.Returns ? i.PaymentsAmount : 0M,
                    // returns
                    Taxes = i.TotalTaxAmount,
                    // Tax Collected
                    TotalDiscounts = i.Discounts.Where(_x => _x.ForMembership == false).DefaultIfEmpty().Sum(_ => _ == null ? 0 : _.Amount),
                    GroupId = u.GroupId,
                    GroupName = u.GroupName
                };
                     




            // Per-invoice items are grouped by group id and name. The result stays an IQueryable
            // and runs when enumerated.
            var reportDataEdited = (from i in reportData
                                    group i by new { GroupId = i.GroupId, i.GroupName } into g
                                    select new FinancialsReportData()
                                    {
                                        // Gross sales add each invoice's discounts back. For
                                        // example, invoices of 50 with 5 discount and 30 with none
                                        // give TotalSales 85 and TotalDiscounts 5. DefaultIfEmpty
                                        // makes an invoice without discounts contribute 0.
                                        TotalSales = g.Sum(s => s.TotalDiscounts + s.Sales),

                                        // gross sales
                                        TotalReturns = g.Sum(s => s.Returns),
                                        // returns
                                        TotalTaxes = g.Sum(s => s.Taxes),
                                        // Tax Collected
                                        TotalDiscounts = g.Sum(s => s.TotalDiscounts),
                                        GroupId = g.Key.GroupId,
                                        GroupName = g.Key.GroupName
                                    });
            return reportDataEdited;
        }

    }
}
