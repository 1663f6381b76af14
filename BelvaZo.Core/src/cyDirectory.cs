using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using CoreLib.Threading;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace BelvaZo.Core
{
    public static class cyDirectory
    {
        /// <summary>
        /// In milliseconds, the pause between two attempts of RemoveDirectory.
        /// </summary>
        private const int RETRY_WAIT = 1000;

        /// <summary>
        /// Compares a structure with its Destination on this machine: the ids of the entries that
        /// differ at the structure's InfoLevel and, with DeleteExtra, the destination entries the
        /// structure lacks (a lacking folder is named once, not its contents).
        /// </summary>
        public static cyDiffList<int, FileInfoLevel> GetDiffList(cyStructure structure)
        {
            if (structure is null)
                throw new ArgumentNullException(nameof(structure));

            var list = new cyDiffList<int, FileInfoLevel>();
            // Normalized once so every item path is joined to it the same way.
            var destination = cyPath.PlatformNormalize(structure.Destination);
            // Follows the platform's name rules: on Windows A.txt and a.txt are the same entry.
            var sourcePaths = new HashSet<string>(OsHelper.IsUnderWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

            foreach (var item in structure.Items)
            {
                // Normalized so the lookups in IsInSource, built from GetRelativePath, find the
                // same form.
                var relativePath = cyPath.PlatformNormalize(item.RelativePath);
                sourcePaths.Add(relativePath);
                var path = Path.Combine(destination, relativePath);
                IcyFileSystemInfo target = item.IsDirectory ? new cyDirectoryInfo(path, true) : new cyFileInfo(path, true);
                var level = cyFile.Compare(item, target, structure.InfoLevel);
                // 0 means nothing differs at this level; Add throws if two items share an Id.
                if (level != 0)
                    list.Add(item.Id, level);
            }

            // A missing destination has no extras.
            if (structure.InfoLevel.HasFlag(FileInfoLevel.DeleteExtra) && Directory.Exists(destination))
            {
                // Relative to destination: /dst/a/b.txt under /dst gives a/b.txt.
                bool IsInSource(ref FileSystemEntry entry) => sourcePaths.Contains(Path.GetRelativePath(destination, entry.ToFullPath()));
                // Hidden and system entries count as extras too, because nothing is skipped; the
                // predicates below decide how far the walk descends.
                var enumerator = new DelegateFileSystemEnumeratorEnumerator<IcyFileSystemInfo>(destination,
                    (ref FileSystemEntry entry) => entry.IsDirectory ? new cyDirectoryInfo(ref entry) : new cyFileInfo(ref entry),
                    new EnumerationOptions { AttributesToSkip = FileAttributes.None, RecurseSubdirectories = true })
                {
                    // Include and recurse are opposites: folders the source knows are searched,
                    // unknown ones are reported without being entered.
                    ShouldIncludePredicate = (ref FileSystemEntry entry) => !IsInSource(ref entry),
                    ShouldRecursePredicate = IsInSource,
                };
                using (enumerator)
                {
                    while (enumerator.MoveNext())
                        list.Extras.Add(enumerator.Current);
                }
            }

            return list;
        }

        /// <summary>
        /// Has the far end compare the structure (see cyStructure.ToByteArray) with its Destination.
        /// </summary>
        public static cyDiffList<int, FileInfoLevel> GetDiffList(byte[] structure, IMessageDispatcher dispatcher)
        {
            dispatcher.ThrowIfInvalidDispatcher();
            // Item 0 of the reply is the byte form that ToByteArray wrote on the far end.
            var data = (byte[])Run(dispatcher, FileOperations.GetDiffList, structure)[0];

            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var list = new cyDiffList<int, FileInfoLevel>();
                // Layout: a count, then Int32 id and level pairs; then an extras count and the
                // entries as cyFileSystemInfo.Write wrote them. Must match ToByteArray.
                for (int count = reader.ReadInt32(); count > 0; count--)
                    list.Add(reader.ReadInt32(), (FileInfoLevel)reader.ReadInt32());
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    // Extras become remote infos on this dispatcher, so they refer to the far
                    // end's entries.
                    list.Extras.Add(cyFileSystemInfo.Read(reader, (isDirectory, fullName) => isDirectory
                        ? new cyRemoteDirectoryInfo(fullName, dispatcher, false)
                        : new cyRemoteFileInfo(fullName, dispatcher, false)));
                }
                return list;
            }
        }

        /// <summary>
        /// The byte form of a diff list that GetDiffList with a dispatcher reads.
        /// </summary>
        public static byte[] ToByteArray(cyDiffList<int, FileInfoLevel> list)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(list.Count);
                foreach (var item in list)
                {
                    writer.Write(item.Key);
                    writer.Write((int)item.Value);
                }
                writer.Write(list.Extras.Count);
                // Every extra must be a cyFileSystemInfo; any other IcyFileSystemInfo throws
                // InvalidCastException here.
                foreach (cyFileSystemInfo item in list.Extras)
                    item.Write(writer);
                // Flushed before ToArray so no buffered bytes are left out.
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static void CreateDirectory(string path, IMessageDispatcher dispatcher)
        {
            // Runs remotely as CommandType.Remote, where the far end checks the path for write
            // access.
            Run(dispatcher, FileOperations.CreateDirectory, path);
        }

        public static void RemoveDirectory(string path, bool recursive, IMessageDispatcher dispatcher)
        {
            Run(dispatcher, FileOperations.RemoveDirectory, path, recursive);
        }

        /// <summary>
        /// Removes a folder, read-only files included, trying up to retryCount times (at least
        /// once) while files are still held open; an abort ends the waiting.
        /// </summary>
        public static void RemoveDirectory(string path, bool recursive, int retryCount, IAbortHandle abortHandle)
        {
            // Normalized once, before the loop, so every attempt uses the same path.
            path = cyPath.PlatformNormalize(path);
            // Counted from 1: with retryCount 3, errors in attempts 1 and 2 wait and retry and the
            // third is thrown; with 0 or 1 the first error is thrown.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (recursive)
                    {
                        // Read-only flags are cleared first because Directory.Delete can refuse
                        // read-only files.
                        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        {
                            var attributes = File.GetAttributes(file);
                            if (attributes.HasFlag(FileAttributes.ReadOnly))
                                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                        }
                    }
                    Directory.Delete(path, recursive);
                    return;
                }
                catch (IOException) when (attempt < retryCount && !Wait(abortHandle))
                {
                }
                catch (UnauthorizedAccessException) when (attempt < retryCount && !Wait(abortHandle))
                {
                }
            }
        }

        /// <summary>
        /// Waits before the next attempt; true when aborted.
        /// </summary>
        private static bool Wait(IAbortHandle abortHandle)
        {
            // Without a handle the pause cannot be cut short.
            if (abortHandle == null)
            {
                Thread.Sleep(RETRY_WAIT);
                return false;
            }
            return AbortHandle.AbortWait(RETRY_WAIT, 100, abortHandle);
        }

        internal static object[] Run(IMessageDispatcher dispatcher, params object[] parameters)
        {
            ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, parameters);
            op.StartEx();
            // Blocks until the far end completes; Data is then the object[] reply of
            // HandleManager.Execute.
            op.WaitCompleteEx();
            return (object[])op.Data;
        }
    }
}
