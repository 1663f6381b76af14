/*
 * Turns the reply to a get-result request into a typed output model. The reply carries its payload
 * in Rezult; ToData reads that payload's Command name through CommandResponse, picks a
 * deserializer from ResponseMap by that name, and runs it on the same raw JSON text, so the
 * command-specific class is built and then converted by its own ToModel mapper. ToModel<TData>
 * pairs that payload with a result built from the outer reply, and ToCommand builds the outgoing
 * request naming the earlier command whose result is wanted. A failure on this path throws an
 * InvalidOperationException or a JsonException rather than leaving Data null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Gizmo.Web.Api.Kkt.Commands.Input.Common;
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class GetResult
    {
        /// <summary>
        /// Maps a command name, as it appears in the Command field of the Rezult payload, to a
        /// function that deserializes the whole payload text into that command's response class and
        /// converts it to an output model. Keys are compared with the default string comparer,
        /// which is ordinal and case-sensitive, so a name that differs in case or spelling from a
        /// key is reported as not supported. Each function returns object?, which lets models of
        /// different types share one dictionary; ToData checks the produced type against the
        /// caller's TData. The dictionary is built once, on first use of the class.
        /// </summary>
        private static readonly Dictionary<string, Func<string, object?>> ResponseMap = new()
        {
            {
                //AuthConfirmationByPaymentCard
                "AuthConfirmationByPaymentCard", data =>
                {
                    // The full Rezult text, including its Command field, is parsed again here with
                    // default serializer options; properties the response class does not declare
                    // are skipped, and malformed JSON throws JsonException out of ToData.
                    var command = JsonSerializer.Deserialize<Commands.Input.AuthConfirmationByPaymentCardResponse>(
                        data);
                    // Deserialize gives null only for the JSON literal null; returning null makes
                    // ToData throw its 'Deserialized Rezult data is null' error instead of calling
                    // ToModel on a null reference.
                    if(command == null) return null;

                    // The per-command ToModel extension (GetWeight.ToModel and ListDevices.ToModel
                    // are examples) builds the output model; whatever Result it sets is replaced
                    // by ToData afterwards.
                    return command.ToModel();
                }
            },
            { 
                //AuthorizationByPaymentCard
                "AuthorisationByPaymentCard", data =>
                {
                    // The key is spelt 'AuthorisationByPaymentCard' while the response type says
                    // 'Authorization'; the incoming Command text must equal the key, not the type
                    // name.
                    var command = JsonSerializer.Deserialize<Commands.Input.AuthorizationByPaymentCardResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //Calibrate
                "Calibrate", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.CalibrateResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //CancelAuthorizationByPaymentCard
                "CancelAuthorisationByPaymentCard", data =>
                {
                    // Same split as above: the key reads 'CancelAuthorisation…', the type
                    // 'CancelAuthorization…', and only the key takes part in the lookup.
                    var command = JsonSerializer.Deserialize<Commands.Input.CancelAuthorizationByPaymentCardResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //CancelPaymentByPaymentCard
                "CancelPaymentByPaymentCard", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.CancelPaymentByPaymentCardResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //ClearCustomerDisplay
                "ClearCustomerDisplay", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.ClearCustomerDisplayResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //CloseShift
                "CloseShift", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.CloseShiftResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //DepositingCash
                "DepositingCash", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.DepositingCashResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //EmergencyReversal
                "EmergencyReversal", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.EmergencyReversalResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //GetCounters
                "GetCounters", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.GetCountersResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //GetDataCheck
                "GetDataCheck", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.GetDataCheckResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //GetDataKKT
                "GetDataKKT", data =>
                {
                    // With case-sensitive lookup only 'GetDataKKT' with upper-case KKT matches
                    // this entry, although the response type is spelt GetDataKktResponse.
                    var command = JsonSerializer.Deserialize<Commands.Input.GetDataKktResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //GetGoodCodeData
                "GetGoodCodeData", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.GetGoodCodeDataResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //GetLineLength
                "GetLineLength", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.GetLineLengthResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //GetWeight
                "GetWeight", data =>
                {
                    // GetWeight.ToModel fills in nothing but Result, so this payload's model
                    // carries no other data, and ToData then overwrites that Result.
                    var command = JsonSerializer.Deserialize<Commands.Input.GetWeightResponse>(data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //KkmRegOfd
                "KkmRegOfd", data =>
                {
                    // As with GetWeight, KkmRegOfd.ToModel sets only Result.
                    var command = JsonSerializer.Deserialize<Commands.Input.KkmRegOfdResponse>(data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //ListDevices
                "List", data =>
                {
                    // The key is the short name 'List', not 'ListDevices'; ListDevices.ToModel
                    // also converts each ListUnit entry into a ListDevicesResponseUnit.
                    var command = JsonSerializer.Deserialize<Commands.Input.ListDevicesResponse>(data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //OpenCashDrawer
                "OpenCashDrawer", data =>
                {
                    // OpenCashDrawer.ToModel sets only Result.
                    var command = JsonSerializer.Deserialize<Commands.Input.OpenCashDrawerResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //OpenShift
                "OpenShift", data =>
                {
                    // OpenShift.ToModel also carries QrCode, CheckNumber and SessionNumber from
                    // the reply.
                    var command = JsonSerializer.Deserialize<Commands.Input.OpenShiftResponse>(data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //OptionsCustomerDisplay
                "OptionsCustomerDisplay", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.OptionsCustomerDisplayResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //OutputOnCustomerDisplay
                "OutputOnCustomerDisplay", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.OutputOnCustomerDisplayResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //PayByPaymentCard
                "PayByPaymentCard", data =>
                {
                    // PayByPaymentCard.ToModel also carries Slip, Amount and UniversalId.
                    var command = JsonSerializer.Deserialize<Commands.Input.PayByPaymentCardResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //PaymentCash
                "PaymentCash", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.PaymentCashResponse>(data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //PrintDocument
                "PrintDocument", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.PrintDocumentResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //PrintLineLength
                "PrintLineLength", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.PrintLineLengthResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //PrintOpenCashDrawer
                "PrintOpenCashDrawer", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.PrintOpenCashDrawerResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //PrintSlipOnTerminal
                "PrintSlipOnTerminal", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.PrintSlipOnTerminalResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //RegisterCheck
                "RegisterCheck", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.RegisterCheckResponse>(data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //ReturnPaymentByPaymentCard
                "ReturnPaymentByPaymentCard", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.ReturnPaymentByPaymentCardResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //Settlement
                "Settlement", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.SettlementResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //TerminalReport
                "TerminalReport", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.TerminalReportResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //TransactionDetails
                "TransactionDetails", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.TransactionDetailsResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //ValidationMarkingCode
                "ValidationMarkingCode", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.ValidationMarkingCodeResponse>(
                        data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //XReport
                "XReport", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.XReportResponse>(data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            },
            { 
                //ZReport
                "ZReport", data =>
                {
                    var command = JsonSerializer.Deserialize<Commands.Input.ZReportResponse>(data);
                    if(command == null) return null;

                    return command.ToModel();
                }
            }
        };

        /// <summary>
        /// Extracts the command-specific payload from a get-result reply in four steps: require
        /// Rezult, read its Command name, run the matching ResponseMap function on the same text,
        /// and check that the output is a T. Despite the T? return type it never returns null,
        /// since each failing step throws InvalidOperationException; T must be a class implementing
        /// IKkmResponse so that its Result can be assigned. Example: a Rezult whose Command is
        /// 'OpenShift' is parsed as Commands.Input.OpenShiftResponse, mapped by OpenShift.ToModel,
        /// and returned when T is Models.Output.OpenShiftResponse.
        /// </summary>
        private static T? ToData<T>(this Commands.Input.GetResultResponse command) where T : class, IKkmResponse
        {
            // Rezult is a nullable value; without it there is no payload, and reading Value below
            // would throw.
            if(command.Rezult == null)
                throw new InvalidOperationException("KKM command Command. 'Rezult' is required.");

            // GetRawText returns the element's JSON text, so one string feeds both the
            // CommandResponse parse and the command-specific parse in the factory.
            var data = command.Rezult.Value.GetRawText();
            // CommandResponse is parsed first to learn which command produced the payload and
            // later to build the payload's Result; the JSON literal null throws here, and
            // malformed text throws JsonException.
            var commandResponse =
                JsonSerializer.Deserialize<CommandResponse>(data) ??
                throw new InvalidOperationException(
                    "KKM command Command. Deserialized 'Rezult' data is null.");

            // An unknown or differently cased name stops here, e.g. 'getweight', or 'ListDevices'
            // because that entry's key is 'List'.
            if(!ResponseMap.TryGetValue(commandResponse.Command, out var factory))
                throw new InvalidOperationException(
                    $"KKM command Command. Not supported command '{commandResponse.Command}' for getting 'Rezult' data.");

            // The pattern test fails both when the factory returns null and when it returns a
            // model of another type than T, e.g. asking for OpenShiftResponse while the payload's
            // Command is 'XReport'; both cases throw with the same 'is null' message.
            if(factory(data) is not T result)
                throw new InvalidOperationException(
                    $"KKM command Command. Deserialized 'Rezult' data is null for command '{commandResponse.Command}'.");

            // Replaces the Result that the factory's ToModel built from the command-specific class
            // with one built from the CommandResponse parse of the same text.
            result.Result = commandResponse.ToResult(true);
            return result;
        }

        /// <summary>
        /// The identifier of the earlier command is sent in string form as IdCommand; nothing else
        /// goes into the request.
        /// </summary>
        public static Commands.Output.GetResultRequest ToCommand(this Models.Input.GetResultRequest model)
        {
            return new Commands.Output.GetResultRequest()
            {
                IdCommand = model.CommandId.ToString()
            };
        }

        /// <summary>
        /// Result describes the outer reply and is built with ToResult(false), while Data holds the
        /// payload from ToData, whose own Result came from ToResult(true). Object initializers run
        /// in order, so Result is computed before ToData runs; an exception from ToData propagates
        /// and no partial response is returned.
        /// </summary>
        public static Models.Output.GetResultResponse<TData> ToModel<TData>(
            this Commands.Input.GetResultResponse command)
            where TData : class, IKkmResponse =>
            new()
            {
                Result = command.ToResult(false),
                Data = command.ToData<TData>()
            };
    }
}
