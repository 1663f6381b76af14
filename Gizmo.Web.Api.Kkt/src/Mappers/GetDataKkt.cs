/*
 * Maps a device-data request into its outgoing command and converts the reply, including its
 * nested device info, into response models. ToModel hands the info block to ToData, which first
 * converts the session state into the output enum. It then copies the remaining fields, renaming
 * several to the output casing. A session state that cannot be converted throws, so no response is
 * produced for that reply.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using System;

using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class GetDataKkt
{
    public static Commands.GetDataKktRequest ToCommand(this Models.GetDataKktRequest model)
    {
        var result = new Commands.GetDataKktRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            TaxVariant = model.DeviceFilter.ToTaxVariantString(),
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.GetDataKktResponse ToModel(this CommandsInput.GetDataKktResponse command)
    {
        var result = new ModelsOutput.GetDataKktResponse
        {
            Result = ResponseResult.ToResult(command, true),
            Data = ToData(command.Info),
            CheckNumber = command.CheckNumber,
            SessionNumber = command.SessionNumber,
            LineLength = command.LineLength,
            Url = command.URL
        };

        return result;
    }

    public static ModelsOutput.GetDataKktResponseData ToData(this CommandsInput.GetDataKktResponseInfo command)
    {
        // The state is converted through its text form, so it matches an output member by name or
        // by numeric text. A numeric text such as "7" parses even if no member has the value 7,
        // while an unmatched name ends in InvalidOperationException before any field is copied.
        if (!Enum.TryParse(command.SessionState.ToString(), out ModelsOutput.Common.Enums.SessionState sessionState))
            throw new InvalidOperationException($"Invalid session state value: {command.SessionState}");

        var result = new ModelsOutput.GetDataKktResponseData()
        {
            AutomaticMode = command.AutomaticMode,
            AddressSettle = command.AddressSettle,
            BsoMode = command.BSOMode,
            EncryptionMode = command.EncryptionMode,
            FnNumber = command.FnNumber,
            FnDateEnd = command.FN_DateEnd,
            FnIsFiscal = command.FN_IsFiscal,
            InnOrganization = command.InnOrganization,
            InternetMode = command.InternetMode,
            KktNumber = command.KktNumber,
            NameOrganization = command.NameOrganization,
            OfdName = command.NameOFD,
            OfdInn = command.InnOfd,
            OfdDateErrorDoc = command.OFD_DateErrorDoc,
            OfdError = command.OFD_Error,
            OfdNumErrorDoc = command.OFD_NumErrorDoc,
            OfdPortServer = command.PortServerOfd,
            OfflineMode = command.OfflineMode,
            OfdUrl = command.UrlOfd,
            OfdUrlServer = command.UrlServerOfd,
            RegNumber = command.RegNumber,
            ServiceMode = command.ServiceMode,
            SessionState = sessionState,
            TaxVariant = command.TaxVariant
        };

        return result;
    }
}
