namespace ServerService
{
    /// <summary>
    /// Ids of the user export fields (GetUserExportAvailableFields) that the export reads by id.
    /// </summary>
    public enum ExportAllFields
    {
        Balance = 20,
        TimeBalance = 21,
        NegPositiveBalance = 25,
    }
}
