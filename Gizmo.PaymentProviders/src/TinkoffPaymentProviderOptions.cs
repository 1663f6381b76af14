/*
 * Holds the init-only Tinkoff gateway settings: a terminal ID and API password, each tagged with a
 * store option key and display text, plus an optional API address.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders
{
  [OptionsConfigurationSection("Tinkoff")]
  [StoreOptionsGroup("PAYMENT_PROVIDER_TINKOFF")]
  public class TinkoffPaymentProviderOptions : IStoreOptions
  {
    /// <summary>
    /// StringLength allows 1 to 255 characters, so the empty default fails validation until a
    /// terminal ID is supplied.
    /// </summary>
    [Name("Terminal ID", "TINKOFF_OPTION_NAME_TERMINAL_ID")]
    [ExtendedDescription("Specifies terminal ID", "TINKOFF_OPTION_DESCRIPTION_TERMINAL_ID")]
    [StoreOptionKey("TERMINAL_ID")]
    [StringLength(maximumLength: 255, MinimumLength = 1)]
    public string TerminalId { get; init; } = String.Empty;

    /// <summary>
    /// Follows the same 1 to 255 character rule as TerminalId, so the empty default is invalid when
    /// validated.
    /// </summary>
    [Name("Password", "TINKOFF_OPTION_NAME_PASSWORD")]
    [ExtendedDescription("Specifies API password", "TINKOFF_OPTION_DESCRIPTION_PASSWORD")]
    [StoreOptionKey("PASSWORD")]
    [StringLength(maximumLength: 255, MinimumLength = 1)]
    public string Password { get; init; } = String.Empty;

    /// <summary>
    /// Gateway API address, read from configuration only; null means the gateway's public address.
    /// </summary>
    public string? ApiUrl { get; init; }
  }
}
