/*
 * Maps a dispatcher command of the User type to the operation object that will serve it. TryParse
 * first filters on the command type. It then reads the first element of the parameter array as a
 * UserOperations value, switches on it, and stores a new operation built from the same command in
 * cmd.Operation. It returns true only when an operation was assigned. A non-User command, the
 * UserAgreementCategories value and any value without a case all return false and leave
 * cmd.Operation untouched. The class is exported through MEF as an ICommandParser, and it only
 * constructs operations; nothing here runs them.
 */
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.ComponentModel.Composition;

namespace ServerService.Operations
{
	/// <summary>
	/// Command parser for the <see cref="CommandType.User"/> command.
	/// </summary>
	[Export(typeof(ICommandParser))]
	public class UserCommandParser : CommandParserBase
	{
		/// <summary>
		/// Inherited.
		/// </summary>
		/// <param name="cmd">A IDispatcherCommand implementation.</param>
		/// <returns>True if the operation is successful, otherwise false.</returns>
		public override bool TryParse(IDispatcherCommand cmd)
		{
			// The type check comes before any parameter access, so commands of other types are
			// declined without their parameters being cast or read.
			if (cmd.Type != CommandType.User)
			{
				return false;
			}

			// Index 0 of ParamsArray carries the operation selector. There is no length or type
			// guard here. A ParamsArray that is not an object[] throws InvalidCastException, and
			// an empty array throws IndexOutOfRangeException. An element that cannot be unboxed to
			// UserOperations throws InvalidCastException. All of these escape TryParse instead of
			// producing a false result.
			UserOperations op = (UserOperations)((object[])cmd.ParamsArray)[0];
			// Every case hands the whole command, selector included, to the operation's
			// constructor, so each operation reads its own arguments from the same parameter
			// array.
			switch (op)
			{
				case UserOperations.GetProfilePath:
					cmd.Operation = new GetProfilePathOperation(cmd);
					break;
				case UserOperations.GetUserHomePath:
					cmd.Operation = new GetUserHomePathOperation(cmd);
					break;
				case UserOperations.GetDefaultProfilePath:
					cmd.Operation = new GetDefaultProfilePathOperation(cmd);
					break;
				case UserOperations.GetImageData:
					cmd.Operation = new GetImageDataOperation(cmd);
					break;
				case UserOperations.GetImageHash:
					cmd.Operation = new GetImageHashOperation(cmd);
					break;
				case UserOperations.ClientSideLogin:
					cmd.Operation = new ClientSideLoginOperation(cmd);
					break;
				case UserOperations.ClientSideLogout:
					cmd.Operation = new ClientSideLogoutOperation(cmd);
					break;
				case UserOperations.GetGroupConfiguration:
					cmd.Operation = new GetGroupConfigurationOperation(cmd);
					break;
				case UserOperations.GetUserProfile:
					cmd.Operation = new GetUserProfileOperation(cmd);
					break;
				case UserOperations.SetUserProfile:
					cmd.Operation = new SetUserProfileOperation(cmd);
					break;
				case UserOperations.SetUserPassword:
					cmd.Operation = new SetUserPasswordOperation(cmd);
					break;
				case UserOperations.GetUsageSessionInfo:
					// Enum member and class names do not always match. This class lacks the Op
					// suffix, and several later cases map to classes spelled differently from
					// their enum values, so trace a case by the class name written here.
					cmd.Operation = new GetUsageSessionInfo(cmd);
					break;
				case UserOperations.OrderingDataGet:
					cmd.Operation = new OrderingDataGetOp(cmd);
					break;
				case UserOperations.ProductOrderCreate:
					cmd.Operation = new ProductOrderCreateOp(cmd);
					break;
				case UserOperations.UserBalanceGet:
					cmd.Operation = new UserBalanceGetOp(cmd);
					break;
				case UserOperations.ProductOrderPass:
					cmd.Operation = new ProductOrderPassOp(cmd);
					break;
				case UserOperations.UsernameExist:
					cmd.Operation = new UsernameExistOp(cmd);
					break;
				case UserOperations.MobileExist:
					cmd.Operation = new MobileExistOp(cmd);
					break;
				case UserOperations.UserEmailExist:
					cmd.Operation = new UserEmailExistOp(cmd);
					break;
				case UserOperations.AccountCreationByMobilePhoneStart:
					cmd.Operation = new AccountCreationByMobilePhoneStartOp(cmd);
					break;
				case UserOperations.AccountCreationByEmailStart:
					cmd.Operation = new AccountCreationByEmailStartOp(cmd);
					break;
				case UserOperations.AccountCreationByTokenComplete:
					cmd.Operation = new AccountCreationByTokenCompleteOp(cmd);
					break;
				case UserOperations.AccountCreationComplete:
					cmd.Operation = new AccountCreationCompleteOp(cmd);
					break;
				case UserOperations.MobilePhoneVerificationStateInfoGet:
					cmd.Operation = new MobilePhoneVerificationStateInfoGetOp(cmd);
					break;
				case UserOperations.EmailVerificationStateInfoGet:
					cmd.Operation = new EmailVerificationStateInfoGetOp(cmd);
					break;
				case UserOperations.ClientReservationDataGet:
					cmd.Operation = new ClientReservationDataGetOp(cmd);
					break;
				case UserOperations.UserGroupDefaultRequiredInfoGet:
					cmd.Operation = new UserGroupDefaultRequiredInfoGetOp(cmd);
					break;
				// This value is recognised but has no operation. Returning false here gives the
				// same result as an unlisted value, with cmd.Operation left unset.
				case UserOperations.UserAgreementCategories:
					return false;
				case UserOperations.UserAgreementGet:
					cmd.Operation = new UserAgreementGetOp(cmd);
					break;
				case UserOperations.UserAgreementStatesGet:
					cmd.Operation = new UserAgreementStatesGetOp(cmd);
					break;
				case UserOperations.UserAgreementSetState:
					cmd.Operation = new UserAgreementSetStateOp(cmd);
					break;
				case UserOperations.ChangeUserPassword:
					cmd.Operation = new ChangeUserPasswordOperation(cmd);
					break;
				case UserOperations.OnlinePaymentsConfigurationGet:
					cmd.Operation = new OnlinePaymentsConfigurationGetOp(cmd);
					break;
				case UserOperations.PaymentIntentCreate:
					cmd.Operation = new PaymentIntentCreateOp(cmd);
					break;
				case UserOperations.UserRecoveryMethodGet:
					cmd.Operation = new UserRecoveryMethodGetOp(cmd);
					break;
				case UserOperations.TokenIsValidGet:
					cmd.Operation = new TokenIsValidGetOp(cmd);
					break;
				case UserOperations.UserRecoveryByMobileStart:
					cmd.Operation = new UserRecoveryByMobileStartOp(cmd);
					break;
				case UserOperations.UserRecoveryByEmailStart:
					cmd.Operation = new UserRecoveryByEmailStartOp(cmd);
					break;
				case UserOperations.UserRecoveryPasswordComplete:
					cmd.Operation = new UserRecoveryPasswordCompleteOp(cmd);
					break;
				case UserOperations.GetDefaultUserGroupRequiredInfo:
					cmd.Operation = new GetDefaultUserGroupRequiredInfoOp(cmd);
					break;
				case UserOperations.GetCurrentUserGroupCompleteInfo:
					// The enum value says Complete while the class says Required, so renaming
					// either one means updating this mapping by hand.
					cmd.Operation = new GetCurrentUserGroupRequiredInfoOp(cmd);
					break;
				case UserOperations.MemberRegistrationByTokenComplete:
					cmd.Operation = new MemberRegistrationByTokenCompleteOp(cmd);
					break;
				case UserOperations.MemberRegistrationComplete:
					cmd.Operation = new MemberRegistrationCompleteOp(cmd);
					break;
				case UserOperations.UserAgreementAccept:
					cmd.Operation = new UserAgreementAcceptOp(cmd);
					break;
				case UserOperations.UserAgreementReject:
					cmd.Operation = new UserAgreementRejectOp(cmd);
					break;
				case UserOperations.UserProfileGet:
					cmd.Operation = new UserProfileGetOp(cmd);
					break;
				case UserOperations.UserProfileUpdate:
					cmd.Operation = new UserProfileUpdateOp(cmd);
					break;
				case UserOperations.UserPasswordUpdate:
					cmd.Operation = new UserPasswordUpdateOp(cmd);
					break;
				case UserOperations.UserBalanceModelGet:
					cmd.Operation = new UserBalanceModelGetOp(cmd);
					break;
				case UserOperations.UserAgreementPendings:
					cmd.Operation = new UserAgreementsPendingGetOp(cmd);
					break;
				case UserOperations.UserUsageSessionGet:
					cmd.Operation = new UserUsageSessionGetOp(cmd);
					break;
				case UserOperations.ClientReservationGet:
					cmd.Operation = new ClientReservationGetOp(cmd);
					break;
				case UserOperations.UserProductGroupsGet:
					cmd.Operation = new UserProductGroupsGetOp(cmd);
					break;
				case UserOperations.UserProductGroupGet:
					cmd.Operation = new UserProductGroupGetOp(cmd);
					break;
				case UserOperations.UserProductsGet:
					cmd.Operation = new UserProductsGetOp(cmd);
					break;
				case UserOperations.UserProductGet:
					cmd.Operation = new UserProductGetOp(cmd);
					break;
				// UserPaymentMethodGets, which maps to the plural UserPaymentMethodsGetOp, and
				// UserPaymentMethodGet, which maps to the single UserPaymentMethodGetOp, differ by
				// one letter in the enum. Keep the pair aligned when editing either case.
				case UserOperations.UserPaymentMethodGets:
					cmd.Operation = new UserPaymentMethodsGetOp(cmd);
					break;
				case UserOperations.UserPaymentMethodGet:
					cmd.Operation = new UserPaymentMethodGetOp(cmd);
					break;
				case UserOperations.UserPopularProductsGet:
					cmd.Operation = new UserPopularProductsGetOp(cmd);
					break;
				case UserOperations.UserOrdersGets:
					cmd.Operation = new UserOrdersGetOp(cmd);
					break;
				case UserOperations.UserProductAvailabilityCheck:
					cmd.Operation = new UserProductAvailabilityCheckOp(cmd);
					break;
				case UserOperations.UserOrderCreate:
					cmd.Operation = new UserOrderCreateOp(cmd);
					break;
				case UserOperations.UserHostGroupsGet:
					cmd.Operation = new UserHostGroupsGetOp(cmd);
					break;
				case UserOperations.UserHostGroupGet:
					cmd.Operation = new UserHostGroupGetOp(cmd);
					break;
				case UserOperations.NextHostReservationGet:
					cmd.Operation = new NextHostReservationGetOp(cmd);
					break;
				case UserOperations.ClientOptionsGet:
					cmd.Operation = new ClientOptionsGetOp(cmd);
					break;
				case UserOperations.AssistanceRequestTypesGet:
					cmd.Operation = new AssistanceRequestTypesGetOp(cmd);
					break;
				case UserOperations.AssistanceRequestTypeGet:
					cmd.Operation = new AssistanceRequestTypeGetOp(cmd);
					break;
				case UserOperations.AssistanceRequestCreate:
					cmd.Operation = new AssistanceRequestCreateOp(cmd);
					break;
				case UserOperations.AssistanceRequestAnyPendingGet:
					cmd.Operation = new AssistanceRequestAnyPendingGetOp(cmd);
					break;
				case UserOperations.AssistanceRequestPendingCancel:
					cmd.Operation = new AssistanceRequestPendingCancelOp(cmd);
					break;
				case UserOperations.UserUsageTimeLevelsGet:
					cmd.Operation = new UserUsageTimeLevelsGetOp(cmd);
					break;
				case UserOperations.UserCreditLimitGet:
					cmd.Operation = new UserCreditLimitGetOp(cmd);
					break;
				// Any UserOperations member without a case above lands here and the command is
				// declined. A new operation becomes reachable only once a case is added to this
				// switch.
				default:
					return false;
			}

			// Reached only through a break, and every case that breaks has just assigned
			// cmd.Operation, so a true result always means this call set the operation.
			return true;
		}
	}
}
