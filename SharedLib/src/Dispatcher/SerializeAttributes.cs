namespace SharedLib.Dispatcher
{
    using System;

    /// <summary>
    /// Marks an operation whose result is sent in protocol buffers format.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ProtoSerializeAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks an operation whose parameters and result are sent in MessagePack format.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class MessagePackSerializeAttribute : Attribute
    {
    }
}
