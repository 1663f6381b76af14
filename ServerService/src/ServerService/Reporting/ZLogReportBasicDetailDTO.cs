namespace ServerService.Reporting
{
    /// <summary>
    /// Declares no members, so an instance carries no data.
    /// </summary>
    public class ZLogReportBasicDetailDTO
    {
    }
}
