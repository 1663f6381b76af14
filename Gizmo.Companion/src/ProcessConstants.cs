using System.Reflection;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Gizmo.Companion;

/// <summary>
/// Constants based on state of the companion app, i.e. how it was started
/// Could be running as console or as service
/// </summary>
public static class ProcessConstants
{
    /// <summary>
    /// Evaluated once when the type is first touched, so a process started as a Windows service
    /// reports false for its whole lifetime.
    /// </summary>
    private static readonly bool INTERACTIVE_PROCESS = WindowsServiceHelpers.IsWindowsService() == false;

    private static readonly Assembly EXECUTING_ASSEMBLY = Assembly.GetExecutingAssembly();

    /// <summary>
    /// Directory of the executable rather than the working directory, which for a service is
    /// usually not the install folder.
    /// </summary>
    private static readonly string BASE_PATH = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Fixed at false here, so IsDebugBuild never reflects the actual build configuration.
    /// </summary>
    private static readonly bool IS_DEBUG = false;

    /// <summary>
    /// Indicates if application is running interactive mode (from command line)
    /// </summary>
     /// <remarks>
    /// !<see cref="WindowsServiceHelpers.IsWindowsService"/>
    /// </remarks>
    public static bool IsInteractiveProcess => INTERACTIVE_PROCESS;

    /// <summary>
    /// Infrastructure executable base directory path
    /// </summary>
    public static string BaseDirectory => BASE_PATH;

    /// <summary>
    /// executing assembly
    /// </summary>
    public static Assembly ExecutingAssembly => EXECUTING_ASSEMBLY;

    /// <summary>
    /// designates Debug build type.
    /// </summary>
    public static bool IsDebugBuild => IS_DEBUG;
}
