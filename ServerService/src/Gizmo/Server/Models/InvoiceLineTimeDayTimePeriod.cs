namespace Gizmo.Server.Models;

/// <summary>
/// Описывает период использования для часа
/// </summary>
internal class InvoiceLineTimeDayTimePeriod
{
    /// <summary>
    /// Bounds are stored as given; callers must keep the start before the end.
    /// </summary>
    public InvoiceLineTimeDayTimePeriod(int startSecond, int endSecond)
    {
        StartSecond = startSecond;
        EndSecond = endSecond;
    }

    /// <summary>
    /// Стартовая позиция в секундах
    /// </summary>
    public int StartSecond { get; }

    /// <summary>
    /// Конечная позиция в секундах
    /// </summary>
    public int EndSecond { get; }
}
