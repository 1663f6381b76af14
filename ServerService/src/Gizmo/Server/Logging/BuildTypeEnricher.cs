using Serilog.Core;
using Serilog.Events;

namespace Gizmo.Server.Logging;

public class BuildTypeEnricher : ILogEventEnricher
{
    private static readonly bool IS_DEBUG_BUILD =
#if DEBUG
            true;
#else
            false;
#endif

    private readonly string BUILD_TYPE_STRING = IS_DEBUG_BUILD ? DEBUG_STRING : RELEASE_STRING;

    private const string DEBUG_STRING = "DEBUG";
    private const string RELEASE_STRING = "RELEASE";

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("BuildType", BUILD_TYPE_STRING));
    }
}
