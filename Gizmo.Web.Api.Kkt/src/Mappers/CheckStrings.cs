/*
 * Converts one input receipt line and its nested parts into the matching outgoing command objects
 * by copying fields one to one. The line converter hands each optional part (image, text, barcode,
 * register) to its own converter. The register converter does the same for agent, purveyor and
 * goods-code data, so one call rebuilds the whole tree. Enum-typed fields leave as plain integers,
 * and any absent nested part stays null in the result.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;


internal static class CheckStrings
{
    /// <summary>
    /// Each part is mapped only when present, because the null-conditional call skips a null part;
    /// a line holding just text yields a command with only PrintText set. The model passed in must
    /// not be null.
    /// </summary>
    public static Commands.CheckString ToCommandItem(this Models.CheckString model)
    {
        var result = new Commands.CheckString
        {
            PrintImage = model.PrintImage?.ToCommandItem(),
            PrintText = model.PrintText?.ToCommandItem(),
            BarCode = model.BarCode?.ToCommandItem(),
            Register = model.Register?.ToCommandItem()
        };

        return result;
    }

    public static Commands.CheckRequestPrintImage ToCommandItem(this Models.CheckStringPrintImage model)
    {
        var result = new Commands.CheckRequestPrintImage
        {
            Image = model.Image
        };

        return result;
    }

    public static Commands.CheckRequestPrintText ToCommandItem(this Models.CheckStringPrintText model)
    {
        // Font and Intensity go out as the integer values of their enums, so renumbering those
        // enum members changes what is sent.
        var result = new Commands.CheckRequestPrintText
        {
            Text = model.Text,
            Font = (int)model.Font,
            Intensity = (int)model.Intensity
        };

        return result;
    }

    public static Commands.CheckRequestBarcode ToCommandItem(this Models.CheckStringBarcode model)
    {
        var result = new Commands.CheckRequestBarcode
        {
            Barcode = model.Barcode,
            BarcodeType = (int)model.BarcodeType
        };

        return result;
    }

    public static Commands.CheckStringRegister ToCommandItem(this Models.CheckStringRegister model)
    {
        // Nested agent, purveyor and goods-code data are mapped only when present, while Price,
        // Quantity and Amount pass through unchanged with no check that they agree.
        var result = new Commands.CheckStringRegister
        {
            AgentData = model.AgentData?.ToCommandItem(),
            PurveyorData = model.PurveyorData?.ToCommandItem(),
            GoodCodeData = model.GoodCodeData?.ToCommandItem(),
            Name = model.Name,
            Price = model.Price,
            Quantity = model.Quantity,
            Amount = model.Amount,
            Tax = (int)model.Tax,
            AgentSign = model.AgentSign == null ? null : (int?)model.AgentSign,
            CountryOfOrigin = model.CountryOfOrigin,
            CustomsDeclaration = model.CustomsDeclaration,
            Department = model.Department,
            ExciseAmount = model.ExciseAmount,
            MeasureOfQuantity = model.MeasureOfQuantity,
            PackageQuantity = model.PackageQuantity,
            AdditionalAttribute = model.AdditionalAttribute,
            SignCalculationObject = (int)model.SignCalculationObject,
            SignMethodCalculation = (int)model.SignMethodCalculation
        };

        return result;
    }

    public static Commands.CheckStringRegisterAgentData ToCommandItem(this Models.CheckStringRegisterAgentData model)
    {
        // Fields are copied unchanged; only the VAT id property changes casing, from VatIn to
        // VATIN.
        var result = new Commands.CheckStringRegisterAgentData
        {
            MoneyTransferOperatorAddress =
                model.MoneyTransferOperatorAddress,
            MoneyTransferOperatorName =
                model.MoneyTransferOperatorName,
            MoneyTransferOperatorPhone =
                model.MoneyTransferOperatorPhone,
            MoneyTransferOperatorVATIN =
                model.MoneyTransferOperatorVatIn,
            PayingAgentOperation =
                model.PayingAgentOperation,
            PayingAgentPhone =
                model.PayingAgentPhone,
            ReceivePaymentsOperatorPhone =
                model.ReceivePaymentsOperatorPhone
        };

        return result;
    }

    public static Commands.CheckStringRegisterGoodCodeData ToCommandItem(this Models.CheckStringRegisterGoodCodeData model)
    {
        var result = new Commands.CheckStringRegisterGoodCodeData
        {
            BarCode = model.BarCode,
            AcceptOnBad = model.AcceptOnBad,
            ContainsSerialNumber = model.ContainsSerialNumber
        };

        return result;
    }

    public static Commands.CheckStringRegisterPurveyorData ToCommandItem(this Models.CheckStringRegisterPurveyorData model)
    {
        var result = new Commands.CheckStringRegisterPurveyorData
        {
            PurveyorName = model.PurveyorName,
            PurveyorPhone = model.PurveyorPhone,
            PurveyorVATIN = model.PurveyorVatIn
        };

        return result;
    }
}
