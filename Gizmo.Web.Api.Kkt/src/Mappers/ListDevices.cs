/*
 * Converts a device-list query into its command and the reply's device list into output units.
 * ToCommand sends INN and device number from the filter together with the activity, on/off,
 * fiscal-state, fiscal end date, error-document date, error and memory-overflow filters. ToModel
 * converts each ListUnit entry with ToUnit.
 */
using System.Linq;
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class ListDevices
    {
        public static Commands.Output.ListDevicesRequest ToCommand(this Models.Input.ListDevicesRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                InnKkm = model.DeviceFilter.InnKkm,
                NumDevice = model.DeviceFilter.DeviceNumber,
                Active = model.IsActive,
                OnOff = model.IsOnOff,
                FN_IsFiscal = model.IsFiscal,
                FN_DateEnd = model.FiscalDateEnd,
                OFD_DateErrorDoc = model.ErrorDocDate,
                OFD_Error = model.HasError,
                FN_MemOverflowl = model.HasMemoryOverflow,
                KeySubLicensing = model.KeySubLicensing
            };

        /// <summary>
        /// ToList builds Units right away, one unit per ListUnit entry in the same order; an empty
        /// ListUnit gives an empty Units, while a null ListUnit makes Select throw
        /// ArgumentNullException.
        /// </summary>
        public static ListDevicesResponse ToModel(this Commands.Input.ListDevicesResponse command) =>
            new()
            {
                Result = command.ToResult(true),
                Units = command.ListUnit.Select(x => x.ToUnit()).ToList()
            };

        /// <summary>
        /// Copies each device field one-to-one and only renames the underscored and upper-case
        /// names, such as FN_IsFiscal to FnIsFiscal and INN to Inn; FnMemOverflowl keeps the source
        /// spelling.
        /// </summary>
        public static ListDevicesResponseUnit ToUnit(this Commands.Input.ListDevicesResponseUnit command) =>
            new()
            {
                AddDate = command.AddDate,
                IdDevice = command.IdDevice,
                NumDevice = command.NumDevice,
                Active = command.Active,
                IP = command.IP,
                FnIsFiscal = command.FN_IsFiscal,
                FnDateEnd = command.FN_DateEnd,
                OfdDateErrorDoc = command.OFD_DateErrorDoc,
                OfdError = command.OFD_Error,
                FnMemOverflowl = command.FN_MemOverflowl,
                IdTypeDevice = command.IdTypeDevice,
                Inn = command.INN,
                KktNumber = command.KktNumber,
                NameDevice = command.NameDevice,
                OfdNumErrorDoc = command.OFD_NumErrorDoc,
                OnOff = command.OnOff,
                PaperOver = command.PaperOver,
                TaxVariant = command.TaxVariant
            };
    }
}
