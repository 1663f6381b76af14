/*
 * Builds the home page and serves the installer downloads and the language switch. Index fills
 * three lists of DisplayItemViewModel: downloads, resources and links. A download entry is added
 * only for modules the service reports, and its Link value matches the route of the Client,
 * Manager or Companion action below. Those actions return the module bytes as an octet-stream
 * attachment. SetLanguage stores the chosen culture in the cookie read by the cookie culture
 * provider and then redirects back.
 */
using Gizmo.Server.Services;
using Gizmo.Server.Web.View.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using SharedLib.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Gizmo.Server.Web.Controllers
{
    /// <summary>
    /// GET Controller.
    /// </summary>
    public class HomeController : WebControllerBase
    {
        private readonly IViewLocalizerService _viewLocalizerService;
        private readonly ServerService.Service _service;

        /// <summary>
        /// Basic controller settings.
        /// </summary>
        /// <param name="service"></param>        
        /// <param name="viewLocalizerService"></param>
        public HomeController(IViewLocalizerService viewLocalizerService, ServerService.Service service)
        {
            _viewLocalizerService = viewLocalizerService;
            _service = service;
        }

        /// <summary>
        /// Default page.
        /// </summary>
        public ViewResult Index()
        {
            var downloads = new List<DisplayItemViewModel>();
            var resources = new List<DisplayItemViewModel>();
            var links = new List<DisplayItemViewModel>();

            // Each Try... call decides whether its entry appears at all, so downloads can hold
            // zero to three items. The build number is reduced by SimpleVersion, for example
            // 5.2.9.1101 becomes "5.2.9".
            if (_service.TryGetClientModuleInfo(out var clientModuleInfo))
            {
                // Link "Client" is resolved relative to the page and hits the action with
                // Route("Client"); the Manager and Companion entries pair with their actions the
                // same way.
                downloads.Add(new DisplayItemViewModel { Name = "Gizmo Client", Link = "Client", BuildNumber = SimpleVersion(clientModuleInfo.Version) });
            }
            if (_service.TryGetManagerModuleInfo(out var manageralModuleInfo))
            {
                downloads.Add(new DisplayItemViewModel { Name = "Desktop Manager", Link = "Manager", BuildNumber = SimpleVersion(manageralModuleInfo.Version) });
            }
            if (_service.TryGetCompanionInfo(out var companionModuleInfo))
            {
                downloads.Add(new DisplayItemViewModel { Name = "Gizmo Companion", Link = "Companion", BuildNumber = SimpleVersion(companionModuleInfo.Version) });
            }

            // Only this resource keeps a fixed name; the other resource and link names are looked
            // up through the localizer, so they follow the request culture.
            resources.Add(new DisplayItemViewModel { Name = "WEB API", Link = "/doc", });
            resources.Add(new DisplayItemViewModel { Name = _viewLocalizerService.GetLocalizedStringValue("HOME_WEB_REPORTS"), Link = "/reports", });
            resources.Add(new DisplayItemViewModel { Name = _viewLocalizerService.GetLocalizedStringValue("HOME_WEB_MEMBER_REGISTRATION"), Link = "/memberregistration", });
            resources.Add(new DisplayItemViewModel { Name = _viewLocalizerService.GetLocalizedStringValue("HOME_DOCUMENTATION"), Link = "http://www.vendor.example/manual/" });

            links.Add(new DisplayItemViewModel { Name = _viewLocalizerService.GetLocalizedStringValue("HOME_WEB_SITE"), Link = "http://www.vendor.example/" });
            links.Add(new DisplayItemViewModel { Name = _viewLocalizerService.GetLocalizedStringValue("HOME_SUPPORT"), Link = "https://www.vendor.example/support" });

            // Version is read from the static Service.Current instance, not from the injected
            // _service.
            var viewModel = new HomeViewModel
            {
                Downloads = downloads,
                Resources = resources,
                Links = links,
                Version = ServerService.Service.Current.Version,
            };

            return View(viewModel);
        }

        [Route("[action]")]
        public IActionResult SetLanguage(string culture, string returnUrl)
        {
            // The value from MakeCookieValue carries the same culture for both formatting and UI
            // text. The cookie lasts one year from the current UTC time, so the choice survives
            // browser restarts.
            Response.Cookies.Append(
                CookieRequestCultureProvider.DefaultCookieName,
                CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture)),
                new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) }
            );

            // LocalRedirect accepts only local URLs and throws for an absolute URL to another
            // host, so returnUrl must be a path on this site.
            return LocalRedirect(returnUrl);
        }

        /// <summary>
        /// Product module.
        /// </summary>.
        [HttpGet, Route("Client")]
        public FileResult Client()
        {
            // The body is whatever byte array the service returns for the client module. Only the
            // file-name part of the local installer path is sent as the download name, so the
            // server's folder layout is not exposed.
            return new FileContentResult(_service.TryGetClientModuleData(), "application/octet-stream")
            {
                FileDownloadName = System.IO.Path.GetFileName(_service.LOCAL_CLIENT_INSTALLER_PATH)
            };
        }

        [HttpGet, Route("Manager")]
        public FileResult Manager()
        {
            // Same pattern as Client, using the manager module data and installer path.
            return new FileContentResult(_service.TryGetManagerModuleData(), "application/octet-stream")
            {
                FileDownloadName = System.IO.Path.GetFileName(_service.LOCAL_MANAGER_INSTALLER_PATH)
            };
        }

        [HttpGet, Route("Companion")]
        public FileResult Companion()
        {
            // Same pattern as Client, using the companion module data and installer path.
            return new FileContentResult(_service.TryGetCompanionModuleData(), "application/octet-stream")
            {
                FileDownloadName = System.IO.Path.GetFileName(_service.LOCAL_COMPANION_INSTALLER_PATH)
            };
        }

        private static string SimpleVersion(Version v)
        {
            if (v is null) return null;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
