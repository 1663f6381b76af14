using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting
{
    public enum ExportFieldTypes
    {
        /// <summary>
        /// Members number from zero in order, so reordering them changes their values.
        /// </summary>
        String,
        Integer,
        Decimal,
        Date,
        DateTime,
        DateRange,
        DateTimeRange,
        List,
        Custom,
    }
}
