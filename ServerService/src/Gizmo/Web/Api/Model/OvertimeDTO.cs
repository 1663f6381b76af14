/*
 * Serializable carrier for an overtime extension amount, its currency and a display price
 * multiplier.
 */
using System;

namespace Gizmo.Web.Api.Model
{
    [Serializable]
    public class OvertimeDTO
    {
        public decimal CurrentExtendAmount { get; set; }
        public string Currency { get; set; }
        public decimal DisplayPriceMultiplier { get; set; }
    }
}
