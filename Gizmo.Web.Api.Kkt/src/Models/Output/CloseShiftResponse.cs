namespace Gizmo.Web.Api.Kkt.Models.Output;

/// <summary>
/// Shift close reply. The numbers are zero and QrCode is empty unless they are set.
/// </summary>
public sealed class CloseShiftResponse : Common.IKkmResponse
{
    /// <inheritdoc />
    public Common.ResponseResult Result { get; set; }

    /// <summary>
    /// Порядковый номер документа.
    /// </summary>
    public int CheckNumber { get; set; }

    /// <summary>
    /// Номер смены ККМ.
    /// </summary>
    public int SessionNumber { get; set; }

    /// <summary>
    /// Строка с данными QR-кода на контрольной ленте.
    /// </summary>
    public string QrCode { get; set; } = string.Empty;
}
