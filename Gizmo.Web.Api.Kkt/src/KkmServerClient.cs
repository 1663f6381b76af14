/*
 * Exposes each KKM server operation as an async method that turns a caller model into a wire
 * command, posts it, and turns the reply back into a model. Every public method takes the same
 * three steps. First, a static mapper's ToCommand builds the command from the KktModels.Input
 * request. Next, ExecuteCommand posts that command as JSON to the relative Execute endpoint of the
 * injected HttpClient and checks the reply. Last, the same mapper's ToModel produces the
 * KktModels.Output result. The aliases below only rename command types: command requests live in
 * Commands.Output and command responses in Commands.Input, the reverse of the model namespaces.
 * Calls share nothing but the logger and the HttpClient.
 */
using System.Net.Http.Json;

using Microsoft.Extensions.Logging;

using Gizmo.Web.Api.Kkt.Commands.Input.Common;
using Gizmo.Web.Api.Kkt.Commands.Output.Common;

using CalibrateRequest = Gizmo.Web.Api.Kkt.Commands.Output.CalibrateRequest;
using CalibrateResponse = Gizmo.Web.Api.Kkt.Commands.Input.CalibrateResponse;
using CancelConfirmationByPaymentCardRequest = Gizmo.Web.Api.Kkt.Commands.Output.CancelPaymentByPaymentCardRequest;
using CancelConfirmationByPaymentCardResponse = Gizmo.Web.Api.Kkt.Commands.Input.CancelPaymentByPaymentCardResponse;
using AuthConfirmationByPaymentCardRequest = Gizmo.Web.Api.Kkt.Commands.Output.AuthConfirmationByPaymentCardRequest;
using AuthConfirmationByPaymentCardResponse = Gizmo.Web.Api.Kkt.Commands.Input.AuthConfirmationByPaymentCardResponse;
using CheckCommandStatusRequest = Gizmo.Web.Api.Kkt.Commands.Output.GetResultRequest;
using GetResultResponse = Gizmo.Web.Api.Kkt.Commands.Input.GetResultResponse;
using ClearScreenRequest = Gizmo.Web.Api.Kkt.Commands.Output.ClearCustomerDisplayRequest;
using ClearScreenResponse = Gizmo.Web.Api.Kkt.Commands.Input.ClearCustomerDisplayResponse;
using CloseShiftRequest = Gizmo.Web.Api.Kkt.Commands.Output.CloseShiftRequest;
using CloseShiftResponse = Gizmo.Web.Api.Kkt.Commands.Input.CloseShiftResponse;
using CloseShiftByCardRequest = Gizmo.Web.Api.Kkt.Commands.Output.SettlementRequest;
using CloseShiftByCardResponse = Gizmo.Web.Api.Kkt.Commands.Input.SettlementResponse;
using DisplayOnScreenRequest = Gizmo.Web.Api.Kkt.Commands.Output.OutputOnCustomerDisplayRequest;
using DisplayOnScreenResponse = Gizmo.Web.Api.Kkt.Commands.Input.OutputOnCustomerDisplayResponse;
using EmergencyCancelOperationRequest = Gizmo.Web.Api.Kkt.Commands.Output.EmergencyReversalRequest;
using EmergencyCancelOperationResponse = Gizmo.Web.Api.Kkt.Commands.Input.EmergencyReversalResponse;
using GetCurrentKKTStatusRequest = Gizmo.Web.Api.Kkt.Commands.Output.GetDataKktRequest;
using GetCurrentKKTStatusResponse = Gizmo.Web.Api.Kkt.Commands.Input.GetDataKktResponse;
using GetDailyCardSummaryRequest = Gizmo.Web.Api.Kkt.Commands.Output.TerminalReportRequest;
using GetDailyCardSummaryResponse = Gizmo.Web.Api.Kkt.Commands.Input.TerminalReportResponse;
using GetDeviceListRequest = Gizmo.Web.Api.Kkt.Commands.Output.ListDevicesRequest;
using GetDeviceListResponse = Gizmo.Web.Api.Kkt.Commands.Input.ListDevicesResponse;
using GetDisplayOptionsRequest = Gizmo.Web.Api.Kkt.Commands.Output.OptionsCustomerDisplayRequest;
using GetDisplayOptionsResponse = Gizmo.Web.Api.Kkt.Commands.Input.OptionsCustomerDisplayResponse;
using GetFiscalStorageCountersRequest = Gizmo.Web.Api.Kkt.Commands.Output.GetCountersRequest;
using GetFiscalStorageCountersResponse = Gizmo.Web.Api.Kkt.Commands.Input.GetCountersResponse;
using GetReceiptDataByNumberRequest = Gizmo.Web.Api.Kkt.Commands.Output.GetDataCheckRequest;
using GetReceiptDataByNumberResponse = Gizmo.Web.Api.Kkt.Commands.Input.GetDataCheckResponse;
using GetReceiptLineWidthRequest = Gizmo.Web.Api.Kkt.Commands.Output.GetLineLengthRequest;
using GetReceiptLineWidthResponse = Gizmo.Web.Api.Kkt.Commands.Input.GetLineLengthResponse;
using GetSlipCheckCopyRequest = Gizmo.Web.Api.Kkt.Commands.Output.TransactionDetailsRequest;
using GetSlipCheckCopyResponse = Gizmo.Web.Api.Kkt.Commands.Input.TransactionDetailsResponse;
using GetWeightRequest = Gizmo.Web.Api.Kkt.Commands.Output.GetWeightRequest;
using GetWeightResponse = Gizmo.Web.Api.Kkt.Commands.Input.GetWeightResponse;
using HoldAmountOnCardRequest = Gizmo.Web.Api.Kkt.Commands.Output.AuthorizationByPaymentCardRequest;
using HoldAmountOnCardResponse = Gizmo.Web.Api.Kkt.Commands.Input.AuthorizationByPaymentCardResponse;
using IsReceiptPrintingAvailableRequest = Gizmo.Web.Api.Kkt.Commands.Output.PrintSlipOnTerminalRequest;
using IsReceiptPrintingAvailableResponse = Gizmo.Web.Api.Kkt.Commands.Input.PrintSlipOnTerminalResponse;
using OpenCashDrawerRequest = Gizmo.Web.Api.Kkt.Commands.Output.OpenCashDrawerRequest;
using OpenCashDrawerResponse = Gizmo.Web.Api.Kkt.Commands.Input.OpenCashDrawerResponse;
using OpenShiftRequest = Gizmo.Web.Api.Kkt.Commands.Output.OpenShiftRequest;
using OpenShiftResponse = Gizmo.Web.Api.Kkt.Commands.Input.OpenShiftResponse;
using PayWithCardRequest = Gizmo.Web.Api.Kkt.Commands.Output.PayByPaymentCardRequest;
using PayWithCardResponse = Gizmo.Web.Api.Kkt.Commands.Input.PayByPaymentCardResponse;
using PrintDepositReceiptRequest = Gizmo.Web.Api.Kkt.Commands.Output.DepositingCashRequest;
using PrintDepositReceiptResponse = Gizmo.Web.Api.Kkt.Commands.Input.DepositingCashResponse;
using PrintWithdrawalReceiptRequest = Gizmo.Web.Api.Kkt.Commands.Output.PaymentCashRequest;
using PrintWithdrawalReceiptResponse = Gizmo.Web.Api.Kkt.Commands.Input.PaymentCashResponse;
using PrintOpenCashDrawerRequest = Gizmo.Web.Api.Kkt.Commands.Output.PrintOpenCashDrawerRequest;
using PrintOpenCashDrawerResponse = Gizmo.Web.Api.Kkt.Commands.Input.PrintOpenCashDrawerResponse;
using PrintReceiptRequest = Gizmo.Web.Api.Kkt.Commands.Output.RegisterCheckRequest;
using PrintReceiptResponse = Gizmo.Web.Api.Kkt.Commands.Input.RegisterCheckResponse;
using PrintSlipReceiptRequest = Gizmo.Web.Api.Kkt.Commands.Output.RegisterSlipCheckRequest;
using PrintSlipReceiptResponse = Gizmo.Web.Api.Kkt.Commands.Input.RegisterSlipCheckResponse;
using PrintReceiptLineWidthRequest = Gizmo.Web.Api.Kkt.Commands.Output.PrintLineLengthRequest;
using PrintReceiptLineWidthResponse = Gizmo.Web.Api.Kkt.Commands.Input.PrintLineLengthResponse;
using PrintReceiptsRequest = Gizmo.Web.Api.Kkt.Commands.Output.PrintDocumentRequest;
using PrintReceiptsResponse = Gizmo.Web.Api.Kkt.Commands.Input.PrintDocumentResponse;
using PrintXReportRequest = Gizmo.Web.Api.Kkt.Commands.Output.XReportRequest;
using PrintXReportResponse = Gizmo.Web.Api.Kkt.Commands.Input.XReportResponse;
using PrintZReportRequest = Gizmo.Web.Api.Kkt.Commands.Output.ZReportRequest;
using PrintZReportResponse = Gizmo.Web.Api.Kkt.Commands.Input.ZReportResponse;
using RefundCardPaymentRequest = Gizmo.Web.Api.Kkt.Commands.Output.ReturnPaymentByPaymentCardRequest;
using RefundCardPaymentResponse = Gizmo.Web.Api.Kkt.Commands.Input.ReturnPaymentByPaymentCardResponse;
using RegisterAndFiscalKKTRequest = Gizmo.Web.Api.Kkt.Commands.Output.KkmRegOfdRequest;
using RegisterAndFiscalKKTResponse = Gizmo.Web.Api.Kkt.Commands.Input.KkmRegOfdResponse;
using ReleaseAmountOnCardRequest = Gizmo.Web.Api.Kkt.Commands.Output.CancelAuthorizationByPaymentCardRequest;
using ReleaseAmountOnCardResponse = Gizmo.Web.Api.Kkt.Commands.Input.CancelAuthorizationByPaymentCardResponse;
using ValidateBarcodeScanRequest = Gizmo.Web.Api.Kkt.Commands.Output.GetGoodCodeDataRequest;
using ValidateBarcodeScanResponse = Gizmo.Web.Api.Kkt.Commands.Input.GetGoodCodeDataResponse;

using Mappers = Gizmo.Web.Api.Kkt.Mappers;
using KktModels = Gizmo.Web.Api.Kkt.Models;

namespace Gizmo.Web.Api.Kkt;

/// <summary>
/// Both fields are readonly and set once, so concurrent calls share only the HttpClient. Failures
/// of the HTTP exchange or of the reply checks reach callers as InvalidOperationException from
/// ExecuteCommand. Mapper failures happen outside ExecuteCommand and are not wrapped.
/// </summary>
public sealed class KkmServerClient : IKkmServerClient
{
    /// <summary>
    /// Used only for the two debug entries that mark the start and the successful end of each
    /// command.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Carries every command. The post targets the relative URI Execute, so BaseAddress must be set
    /// or the post throws. This class never disposes the client, so its lifetime belongs to whoever
    /// supplied it.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Stores both arguments as given, without null checks. A null logger or client would fail only
    /// on the first command, inside ExecuteCommand's try, and so surface wrapped in
    /// InvalidOperationException.
    /// </summary>
    public KkmServerClient(ILogger<KkmServerClient> logger, HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Runs the Calibrate command pair through the Calibrate mapper. The model reply has only the
    /// Result block, as CalibrateResponse declares no other member.
    /// </summary>
    public async Task<KktModels.Output.CalibrateResponse> CalibrateScales(KktModels.Input.CalibrateRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.Calibrate.ToCommand(request);

        // The compiler ties these type arguments to the mapper's ToCommand return type and ToModel
        // parameter type, so changing the command classes means updating the mapper signatures and
        // this call together.
        var commandResponse = await ExecuteCommand<CalibrateRequest, CalibrateResponse>(commandRequest, ct);

        var result = Mappers.Calibrate.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Uses the CancelPaymentByPaymentCard mapper. Its aliased CancelConfirmationByPaymentCard
    /// types resolve to the CancelPaymentByPaymentCard command classes, so the public name, the
    /// alias and the wire command all differ.
    /// </summary>
    public async Task<KktModels.Output.CancelPaymentByPaymentCardResponse> CancelCardPayment(KktModels.Input.CancelPaymentByPaymentCardRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.CancelPaymentByPaymentCard.ToCommand(request);

        var commandResponse = await ExecuteCommand<CancelConfirmationByPaymentCardRequest, CancelConfirmationByPaymentCardResponse>(commandRequest, ct);

        var result = Mappers.CancelPaymentByPaymentCard.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the AuthConfirmationByPaymentCard command through its mapper. The model reply carries
    /// Amount, Slip and UniversalId alongside Result.
    /// </summary>
    public async Task<KktModels.Output.AuthConfirmationByPaymentCardResponse> ChargeBlockedAmount(KktModels.Input.AuthConfirmationByPaymentCardRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.AuthConfirmationByPaymentCard.ToCommand(request);

        var commandResponse = await ExecuteCommand<AuthConfirmationByPaymentCardRequest, AuthConfirmationByPaymentCardResponse>(commandRequest, ct);

        var result = Mappers.AuthConfirmationByPaymentCard.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the GetResult command, whose request and response command types are fixed whatever
    /// TData is. The constraint requires TData to be a reference type implementing IKkmResponse,
    /// which is what the mapper's generic ToModel needs.
    /// </summary>
    public async Task<KktModels.Output.GetResultResponse<TData>> CheckCommandStatus<TData>(KktModels.Input.GetResultRequest request, CancellationToken ct)
        where TData : class, KktModels.Output.Common.IKkmResponse
    {
        var commandRequest = Mappers.GetResult.ToCommand(request);

        var commandResponse = await ExecuteCommand<CheckCommandStatusRequest, GetResultResponse>(commandRequest, ct);

        // Only this mapping step depends on TData. The caller picks which model type the GetResult
        // reply is read into, while the HTTP exchange is identical for every TData.
        var result = Mappers.GetResult.ToModel<TData>(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the ClearCustomerDisplay command. Its model reply has only the Result block.
    /// </summary>
    public async Task<KktModels.Output.ClearCustomerDisplayResponse> ClearScreen(KktModels.Input.ClearCustomerDisplayRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.ClearCustomerDisplay.ToCommand(request);

        var commandResponse = await ExecuteCommand<ClearScreenRequest, ClearScreenResponse>(commandRequest, ct);

        var result = Mappers.ClearCustomerDisplay.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the CloseShift command. The model type offers CheckNumber, SessionNumber and QrCode
    /// besides Result.
    /// </summary>
    public async Task<KktModels.Output.CloseShiftResponse> CloseShift(KktModels.Input.CloseShiftRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.CloseShift.ToCommand(request);

        var commandResponse = await ExecuteCommand<CloseShiftRequest, CloseShiftResponse>(commandRequest, ct);

        var result = Mappers.CloseShift.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the Settlement command through the Settlement mapper, not CloseShift. The
    /// CloseShiftByCard aliases point at SettlementRequest and SettlementResponse.
    /// </summary>
    public async Task<KktModels.Output.SettlementResponse> CloseShiftByCard(KktModels.Input.SettlementRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.Settlement.ToCommand(request);

        var commandResponse = await ExecuteCommand<CloseShiftByCardRequest, CloseShiftByCardResponse>(commandRequest, ct);

        var result = Mappers.Settlement.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the OutputOnCustomerDisplay command. The DisplayOnScreen aliases name that command
    /// pair.
    /// </summary>
    public async Task<KktModels.Output.OutputOnCustomerDisplayResponse> DisplayOnScreen(KktModels.Input.OutputOnCustomerDisplayRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.OutputOnCustomerDisplay.ToCommand(request);

        var commandResponse = await ExecuteCommand<DisplayOnScreenRequest, DisplayOnScreenResponse>(commandRequest, ct);

        var result = Mappers.OutputOnCustomerDisplay.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Uses the EmergencyReversal mapper and command pair. The model reply carries Amount, Slip and
    /// UniversalId besides Result.
    /// </summary>
    public async Task<KktModels.Output.EmergencyReversalResponse> EmergencyCancelOperation(KktModels.Input.EmergencyReversalRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.EmergencyReversal.ToCommand(request);

        var commandResponse = await ExecuteCommand<EmergencyCancelOperationRequest, EmergencyCancelOperationResponse>(commandRequest, ct);

        var result = Mappers.EmergencyReversal.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the GetDataKkt command through the GetDataKkt mapper. The GetCurrentKKTStatus aliases
    /// resolve to GetDataKktRequest and GetDataKktResponse.
    /// </summary>
    public async Task<KktModels.Output.GetDataKktResponse> GetCurrentKKTStatus(KktModels.Input.GetDataKktRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.GetDataKkt.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetCurrentKKTStatusRequest, GetCurrentKKTStatusResponse>(commandRequest, ct);

        var result = Mappers.GetDataKkt.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the TerminalReport command. The GetDailyCardSummary aliases resolve to
    /// TerminalReportRequest and TerminalReportResponse.
    /// </summary>
    public async Task<KktModels.Output.TerminalReportResponse> GetDailyCardSummary(KktModels.Input.TerminalReportRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.TerminalReport.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetDailyCardSummaryRequest, GetDailyCardSummaryResponse>(commandRequest, ct);

        var result = Mappers.TerminalReport.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the ListDevices command through the ListDevices mapper.
    /// </summary>
    public async Task<KktModels.Output.ListDevicesResponse> GetDeviceList(KktModels.Input.ListDevicesRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.ListDevices.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetDeviceListRequest, GetDeviceListResponse>(commandRequest, ct);

        var result = Mappers.ListDevices.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the OptionsCustomerDisplay command through its mapper.
    /// </summary>
    public async Task<KktModels.Output.OptionsCustomerDisplayResponse> GetDisplayOptions(KktModels.Input.OptionsCustomerDisplayRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.OptionsCustomerDisplay.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetDisplayOptionsRequest, GetDisplayOptionsResponse>(commandRequest, ct);

        var result = Mappers.OptionsCustomerDisplay.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the GetCounters command. The model reply holds an Items list that starts empty before
    /// mapping.
    /// </summary>
    public async Task<KktModels.Output.GetCountersResponse> GetFiscalStorageCounters(KktModels.Input.GetCountersRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.GetCounters.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetFiscalStorageCountersRequest, GetFiscalStorageCountersResponse>(commandRequest, ct);

        var result = Mappers.GetCounters.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the GetDataCheck command through the GetDataCheck mapper.
    /// </summary>
    public async Task<KktModels.Output.GetDataCheckResponse> GetReceiptDataByNumber(KktModels.Input.GetDataCheckRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.GetDataCheck.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetReceiptDataByNumberRequest, GetReceiptDataByNumberResponse>(commandRequest, ct);

        var result = Mappers.GetDataCheck.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the GetLineLength command. This is a different command pair from
    /// PrintReceiptLineWidth, which uses PrintLineLength.
    /// </summary>
    public async Task<KktModels.Output.GetLineLengthResponse> GetReceiptLineWidth(KktModels.Input.GetLineLengthRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.GetLineLength.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetReceiptLineWidthRequest, GetReceiptLineWidthResponse>(commandRequest, ct);

        var result = Mappers.GetLineLength.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the TransactionDetails command. The GetSlipCheckCopy aliases resolve to
    /// TransactionDetailsRequest and TransactionDetailsResponse.
    /// </summary>
    public async Task<KktModels.Output.TransactionDetailsResponse> GetSlipCheckCopy(KktModels.Input.TransactionDetailsRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.TransactionDetails.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetSlipCheckCopyRequest, GetSlipCheckCopyResponse>(commandRequest, ct);

        var result = Mappers.TransactionDetails.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the GetWeight command. Its alias names match the command class names.
    /// </summary>
    public async Task<KktModels.Output.GetWeightResponse> GetWeight(KktModels.Input.GetWeightRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.GetWeight.ToCommand(request);

        var commandResponse = await ExecuteCommand<GetWeightRequest, GetWeightResponse>(commandRequest, ct);

        var result = Mappers.GetWeight.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the AuthorizationByPaymentCard command. The model reply carries Amount, Slip and
    /// UniversalId besides Result.
    /// </summary>
    public async Task<KktModels.Output.AuthorizationByPaymentCardResponse> HoldAmountOnCard(KktModels.Input.AuthorizationByPaymentCardRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.AuthorizationByPaymentCard.ToCommand(request);

        var commandResponse = await ExecuteCommand<HoldAmountOnCardRequest, HoldAmountOnCardResponse>(commandRequest, ct);

        var result = Mappers.AuthorizationByPaymentCard.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the PrintSlipOnTerminal command through its mapper. The result is a
    /// PrintSlipOnTerminalResponse model, not a boolean.
    /// </summary>
    public async Task<KktModels.Output.PrintSlipOnTerminalResponse> IsReceiptPrintingAvailable(KktModels.Input.PrintSlipOnTerminalRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.PrintSlipOnTerminal.ToCommand(request);

        var commandResponse = await ExecuteCommand<IsReceiptPrintingAvailableRequest, IsReceiptPrintingAvailableResponse>(commandRequest, ct);

        var result = Mappers.PrintSlipOnTerminal.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the OpenCashDrawer command. This is a separate pair from PrintOpenCashDrawer below.
    /// </summary>
    public async Task<KktModels.Output.OpenCashDrawerResponse> OpenCashDrawer(KktModels.Input.OpenCashDrawerRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.OpenCashDrawer.ToCommand(request);

        var commandResponse = await ExecuteCommand<OpenCashDrawerRequest, OpenCashDrawerResponse>(commandRequest, ct);

        var result = Mappers.OpenCashDrawer.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the OpenShift command through the OpenShift mapper.
    /// </summary>
    public async Task<KktModels.Output.OpenShiftResponse> OpenShift(KktModels.Input.OpenShiftRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.OpenShift.ToCommand(request);

        var commandResponse = await ExecuteCommand<OpenShiftRequest, OpenShiftResponse>(commandRequest, ct);

        var result = Mappers.OpenShift.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the PayByPaymentCard command. The PayWithCard aliases resolve to
    /// PayByPaymentCardRequest and PayByPaymentCardResponse.
    /// </summary>
    public async Task<KktModels.Output.PayByPaymentCardResponse> PayWithCard(KktModels.Input.PayByPaymentCardRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.PayByPaymentCard.ToCommand(request);

        var commandResponse = await ExecuteCommand<PayWithCardRequest, PayWithCardResponse>(commandRequest, ct);

        var result = Mappers.PayByPaymentCard.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the DepositingCash command. The model reply adds CheckNumber to the Result block.
    /// </summary>
    public async Task<KktModels.Output.DepositingCashResponse> PrintDepositReceipt(KktModels.Input.DepositingCashRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.DepositingCash.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintDepositReceiptRequest, PrintDepositReceiptResponse>(commandRequest, ct);

        var result = Mappers.DepositingCash.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the PaymentCash command. The PrintWithdrawalReceipt aliases resolve to
    /// PaymentCashRequest and PaymentCashResponse.
    /// </summary>
    public async Task<KktModels.Output.PaymentCashResponse> PrintWithdrawalReceipt(KktModels.Input.PaymentCashRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.PaymentCash.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintWithdrawalReceiptRequest, PrintWithdrawalReceiptResponse>(commandRequest, ct);

        var result = Mappers.PaymentCash.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the PrintOpenCashDrawer command, which has its own mapper and types distinct from
    /// OpenCashDrawer.
    /// </summary>
    public async Task<KktModels.Output.PrintOpenCashDrawerResponse> PrintOpenCashDrawer(KktModels.Input.PrintOpenCashDrawerRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.PrintOpenCashDrawer.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintOpenCashDrawerRequest, PrintOpenCashDrawerResponse>(commandRequest, ct);

        var result = Mappers.PrintOpenCashDrawer.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the RegisterCheck command. The PrintReceipt aliases resolve to RegisterCheckRequest
    /// and RegisterCheckResponse.
    /// </summary>
    public async Task<KktModels.Output.RegisterCheckResponse> PrintReceipt(KktModels.Input.RegisterCheckRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.RegisterCheck.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintReceiptRequest, PrintReceiptResponse>(commandRequest, ct);

        var result = Mappers.RegisterCheck.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the RegisterSlipCheck command through the RegisterSlipCheck mapper.
    /// </summary>
    public async Task<KktModels.Output.RegisterSlipCheckResponse> PrintSlipReceipt(KktModels.Input.RegisterSlipCheckRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.RegisterSlipCheck.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintSlipReceiptRequest, PrintSlipReceiptResponse>(commandRequest, ct);

        var result = Mappers.RegisterSlipCheck.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the PrintLineLength command, not the GetLineLength pair that GetReceiptLineWidth uses.
    /// </summary>
    public async Task<KktModels.Output.PrintLineLengthResponse> PrintReceiptLineWidth(KktModels.Input.PrintLineLengthRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.PrintLineLength.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintReceiptLineWidthRequest, PrintReceiptLineWidthResponse>(commandRequest, ct);

        var result = Mappers.PrintLineLength.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the PrintDocument command. The PrintReceipts aliases resolve to PrintDocumentRequest
    /// and PrintDocumentResponse.
    /// </summary>
    public async Task<KktModels.Output.PrintDocumentResponse> PrintReceipts(KktModels.Input.PrintDocumentRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.PrintDocument.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintReceiptsRequest, PrintReceiptsResponse>(commandRequest, ct);

        var result = Mappers.PrintDocument.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the XReport command through the XReport mapper.
    /// </summary>
    public async Task<KktModels.Output.XReportResponse> PrintXReport(KktModels.Input.XReportRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.XReport.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintXReportRequest, PrintXReportResponse>(commandRequest, ct);

        var result = Mappers.XReport.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the ZReport command through the ZReport mapper.
    /// </summary>
    public async Task<KktModels.Output.ZReportResponse> PrintZReport(KktModels.Input.ZReportRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.ZReport.ToCommand(request);

        var commandResponse = await ExecuteCommand<PrintZReportRequest, PrintZReportResponse>(commandRequest, ct);

        var result = Mappers.ZReport.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the ReturnPaymentByPaymentCard command. The RefundCardPayment aliases resolve to that
    /// pair.
    /// </summary>
    public async Task<KktModels.Output.ReturnPaymentByPaymentCardResponse> RefundCardPayment(KktModels.Input.ReturnPaymentByPaymentCardRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.ReturnPaymentByPaymentCard.ToCommand(request);

        var commandResponse = await ExecuteCommand<RefundCardPaymentRequest, RefundCardPaymentResponse>(commandRequest, ct);

        var result = Mappers.ReturnPaymentByPaymentCard.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the KkmRegOfd command. The RegisterAndFiscalKKT aliases resolve to KkmRegOfdRequest
    /// and KkmRegOfdResponse.
    /// </summary>
    public async Task<KktModels.Output.KkmRegOfdResponse> RegisterAndFiscalKKT(KktModels.Input.KkmRegOfdRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.KkmRegOfd.ToCommand(request);

        var commandResponse = await ExecuteCommand<RegisterAndFiscalKKTRequest, RegisterAndFiscalKKTResponse>(commandRequest, ct);

        var result = Mappers.KkmRegOfd.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the CancelAuthorizationByPaymentCard command. The ReleaseAmountOnCard aliases resolve
    /// to that pair.
    /// </summary>
    public async Task<KktModels.Output.CancelAuthorizationByPaymentCardResponse> ReleaseAmountOnCard(KktModels.Input.CancelAuthorizationByPaymentCardRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.CancelAuthorizationByPaymentCard.ToCommand(request);

        var commandResponse = await ExecuteCommand<ReleaseAmountOnCardRequest, ReleaseAmountOnCardResponse>(commandRequest, ct);

        var result = Mappers.CancelAuthorizationByPaymentCard.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// Sends the GetGoodCodeData command. The ValidateBarcodeScan aliases resolve to
    /// GetGoodCodeDataRequest and GetGoodCodeDataResponse.
    /// </summary>
    public async Task<KktModels.Output.GetGoodCodeDataResponse> ValidateBarcodeScan(KktModels.Input.GetGoodCodeDataRequest request, CancellationToken ct)
    {
        var commandRequest = Mappers.GetGoodCodeData.ToCommand(request);

        var commandResponse = await ExecuteCommand<ValidateBarcodeScanRequest, ValidateBarcodeScanResponse>(commandRequest, ct);

        var result = Mappers.GetGoodCodeData.ToModel(commandResponse);

        return result;
    }

    /// <summary>
    /// The shared transport for every public method. The constraints guarantee that the request
    /// exposes Command and IdCommand and that the response exposes Command. Logging, the error
    /// messages and the echo check all rely on these members.
    /// </summary>
    private async Task<TResponse> ExecuteCommand<TRequest, TResponse>(TRequest request, CancellationToken ct)
        where TRequest : CommandRequest
        where TResponse : CommandResponse
    {
        // Everything below, the explicit throws included, runs inside this try. So every failure,
        // including cancellation through ct, is rethrown by the catch as
        // InvalidOperationException, with the specific cause in InnerException.
        try
        {
            // Structured placeholders keep Command and IdCommand as separate log fields rather
            // than formatting them into the text.
            _logger.LogDebug("KKM command: '{Command}'. Id: '{IdCommand}'. Executing...", request.Command, request.IdCommand);

            // Serializes the command with the System.Text.Json web defaults (camelCase names) and
            // posts it to Execute, relative to BaseAddress. ct can cancel both the send and the
            // wait for headers.
            var httpResponse = await _httpClient.PostAsJsonAsync("Execute", request, ct);

            // Any non-2xx status, for example 500, stops the call here, before the body is read.
            // An error body from the server is therefore never parsed.
            if (!httpResponse.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"KKM command: '{request.Command}'. Id: '{request.IdCommand}'. Invalid response status code: '{httpResponse.StatusCode}'.");
            }

            // Reads the body with the same web defaults. A body that is not valid JSON makes this
            // throw, while a body of the JSON literal null yields null instead.
            var response = await httpResponse.Content.ReadFromJsonAsync<TResponse>(ct);

            // Rejects that null result, so ToModel never receives a null command response.
            if (response is null)
            {
                throw new InvalidOperationException($"KKM command: '{request.Command}'. Id: '{request.IdCommand}'. Failed to deserialize response of type '{typeof(TResponse).Name}'.");
            }

            // The reply must echo the request's Command. A reply naming a different command is
            // rejected rather than mapped into the wrong model. IdCommand is not compared.
            if (response.Command != request.Command)
            {
                throw new InvalidOperationException($"KKM command: '{request.Command}'. Id: '{request.IdCommand}'. Different command in response: '{response.Command}'.");
            }

            // Reached only after all three checks pass.
            _logger.LogDebug("KKM command: '{Command}'. Id: '{IdCommand}'. Executed.", request.Command, request.IdCommand);

            return response;
        }
        catch (Exception ex)
        {
            // Every caught exception is wrapped, the three thrown above included, so the outer
            // message always reads Failed to execute and the precise reason is in InnerException.
            // Callers who watch for OperationCanceledException have to look at InnerException.
            throw new InvalidOperationException($"KKM command: '{request.Command}'. Id: '{request.IdCommand}'. Failed to execute.", ex);
        }
    }
}
