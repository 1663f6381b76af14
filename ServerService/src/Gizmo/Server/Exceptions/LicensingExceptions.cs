namespace Gizmo.Server.Exceptions
{
    public enum SubscriptionAuthCode
    {
        Failure,
        Unathorized,
        InvalidToken,
        InvalidHardwareId,
        AccountDisabled,
        DisabledSubscription,
        SubscriptionExpired
    }

    /// <summary>
    /// The subscription service refused the server; Code says why.
    /// </summary>
    public class SubscriptionAuthException : Exception
    {
        public SubscriptionAuthException(SubscriptionAuthCode code) : base(code.ToString())
        {
            Code = code;
        }

        public SubscriptionAuthCode Code { get; }
    }

    /// <summary>
    /// The licensed number of connections is reached.
    /// </summary>
    public class MaximumConnectionsException : Exception
    {
        public MaximumConnectionsException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A licence key could not be reserved.
    /// </summary>
    public class LicenseResevationException : Exception
    {
        public LicenseResevationException(string message) : base(message)
        {
        }
    }
}
