/*
 * Supplies the text for account creation, password recovery and verification messages: fixed
 * titles, mobile text templates and Razor-rendered email bodies. For text and view templates, a
 * custom file path taken from Service is used when that file exists, and an embedded resource of
 * this assembly is the fallback. GetViewTemplate turns a view template into either a view name or
 * a resource name, and ViewRenderService renders that name to a string.
 */
using ServerService;
namespace Gizmo.Server.Services
{
    [Register(typeof(ITemplatesService))]
    public sealed class TemplatesService : ITemplatesService
    {
        private readonly Service _service;
        private readonly ViewRenderService _viewRenderService;

        public TemplatesService(
            Service service,
            ViewRenderService viewRenderService
            )
        {
            _service = service;
            _viewRenderService = viewRenderService;
        }

        /// <summary>
        /// Each known title is a fixed English string except BusinessName, which is read from
        /// settings. Any value without a case falls through to an empty string.
        /// </summary>
        public string GetTitleTemplate(TitleTemplate titleTemplate)
        {
            switch (titleTemplate)
            {
                case TitleTemplate.AccountCreation:
                    {
                        return "Account creation";
                    }
                case TitleTemplate.PasswordRecovery:
                    {
                        return "Recover your password";
                    }
                case TitleTemplate.Verification:
                    {
                        return "Verify your email address";
                    }
                case TitleTemplate.BusinessName:
                    {
                        string? title = _service.SettingGet<string>("BUSINESS_NAME");
                        // A missing, empty or whitespace-only BUSINESS_NAME setting gives the
                        // fixed fallback title.
                        if (string.IsNullOrWhiteSpace(title))
                        {
                            return "E-Sport center";
                        }
                        else
                        {
                            return title;
                        }
                    }

            }

            return string.Empty;
        }

        public async Task<string> GetTextTemplateAsync(
            TextTemplates template,
            CancellationToken cancellationToken = default)
        {
            string? filePath = null;
            string? embededResourceName = null;

            // Get specific value for the template type.
            switch (template)
            {
                case TextTemplates.AccountCreationByMobile:
                    {
                        filePath = _service.ACCOUNT_CREATE_BY_MOBILE_TEMPLATE_PATH;
                        embededResourceName = @"ServerService.Templates.Registration.RegisterByCodeWithMobile.txt";
                        break;
                    }
                case TextTemplates.PasswordRecoveryByMobile:
                    {
                        filePath = _service.PASSWORD_RECOVERY_MOBILE_TEMPLATE_PATH;
                        embededResourceName = @"ServerService.Templates.Recovery.PasswordRecoveryByMobile.txt";
                        break;
                    }
                case TextTemplates.VerificationByMobile:
                    {
                        filePath = _service.VERIFICATION_MOBILE_TEMPLATE_PATH;
                        embededResourceName = @"ServerService.Templates.Verification.VerificationMobile.txt";
                        break;
                    }
            }

            // Throws both for a template value without a case and when the configured path is
            // null, even if the embedded resource exists.
            if (filePath == null || embededResourceName == null)
            {
                throw new ArgumentException("Not all template parameters could be obtained.");
            }

            // Prepare/read the template.
            if (File.Exists(filePath))
            {
                string text = await File.ReadAllTextAsync(filePath, cancellationToken);
                if (string.IsNullOrWhiteSpace(text))
                {
                    throw new ArgumentException($"Custom template ({template}) message is empty.");
                }
                // For example, a 140-character custom file is rejected, while one of exactly 132
                // characters passes.
                if (text.Length > 132)
                {
                    throw new ArgumentException($"Custom template ({template}) message is larger than allowed {132} characters.");
                }

                return text;
            }
            // The fallback reads the embedded text exactly as stored, with none of the checks
            // applied to custom files.
            using (var resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(embededResourceName))
            {
                if (resourceStream == null)
                {
                    throw new ArgumentException($"Template ({template}) embeded resource not found.");
                }
                using (var reader = new StreamReader(resourceStream))
                {
                    return await reader.ReadToEndAsync();
                }
            }
        }

        /// <summary>
        /// Only the view name from GetViewTemplate is passed on. The boolean it also carries is not
        /// read here.
        /// </summary>
        public Task<string> GetRenderedViewTemplateAsync(ViewTemplates template, object? model = null)
        {
            ViewTemplate viewBuilderParameters = GetViewTemplate(template);
            return _viewRenderService.RenderToStringAsync(viewBuilderParameters.ViewName, model);
        }

        private ViewTemplate GetViewTemplate(ViewTemplates template)
        {
            string? filePath = null;
            string? embededResourceName = null;
            string? viewName = null;

            // Get specific value for the view type.
            switch (template)
            {
                case ViewTemplates.AccountCreationByEmail:
                    {
                        filePath = _service.ACCOUNT_CREATE_BY_EMAIL_TEMPLATE_PATH;
                        embededResourceName = @"ServerService.Templates.Registration.RegisterByCodeWithEmail.cshtml";
                        viewName = "RegisterByCodeWithEmail";
                        break;
                    }
                case ViewTemplates.PasswordRecoveryByEmail:
                    {
                        filePath = _service.PASSWORD_RECOVERY_EMAIL_TEMPLATE_PATH;
                        embededResourceName = @"ServerService.Templates.Recovery.PasswordRecoveryByEmail.cshtml";
                        viewName = "PasswordRecoveryByEmail";
                        break;
                    }
                case ViewTemplates.VerificationByEmail:
                    {
                        filePath = _service.VERIFICATION_EMAIL_TEMPLATE_PATH;
                        embededResourceName = @"ServerService.Templates.Verification.VerificationEmail.cshtml";
                        viewName = "VerificationEmail";
                        break;
                    }
            }

            // Like the text templates, an unhandled enum value or a null configured path throws
            // before any file check.
            if (embededResourceName == null || filePath == null || viewName == null)
            {
                throw new ArgumentException("Not all view parameters could be obtained.");
            }

            // Prepare view builder
            if (File.Exists(filePath))
            {
                return new ViewTemplate(viewName, false);
            }
            else
            {
                return new ViewTemplate(embededResourceName, true);
            }
        }
    }
}
