namespace SharedLib.Operations
{
    using System;

    using SharedLib.Commands;
    using SharedLib.Dispatcher;

    /// <summary>
    /// Expands the environment variables of the string at index 1 and completes with the result.
    /// </summary>
    public class EnvironmentExpandOperation : IOperationBase
    {
        public EnvironmentExpandOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (!TryGetParameterAt(1, out string value))
                {
                    RaiseInvalidParams("value");
                    return;
                }

                RaiseStarted();
                RaiseCompleted(Environment.ExpandEnvironmentVariables(value));
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
