namespace ServerService.Reporting
{
    public class ReportsUtils
    {
        /// <summary>
        /// GetCulture is a settable string property, not a method.
        /// </summary>
        public string GetCulture { get; set; }
    }
}
