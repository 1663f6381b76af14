/*
 * Adds an AssemblyVersion property to each event it enriches, unless one is already present. It
 * uses the executing assembly's version, captured once at type initialization.
 */
using System.Reflection;
using Serilog.Core;
using Serilog.Events;

namespace Gizmo.Server.Logging;

public class AssemblyVersionEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("AssemblyVersion", ASSEMBLY_VERSION));
    }

    private static readonly Version ASSEMBLY_VERSION = Assembly.GetExecutingAssembly().GetName().Version!;
}
