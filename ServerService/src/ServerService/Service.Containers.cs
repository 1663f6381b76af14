using Gizmo.DAL.Entities;
using System;
using System.Collections.Generic;

namespace ServerService
{
    /// <summary>
    /// The application library as the host app loads it in one call.
    /// </summary>
    [Serializable]
    public class AppEntityContainer
    {
        public List<AppEnterprise> Enterprises { get; set; }

        public List<AppCategory> Categories { get; set; }

        public List<AppExe> Executables { get; set; }

        public List<App> Apps { get; set; }
    }

    /// <summary>
    /// Ratings and usage totals of the applications.
    /// </summary>
    [Serializable]
    public class AppInfoContainer
    {
        public List<AppRating> AppRating { get; set; }

        public List<AppStat> AppStat { get; set; }

        public List<AppExeStat> AppExeStat { get; set; }
    }

    /// <summary>
    /// Usage totals of one executable.
    /// </summary>
    [Serializable]
    public class AppExeStat
    {
        public int AppExeId { get; set; }

        public int TotalExecutions { get; set; }

        public decimal? TotalSpan { get; set; }
    }

    [Serializable]
    public class NewsEntityContainer
    {
        public List<Feed> Feeds { get; set; }

        public List<News> News { get; set; }
    }

    /// <summary>
    /// An asset and who holds it.
    /// </summary>
    [Serializable]
    public class AssetCheckoutInfo
    {
        public int AssetId { get; set; }

        public int AssetTypeId { get; set; }

        public string Number { get; set; }

        public string Tag { get; set; }

        public bool IsEnabled { get; set; }

        public int? UsedById { get; set; }

        public int? CheckOutOperatorId { get; set; }

        public DateTime? CheckOutTime { get; set; }
    }

    /// <summary>
    /// An asset, checked out or not.
    /// </summary>
    [Serializable]
    public class AssetTransactionInfoExtended : AssetCheckoutInfo
    {
    }
}
