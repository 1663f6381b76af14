namespace ServerService.Reporting
{
    public class OrderDTO
    {
    }
}
