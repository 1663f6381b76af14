namespace ServerService.Reporting
{
    public class AutocompleteListItemDTO
    {
        public string value { get; set; }
        public string label { get; set; }
    }
}
