using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// One export row of string cells. Columns starts null.
    /// </summary>
    public class ExportRowDTO
    {
        public List<string> Columns { get; set; }
    }
}
