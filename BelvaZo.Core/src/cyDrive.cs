/*
 * Lists and describes drives in two ways. Locally, it wraps each System.IO.DriveInfo in a chosen
 * wrapper type. Remotely, it sends a file-operation command through a message dispatcher and
 * blocks until that command completes. A remote result arrives as the first element of the
 * operation's object-array data. Each returned drive then gets the dispatcher attached, so later
 * calls on it go back through the same channel.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace BelvaZo.Core
{
	public static class cyDrive
	{
		/// <summary>
		/// T needs a public constructor that takes a DriveInfo, because the generic constraint
		/// cannot require that; without one, Activator.CreateInstance fails at runtime.
		/// </summary>
		public static List<IcyDriveInfo> GetDrives<T>() where T : IcyDriveInfo
		{
			return DriveInfo.GetDrives().Select(driveInfo => (IcyDriveInfo)Activator.CreateInstance(typeof(T), driveInfo)).ToList();
		}

		public static List<IcyDriveInfo> GetDrives() => GetDrives<cyDriveInfo>();

		public static List<IcyDriveInfo> GetDrives(IMessageDispatcher dispatcher)
		{
			dispatcher.ThrowIfInvalidDispatcher();
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.GetDrives);
			op.StartEx();
			op.WaitCompleteEx();
			var list = (List<IcyDriveInfo>)((object[])op.Data)[0];

			// Every element is cast to cyRemoteDriveInfo, so a list that holds any other
			// IcyDriveInfo type throws InvalidCastException here.
			foreach (cyRemoteDriveInfo item in list)
			{
				item.Dispatcher = dispatcher;
			}
			return list;
		}

		public static IcyDriveInfo GetDriveInfo(string path, IMessageDispatcher dispatcher)
		{
			dispatcher.ThrowIfInvalidDispatcher();
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.GetDriveInfo, path);
			op.StartEx();
			op.WaitCompleteEx();
			var driveInfo = (cyRemoteDriveInfo)((object[])op.Data)[0];
			driveInfo.Dispatcher = dispatcher;
			return driveInfo;
		}

		public static Task<IcyDriveInfo> GetDriveInfoAsync(string path, IMessageDispatcher dispatcher, CancellationToken token)
		{
			Task<IcyDriveInfo> value = Task.Run(() =>
			{
				dispatcher.ThrowIfInvalidDispatcher();
				ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.GetDriveInfo, path);
				// Passing the token to Wait lets cancellation end the blocking waits with
				// OperationCanceledException, and not only stop Task.Run from starting.
				op.StartAsync(token).Wait(token);
				op.WaitCompleteAsync(token).Wait(token);
				var driveInfo = (cyRemoteDriveInfo)((object[])op.Data)[0];
				driveInfo.Dispatcher = dispatcher;
				return (IcyDriveInfo)driveInfo;
			}, token);
			return value;
		}
	}
}
