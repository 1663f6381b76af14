/*
 * Base for manager operations whose parameters and results travel as MessagePack bytes.
 * TryReadObject deserializes an incoming byte-array parameter into the requested type. The
 * state-change override serializes an outgoing non-null payload that is not already a byte array,
 * so derived operations can hand over plain objects.
 */
using MessagePack;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    internal class MessagePackOpBase : ManagerOpBase
    {
        public MessagePackOpBase(IDispatcherCommand command) : base(command)
        {
        }

        protected bool TryReadObject<T>(int parameterIndex, out T obj)
        {
            // The out value is assigned first, so callers get default(T) whenever false is
            // returned.
            obj = default(T)!;

            if (TryGetParameterAt(parameterIndex, out byte[]? _obj))
            {
                obj = (T)MessagePackSerializer.Deserialize(typeof(T), _obj, null)!;

                return true;
            }
            return false;
        }

        public override void RaiseOperationStateChangeWithParam(OperationState state, object param)
        {
            // A null payload and a byte array both pass through unchanged, so already encoded data
            // is not serialized twice.
            if (param != null && param is not byte[])
                param = MessagePackSerializer.Serialize(param)!;

            base.RaiseOperationStateChangeWithParam(state, param);
        }
    }
}
