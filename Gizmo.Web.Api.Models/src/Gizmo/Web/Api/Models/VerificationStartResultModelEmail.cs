namespace Gizmo.Web.Api.Models;

public class VerificationStartResultModelEmail
{
    public int CodeLength { get; set; }

    public string Email { get; set; }

    /// <summary>
    /// Left unset, Result is zero, which reads as Success.
    /// </summary>
    public VerificationStartResultCode Result { get; set; }

    public string Token { get; set; }
}
