/*
 * A drive snapshot that also carries a message dispatcher, so its root directory is a remote
 * directory object that works through that dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using SharedLib.Dispatcher;

namespace BelvaZo.Core
{
	[Serializable()]
	public class cyRemoteDriveInfo : cyDriveInfo, IcyRemoteDriveInfo
	{
		public cyRemoteDriveInfo(string path) : base(path)
		{
		}

		public cyRemoteDriveInfo(DriveInfo driveInfo) : base(driveInfo)
		{
		}

		/// <summary>
		/// Not serialized, so after deserialization it stays null until cyDrive's remote methods
		/// assign it.
		/// </summary>
		[NonSerialized()]
		private IMessageDispatcher dispatcher;

		public IMessageDispatcher Dispatcher
		{
			get
			{
				return dispatcher;
			}
			internal set
			{
				dispatcher = value;
			}
		}

		[DebuggerHidden]
		public override IcyDirectoryInfo RootDirectory
		{
			[DebuggerHidden]
			get
			{
				return new cyRemoteDirectoryInfo(Name, Dispatcher, true);
			}
		}
	}
}
