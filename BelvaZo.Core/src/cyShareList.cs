using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelvaZo.Security;
using SharedLib.Dispatcher;

namespace BelvaZo.Core
{
    /// <summary>
    /// Folders this machine shares with the other ends of its dispatchers, by id, each with the
    /// access list that limits it.
    /// </summary>
    public class cyShareList
    {
        /// <summary>
        /// Every member locks this dictionary.
        /// </summary>
        private readonly Dictionary<int, (string Path, cyAccessList Access)> shares = new Dictionary<int, (string Path, cyAccessList Access)>();
        private int lastId;

        /// <summary>
        /// Raised for every access check, granted or not.
        /// </summary>
        public event EventHandler<VerifyAccessEventArgs> OnVerifyAccess;

        public int Count
        {
            get
            {
                lock (shares)
                    return shares.Count;
            }
        }

        public int Add(string path, cyAccessList access)
        {
            if (access is null)
                throw new ArgumentNullException(nameof(access));
            lock (shares)
            {
                // Ids start at 1 and only grow, so a removed id is never handed out again.
                shares.Add(++lastId, (path, access));
                return lastId;
            }
        }

        public void Remove(int id)
        {
            lock (shares)
                shares.Remove(id);
        }

        public void Update(int id, string path)
        {
            // An unknown id throws KeyNotFoundException; the access list of the share is kept.
            lock (shares)
                shares[id] = (path, shares[id].Access);
        }

        public cyAccessList GetAccessList(int id)
        {
            lock (shares)
                return shares[id].Access;
        }

        public bool HasShareId(int id)
        {
            lock (shares)
                return shares.ContainsKey(id);
        }

        public void Clear()
        {
            lock (shares)
                shares.Clear();
        }

        /// <summary>
        /// True when the path lies in a share whose access list grants the dispatcher the access.
        /// </summary>
        public bool VerifyAccess(string path, FileAccess access, IMessageDispatcher dispatcher)
        {
            var fullPath = FullPath(path);
            bool allowed;
            lock (shares)
            {
                // Share paths are resolved on every check. One share that contains the path and
                // grants the access is enough, and a blank path is never allowed.
                allowed = fullPath != null && shares.Values.Any(share => IsBelow(fullPath, FullPath(share.Path)) && share.Access.IsAllowed(dispatcher, access));
            }
            // Raised outside the lock, so handlers can call back into the list.
            OnVerifyAccess?.Invoke(this, new VerifyAccessEventArgs(path, access, dispatcher, allowed));
            return allowed;
        }

        private static string FullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            // The trailing separator is trimmed so "C:\data\" and "C:\data" compare equal and
            // IsBelow can append exactly one.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(cyPath.PlatformNormalize(path)));
        }

        private static bool IsBelow(string path, string folder)
        {
            if (folder is null)
                return false;
            var comparison = OsHelper.IsUnderWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The appended separator keeps "C:\database" out of a share on "C:\data"; case is
            // ignored only on Windows.
            return string.Equals(path, folder, comparison) || path.StartsWith(folder + Path.DirectorySeparatorChar, comparison);
        }
    }
}
