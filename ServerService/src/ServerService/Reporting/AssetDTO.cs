namespace ServerService.Reporting
{
    /// <summary>
    /// Number is a string, so it may hold text other than digits.
    /// </summary>
    public class AssetDTO
    {
        public int AssetTypeId { get; set; }
        public int Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
    }
}
