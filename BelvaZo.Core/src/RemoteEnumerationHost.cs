using System.IO;
using System.IO.Enumeration;
using SharedLib;

namespace BelvaZo.Core
{
    /// <summary>
    /// This machine's side of a RemoteEnumerationContext (FileOperations.FileEnum with the search
    /// path): lists the folder one entry per update.
    /// </summary>
    public class RemoteEnumerationHost : IDisposable
    {
        private readonly string directory;
        private readonly string pattern;
        private Win32FindDataFileSystemEnumerator enumerator;

        public RemoteEnumerationHost(string fileName)
        {
            fileName = cyPath.PlatformNormalize(fileName);
            directory = Path.GetDirectoryName(fileName);
            pattern = Path.GetFileName(fileName);
        }

        /// <summary>
        /// The reply to one update: the step and the found entry (null at the end); End closes
        /// the listing and is answered with the step alone.
        /// </summary>
        public object[] Update(ContextEnumerationTypes type)
        {
            switch (type)
            {
                case ContextEnumerationTypes.FindFirst:
                    enumerator?.Dispose();
                    enumerator = new Win32FindDataFileSystemEnumerator(directory);
                    return new object[] { type, Next() };
                case ContextEnumerationTypes.FindNext:
                    return new object[] { type, enumerator == null ? null : Next() };
                default:
                    Dispose();
                    return new object[] { type };
            }
        }

        private object Next()
        {
            while (enumerator.MoveNext())
            {
                var data = enumerator.Current;
                if (string.IsNullOrEmpty(pattern) || FileSystemName.MatchesSimpleExpression(pattern, data.cFileName, OsHelper.IsUnderWindows))
                    return data;
            }
            return null;
        }

        public void Dispose()
        {
            enumerator?.Dispose();
            enumerator = null;
        }
    }
}
