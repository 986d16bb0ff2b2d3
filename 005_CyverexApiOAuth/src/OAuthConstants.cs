namespace Cyverex.Api.OAuth
{
	/// <summary>
	/// Constants
	/// </summary>
	internal static class OAuthConstants
	{
		/// <summary>
		/// AuthenticationTypes
		/// </summary>
		internal static class AuthenticationTypes
		{
			/// <summary>
			/// The external authentication type name
			/// </summary>
			public const string ExternalAuthTypeName = "External";
			/// <summary>
			/// The windows authentication type name
			/// </summary>
			public const string Windows = "Windows";
			/// <summary>
			/// The ad authentication type name
			/// </summary>
			public const string ActiveDirectory = "ad";
			/// <summary>
			/// The office365 authentication type name
			/// </summary>
			public const string Office365 = "Microsoft";
		}

		/// <summary>
		/// AuthProviderTypes
		/// </summary>
		internal static class AuthProviderTypes
		{
			/// <summary>
			/// The windows authentication provider
			/// </summary>
			public const string Windows = "windows";
			/// <summary>
			/// The ad authentication provider
			/// </summary>
			public const string ActiveDirectory = "ad";
			/// <summary>
			/// The office365 authentication provider
			/// </summary>
			public const string Office365 = "office365";
		}

		/// <summary>
		/// GrantTypes
		/// </summary>
		internal static class GrantTypes
		{
			/// <summary>
			/// The refresh token
			/// </summary>
			public const string RefreshToken = "refresh_token";
			/// <summary>
			/// The password
			/// </summary>
			public const string Password = "password";
			/// <summary>
			/// The client credentials
			/// </summary>
			public const string ClientCredentials = "client_credentials";
			/// <summary>
			/// The authorization code flow
			/// </summary>
			public const string AuthorizationCode = "authorization_code";
			/// <summary>
			/// The saml1_1 bearer
			/// </summary>
			public const string Saml11Bearer = "urn:ietf:params:oauth:grant-type:saml1_1-bearer";
			/// <summary>
			/// The saml2 bearer
			/// </summary>
			public const string Saml20Bearer = "urn:ietf:params:oauth:grant-type:saml2-bearer";
			/// <summary>
			/// The jwt bearer
			/// </summary>
			public const string JwtBearer = "urn:ietf:params:oauth:grant-type:jwt-bearer";
			/// <summary>
			/// The user code device type
			/// </summary>
			public const string DeviceCode = "device_code";
		}

		/// <summary>
		/// Errors
		/// </summary>
		internal static class Errors
		{
			/// <summary>
			/// The unexpected error
			/// </summary>
			public const string UnexpectedError = "unexpected_error";
			/// <summary>
			/// The invalid client
			/// </summary>
			public const string InvalidClient = "invalid_client";
			/// <summary>
			/// The invalid grant
			/// </summary>
			public const string InvalidGrant = "invalid_grant";
			/// <summary>
			/// The invalid request
			/// </summary>
			public const string InvalidRequest = "invalid_request";
			/// <summary>
			/// The unsupported response type
			/// </summary>
			public const string UnsupportedResponseType = "unsupported_response_type";
			/// <summary>
			/// The unsupported grant type
			/// </summary>
			public const string UnsupportedGrantType = "unsupported_grant_type";
			/// <summary>
			/// The unauthorized client
			/// </summary>
			public const string UnauthorizedClient = "unauthorized_client";
		}


		internal static class General
		{
			/// <summary>
			/// Evaluates to ".Cyverex.External". Renaming ExternalAuthTypeName changes this value
			/// as well.
			/// </summary>
			public const string ExternalAuthCookieName = ".Cyverex." + AuthenticationTypes.ExternalAuthTypeName;
		}
	}
}
