namespace Gizmo.Server.Services
{
    public enum TitleTemplate
    {
        AccountCreation,
        PasswordRecovery,
        Verification,
        BusinessName
    }

    public enum TextTemplates
    {
        AccountCreationByMobile,
        PasswordRecoveryByMobile,
        VerificationByMobile
    }

    public enum ViewTemplates
    {
        AccountCreationByEmail,
        PasswordRecoveryByEmail,
        VerificationByEmail
    }

    /// <summary>
    /// A view to render: a custom view by name, or the embedded default by its resource name.
    /// </summary>
    public sealed record ViewTemplate(string ViewName, bool IsEmbedded);

    /// <summary>
    /// Titles, SMS texts and e-mail views of the messages sent to members.
    /// </summary>
    public interface ITemplatesService
    {
        string GetTitleTemplate(TitleTemplate titleTemplate);

        Task<string> GetTextTemplateAsync(TextTemplates template, CancellationToken cancellationToken = default);

        Task<string> GetRenderedViewTemplateAsync(ViewTemplates template, object? model = null);
    }
}
