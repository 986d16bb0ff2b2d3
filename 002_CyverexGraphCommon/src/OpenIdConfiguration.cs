using System;
using Newtonsoft.Json;

namespace Cyverex.Graph.Common
{
    /// <summary>
    /// Enables clients to determine basic endpoint locations to begin the sign-in.
    /// </summary>
    public sealed class OpenIdConfiguration
    {
        /// <summary>
        /// Url of the authorization server's authorization endpoint
        /// </summary>
        [JsonProperty("authorization_endpoint")]
        public string AuthorizationEndpoint { get; set; }

        /// <summary>
        /// Url of the authorization server's token endpoint
        /// </summary>
        [JsonProperty("token_endpoint")]
        public string TokenEndpoint { get; set; }

        /// <summary>
        /// List of client authentication methods supported by this token endpoint
        /// </summary>
        [JsonProperty("token_endpoint_auth_methods_supported")]
        public string[] TokenAuthMethodsSupported { get; set; }

        /// <summary>
        /// Url of the authorization server's JWK set
        /// </summary>
        [JsonProperty("jwks_uri")]
        public string KeysUri { get; set; }

        /// <summary>
        /// List of the response_mode values that this OP supports
        /// </summary>
        [JsonProperty("response_modes_supported")]
        public string[] ResponseModeSupported { get; set; }

        /// <summary>
        ///  List of the Subject Identifier types that this OP supports
        /// </summary>
        [JsonProperty("subject_types_supported")]
        public string[] SubjectTypesSupported { get; set; }

        /// <summary>
        /// List of the JWS signing algorithms supported by the OP for the ID Token to encode the claims in a JWT
        /// </summary>
        [JsonProperty("id_token_signing_alg_values_supported")]
        public string[] IdTokenSigningAlgValuesSupported { get; set; }

        /// <summary>
        /// Boolean value specifying whether the OP supports HTTP-based logout
        /// </summary>
        [JsonProperty("http_logout_supported")]
        public bool HttpLogoutSupported { get; set; }

        /// <summary>
        /// Boolean value specifying whether the OP supports front-channel logout
        /// </summary>
        [JsonProperty("frontchannel_logout_supported")]
        public bool FrontchannelLogoutSupported { get; set; }

        /// <summary>
        /// URL at the OP to which an RP can perform a redirect to request that the End-User be logged out at the OP
        /// </summary>
        [JsonProperty("end_session_endpoint")]
        public string EndSessionEndpoint { get; set; }

        /// <summary>
        /// List of the OAuth 2.0 response_type values that this OP supports
        /// </summary>
        [JsonProperty("response_types_supported")]
        public string[] RresponseTypesSupported { get; set; }

        /// <summary>
        /// List of the OAuth 2.0 scope values that this OP supports
        /// </summary>
        [JsonProperty("scopes_supported")]
        public string[] ScopesSupported { get; set; }

        /// <summary>
        /// Issuer ID of the authorization server.
        /// </summary>
        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        /// <summary>
        /// List of the claim names that this OP may supply values for
        /// </summary>
        [JsonProperty("claims_supported")]
        public string[] ClaimsSupported { get; set; }

        /// <summary>
        /// Boolean value specifying whether the OP supports use of the request_uri parameter
        /// </summary>
        [JsonProperty("request_uri_parameter_supported")]
        public bool RequestUriParameterSupported { get; set; }

        /// <summary>
        /// URI of the userinfo endpoint
        /// </summary>
        [JsonProperty("userinfo_endpoint")]
        public string UserinfoEndpoint { get; set; }

        /// <summary>
        /// Custom property for authority endpoint.
        /// </summary>
        [JsonProperty("authority_endpoint")]
        public string AuthorityEndpoint { get; set; }

        /// <summary>
        /// Custom property for graph endpoint.
        /// </summary>
        [JsonProperty("graph_endpoint")]
        public string CyverexGraphEndpoint { get; set; }

        /// <summary>
        /// Reads a sign-in discovery document. Keys are mapped through the JsonProperty names. Keys
        /// absent from the json leave strings and arrays null and booleans false, so a missing flag
        /// reads the same as an unsupported one. Unknown keys are ignored. authority_endpoint and
        /// graph_endpoint are custom keys, so a standard discovery document leaves
        /// AuthorityEndpoint and CyverexGraphEndpoint null.
        /// </summary>
        public static OpenIdConfiguration FromString(string json)
        {
            return JsonConvert.DeserializeObject<OpenIdConfiguration>(json);
        }

        /// <summary>
        /// Writes compact single-line json using the same key names, so FromString(ToString())
        /// gives back the same values. Null properties are written as null rather than omitted.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
