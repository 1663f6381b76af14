namespace ServerService.Reporting
{
    /// <summary>
    /// Property names are lower-case. value may hold any type, boxed as object.
    /// </summary>
    public class AutocompleteListItemDTO
    {
        public object value { get; set; }
        public string label { get; set; }
    }
}
