namespace ServerService.Reporting
{
    /// <summary>
    /// A single name and decimal value pair.
    /// </summary>
    public class NamedDecimalContainerDTO
    {
        public string Name { get; set; }
        public decimal Value { get; set; }
    }
}
