/*
 * Handles interactive sign-in and sign-out for an IdentityServer4 host, by form post, by an
 * anti-forgery-protected API post, or by a challenge to an external provider whose result comes
 * back to Callback. The GET Login picks the path: callers already authenticated under "idsrv" are
 * sent back, classic app clients get the server-rendered form, a requested or single allowed
 * external scheme is challenged directly, and all others are redirected to a URL taken from the
 * authorization request. Successful paths check credentials through the authorization service and
 * then issue the IdentityServer cookie, with GetAuthProperties deciding persistence.
 * BuildLoginViewModelAsync and GetAllowedAuthSchemesAsync work out which schemes are both
 * configured and registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authentication.Extensions;
using Cyverex.ServiceManager.Authentication.Models;
using Cyverex.ServiceManager.Authorization.Contracts.Models;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Service.Contracts;
using Ensure.That;
using IdentityServer4;
using IdentityServer4.Extensions;
using IdentityServer4.Models;
using IdentityServer4.Services;
using log4net;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using sourceAuthority = Cyverex.ServiceManager.Schema.Contracts.Models.Authority.sourceAuthority;

namespace Cyverex.ServiceManager.Authentication.Controllers;

/// <summary>
/// Open to anonymous callers, since this is where users sign in, and responses are marked no-store,
/// so login pages and redirects are not served from a cache.
/// </summary>
[AllowAnonymous]
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[ServiceFilter(typeof(AppStateFilter))]
public class AccountController : Controller
{
    private readonly ILog logger;
    private readonly IIdentityServerInteractionService interactionService;
    private readonly IAuthenticationSchemeProvider schemeProvider;
    private readonly AuthenticationSettings authenticationSettings;
    private readonly Authorization.Contracts.IAuthorizationService authorizationService;

    /// <summary>
    /// Prefix that IsValidRedirectUrl requires, compared ignoring case:
    /// "/Guardian/Connect/authorize?x=1" passes, while "/guardian/admin" or null fails.
    /// </summary>
    private const string AllowedRedirectUrl = "/guardian/connect";

    public AccountController(
        ILog logger,
        IIdentityServerInteractionService interactionService,
        IAuthenticationSchemeProvider schemeProvider,
        IOptions<AuthenticationSettings> authenticationSettings,
        Authorization.Contracts.IAuthorizationService authorizationService)
    {
        this.logger = logger;
        this.interactionService = interactionService;
        this.schemeProvider = schemeProvider;
        // The settings value is read once, when the controller is constructed.
        this.authenticationSettings = authenticationSettings.Value;
        this.authorizationService = authorizationService;
    }

    /// <summary>
    /// Initiate roundtrip to external authentication provider
    /// </summary>
    [HttpPost]
    [Route("external-login")]
    public IActionResult ExternalLogin(
        string provider,
        string returnUrl)
    {
        // The return URL must be local or one IdentityServer accepts as an authorization request
        // URL; anything else throws instead of being carried through the external round trip.
        if (!Url.IsLocalUrl(returnUrl) &&
            !interactionService.IsValidReturnUrl(returnUrl))
        {
            logger.WarnFormat("Invalid return url: {0}", returnUrl);
            throw new InvalidOperationException(nameof(returnUrl));
        }

        // Callback reads "returnUrl" and "scheme" back from the authentication result's Items, so
        // these keys must stay in step with it.
        var props = new AuthenticationProperties
        {
            RedirectUri = Url.Action("Callback"),
            Items =
            {
                {"returnUrl", returnUrl},
                {"scheme", provider}
            }
        };

        return Challenge(props, provider);
    }


    private IActionResult LoginForm(LoginViewModel model)
    {
        return View(model);
    }

    /// <summary>
    /// Handle postback from username/password login
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Login(LoginViewModel model)
    {
        // An invalid post rebuilds the view model, so the return URL and scheme choices are worked
        // out again rather than taken from the posted form.
        if (!ModelState.IsValid)
        {
            var errorModel = await BuildLoginViewModelAsync(model);
            return View(errorModel);
        }

        // The form login accepts both Windows/AD and Azure AD authorities, whereas LoginApi passes
        // only Windows/AD. A null result is reported as a wrong user name or password.
        var result = await authorizationService.SigninPasswordAsync(new[] { sourceAuthority.windowsOrActiveDirectory, sourceAuthority.azureAD }, model.Username, model.Password, true);

        if (result is null)
        {
            ModelState.AddModelError("", UIScheme.Schemes.Resources.Strings.UserOrPasswordIncorrect);
            var errorModel = await BuildLoginViewModelAsync(model);
            return View(errorModel);
        }

        if (result?.IsAuthorized == true)
        {
            AuthenticationProperties props = null;

            // Only set explicit expiration here if user chooses "remember me". 
            // Otherwise we rely upon expiration configured in cookie middleware.
            if (!authenticationSettings.DenyRememberMe && model.RememberLogin)
            {
                // Without a configured duration no properties are built, so even a remember-me
                // sign-in uses the cookie middleware's defaults.
                if (authenticationSettings.RememberMeDuration.HasValue)
                    props = GetAuthProperties();
            }

            // The subject id from the authorization result identifies the session; the typed user
            // name is only its display name.
            var isuser = new IdentityServerUser(result.SubjectId)
            {
                DisplayName = model.Username
            };

            await HttpContext.SignInAsync(isuser, props);
            await HttpContext.AuthenticateAsync("idsrv");

            // The return URL is checked after the cookie is issued, so a rejected URL leaves the
            // user signed in and sends them to the site root instead of failing.
            if (!Url.IsLocalUrl(model.ReturnUrl) &&
                !interactionService.IsValidReturnUrl(model.ReturnUrl))
            {
                logger.WarnFormat("Invalid return url: {0}", model.ReturnUrl);
                return Redirect("~/");
            }

            return Redirect(model.ReturnUrl);
        }

        // A non-null but unauthorized result separates disabled accounts from any other denial.
        ModelState.AddModelError("", result?.Disabled == true
            ? Resources.Errors.Authority_AccountDisabled
            : UIScheme.Schemes.Resources.Strings.AccessIsDenied);

        var errorViewModel = await BuildLoginViewModelAsync(model);
        return View(errorViewModel);
    }

    /// <summary>
    /// Redirect page controller
    /// </summary>
    [HttpGet]
    [Route("account/redirect-page")]
    public IActionResult RedirectPage(string returnUrl)
    {
        return this.LoadingPage("Redirect", returnUrl);
    }

    /// <summary>
    /// Error page controller
    /// </summary>
    [HttpGet]
    [Route("account/error")]
    public IActionResult Error(ErrorViewModel model)
    {
        return View(model);
    }

    /// <summary>
    /// Start a login session
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Login(string returnUrl)
    {
        // Only return URLs starting with "/guardian/connect" are accepted; null or anything else
        // gets a 400 before any authentication check.
        if (!IsValidRedirectUrl(returnUrl))
        {
            // User didn't follow redirection from our post login
            // Must have cached old login form
            return BadRequest();
        }

        // A caller who already holds a valid "idsrv" session skips the login UI and goes straight
        // back.
        if (await IsAuthenticatedByIdsrv())
        {
            if (!Url.IsLocalUrl(returnUrl) &&
                !interactionService.IsValidReturnUrl(returnUrl))
            {
                logger.WarnFormat("Invalid return url: {0}", returnUrl);
                return Redirect("~/");
            }

            return Redirect(returnUrl);
        }

        // build a model so we know what to show on the login page
        var context = await interactionService.GetAuthorizationContextAsync(returnUrl);
        var vm = await BuildLoginViewModelAsync(returnUrl);
        if (context.IsClassicAppClient())
        {
            // Legacy form
            return LoginForm(vm);
        }

        // Logs either the single chosen scheme or, when none was chosen, the comma-joined allowed
        // list.
        logger.InfoFormat("Login. Return url: {0} Auth scheme(s): {1}", returnUrl, vm.AuthenticationScheme ?? string.Join(",", vm.AllowedAuthenticationSchemes));

        // A scheme is set on the model only when the request named an allowed IdP or exactly one
        // scheme is allowed; then the provider is challenged directly, with no page shown.
        if (!vm.IsLocalLogin && vm.AuthenticationScheme != null)
        {
            // this is meant to short circuit the UI and only trigger the one external IdP
            if (string.IsNullOrEmpty(returnUrl))
            {
                // Prevent endless loop
                returnUrl = "~/";
            }

            if (!Url.IsLocalUrl(returnUrl) &&
                !interactionService.IsValidReturnUrl(returnUrl))
            {
                logger.WarnFormat("Invalid return url: {0}", returnUrl);
                throw new InvalidOperationException(nameof(returnUrl));
            }

            // Same Items as ExternalLogin, so Callback handles both entry points alike.
            var props = new AuthenticationProperties
            {
                RedirectUri = Url.Action("Callback"),
                Items =
                {
                    {"returnUrl", returnUrl},
                    {"scheme", vm.AuthenticationScheme}
                }
            };

            return Challenge(props, vm.AuthenticationScheme);
        }

        // For non-classic clients this URL comes from the authorization request parameter named by
        // UILoginFormRedirectUrlParam, and it too must start with "/guardian/connect", otherwise
        // 400.
        if (!IsValidRedirectUrl(vm.ReturnUrl))
        {
            logger.WarnFormat("Invalid UI login redirect url: {0}", vm.ReturnUrl);
            return BadRequest();
        }

        // Show login app
        return Redirect(vm.ReturnUrl);
    }

    /// <summary>
    /// API counterpart of the form login: it needs an anti-forgery token, returns an empty 200 on
    /// success and reports failures by throwing rather than by redisplaying a view.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> LoginApi(LoginInputModel model)
    {
        logger.InfoFormat("LoginApi. User: {0} returnUrl: {1}", model.Username, model.ReturnUrl);
        if (!ModelState.IsValid)
        {
            // All model-state error messages are joined with newlines into one exception message.
            string errors = string.Join(
                Environment.NewLine,
                ModelState.Values.SelectMany(v => v.Errors.Select(err => err.ErrorMessage)));
            logger.WarnFormat("Errors: {0}", errors);
            throw new ApplicationException(string.Join(Environment.NewLine, errors));
        }

        var context = await interactionService.GetAuthorizationContextAsync(model.ReturnUrl);
        // Only the Windows/AD authority is tried here.
        var result = await authorizationService.SigninPasswordAsync(new[] { sourceAuthority.windowsOrActiveDirectory }, model.Username, model.Password, true);
        if (result?.IsAuthorized == true)
        {
            AuthenticationProperties props = null;

            // Only set explicit expiration here if user chooses "remember me". 
            // Otherwise we rely upon expiration configured in cookie middleware.
            if (!authenticationSettings.DenyRememberMe && model.RememberLogin)
            {
                // keep me signed in
                if (authenticationSettings.RememberMeDuration.HasValue)
                    props = GetAuthProperties();
            }

            var isuser = new IdentityServerUser(result.SubjectId)
            {
                DisplayName = model.Username
            };

            await HttpContext.SignInAsync(isuser, props);
            return Ok();
        }

        // Any result that is not authorized, null included, ends in the invalid-credentials
        // exception.
        logger.WarnFormat("User is not authenticated: {0}", model.Username);
        throw new ApplicationException(Cyverex.ServiceManager.Resources.Errors.Authentication_InvalidCredentials);
    }

    [HttpGet]
    public async Task<IActionResult> Callback()
    {
        logger.Info("External login callback.");
        // The external handler's outcome is read from IdentityServer's external cookie scheme; on
        // failure its own exception is rethrown, or a generic one when it gave none.
        var result = await HttpContext.AuthenticateAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme);
        if (result?.Succeeded != true)
        {
            logger.InfoFormat("External authentication error: {0}", result?.Failure);
            throw result?.Failure ?? new Exception("External authentication error");
        }

        // The external result is mapped by AadIdentity and passed to SigninIdentityAsync; the
        // identity it returns decides which branch runs.
        var identity = result.AadIdentity();
        identity = await authorizationService.SigninIdentityAsync(identity, true);
        if (identity?.IsAuthorized == true)
        {
            List<System.Security.Claims.Claim> claims = new List<System.Security.Claims.Claim>();
            // External logins always get a persistent cookie, whatever the remember-me setting.
            // Without RememberMeDuration, the expiration configured in cookie middleware applies.
            AuthenticationProperties props = GetAuthProperties();
            // The "scheme" item set before the challenge is recorded as the session's identity
            // provider.
            string idp = result.Properties.Items["scheme"];

            var isuser = new IdentityServerUser(identity.SubjectId)
            {
                DisplayName = identity.Username,
                IdentityProvider = idp,
                AdditionalClaims = claims
            };

            await HttpContext.SignInAsync(isuser, props);
            // The external cookie is removed once the IdentityServer session exists, so it lasts
            // only for the round trip.
            await HttpContext.SignOutAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme);

            // This return URL was checked before the challenge and is read back from the stored
            // properties.
            string returnUrl = result.Properties.Items["returnUrl"] ?? "~/";

            return Redirect(returnUrl);
        }
        else
        {
            // The failure path also clears the external cookie, so a retry starts a fresh round
            // trip.
            await HttpContext.SignOutAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme);

            string returnUrl = result.Properties.Items["returnUrl"] ?? "~/";
            var context = await interactionService.GetAuthorizationContextAsync(returnUrl);
            // Classic app clients get the server-rendered error page, which names the account and
            // tells disabled accounts apart from other denials.
            if (context.IsClassicAppClient())
            {
                var errorModel = new ErrorViewModel()
                {
                    Message = identity?.Disabled == true ? Resources.Errors.Authority_AccountDisabled : UIScheme.Schemes.Resources.Strings.AccessIsDenied,
                    Description = string.Format(UIScheme.Schemes.Resources.Strings.AccessIsDeniedMessage, identity?.Username),
                    ReturnUrl = returnUrl,
                };

                return View("Error", errorModel);
            }

            // Takes the text after the first "redirect_uri=" up to the next '&', still
            // URL-encoded: "...?client_id=a&redirect_uri=abc&scope=y" gives "abc".
            var redirectUri = result?.Properties?.Items["returnUrl"]?.Split("redirect_uri=")[1]?.Split('&')?.FirstOrDefault();
            var dict = new Dictionary<string, string>();
            dict["redirectUri"] = redirectUri;
            dict["account"] = identity?.Username;
            // AddQueryString encodes both values, and the result is put after the '#' of the admin
            // app, e.g. "/guardian/admin/#/loginerror?redirectUri=abc&account=u1", so it reaches
            // the client-side route rather than the server.
            var url = QueryHelpers.AddQueryString("/loginerror", dict);
            return Redirect($"/guardian/admin/#{url}");
        }
    }

    [HttpGet]
    public async Task<IActionResult> Logout()
    {
        // Only an authenticated user causes cookie removal and a sign-out notice to the
        // authorization service; anonymous callers are simply redirected.
        if (User?.Identity.IsAuthenticated == true)
        {
            await HttpContext.SignOutAsync();
            await authorizationService.Signout(User.GetSubjectId(), User.GetDisplayName());
        }

        return Redirect("~/");
    }

    /// <summary>
    /// Construct authentication properties
    /// </summary>
    private AuthenticationProperties GetAuthProperties()
    {
        // The cookie is always persistent here; callers decide whether to use these properties at
        // all.
        var props = new AuthenticationProperties
        {
            IsPersistent = true
        };

        // Expiry is now plus RememberMeDuration. For example, a 14-day duration signed in at 10:00
        // UTC expires 14 days later at 10:00 UTC. Without a duration, cookie middleware expiration applies.
        if (authenticationSettings.RememberMeDuration.HasValue)
            props.ExpiresUtc = DateTimeOffset.UtcNow.Add(authenticationSettings.RememberMeDuration.Value);
        // Allows the authentication session to be refreshed.
        props.AllowRefresh = true;

        return props;
    }

    /// <summary>
    /// Copies the user name and remember-me flag back so a redisplayed form keeps what the user
    /// entered; the password is not carried over.
    /// </summary>
    private async Task<LoginViewModel> BuildLoginViewModelAsync(LoginInputModel model)
    {
        var vm = await BuildLoginViewModelAsync(model.ReturnUrl);
        vm.Username = model.Username;
        vm.RememberLogin = model.RememberLogin;

        return vm;
    }

    private async Task<LoginViewModel> BuildLoginViewModelAsync(string returnUrl)
    {
        var context = await interactionService.GetAuthorizationContextAsync(returnUrl);
        LoginViewModel result = new LoginViewModel();
        // Classic clients keep the original return URL; others take the value of the configured
        // parameter from the authorization request, which GET Login then redirects to.
        result.ReturnUrl = context.IsClassicAppClient() ? returnUrl : context?.Parameters.Get(authenticationSettings.UILoginFormRedirectUrlParam);

        LoginViewModel vm = result;
        var allowedSchemesList = await GetAllowedAuthSchemesAsync();

        vm.AllowedAuthenticationSchemes = allowedSchemesList;

        AuthenticationScheme preferred;
        // A requested IdP counts only if a handler is registered for it: registered but not
        // allowed throws, while an unregistered one is ignored and the single-scheme rule applies
        // instead.
        if (context?.IdP != null && (preferred = await schemeProvider.GetSchemeAsync(context.IdP)) != null)
        {
            if (!result.AllowedAuthenticationSchemes.Any(_ => StringComparer.OrdinalIgnoreCase.Equals(_, preferred.Name)))
            {
                logger.WarnFormat("Requested idp is not allowed: {0} Allowed: {1}", context.IdP, string.Join(",", result.AllowedAuthenticationSchemes));
                throw new InvalidOperationException(context.IdP);
            }

            result.AuthenticationScheme = preferred.Name;
        }
        else if (result.AllowedAuthenticationSchemes.Count == 1)
        {
            // Exactly one allowed scheme is picked automatically; zero or several leave
            // AuthenticationScheme null, which keeps GET Login from challenging.
            result.AuthenticationScheme = result.AllowedAuthenticationSchemes[0];
        }

        return result;
    }

    private async Task<List<string>> GetAllowedAuthSchemesAsync()
    {
        var result = new List<string>();

        // The result is the registered scheme names that also appear in settings, ignoring case,
        // in registration order and with registered casing: registered ["Cookies","AAD"] and
        // configured ["aad","x"] give ["AAD"]. Null settings give an empty list.
        if (authenticationSettings.AllowedAuthenticationSchemes != null)
        {
            var schemes = await schemeProvider.GetAllSchemesAsync();
            result.AddRange(
                schemes.Select(g => g.Name).Intersect(
                    authenticationSettings.AllowedAuthenticationSchemes,
                    StringComparer.OrdinalIgnoreCase));
        }

        return result;
    }

    /// <summary>
    /// Validate return URL for login redirections
    /// </summary>
    private bool IsValidRedirectUrl(string url)
    {
        return url?.StartsWith(AllowedRedirectUrl, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Check whether the current user has been authenticated via idsrv
    /// </summary>
    private async Task<bool> IsAuthenticatedByIdsrv()
    {
        // Any failure, including a thrown authentication failure, is logged and treated as not
        // signed in, so GET Login goes on to the normal login flow instead of erroring.
        try
        {
            var result = await HttpContext.AuthenticateAsync("idsrv");
            if (result?.Succeeded != true)
            {
                logger.InfoFormat("Local authentication error: {0}", result?.Failure);
                if (result?.Failure != null)
                {
                    throw result.Failure;
                }
            }

            return result?.Succeeded == true;
        }
        catch (Exception exc)
        {
            logger.WarnFormat("Failed: {0}", exc);
            return false;
        }
    }
}
