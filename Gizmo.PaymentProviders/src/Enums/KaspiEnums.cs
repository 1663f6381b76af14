namespace Gizmo.PaymentProviders.Enums;

public class KaspiEnums
{
    /// <summary>
    /// Codes returned to Kaspi on check and pay; zero is success, other values are positive.
    /// </summary>
    public enum KaspiToGizmoResultCode
    {
        // Проверка выполнена успешно
        Success = 0,

        // Проверяемая транзакция не найдена
        NotFound = 1,

        // Проверяемая транзакция отклонена поставщиком и была отменена
        Declined = 2,

        // Проверяемая транзакция уже проведена и подтверждена системой
        Paid = 3,

        // Проверяемая транзакция находиться на стадии обработки
        Processing = 4,

        // Техническая ошибка
        Error = 5
    }


    /// <summary>
    /// Result codes in the other direction; only 0 and -1 exist.
    /// </summary>
    public enum GizmoToKaspiResultCode
    {
        //Успешно.
        Success = 0,

        //Техническая ошибка
        Error = -1,
    }
}
