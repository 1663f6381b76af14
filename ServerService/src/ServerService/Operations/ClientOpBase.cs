/*
 * Base class for client operations that serialize their reply payload according to attributes on
 * the concrete class. A ProtoSerialize-marked operation runs a single payload object through the
 * proto serializer. A MessagePackSerialize-marked one packs the payload with MessagePack before
 * the base class raises the state change. It also reads byte-array parameters with MessagePack and
 * looks up services from the shared service provider.
 */
using System;
using System.Reflection;
using MessagePack;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using TransformLib;

namespace ServerService.Operations
{
    abstract class ClientOpBase : IOperationBase
    {
        protected ClientOpBase(IDispatcherCommand cmd) :
            base(cmd)
        {
        }

        public override void RaiseOperationStateChangeWithParam(OperationState state, object param)
        {
            // Object arrays and raw bytes pass through unchanged; only a single non-null object is
            // proto-serialized.
            if (param != null && !(param is object[]) && !(param is byte[]))
            {
                var protoSerializer = Attribute.GetCustomAttribute(GetType(), typeof(ProtoSerializeAttribute));

                if (protoSerializer != null)
                {
                    param = Transformation.ProtoSerialize(param);
                }
            }

            if (param != null && !(param is byte[]))
            {
                var messagePackSerializer = GetType().GetCustomAttribute<MessagePackSerializeAttribute>();

                if (messagePackSerializer != null)
                {
                    // A one-element array whose item is an exception is not packed.
                    var isException = (param is object[] arr && arr.Length == 1 && (arr[0] is Exception));

                    if (!isException)
                    {
                        param = MessagePackSerializer.Serialize(param);
                    }
                }
            }

            base.RaiseOperationStateChangeWithParam(state, param);
        }

        protected bool MessagePackTryReadObject<T>(int parameterIndex, out T obj)
        {
            obj = default(T);

            // Returns false, with obj left at default, when TryGetParameterAt finds no byte array
            // at that index; a malformed payload throws from the deserializer.
            if (TryGetParameterAt(parameterIndex, out byte[] binary))
            {
                obj = (T)MessagePackSerializer.Deserialize(typeof(T), binary);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Throws InvalidOperationException when no service of type T is registered.
        /// </summary>
        protected T GetRequiredService<T>() =>
            Service.Current.ServiceProvider.GetRequiredService<T>();
    }
}
