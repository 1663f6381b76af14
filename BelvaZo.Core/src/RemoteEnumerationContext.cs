/*
 * Runs the find-first/find-next protocol against a remote side instead of the local file API,
 * exchanging updates over one synchronous operation from the message dispatcher. Each find step
 * sends a request and blocks for the reply, whose payload is an object array holding the found
 * entry, or null, at index 1. Found entries become remote-aware info objects that carry the
 * dispatcher.
 */
using System;
using BelvaZo.Core;
using SharedLib;
using SharedLib.Dispatcher;
using SharedLib.Commands;
using Win32API.Headers.Winbase;
using Win32API.Headers.Winbase.Structures;

namespace BelvaZo.Core
{
    public class RemoteEnumerationContext : Win32FileSystemEnumerationContext
    {
        private ISyncOperation operation;

        public RemoteEnumerationContext(string fileName, IMessageDispatcher dispatcher) : base(fileName)
        {
            Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public IMessageDispatcher Dispatcher { get; protected set; }

        protected ISyncOperation Operation
        {
            get
            {
                // The operation is created and started lazily on first access, carrying the
                // enumerate request and the path, so a listing begun after a completed Close opens
                // a fresh one.
                if (operation is null)
                {
                    operation = Dispatcher.CreateSyncOperation(CommandType.Operation, new object[]
                    {
                         FileOperations.FileEnum,
                         FileName
                    });
                    operation.StartEx();
                }

                return operation;
            }
            set
            {
                operation = value;
            }
        }

        public override void Close()
        {
            if(IsOpen)
            {
                Operation.SendUpdate(ContextEnumerationTypes.End);
                Operation.WaitUpdateEx();
                // Only a one-element reply ends the session; otherwise the operation and the
                // handle are kept and the context stays as it was.
                if(((object[])Operation.Data).Length == 1)
                {
                    SearchHandle = IntPtr.Zero;
                    Operation.Release();
                    Operation = null;
                }
            }
        }

        public override bool FindFirst(out WIN32_FIND_DATA findData)
        {
            findData = default;
            Operation.SendUpdate(ContextEnumerationTypes.FindFirst);
            Operation.WaitUpdateEx();
            if(((object[])Operation.Data)[1] != null)
            {
                findData = (WIN32_FIND_DATA)((object[])Operation.Data)[1];
                // Records a nonzero SearchHandle, which a completed Close resets to zero.
                SearchHandle = new IntPtr(1);
                return true;
            }
            return false;
        }

        public override bool FindNext(out WIN32_FIND_DATA findData)
        {
            findData = default;
            Operation.SendUpdate(ContextEnumerationTypes.FindNext);
            Operation.WaitUpdateEx();
            if (((object[])Operation.Data)[1] != null)
            {
                findData = (WIN32_FIND_DATA)((object[])Operation.Data)[1];
                return true;
            }
            return false;
        }

        protected override IcyFileSystemInfo CreateFileSystemInfo(string fileName, WIN32_FIND_DATA data)
        {
            // Directory entries are told apart by the Directory bit of the returned attributes, as
            // in the local context.
            if ((data.dwFileAttributes & (uint)System.IO.FileAttributes.Directory) == (uint)System.IO.FileAttributes.Directory)
                return new cyRemoteDirectoryInfo(data.ToAttributeData(), fileName, Dispatcher);
            return new cyRemoteFileInfo(data.ToAttributeData(), fileName, Dispatcher);
           
        }
    }
}
