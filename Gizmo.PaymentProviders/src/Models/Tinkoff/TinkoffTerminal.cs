/*
 * Immutable holder for the terminal ID and password that the request signing and API code read;
 * either may be null.
 */
namespace Gizmo.PaymentProviders.Models.Tinkoff;

public sealed class TinkoffTerminal
{
    private readonly string? _terminalId;
    private readonly string? _password;

    public TinkoffTerminal(string? terminalId, string? password)
    {
        _terminalId = terminalId;
        _password = password;
    }

    public string? TerminalId => _terminalId;
    public string? Password => _password;
}
