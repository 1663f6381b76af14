using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

[MessagePackObject(true)]
public class UserRecoveryMethodGetResultModel
{
    public UserRecoveryMethod RecoveryMethod { get; set; }

    /// <summary>
    /// Result reads as Success when unset, because Success has the value 0.
    /// </summary>
    public UserRecoverMethodGetResultCode Result { get; set; }
}
