/*
 * Recognizes environment commands whose first parameter is EnvironmentOprations.Expand and
 * attaches an EnvironmentExpandOperation to the command. It returns false for other command types,
 * empty parameters or other first parameters.
 */
namespace SharedLib.Operations
{
    using System;

    using SharedLib.Commands;
    using SharedLib.Dispatcher;

    public class EnvironmentCommandParser : CommandParserBase
    {
        public override bool TryParse(IDispatcherCommand cmd)
		{
            if (cmd == null)
            {
                throw new ArgumentNullException("cmd");
            }

            if (cmd.Type != CommandType.OperationEnvironment) return false;

			if (cmd.ParamsArray.Length < 1) return false;

			object param = cmd.ParamsArray[0];
            if (param is EnvironmentOprations eop)
            {
				if (eop == EnvironmentOprations.Expand)
				{
					// Replaces the command's operation, so later reads of Operation return the
					// expand operation.
					cmd.Operation = new EnvironmentExpandOperation(cmd);
					return true;
				}
            }

			return false;
		}
    }
}
