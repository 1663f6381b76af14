using System.Collections.Generic;

namespace BelvaZo.Core
{
    /// <summary>
    /// Differences found between a structure and its destination: entry id to what differs, and
    /// the destination entries the source lacks.
    /// </summary>
    public class cyDiffList<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public List<IcyFileSystemInfo> Extras { get; } = new List<IcyFileSystemInfo>();

        /// <summary>
        /// True when no entry differs; extras are not counted.
        /// </summary>
        public bool IsEmpty => Count == 0;
    }
}
