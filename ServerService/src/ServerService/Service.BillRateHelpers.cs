using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;
using System;
using System.Collections.Generic;
using System.Linq;
using CoreLib;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace ServerService
{
    /// <summary>
    /// Kinds of entries in the sales report (SaleReportProductEntry.Type).
    /// </summary>
    public static class ReportEntryType
    {
        public const string Product = nameof(Product);
        public const string Time = nameof(Time);
        public const string TimeFixed = nameof(TimeFixed);
    }

    public partial class Service
    {
        /// <summary>
        /// Expand option that makes billing profile queries return all rates, not only the default one.
        /// </summary>
        private const string EXPAND_OPTION_BILLING_PROFILE_RATES = "Rates";

        /// <summary>
        /// Writes a rate update onto a loaded rate (with its steps and days). The update goes through
        /// the same validation and conversion as a new rate; steps and days are replaced.
        /// </summary>
        private Task UpdateBillingProfileRateEntityFromDTO(IBillingProfileRateModel billingProfileRate, BillRate entity, DefaultDbContext cx)
        {
            var source = BillingProfileRateDTOToEntity(billingProfileRate);

            entity.StartFee = source.StartFee;
            entity.MinimumFee = source.MinimumFee;
            entity.Rate = source.Rate;
            entity.ChargeEvery = source.ChargeEvery;
            entity.ChargeAfter = source.ChargeAfter;
            entity.Options = (entity.Options & ~BillRateOptionType.IsStepBased) | source.Options;

            cx.RemoveRange(entity.BillRateSteps);
            entity.BillRateSteps.Clear();
            foreach (var step in source.BillRateSteps)
                entity.BillRateSteps.Add(step);

            cx.RemoveRange(entity.Days);
            entity.Days.Clear();
            foreach (var day in source.Days)
                entity.Days.Add(day);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Invoices whose usage counts toward the credit in use when billing a session.
        /// </summary>
        public InvoiceOptionType InvoiceOptions { get; set; } = InvoiceOptionType.Active;

        /// <summary>
        /// Loads every rate of a bill profile with its steps and day times, keyed by rate Id.
        /// </summary>
        private Dictionary<int, BillRate> GetUserBillRate(int? billProfileId)
        {
            using var cx = GetDbNonProxyContext();
            return cx.BillRates.Include(x => x.BillRateSteps).Include(rate => rate.Days).ThenInclude(day => day.Times).AsNoTracking()
                .Where(x => x.BillProfileId == billProfileId)
                .ToDictionary(rate => rate.Id, rate => rate);
        }

        /// <summary>
        /// Seconds of play the balance (plus the credit limit when a negative balance is allowed) buys
        /// on the user's bill profile from currentTime on; null when the time is unlimited, 0 without a
        /// bill profile or money to spend.
        /// </summary>
        private int? AvailableTimeGet(decimal balance, decimal creditLimit, bool isNegativeBalanceAllowed, int? billProfileId, BillingOption billingOptions,
            double usageSeconds, double negativeSeconds,
            Dictionary<int?, Dictionary<int, BillRate>> billRatesMap, Dictionary<int?, Dictionary<int, int>> billRatesWeeklyMap, Dictionary<int?, Dictionary<int, decimal>> billRateMaxMap,
            DateTime currentTime)
        {
            if (!billProfileId.HasValue || !billRatesMap.TryGetValue(billProfileId, out var billRates) || billRates.Count == 0)
                return 0;

            var amount = isNegativeBalanceAllowed ? balance + creditLimit : balance;
            if (amount <= 0)
                return 0;

            var seconds = BillRateGetTimeForMoney(billRates, billRatesWeeklyMap[billProfileId], billRateMaxMap[billProfileId], amount,
                (int)currentTime.WeeklySecond(), null, 0, usageSeconds == 0 && negativeSeconds == 0);

            return seconds.HasValue ? (int)seconds.Value : null;
        }
    }
}
