using Gizmo.Web.Api.Model;
using ServerService.Context.Repositories;
using System.Collections.Generic;

namespace ServerService
{
    /// <summary>
    /// Server-wide settings: price display, reporting limits, locale and branding.
    /// </summary>
    public interface ISettingsService
    {
        void PriceDisplaySettingsSet(PriceDisplaySettings displaySettings);
        void PriceDisplaySettingsSet(string code);
        void ReportingSettingsSet(decimal? balanceLowerLimit, decimal? balanceUpperLimit, decimal? cashierInventory);
        /// <summary>
        /// Returns a decimal derived from the two limits supplied; either may be null.
        /// </summary>
        decimal? ReportsBalanceLimitSet(decimal? balanceLowerLimit, decimal? balanceUpperLimit);
        decimal GetCurrentCashierInventory();
        void ServerLocaleSet(System.Globalization.CultureInfo serverLocale);
        PriceDisplaySettings PriceDisplaySettingsGet();
        Dictionary<string, string?> GetServerInformation();
        IEnumerable<PriceDisplaySettings> CurrenciesInfoGet();
        void UpdateGlobalSetting(GlobalSettings setting);

        /// <summary>
        /// Branding is read-only here and replaced only through LoadBranding.
        /// </summary>
        public BrandingModel Branding { get; }

        public void LoadBranding(BrandingModel branding);
    }
}
