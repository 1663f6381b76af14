using System;

namespace ServerService
{
    /// <summary>
    /// Whether the licence server accepted this machine's hardware id.
    /// </summary>
    public enum SubscriptionHardwareIdStatus
    {
        Unauthorized,
        Authorized,
        InvalidHardwareId,
        InvalidSubscriptionData
    }

    public enum TokenErrorCodes
    {
        Error,
        NoToken,
        Unauthorized,
        NetworkError
    }
}

namespace ServerService
{
    /// <summary>
    /// The product a subscription is for.
    /// </summary>
    public enum SubscriptionProducts
    {
        None,
        GIZPRO,
        HDMI
    }

    /// <summary>
    /// Warnings about a subscription.
    /// </summary>
    [Flags]
    public enum SubscriptionWarnings
    {
        None = 0,
        Expired = 1
    }

    /// <summary>
    /// What provides the server's services to its plugins.
    /// </summary>
    public interface IGizmoServiceProvider
    {
    }
}

namespace ServerService
{
    /// <summary>
    /// The customer's token from the licence server (JSON), kept on disk between starts.
    /// </summary>
    public class AccessToken
    {
        public string Token { get; set; }

        public string RefreshToken { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Calls the licence server's subscription hub makes on this server.
    /// </summary>
    public interface SubscriptionHubClient
    {
        System.Threading.Tasks.Task NotifySubscriptionChange();
    }
}
