using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// The modes of an executable, one flag each.
/// </summary>
[MessagePackObject(true)]
public class ApplicationModes
{
    /// <summary>
    /// Property names are the MessagePack keys, so renaming a flag breaks peers that read by name.
    /// </summary>
    public bool SinglePlayer { get; set; }

    public bool Online { get; set; }

    public bool Multiplayer { get; set; }

    public bool Settings { get; set; }

    public bool Utility { get; set; }

    public bool Game { get; set; }

    public bool Application { get; set; }

    /// <summary>
    /// FreeToPlay, RequiresSubscription, FreeTrial and OneTimePurchase are independent bools, so
    /// any combination can be set.
    /// </summary>
    public bool FreeToPlay { get; set; }

    public bool RequiresSubscription { get; set; }

    public bool FreeTrial { get; set; }

    public bool SplitScreenMultiPlayer { get; set; }

    public bool CoOpLan { get; set; }

    public bool CoOpOnline { get; set; }

    public bool OneTimePurchase { get; set; }
}
