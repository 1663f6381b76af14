using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// RentType is free text, not an enum, so nothing checks its values.
    /// </summary>
    public class RentProductDTO
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public DateTime ProductTime { get; set; }
        public DateTime RentTime { get; set; }
        public string RentType { get; set; }
        public string UserName { get; set; }
    }
}
