using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// One host entry, with its creation and modification times and a deleted flag.
    /// </summary>
    public class HostDTO
    {
        public string Init { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime CreatedTime { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime ModifiedTime { get; set; }
    }
}
