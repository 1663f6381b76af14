// Uses the shell library as the client program does: lists the visible top-level windows, reports
// how long the user has been idle and watches the tray icons of the running taskbar.
using Gizmo.Shell;
using GizmoShell;

if (!OperatingSystem.IsWindows())
{
    Console.Error.WriteLine("GizmoShell drives the Windows desktop; run this example on Windows.");
    return 1;
}

foreach (var handle in WindowEnumerator.ListVisibleHandles())
{
    var window = new WindowInfo(handle);
    Console.WriteLine($"{handle,10} {window.ClassName,-32} {window}");
}

Console.WriteLine($"No user input for {Shell.LastUserInput}");

using var monitor = new TrayIconMonitor();
monitor.TrayIconEvent += (sender, e) =>
    Console.WriteLine($"{e.EventType}: {e.Info.ToolTip} ({e.Info.ProcessName} {e.Info.ProcessId})");

await monitor.StartAsync();
Console.WriteLine("Watching tray icons; press Enter to stop.");
Console.ReadLine();
await monitor.StopAsync();
return 0;
