/*
 * Has no members, so System.Text.Json writes it as an empty object.
 */
namespace Gizmo.PaymentProviders.Models.PaySelection;

public class PaySelectionRecurringData
{
}
