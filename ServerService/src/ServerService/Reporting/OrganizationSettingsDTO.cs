namespace ServerService.Reporting
{
    /// <summary>
    /// Has no members, so it serializes as an empty object.
    /// </summary>
    public class OrganizationSettingsDTO
    {
    }
}
