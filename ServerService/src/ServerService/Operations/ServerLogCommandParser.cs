using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.ComponentModel.Composition;

namespace ServerService.Operations
{
	/// <summary>
	/// Main logger command.
	/// </summary>
	[Export(typeof(ICommandParser))]
	public class ServerLogCommandParser : CommandParserBase
	{
		/// <summary>
		/// Inherited.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		/// <returns>True if the operation is successful, otherwise false.</returns>
		public override bool TryParse(IDispatcherCommand cmd)
		{
			// Commands of any other type are left for the other exported parsers, so returning
			// false here lets another parser claim them.
			if (cmd.Type != CommandType.LogManagement)
			{
				return false;
			}

			object[] args = (object[])cmd.Params;
			// Index 0 holds the log action and index 1 onwards its data. Fewer than two entries
			// means nothing to log, so the command is rejected.
			if (args.Length < 2)
			{
				return false;
			}

			switch ((LogManagement)args[0])
			{
				// Only Add is routed. Any other action leaves Operation unset.
				default:
					return false;
				case LogManagement.Add:
					cmd.Operation = new AddLogMessageOperation(cmd);
					return true;
			}
		}
	}
}
