namespace SharedLib.Dispatcher
{
    using System;
    using SharedLib.Commands;

    /// <summary>
    /// Base of every operation: reads the command parameters (index 0 is the operation code) and
    /// reports the operation state back on the command.
    /// </summary>
    public class IOperationBase : IOperation
    {
        public IOperationBase(IDispatcherCommand cmd)
        {
            Command = cmd ?? throw new ArgumentNullException(nameof(cmd));
        }

        public IDispatcherCommand Command { get; }

        public IMessageDispatcher Dispatcher => Command.Dispatcher;

        /// <summary>
        /// The default operation of a command nobody parsed: it fails as not supported.
        /// </summary>
        public virtual void Execute()
        {
            RaiseFailed(new NotSupportedException($"Operation not supported. {Command}"));
        }

        #region Parameters

        public bool HasParamsCount(int count) => Command.ParamsArray.Length >= count;

        /// <summary>
        /// Counts the parameters after the operation code.
        /// </summary>
        public bool HasOpParametersCount(int count) => Command.ParamsArray.Length - 1 >= count;

        public bool IsParameterAtEquals<T>(int index) =>
            index >= 0 && index < Command.ParamsArray.Length && Command.ParamsArray[index] is T;

        /// <summary>
        /// True when the index exists and holds null.
        /// </summary>
        public bool IsParameterAtEqualsNull(int index) =>
            index >= 0 && index < Command.ParamsArray.Length && Command.ParamsArray[index] == null;

        public bool TryGetParameterAt<T>(int index, out T value)
        {
            if (IsParameterAtEquals<T>(index))
            {
                value = (T)Command.ParamsArray[index];
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Null or a missing index gives default; a value of another type throws InvalidCastException.
        /// </summary>
        public T GetParameterAt<T>(int index)
        {
            var parameters = Command.ParamsArray;
            if (index < 0 || index >= parameters.Length || parameters[index] == null)
                return default;
            return (T)parameters[index];
        }

        /// <summary>
        /// Null or a missing index gives the default value passed.
        /// </summary>
        public T GetParameterAt<T>(int index, T defaultValue)
        {
            var parameters = Command.ParamsArray;
            if (index < 0 || index >= parameters.Length || parameters[index] == null)
                return defaultValue;
            return (T)parameters[index];
        }

        #endregion

        #region State

        public void RaiseStarted() => RaiseOperationStateChangeWithParam(OperationState.Started, null);

        public void RaiseCompleted(params object[] parameters) => RaiseOperationStateChangeWithParam(OperationState.Completed, parameters);

        public void RaiseCompletedWithParam(object param) => RaiseOperationStateChangeWithParam(OperationState.Completed, param);

        public void RaiseFailed(params object[] parameters) => RaiseOperationStateChangeWithParam(OperationState.Failed, parameters);

        /// <summary>
        /// Fails with an ArgumentException naming the invalid parameters (names or the rejected values).
        /// </summary>
        public void RaiseInvalidParams(params object[] parameters) =>
            RaiseOperationStateChangeWithParam(OperationState.InvalidParameters,
                new object[] { new ArgumentException("Invalid parameters.", string.Join(",", parameters ?? Array.Empty<object>())) });

        /// <summary>
        /// Throws UnauthorizedAccessException; the operation's catch reports it as failed.
        /// </summary>
        public void ThrowAccessDenied() => throw new UnauthorizedAccessException("Access denied.");

        /// <summary>
        /// Sets the command's operation state and moves the command to the matching command state.
        /// An object array is passed on as the state parameters, any other value as a single one.
        /// </summary>
        public virtual void RaiseOperationStateChangeWithParam(OperationState state, object param)
        {
            Command.OperationState = state;
            var parameters = param as object[] ?? (param == null ? Array.Empty<object>() : new object[] { param });
            Command.UpdateState(ToCommandState(state), parameters);
        }

        private static CommandStates ToCommandState(OperationState state) => state switch
        {
            OperationState.Started => CommandStates.Started,
            OperationState.Update => CommandStates.Update,
            OperationState.Completed => CommandStates.Completed,
            OperationState.Failed or OperationState.InvalidParameters or OperationState.AccessDenied => CommandStates.Failed,
            _ => CommandStates.None,
        };

        #endregion
    }
}
