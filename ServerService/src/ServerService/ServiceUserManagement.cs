/*
 * Changes a user's credit balance and lists all balances. UpdateUserCredit runs inside a
 * serializable transaction. It checks that the user exists, loads or creates the user's credit
 * row, applies the requested operation, saves, logs the data change and commits.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Web.Api.Models;
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    public partial class Service : IUserService
    {

        #region Public Methods
        public async Task<bool> UpdateUserCredit(UserCreditUpdate model, int? userId)
        {
            using var cx = GetDbNonProxyContext();

            using var dbTransaction = cx.Database.BeginTransaction(IsolationLevel.Serializable);

            decimal amount = model.Amount;
            bool isCreate = false;
            var user = await cx.Users.Include(x => x.Credit).FirstOrDefaultAsync(x => x.Id == model.UserId);
            if (user == null)
                throw new Exception("User not found");

            var balance = await cx.Credits.FirstOrDefaultAsync(x => x.UserId == model.UserId);

            // A user without a credit row gets a new one starting from the default balance, so a
            // credit or set on it is inserted rather than updated.
            if (balance == null)
            {
                isCreate = true;
                balance = new CreditEntity { UserId = model.UserId, Id = 0 };
            }

            // CREDIT adds, DEBIT subtracts and SET replaces: a balance of 10 becomes 7 with DEBIT
            // 3 and becomes 3 with SET 3.
            switch (model.TX)
            {
                case UserCreditUpdate.TX_TYPE.CREDIT:
                    balance.Credit += amount;
                    break;
                case UserCreditUpdate.TX_TYPE.DEBIT:
                    balance.Credit -= amount;
                    break;
                case UserCreditUpdate.TX_TYPE.SET:
                    balance.Credit = amount;
                    break;
            }

            if (isCreate)
            {
                balance.CreatedTime = DateTime.Now;
                balance.CreatedUserId = userId;

                cx.Credits.Add(balance);
            }
            else
            {
                balance.UpdatedTime = DateTime.Now;
                balance.UpdatedUserId = userId;
                cx.Entry(balance).State = EntityState.Modified;
            }

            var state =await cx.SaveChangesAsync();

            // Logging comes after the save so that a newly inserted row's generated Id is
            // available.
            LogDataChange(typeof(CreditEntity), balance.Id, isCreate?DataChangeEvent.Created:DataChangeEvent.Updated);

            dbTransaction.Commit();

            return true;
        }
        #endregion

        #region Balances

        public async Task<List<KeyValuePair<int, UserBalance>>> GetBalancesAsync()
        {
            using var cx = GetDbNonProxyContext();
            var creditList = await cx.Credits.ToListAsync();

            // ToDictionary throws if two credit rows share a UserId. MinimumOverdraft falls back
            // to the balance when it is null or 0: Credit 25 with no minimum gives 25, and with
            // minimum 5 gives 5.
            var BALANCES = creditList.ToDictionary(x => x.UserId, x => new UserBalance()
            {
                AvailableBalance = x.Credit,
                Balance = x.Credit,
                MaximumOverdraft = x.MaximumOverdraft ?? 0,
                MinimumOverdraft = ((x.MinimumOverdraft ?? 0) == 0) ? x.Credit : (x.MinimumOverdraft ?? 0)
            })
                .Select(x => new KeyValuePair<int, UserBalance>(x.Key, x.Value)).ToList();

            return BALANCES;
        }
        #endregion
    }
}
