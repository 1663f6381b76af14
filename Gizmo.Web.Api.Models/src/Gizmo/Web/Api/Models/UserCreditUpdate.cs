namespace Gizmo.Web.Api.Models;

public class UserCreditUpdate
{
    /// <summary>
    /// Members use implicit values 0, 1 and 2; reordering them renumbers them.
    /// </summary>
    public enum TX_TYPE
    {
        CREDIT,
        DEBIT,
        SET,
    }

    public int UserId { get; set; }

    public TX_TYPE TX { get; set; }

    public decimal Amount { get; set; }
}
