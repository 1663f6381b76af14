namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// One filter condition in a user export; ValueFrom and ValueTo may be null.
    /// </summary>
    public class ExportFilterValueDTO
    {
        public int Id { get; set; }
        public string? ValueFrom { get; set; }
        public string? ValueTo { get; set; }
        public string Value { get; set; }
        public string Userid { get; set; }
        public int Flags { get; set; }
        public decimal Amount { get; set; }
    }
}
