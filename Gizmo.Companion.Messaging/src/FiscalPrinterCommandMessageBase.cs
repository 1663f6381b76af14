using System.Text.Json.Serialization;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// A fiscal-printer command; DeviceNumber picks the register when the printer drives several.
    /// </summary>
    public abstract class FiscalPrinterCommandMessageBase : CompanionCommandMessageBase
    {
        public int? DeviceNumber { get; set; }

        /// <summary>
        /// The requested device number, or 0 (the default device) when none is given.
        /// </summary>
        [JsonIgnore]
        public int DeviceNumberOrDefault => DeviceNumber ?? 0;
    }
}
