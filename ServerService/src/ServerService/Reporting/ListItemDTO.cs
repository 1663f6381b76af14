namespace ServerService.Reporting
{
    /// <summary>
    /// A list entry with a numeric Id and a separate text Value.
    /// </summary>
    public class ListItemDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
