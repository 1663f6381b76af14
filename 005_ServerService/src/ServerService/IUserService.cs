namespace ServerService
{
    /// <summary>
    /// Demands made by host id on the user logged into that machine.
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// The shift string identifies the operator shift on whose behalf the logout is made.
        /// </summary>
        void HostUserDemandLogout(int hostId, string shift, string logoutReason);

        void HostUserDemandLogin(int hostId, string login, string password, string pin, string userName, string logoutReason, string shift);

        bool HostUserShiftReconnect(int hostId, string shift);

        bool HostUserDemandShiftStart(int hostId, string shift);

        void HostUserDemandSetBalance(int hostId, decimal typedAmount, int bonus);

        void HostUserDemandTimeSetInSeconds(int hostId, int timeSeconds);

        void HostUserDemandExitMessage(int hostId);

        bool HostUserDemandLogoutPossible(int hostId);

        void HostUserSendMessage(int hostId, string message);
    }
}
