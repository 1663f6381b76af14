namespace Gizmo.Companion;

/// <summary>
/// Where the companion connects ("Companion" section).
/// </summary>
public class CompanionConfig
{
    /// <summary>
    /// Base address of the server, e.g. http://127.0.0.1 ; the hub is at /api/companion.
    /// </summary>
    public string ServerUrl { get; set; } = "http://127.0.0.1";

    /// <summary>
    /// Identifies this companion to the server (CompanionId header); the server refuses a
    /// connection without a valid GUID.
    /// </summary>
    public Guid CompanionId { get; set; }
}
