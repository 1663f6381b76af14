namespace ServerService.Reporting
{
    public class GroupSalesDTO
    {
    }
}
