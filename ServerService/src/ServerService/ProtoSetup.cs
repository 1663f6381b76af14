using ProtoBuf;
using ProtoBuf.Meta;
using System;
using System.Linq;

namespace ServerService
{
    /// <summary>
    /// Prepares the protocol-buffers model for the server's contract types once, at database start.
    /// </summary>
    internal static class ProtoSetup
    {
        public static void InitTypes()
        {
            foreach (Type type in typeof(ProtoSetup).Assembly.GetTypes().Where(type => type.IsDefined(typeof(ProtoContractAttribute), false)))
            {
                RuntimeTypeModel.Default.Add(type, true);
            }
        }
    }
}
