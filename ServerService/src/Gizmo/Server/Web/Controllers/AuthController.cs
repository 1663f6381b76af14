using Gizmo.Server.Services;
using Gizmo.Server.Web.View.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.Server.Web.Controllers
{
    /// <summary>
    /// Cookie sign-in of operators for the web pages (the login, logout and access denied paths of the cookie scheme).
    /// </summary>
    [Route("auth")]
    public sealed class AuthController : WebControllerBase
    {
        private readonly ClaimsService _claimsService;

        public AuthController(ClaimsService claimsService)
        {
            _claimsService = claimsService;
        }

        [HttpGet("")]
        public IActionResult Index([FromQuery] string returnUrl)
        {
            // Stored so the sign-in view can keep the return address across the form post.
            ViewData["ReturnUrl"] = returnUrl;
            return View(new SignInViewModel());
        }

        [HttpPost("")]
        public async Task<IActionResult> SignIn([FromForm] SignInViewModel model, [FromQuery] string returnUrl, CancellationToken cancellationToken)
        {
            // Credentials are checked only when the form is valid; an invalid form takes the same
            // failure path as wrong credentials.
            var principal = ModelState.IsValid
                ? await _claimsService.GetPrincipalAsync(model.Username, model.Password, false, CookieAuthenticationDefaults.AuthenticationScheme, cancellationToken)
                : null;

            if (principal == null)
            {
                // One message covers both an invalid form and failed credentials.
                ModelState.AddModelError(string.Empty, "Invalid username or password.");
                ViewData["ReturnUrl"] = returnUrl;
                return View(nameof(Index), model);
            }

            // The cookie is issued only after a principal is found.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);

            // LocalRedirect throws on a non-local URL, so an empty or external returnUrl falls
            // back to "/".
            return LocalRedirect(string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl) ? "/" : returnUrl);
        }

        [HttpGet("logout")]
        public async Task<IActionResult> Logout()
        {
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return LocalRedirect("/");
        }

        [HttpGet("denied")]
        public IActionResult Denied()
        {
            // Returns a bare 403 with no view.
            return StatusCode(StatusCodes.Status403Forbidden);
        }
    }
}
