/*
 * Maps a goods-code lookup request into its outgoing command and turns the reply's product code
 * data into response models. The request carries only the timeout, barcode and sublicensing key,
 * with no device filter. ToModel passes the reply's product code block to ToProductCode, which
 * copies each field unchanged.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class GetGoodCodeData
{
    public static Commands.GetGoodCodeDataRequest ToCommand(this Models.GetGoodCodeDataRequest model)
    {
        var result = new Commands.GetGoodCodeDataRequest
        {
            Timeout = model.Timeout,
            BarCode = model.BarCode,
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.GetGoodCodeDataResponse ToModel(this CommandsInput.GetGoodCodeDataResponse command)
    {
        var result = new ModelsOutput.GetGoodCodeDataResponse
        {
            Result = ResponseResult.ToResult(command, true),
            ProductCode =  ToProductCode(command.DataProductCode)
        };

        return result;
    }

    public static ModelsOutput.GetGoodCodeDataResponseProductCode ToProductCode(this CommandsInput.GetGoodCodeDataResponseProductCode command)
    {
        var result = new ModelsOutput.GetGoodCodeDataResponseProductCode()
        {
            BarCode = command.BarCode,
            IsParsed = command.IsParsed,
            RepresentationBarCode = command.RepresentationBarCode,
            Ean = command.EAN,
            Gtin = command.GTIN,
            SerialNumber = command.SerialNumber,
            ContainsSerialNumber = command.ContainsSerialNumber,
            MarkingCodeBase64 = command.MarkingCodeBase64,
            DataBarCode = command.DataBarCode,
            Errors = command.Errors,
            ProductCodeType = command.ProductCodeType
        };

        return result;
    }
}
