using System;

namespace NetLib
{
    /// <summary>
    /// Progress state for one message transfer, updated as its chunks move.
    /// </summary>
    public class SendReceiveInfoToken
    {
        /// <summary>
        /// Gets or sets the total transfered.
        /// </summary>
        /// <value>
        /// The total transfered.
        /// </value>
        public int TotalTransfered { get; set; }

        /// <summary>
        /// Gets or sets the total size of the message.
        /// </summary>
        /// <value>
        /// The total size of the message.
        /// </value>
        public int TotalMessageSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is size received.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is size received; otherwise, <c>false</c>.
        /// </value>
        public bool IsSizeReceived { get; set; }

        /// <summary>
        /// Gets the date left.
        /// </summary>
        /// <value>
        /// The date left.
        /// </value>
        public int DateLeft { get => TotalMessageSize - TotalTransfered; }

        /// <summary>
        /// Gets or sets the buffer.
        /// </summary>
        /// <value>
        /// The buffer.
        /// </value>
        public byte[] Buffer { get; set; }

    }
}
