/*
 * Abstract operation base that exposes the process-wide Service.Current instance as a Service
 * property.
 */
using Serilog;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

public abstract class ServiceOpBase : IOperationBase
{

    public ServiceOpBase(IDispatcherCommand cmd) : base(cmd)
    {
    }

    /// <summary>
    /// Fully qualified because inside this class the name Service means this property.
    /// </summary>
    public Service Service => ServerService.Service.Current;
}
