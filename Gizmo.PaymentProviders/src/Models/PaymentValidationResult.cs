namespace Gizmo.PaymentProviders.Models;

/// <param name="State">State of the payment validation</param>
/// <param name="Amount">Sum of payment (if available)</param>
/// <param name="Message">Optional message detailing the result of a payment</param>
public record PaymentValidationResult(PaymentValidationResultState State, decimal? Amount = null, string? Message = null);
