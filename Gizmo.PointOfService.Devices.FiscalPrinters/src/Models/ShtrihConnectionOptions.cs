using Gizmo.PointOfService.Enums.ShtrihFiscalPrinter;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// Connection settings of the Shtrih register.
    /// </summary>
    public class ShtrihConnectionOptions
    {
        public int ProtocolType { get; set; }

        /// <summary>
        /// Administrator password used to connect.
        /// </summary>
        public int Password { get; set; } = 30;

        public ShtrihConnectionType ConnectionType { get; set; }

        public int ComNumber { get; set; } = 1;

        public int BaudRate { get; set; } = 115200;

        public string ComputerName { get; set; }

        public int TCPPort { get; set; } = 7778;
    }
}
