/*
 * Builds Microsoft identity platform v2.0 authorize and logout URLs for a tenant and redeems an
 * authorization code for an access token. The sign-in host is the tenant's AzureAuthUrl, or the
 * default Microsoft host when that is blank. A missing TenantId falls back to the "common"
 * endpoint. The app's return URL travels in the state parameter via Utils.EncodeUriToState. The
 * token exchange posts a form synchronously and turns non-OK replies into ApplicationException.
 */
using System;
using System.Net;
using System.Net.Http;
using AAWebUI.Infrastructure;
using Cyverex.PolicyManager.Common;
using static AAWebUI.Misc.Utils;

namespace AAWebUI.Misc
{
	internal static class Ms365Utils
	{
		internal static string Login(TenantInfo tenantInfo, string redirect, string appReturnUrl, string loginHint, bool silent)
		{
			if (tenantInfo == null) throw new ArgumentNullException("tenantInfo");
			if (appReturnUrl == null) throw new ArgumentNullException("appReturnUrl");
			var azureAuthUrl = GetAuthPart(tenantInfo);

			var tenant = tenantInfo.TenantId ?? "common";
			var redirectUri = System.Web.HttpUtility.UrlEncode(redirect);
			var uriToState = EncodeUriToState(appReturnUrl);

			// Asks for openid and User.Read with the code returned in the URL fragment; the client
			// ID is inserted as is, while redirect and login hint are URL-encoded.
			var redirectUrl = $"{azureAuthUrl}/{tenant}/oauth2/v2.0/authorize?client_id={tenantInfo.AzureAppId}&response_type=code&redirect_uri={redirectUri}&scope=openid+User.Read&response_mode=fragment&state={uriToState}";
			if (loginHint != null) redirectUrl += $"&login_hint={System.Web.HttpUtility.UrlEncode(loginHint)}";
			// silent sends prompt=none so the provider must answer without showing UI; otherwise
			// the user is asked to choose an account.
			redirectUrl += silent ? "&prompt=none" : "&prompt=select_account";

			return redirectUrl;
		}
		internal static string Logout(TenantInfo tenantInfo, string redirect)
		{
			if (tenantInfo == null) throw new ArgumentNullException("tenantInfo");
			var azureAuthUrl = GetAuthPart(tenantInfo);

			var tenant = tenantInfo.TenantId ?? "common";
			var redirectUri = System.Web.HttpUtility.UrlEncode(redirect);

			var redirectUrl = $"{azureAuthUrl}/{tenant}/oauth2/v2.0/logout?post_logout_redirect_uri={redirectUri}";
			return redirectUrl;
		}
		internal static string ExchangeCodeToAuthToken(TenantInfo tenantInfo, string redirectUrl, string code)
		{
			var azureAuthUrl = GetAuthPart(tenantInfo);

			var tenant = tenantInfo.TenantId ?? "common";

			using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) })
			{
				var content = new FormUrlEncodedContent(new[]
				{
					new System.Collections.Generic.KeyValuePair<string, string>("client_id", tenantInfo.AzureAppId),
					new System.Collections.Generic.KeyValuePair<string, string>("scope", "openid"),
					new System.Collections.Generic.KeyValuePair<string, string>("code", code),
					new System.Collections.Generic.KeyValuePair<string, string>("redirect_uri", redirectUrl),
					new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "authorization_code")
				});
				// Blocks on the async calls; ConfigureAwait(false) keeps the continuations off the
				// request's synchronization context, which avoids a deadlock while waiting
				// synchronously in ASP.NET.
				using (var response = client.PostAsync($"{azureAuthUrl}/{tenant}/oauth2/v2.0/token", content).ConfigureAwait(false).GetAwaiter().GetResult())
				{
					var responseContent = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
					var responseTokens = TryGetTokenResponse(responseContent);

					// The body is parsed before the status check so the service's
					// error_description can become the exception message; failing that, the status
					// code name is used.
					if (response.StatusCode != HttpStatusCode.OK)
					{
						if (responseTokens?.ErrorDescription != null)
						{
							throw new ApplicationException(responseTokens?.ErrorDescription);
						}

						throw new ApplicationException(response.StatusCode.ToString());
					}
					
					// Null when an OK reply has an empty or non-JSON body.
					return responseTokens?.AccessToken;
				}
			}
		}

		private static string GetAuthPart(TenantInfo tenantInfo)
		{
			var azureAuthUrl = "https://login.microsoftonline.com";
			if (!string.IsNullOrWhiteSpace(tenantInfo.AzureAuthUrl))
			{
				azureAuthUrl = tenantInfo.AzureAuthUrl;
			}
			if (azureAuthUrl.EndsWith("/"))
				azureAuthUrl = azureAuthUrl.TrimEnd('/');
			return azureAuthUrl;
		}
	}
}
