namespace Gizmo.PaymentProviders;

/// <summary>
/// Outcome of creating a payment: a link, QR images, or a status with messages.
/// </summary>
public sealed class PaymentProviderRequestCreateResult
{
    public string? PaymentUrl
    {
        get;
        init;
    }

    public string? QrImage
    {
        get;
        init;
    }

    public string? NativeQRImage
    {
        get;
        init;
    }

    public PaymentProviderRequestCreateStatusCode StatusCode
    {
        get;
        init;
    }


    /// <summary>
    /// Raw gateway code, kept apart from the portable StatusCode.
    /// </summary>
    public string? ProviderStatusCode
    { 
        get;
        init;
    }

    /// <summary>
    /// Локализованные сообщения об ошибках, можно возвращать любые сообщения, удобные для пользователя
    /// </summary>
    public string? StatusMessage
    {
        get;
        init;
    }

    /// <summary>
    /// Коды и описания ошибок, возвращаемые провайдером
    /// </summary>
    public string? ProviderStatusMessage
    {
        get;
        init;
    }
}
