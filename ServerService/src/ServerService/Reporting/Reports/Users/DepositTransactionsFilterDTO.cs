namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Declares no members, so it holds no filter values.
    /// </summary>
    public class DepositTransactionsFilterDTO
    {
    }
}
