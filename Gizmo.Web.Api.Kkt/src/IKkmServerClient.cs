namespace Gizmo.Web.Api.Kkt;

using KktModels = Gizmo.Web.Api.Kkt.Models;

/// <summary>
/// The cash-register server's commands as model calls; KkmServerClient sends them over HTTP.
/// </summary>
public interface IKkmServerClient
{
    /// <summary>
    /// Method names describe the operation, and the request and response types name the register
    /// command sent. For example, ChargeBlockedAmount sends AuthConfirmationByPaymentCard and
    /// ReleaseAmountOnCard sends CancelAuthorizationByPaymentCard.
    /// </summary>
    Task<KktModels.Output.CalibrateResponse> CalibrateScales(KktModels.Input.CalibrateRequest request, CancellationToken ct);
    Task<KktModels.Output.CancelPaymentByPaymentCardResponse> CancelCardPayment(KktModels.Input.CancelPaymentByPaymentCardRequest request, CancellationToken ct);
    Task<KktModels.Output.AuthConfirmationByPaymentCardResponse> ChargeBlockedAmount(KktModels.Input.AuthConfirmationByPaymentCardRequest request, CancellationToken ct);
    /// <summary>
    /// TData is the type the result data is read as. It must be a class implementing IKkmResponse.
    /// </summary>
    Task<KktModels.Output.GetResultResponse<TData>> CheckCommandStatus<TData>(KktModels.Input.GetResultRequest request, CancellationToken ct)
            where TData : class, KktModels.Output.Common.IKkmResponse;
    Task<KktModels.Output.ClearCustomerDisplayResponse> ClearScreen(KktModels.Input.ClearCustomerDisplayRequest request, CancellationToken ct);
    Task<KktModels.Output.CloseShiftResponse> CloseShift(KktModels.Input.CloseShiftRequest request, CancellationToken ct);
    /// <summary>
    /// Sends the card terminal's Settlement command, which is separate from the register's
    /// CloseShift.
    /// </summary>
    Task<KktModels.Output.SettlementResponse> CloseShiftByCard(KktModels.Input.SettlementRequest request, CancellationToken ct);
    Task<KktModels.Output.OutputOnCustomerDisplayResponse> DisplayOnScreen(KktModels.Input.OutputOnCustomerDisplayRequest request, CancellationToken ct);
    Task<KktModels.Output.EmergencyReversalResponse> EmergencyCancelOperation(KktModels.Input.EmergencyReversalRequest request, CancellationToken ct);
    Task<KktModels.Output.GetDataKktResponse> GetCurrentKKTStatus(KktModels.Input.GetDataKktRequest request, CancellationToken ct);
    Task<KktModels.Output.TerminalReportResponse> GetDailyCardSummary(KktModels.Input.TerminalReportRequest request, CancellationToken ct);
    Task<KktModels.Output.ListDevicesResponse> GetDeviceList(KktModels.Input.ListDevicesRequest request, CancellationToken ct);
    Task<KktModels.Output.OptionsCustomerDisplayResponse> GetDisplayOptions(KktModels.Input.OptionsCustomerDisplayRequest request, CancellationToken ct);
    Task<KktModels.Output.GetCountersResponse> GetFiscalStorageCounters(KktModels.Input.GetCountersRequest request, CancellationToken ct);
    Task<KktModels.Output.GetDataCheckResponse> GetReceiptDataByNumber(KktModels.Input.GetDataCheckRequest request, CancellationToken ct);
    /// <summary>
    /// Reads the line width, while PrintReceiptLineWidth sends the separate PrintLineLength
    /// command.
    /// </summary>
    Task<KktModels.Output.GetLineLengthResponse> GetReceiptLineWidth(KktModels.Input.GetLineLengthRequest request, CancellationToken ct);
    /// <summary>
    /// Sends the TransactionDetails command.
    /// </summary>
    Task<KktModels.Output.TransactionDetailsResponse> GetSlipCheckCopy(KktModels.Input.TransactionDetailsRequest request, CancellationToken ct);
    Task<KktModels.Output.GetWeightResponse> GetWeight(KktModels.Input.GetWeightRequest request, CancellationToken ct);
    Task<KktModels.Output.AuthorizationByPaymentCardResponse> HoldAmountOnCard(KktModels.Input.AuthorizationByPaymentCardRequest request, CancellationToken ct);
    /// <summary>
    /// Sends the PrintSlipOnTerminal command and returns its response.
    /// </summary>
    Task<KktModels.Output.PrintSlipOnTerminalResponse> IsReceiptPrintingAvailable(KktModels.Input.PrintSlipOnTerminalRequest request, CancellationToken ct);
    /// <summary>
    /// Opens the drawer directly, while PrintOpenCashDrawer sends the separate command that goes
    /// through the printer.
    /// </summary>
    Task<KktModels.Output.OpenCashDrawerResponse> OpenCashDrawer(KktModels.Input.OpenCashDrawerRequest request, CancellationToken ct);
    Task<KktModels.Output.OpenShiftResponse> OpenShift(KktModels.Input.OpenShiftRequest request, CancellationToken ct);
    Task<KktModels.Output.PayByPaymentCardResponse> PayWithCard(KktModels.Input.PayByPaymentCardRequest request, CancellationToken ct);
    /// <summary>
    /// Deposit sends DepositingCash and withdrawal sends PaymentCash. Both replies carry a check
    /// number.
    /// </summary>
    Task<KktModels.Output.DepositingCashResponse> PrintDepositReceipt(KktModels.Input.DepositingCashRequest request, CancellationToken ct);
    Task<KktModels.Output.PaymentCashResponse> PrintWithdrawalReceipt(KktModels.Input.PaymentCashRequest request, CancellationToken ct);
    Task<KktModels.Output.PrintOpenCashDrawerResponse> PrintOpenCashDrawer(KktModels.Input.PrintOpenCashDrawerRequest request, CancellationToken ct);
    /// <summary>
    /// Fiscal check (RegisterCheck). PrintReceipts sends the non-fiscal PrintDocument command and
    /// PrintSlipReceipt sends RegisterSlipCheck.
    /// </summary>
    Task<KktModels.Output.RegisterCheckResponse> PrintReceipt(KktModels.Input.RegisterCheckRequest request, CancellationToken ct);
    Task<KktModels.Output.RegisterSlipCheckResponse> PrintSlipReceipt(KktModels.Input.RegisterSlipCheckRequest request, CancellationToken ct);
    Task<KktModels.Output.PrintLineLengthResponse> PrintReceiptLineWidth(KktModels.Input.PrintLineLengthRequest request, CancellationToken ct);
    Task<KktModels.Output.PrintDocumentResponse> PrintReceipts(KktModels.Input.PrintDocumentRequest request, CancellationToken ct);
    Task<KktModels.Output.XReportResponse> PrintXReport(KktModels.Input.XReportRequest request, CancellationToken ct);
    Task<KktModels.Output.ZReportResponse> PrintZReport(KktModels.Input.ZReportRequest request, CancellationToken ct);
    Task<KktModels.Output.ReturnPaymentByPaymentCardResponse> RefundCardPayment(KktModels.Input.ReturnPaymentByPaymentCardRequest request, CancellationToken ct);
    /// <summary>
    /// Sends the KkmRegOfd command.
    /// </summary>
    Task<KktModels.Output.KkmRegOfdResponse> RegisterAndFiscalKKT(KktModels.Input.KkmRegOfdRequest request, CancellationToken ct);
    Task<KktModels.Output.CancelAuthorizationByPaymentCardResponse> ReleaseAmountOnCard(KktModels.Input.CancelAuthorizationByPaymentCardRequest request, CancellationToken ct);
    Task<KktModels.Output.GetGoodCodeDataResponse> ValidateBarcodeScan(KktModels.Input.GetGoodCodeDataRequest request, CancellationToken ct);
}
