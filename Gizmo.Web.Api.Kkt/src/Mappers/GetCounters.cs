/*
 * Maps a counters request to its outgoing command and converts the reply, including its list of
 * counter rows, into response models. ToModel builds that list by running ToCounter on each row of
 * the reply, so the row converter decides every field a caller sees.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using System.Linq;

using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class GetCounters
{
    public static Commands.GetCountersRequest ToCommand(this Models.GetCountersRequest model)
    {
        var result = new Commands.GetCountersRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            TaxVariant = model.DeviceFilter.ToTaxVariantString(),
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.GetCountersResponse ToModel(this CommandsInput.GetCountersResponse command)
    {
        var result = new ModelsOutput.GetCountersResponse
        {
            Result = ResponseResult.ToResult(command, true),
            Items = command.Counters.Select(x => ToCounter(x)).ToList()
        };

        return result;
    }

    public static ModelsOutput.GetCountersResponseItem ToCounter(this CommandsInput.GetCountersResponseItem command)
    {
        // Every counter field is copied unchanged, including the per-rate tax totals, and no sums
        // are recomputed.
        var result = new ModelsOutput.GetCountersResponseItem
        {
            CountersType = command.CountersType,
            ReceiptType = command.ReceiptType,
            Count = command.Count,
            Sum = command.Sum,
            Cash = command.Cash,
            ElectronicPayment = command.ElectronicPayment,
            AdvancePayment = command.AdvancePayment,
            Credit = command.Credit,
            CashProvision = command.CashProvision,
            Tax0 = command.Tax0,
            Tax10 = command.Tax10,
            Tax110 = command.Tax110,
            Tax120 = command.Tax120,
            Tax20 = command.Tax20,
            TaxNo = command.TaxNo,
            CorrectionsCount = command.CorrectionsCount,
            CorrectionsSum = command.CorrectionsSum
        };

        return result;
    }
}
