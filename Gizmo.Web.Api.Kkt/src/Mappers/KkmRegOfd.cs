/*
 * Builds the KkmRegOfd command: ToCommand copies the timeout, device number, cashier name and
 * VATIN, no-print flag and sublicensing key, and calls ToOfdCommand for the nested RegKkmOfd block
 * of organization, OFD and mode settings. Unlike OpenShift, it sends no InnKkm or TaxVariant.
 * ToModel keeps only the Result of the reply.
 */
using System;
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class KkmRegOfd
    {
        public static Commands.Output.KkmRegOfdRequest ToCommand(this Models.Input.KkmRegOfdRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                NumDevice = model.DeviceFilter.DeviceNumber,
                CashierName = model.CashierName,
                CashierVATIN = model.CashierVatIn,
                NotPrint = model.NotPrintCheck,
                RegKkmOfd = model.OfdCommand.ToOfdCommand(),
                KeySubLicensing = model.KeySubLicensing
            };

        public static Models.Output.KkmRegOfdResponse ToModel(this Commands.Input.KkmRegOfdResponse command) =>
            new()
            {
                Result = command.ToResult(true)
            };

        /// <summary>
        /// Every call generates a new random Guid for IdCommand, so converting the same model twice
        /// yields different identifiers. Command is sent in its ToString form. The other fields
        /// copy across one-to-one and only their names change, e.g. OfdInn becomes InnOfd, BsoMode
        /// becomes BSOMode and OfdUrlServer becomes UrlServerOfd.
        /// </summary>
        public static Commands.Output.KkmRegOfdRequestCommand ToOfdCommand(
            this Models.Input.KkmRegOfdRequestCommand model) =>
            new()
            {
                IdCommand = Guid.NewGuid().ToString(),
                Command = model.Command.ToString(),
                AddressSettle = model.AddressSettle,
                AutomaticMode = model.AutomaticMode,
                AutomaticNumber = model.AutomaticNumber,
                BSOMode = model.BsoMode,
                EncryptionMode = model.EncryptionMode,
                InnOfd = model.OfdInn,
                InnOrganization = model.InnOrganization,
                InternetMode = model.InternetMode,
                NameOFD = model.OfdName,
                NameOrganization = model.NameOrganization,
                OfflineMode = model.OfflineMode,
                PlaceSettle = model.PlaceSettle,
                PortServerOfd = model.OfdPortServer,
                PrinterAutomatic = model.PrinterAutomatic,
                RegNumber = model.RegNumber,
                SaleExcisableGoods = model.SaleExcisableGoods,
                SenderEmail = model.SenderEmail,
                ServiceMode = model.ServiceMode,
                SetFfdVersion = model.SetFfdVersion,
                SignOfAgent = model.SignOfAgent,
                SignOfGambling = model.SignOfGambling,
                SignOfLottery = model.SignOfLottery,
                TaxVariant = model.TaxVariant,
                UrlServerOfd = model.OfdUrlServer,
                UrlOfd = model.OfdUrl
            };
    }
}
