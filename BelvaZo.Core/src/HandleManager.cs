using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace BelvaZo.Core
{
    /// <summary>
    /// This machine's side of the remote file operations (CommandType.Remote, FileOperations at
    /// parameter 0) that the other end of a dispatcher sends: runs them on the local disk and
    /// keeps the files they open under int handles. Where shares are registered (the server), a
    /// path must lie in a share that grants the dispatcher the access; a machine without shares
    /// (a host) serves its disk to the server it is connected to.
    /// </summary>
    public static class HandleManager
    {
        /// <summary>
        /// Each handle keeps the dispatcher that opened it, so one connection cannot use another's
        /// handle.
        /// </summary>
        private static readonly ConcurrentDictionary<int, (Stream Stream, IMessageDispatcher Dispatcher)> handles =
            new ConcurrentDictionary<int, (Stream Stream, IMessageDispatcher Dispatcher)>();

        /// <summary>
        /// Handles start at 1 and only grow; Interlocked gives concurrent opens distinct numbers.
        /// Past int.MaxValue the counter wraps to negative values.
        /// </summary>
        private static int lastHandle;

        public static cyShareList SharesList { get; } = new cyShareList();

        /// <summary>
        /// Runs one request and gives the reply that the sender reads from its operation's Data.
        /// </summary>
        public static object[] Execute(IMessageDispatcher dispatcher, object[] parameters)
        {
            // Parameter 0 picks the operation; without it nothing can be dispatched.
            if (parameters is null || parameters.Length == 0)
                throw new ArgumentException("No file operation given.", nameof(parameters));

            switch (Arg<FileOperations>(parameters, 0))
            {
                case FileOperations.GetDrives:
                    return new object[] { cyDrive.GetDrives<cyRemoteDriveInfo>() };
                case FileOperations.GetDriveInfo:
                    return new object[] { new cyRemoteDriveInfo(Verify(dispatcher, parameters, 1, FileAccess.Read)) };
                case FileOperations.OpenFile:
                    {
                        // The requested access both opens the stream and is what the share must
                        // grant. Layout: 1 path, 2 mode, 3 access, 4 share, 5 buffer size, 6
                        // options.
                        var access = Arg<FileAccess>(parameters, 3);
                        var stream = cyFile.Open(Verify(dispatcher, parameters, 1, access), Arg<FileMode>(parameters, 2), access,
                            Arg<FileShare>(parameters, 4), Arg<FileOptions>(parameters, 6), Arg<int>(parameters, 5));
                        // The handle is stored only after the open succeeds, so a failed open
                        // leaves no entry.
                        var handle = Interlocked.Increment(ref lastHandle);
                        handles[handle] = (stream, dispatcher);
                        return new object[] { handle };
                    }
                case FileOperations.CloseFile:
                    // Called for its check alone: an unknown handle, or one owned by another
                    // dispatcher, throws before anything is removed.
                    GetStream(dispatcher, parameters);
                    if (handles.TryRemove(Arg<int>(parameters, 1), out var entry))
                        entry.Stream.Dispose();
                    return new object[0];
                case FileOperations.ReadFile:
                    {
                        var stream = GetStream(dispatcher, parameters);
                        // Reads are positioned: 2 is the offset and 3 the count, so no state
                        // carries over between requests.
                        stream.Position = Arg<long>(parameters, 2);
                        var buffer = new byte[Arg<int>(parameters, 3)];
                        // With false, end of file is not an error. Fewer bytes may come back and
                        // the buffer is trimmed to them; at or past the end it is empty.
                        var read = stream.ReadAtLeast(buffer, buffer.Length, false);
                        Array.Resize(ref buffer, read);
                        return new object[] { buffer };
                    }
                case FileOperations.WriteFile:
                    {
                        var stream = GetStream(dispatcher, parameters);
                        // Parameter 3 must already be a byte array; writing past the end extends
                        // the file.
                        stream.Position = Arg<long>(parameters, 2);
                        stream.Write((byte[])parameters[3]);
                        return new object[0];
                    }
                case FileOperations.SetFileLength:
                    GetStream(dispatcher, parameters).SetLength(Arg<long>(parameters, 2));
                    return new object[0];
                case FileOperations.GetFileLength:
                    return new object[] { GetStream(dispatcher, parameters).Length };
                case FileOperations.SetFileTime:
                    cyFile.SetFileTime(Verify(dispatcher, parameters, 1, FileAccess.Write), Arg<DateTime>(parameters, 2),
                        Arg<DateTime>(parameters, 3), Arg<DateTime>(parameters, 4));
                    return new object[0];
                case FileOperations.SetFileAttributes:
                    cyFile.SetFileAttributes(Verify(dispatcher, parameters, 1, FileAccess.Write), Arg<FileAttributes>(parameters, 2));
                    return new object[0];
                case FileOperations.DeleteFile:
                    cyFile.Delete(Verify(dispatcher, parameters, 1, FileAccess.Write));
                    return new object[0];
                case FileOperations.MoveFile:
                    // Both the source and the target path must be writable within the shares.
                    cyFile.MoveFile(Verify(dispatcher, parameters, 1, FileAccess.Write), Verify(dispatcher, parameters, 2, FileAccess.Write));
                    return new object[0];
                case FileOperations.Exists:
                    return new object[] { cyFile.Exists(Verify(dispatcher, parameters, 1, FileAccess.Read)) };
                case FileOperations.GetFileAttributesEx:
                    {
                        var path = Verify(dispatcher, parameters, 1, FileAccess.Read);
                        // A missing path is reported as FileNotFoundException, not as an empty
                        // reply.
                        if (!cyFile.TryGetAttributeData(path, out var data, true))
                            throw new FileNotFoundException("File not found.", path);
                        return new object[] { data };
                    }
                case FileOperations.CreateDirectory:
                    Directory.CreateDirectory(cyPath.PlatformNormalize(Verify(dispatcher, parameters, 1, FileAccess.Write)));
                    return new object[0];
                case FileOperations.RemoveDirectory:
                    // One attempt and no abort handle, so a file still held open fails the request
                    // at once.
                    cyDirectory.RemoveDirectory(Verify(dispatcher, parameters, 1, FileAccess.Write), Arg<bool>(parameters, 2), 1, null);
                    return new object[0];
                case FileOperations.GetDiffList:
                    {
                        // Only the structure's Destination is checked, for read; the comparison
                        // runs on this machine.
                        var structure = cyStructure.FromByteArray((byte[])parameters[1]);
                        Verify(dispatcher, structure.Destination, FileAccess.Read);
                        return new object[] { cyDirectory.ToByteArray(cyDirectory.GetDiffList(structure)) };
                    }
                default:
                    throw new NotSupportedException($"File operation {parameters[0]} is not served here.");
            }
        }

        private static string Verify(IMessageDispatcher dispatcher, object[] parameters, int index, FileAccess access)
        {
            return Verify(dispatcher, (string)parameters[index], access);
        }

        private static string Verify(IMessageDispatcher dispatcher, string path, FileAccess access)
        {
            // With no shares registered every path passes; once one exists, a path outside all
            // shares is refused.
            if (SharesList.Count > 0 && !SharesList.VerifyAccess(path, access, dispatcher))
                throw new UnauthorizedAccessException($"Access to {path} denied.");
            return path;
        }

        /// <summary>
        /// The stream of the handle at parameter 1; a handle belongs to the dispatcher that opened it.
        /// </summary>
        private static Stream GetStream(IMessageDispatcher dispatcher, object[] parameters)
        {
            // The owner is matched by reference, not by equality.
            if (!handles.TryGetValue(Arg<int>(parameters, 1), out var entry) || !ReferenceEquals(entry.Dispatcher, dispatcher))
                throw new ArgumentException("Invalid file handle.");
            return entry.Stream;
        }

        /// <summary>
        /// A parameter as T; enums and numbers are accepted in any integral form the transport
        /// gives them.
        /// </summary>
        private static T Arg<T>(object[] parameters, int index)
        {
            var value = parameters[index];
            // Enum.ToObject takes any boxed integral value, so an enum sent as int or long still
            // converts.
            if (typeof(T).IsEnum)
                return (T)Enum.ToObject(typeof(T), value);
            if (value is T result)
                return result;
            // The value must be IConvertible: a long 5 for an int parameter becomes 5, while an
            // out-of-range value throws OverflowException.
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
