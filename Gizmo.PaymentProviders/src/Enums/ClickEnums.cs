namespace Gizmo.PaymentProviders.Enums;

public class ClickEnums
{
    /// <summary>
    /// Values are the numbers sent to Click in the "error" field; zero is success, errors are
    /// negative.
    /// </summary>
    public enum ClickResultCode
    {
        //Успешно.
        Success = 0,

        // Ошибка. Неверная цифровая подпись.
        SignatureError = -1,

        // Ошибка. Неверная сумма оплаты.
        InvalidPaymentAmount = -2,

        // Ошибка. Действие не найдено.
        ActionNotFound = -3,

        // Ошибка. Транзакция уже подтверждена.
        TransactionAlreadyConfirmed = -4,

        // Ошибка. Заказ или Пользователь не найден.
        UserOrOrderNotFound = -5,

        // Ошибка. Транзакция не найдена.
        TransactionNotFound = -6,

        // Ошибка. Не удалось обновить данные пользователя.
        UserDataUpdateError = -7,

        // Ошибка. Ошибка в запросе.
        RequestError = -8,

        // Ошибка. Транзакция отменена.
        TransactionAlreadyCancelled = -9
    }
}
