/*
 * States numbered from zero in declaration order, so Sucess, spelled as declared, is zero and the
 * default value.
 */
namespace Gizmo.Server.Models;

public enum ReceiptGenerateState
{
    Sucess,
    NotRequired,
    InternalError,
    NoSignature,
    MultipleTaxSystems,
    DepositsMixedWithOtherPayments,
    DepositsNotMatchServices
}
