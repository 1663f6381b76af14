/*
 * Stamps each log event it enriches with a FileVersion property, unless one is already present.
 * The value is the main process module's file version, read once when the type is initialized.
 */
using System.Diagnostics;
using Serilog.Core;
using Serilog.Events;

namespace Gizmo.Server.Logging;

public class AssemblyFileVersionEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("FileVersion", ASSEMBLY_FILE_VERSION));
    }

    private static readonly string ASSEMBLY_FILE_VERSION = Process.GetCurrentProcess().MainModule!.FileVersionInfo.FileVersion!;
}
