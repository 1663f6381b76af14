using System;

namespace NetLib
{
    /// <summary>
    /// Describes the data passed with send and receive events.
    /// </summary>
    [Flags]
    public enum DataFlags
    {
        /// <summary>
        /// Message data.
        /// </summary>
        Default = 0,
        /// <summary>
        /// Part of a framed transfer.
        /// </summary>
        Chuncking = 1,
        /// <summary>
        /// The length header (control bytes) of a frame.
        /// </summary>
        ControlMessage = 2,
    }
}
