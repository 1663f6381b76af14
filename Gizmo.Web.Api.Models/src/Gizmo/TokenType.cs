namespace Gizmo;

public enum TokenType
{
    Default,
    AccountCreation,
    AccountActivation,
    EmailVerification,
    PhoneVerification,
    PasswordRecovery,
}
