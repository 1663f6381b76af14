using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// A host group and its hosts. Hosts starts null.
    /// </summary>
    public class HostGroupDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<HostDTO> Hosts { get; set; }
    }
}
