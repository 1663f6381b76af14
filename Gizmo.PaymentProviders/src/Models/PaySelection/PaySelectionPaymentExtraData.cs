namespace Gizmo.PaymentProviders.Models.PaySelection;

public class PaySelectionPaymentExtraData
{
    /// <summary>
    /// Возвращаемый параметр, определяющий является ли вызов метода платежным методом
    /// </summary>
    public string Gizmo { get; set; } = "gizmo";

    /// <summary>
    /// Адрес для возврата клиента (не является сигналом о платеже), заполняется если хотите перенаправить пользователя на сайт после вида платежа.
    /// </summary>
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// Адрес куда будет перенаправлен клиент после успешного проведения оплаты
    /// </summary>
    public string? SuccessUrl { get; set; }

    /// <summary>
    /// Адрес куда перенаправлен клиент в случае ошибки проведения оплаты
    /// </summary>
    public string? DeclineUrl { get; set; }

    /// <summary>
    /// Адрес для возвращения результатов по операции
    /// </summary>
    public string? WebhookUrl { get; set; }
}
