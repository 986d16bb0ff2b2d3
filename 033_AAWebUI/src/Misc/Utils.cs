/*
 * Helpers for the external sign-in flow. They build absolute URLs with a normalized host, path and
 * port, read the provider callback's query parameters, and check a JWT for a guest identity
 * provider. They also test strings for JSON, pack a URL into a URL-safe state value, and parse
 * token endpoint responses. Every helper is static and keeps no shared state.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text;
using AAWebUI.Infrastructure.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AAWebUI.Misc
{
	public class Utils
	{
		/// <summary>
		/// A base path /App/ with path /Login gives /app/login, and a default port such as 443 for
		/// https is dropped. A base without a trailing slash is joined to the path as it stands, so
		/// /App with Login gives /applogin. The returnUrl query replaces any query the base already
		/// had.
		/// </summary>
		internal static string BuildAbsoluteUrl(string path, string baseUrl, string returnUrl)
		{
			var builder = new UriBuilder(baseUrl);

			if (builder.Path != null)
			{
				if (builder.Path.EndsWith("/"))
				{
					builder.Path += path.TrimStart('/');
				}
				else
				{
					builder.Path += path;
				}
			}
			else
			{
				builder.Path = path;
			}
			if (returnUrl != null)
			{
				builder.Query = "returnUrl=" + System.Web.HttpUtility.UrlEncode(returnUrl);
			}

			if (StringComparer.OrdinalIgnoreCase.Equals(builder.Scheme, "https") && builder.Port == 443)
				builder.Port = -1;
			if (StringComparer.OrdinalIgnoreCase.Equals(builder.Scheme, "http") && builder.Port == 80)
				builder.Port = -1;
			builder.Host = builder.Host.ToLower();
			// The whole path is lowercased, including the base part as well as the appended path.
			builder.Path = builder.Path.ToLower();
			return builder.ToString();
		}
		/// <summary>
		/// Works like BuildAbsoluteUrl but takes any query pairs. Only values are URL-encoded and
		/// keys are used as given. An empty sequence clears the query.
		/// </summary>
		internal static string BuildAbsoluteUrlEx(string path, string baseUrl, IEnumerable<(string key, string value)> queryOptions)
		{
			var builder = new UriBuilder(baseUrl);

			if (builder.Path != null)
			{
				if (builder.Path.EndsWith("/"))
				{
					builder.Path += path.TrimStart('/');
				}
				else
				{
					builder.Path += path;
				}
			}
			else
			{
				builder.Path = path;
			}
			if (queryOptions != null)
			{
				var queryValue = string.Join("&", queryOptions.Select(a => $"{a.key}={System.Web.HttpUtility.UrlEncode(a.value)}"));
				builder.Query = queryValue;
			}

			if (StringComparer.OrdinalIgnoreCase.Equals(builder.Scheme, "https") && builder.Port == 443)
				builder.Port = -1;
			if (StringComparer.OrdinalIgnoreCase.Equals(builder.Scheme, "http") && builder.Port == 80)
				builder.Port = -1;
			builder.Host = builder.Host.ToLower();
			builder.Path = builder.Path.ToLower();
			return builder.ToString();
		}
		internal static ExternalSigninQueryParams ExtractExternalSigninParams(System.Web.HttpRequestBase request)
		{
			// Any parameter missing from the query string comes back as null.
			return new ExternalSigninQueryParams() {
				Code = request.QueryString["code"],
				State = request.QueryString["state"],
				Error = request.QueryString["error"],
				ErrorDescription = request.QueryString["error_description"],
				ReturnUrl = request.QueryString["returnUrl"],
				AccessToken = request.QueryString["access_token"],
				RefreshToken = request.QueryString["refresh_token"],
				IdToken = request.QueryString["id_token"],
			};
		}
		internal static bool IsGuestUser(string accessToken)
		{
			// Decodes the token without checking its signature and throws if it is malformed.
			var jwtToken = new JwtSecurityToken(accessToken);
			var issuer = jwtToken.Claims.FirstOrDefault(a => a.Type == "iss")?.Value;
			var identityProvider = jwtToken.Claims.FirstOrDefault(a => a.Type == "idp")?.Value;
			// A guest needs an idp claim that differs from the issuer, ignoring case; with no idp
			// claim the result is false.
			return identityProvider != null && !StringComparer.OrdinalIgnoreCase.Equals(identityProvider, issuer);
		}
		internal static bool IsValidJson(string json)
		{
			// A null string counts as valid.
			if (json == null) return true;
			// Only text starting and ending with matching brackets is parsed, so leading
			// whitespace or a bare scalar gives false.
			if (json.StartsWith("[") && json.EndsWith("]") ||
				json.StartsWith("{") && json.EndsWith("}"))
			{
				try
				{
					var val = JToken.Parse(json);
					return true;
				}
				catch
				{
					// nothing to see here; it is not valid json
				}
			}
			return false;
		}
		internal static string EncodeUriToState(string url)
		{
			// UTF-8 bytes go to base64 and then to URL-safe characters.
			return UrlEncodeBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(url)));
		}

		internal static TokenResponse TryGetTokenResponse(string content)
		{
			// Blank content and content that fails to deserialize both give null.
			if (string.IsNullOrWhiteSpace(content)) return null;

			try
			{
				return JsonConvert.DeserializeObject<TokenResponse>(content);
			}
			catch
			{
				// action below is intended
			}
			return null;
		}

		private static string UrlEncodeBase64(string base64Input)
		{
			// Maps '+' to '.', '/' to '_' and '=' to '-', so a base64 value ab+/cd== becomes
			// ab._cd--.
			return base64Input.Replace('+', '.').Replace('/', '_').Replace('=', '-');
		}

		/// <summary>
		/// Holds both a successful token reply and an error reply; on failure the Error fields are
		/// set and the token fields stay null.
		/// </summary>
		internal class TokenResponse
		{
			[JsonProperty("access_token")]
			public string AccessToken { get; set; }

			[JsonProperty("token_type")]
			public string TokenType { get; set; }

			[JsonProperty("expires_in")]
			public long ExpiresIn { get; set; }

			[JsonProperty("scope")]
			public string Scope { get; set; }

			[JsonProperty("refresh_token")]
			public string RefreshToken { get; set; }

			[JsonProperty("id_token")]
			public string IdToken { get; set; }

			[JsonProperty("error")]
			public string Error { get; set; }

			[JsonProperty("error_description")]
			public string ErrorDescription { get; set; }

			[JsonProperty("error_codes")]
			public int[] ErrorCodes { get; set; }

			[JsonProperty("timestamp")]
			public DateTime Timestamp { get; set; }

			[JsonProperty("trace_id")]
			public string TraceId { get; set; }

			[JsonProperty("correlation_id")]
			public string CorrelationId { get; set; }
		}
	}
}
