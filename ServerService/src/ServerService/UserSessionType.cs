/*
 * Four session kinds, numbered by order from 0 for Time to 3 for None.
 */
namespace ServerService
{
    public enum UserSessionType
    {
        Time,
        TimeOvertime,
        Dayly,
        None
    }
}
