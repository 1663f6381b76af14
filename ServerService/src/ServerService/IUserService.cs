/*
 * Memberless interface that Service implements and exports through MEF.
 */
namespace ServerService
{
    public interface IUserService
    {
    }
}
