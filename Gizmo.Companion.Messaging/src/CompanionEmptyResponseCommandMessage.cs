namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Reply to a command that has nothing to report.
    /// </summary>
    public class CompanionEmptyResponseCommandMessage : CompanionCommandMessageBase
    {
    }
}
