namespace Gizmo;

public enum UserAgreementAcceptState
{
    /// <summary>
    /// Numbering starts at 1, so 0 matches no named member.
    /// </summary>
    Accepted = 1,
    Rejected = 2,
    Accept = Accepted,
}
