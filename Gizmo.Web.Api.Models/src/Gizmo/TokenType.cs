namespace Gizmo;

public enum TokenType
{
    Default,
    AccountCreation,
    EmailVerification,
    PhoneVerification,
    PasswordRecovery,
    // The registration page's name of the token a registration makes.
    AccountActivation = AccountCreation,
}
