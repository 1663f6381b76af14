namespace ServerService.Reporting
{
    /// <summary>
    /// Carries only a message string, with no code or detail.
    /// </summary>
    public class ErrorDTO
    {
        public string ErrorMessage { get; set; }
    }
}
