using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolviDor.OIDC
{
    public class WellKnownProviderConfiguration
    {
        /* OIDC:
         * REQUIRED - URL using the https scheme with no query or fragment component that the OP asserts as its Issuer Identifier.
         * If Issuer discovery is supported, this value MUST be identical to the issuer value returned by WebFinger
         * This also MUST be identical to the iss Claim value in ID Tokens issued from this Issuer. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string issuer;

        /* OIDC:
         * REQUIRED. 
         * URL of the OP's OAuth 2.0 Authorization Endpoint [OpenID.Core]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string authorization_endpoint;

        /* OIDC:
         * URL of the OP's OAuth 2.0 Token Endpoint [OpenID.Core].
         * This is REQUIRED unless only the Implicit Flow is used. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string token_endpoint;

        /* RFC 8414
         * JSON array containing a list of client authentication
         * methods supported by this token endpoint.  Client authentication
         * method values are used in the
         * "token_endpoint_auth_method" parameter defined in Section 2 of
         * [RFC7591].  If omitted, the default is "client_secret_basic" --
         * the HTTP Basic Authentication Scheme specified in Section 2.3.1 of
         * OAuth 2.0 [RFC6749].*/
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> token_endpoint_auth_methods_supported;

        /* RFC8414
         * OPTIONAL.  JSON array containing a list of the JWS signing
         * algorithms ("alg" values) supported by the token endpoint for the
         * signature on the JWT [JWT] used to authenticate the client at the
         * token endpoint for the "private_key_jwt" and "client_secret_jwt"
         * authentication methods.  Servers SHOULD support "RS256".  The value
         * "none" MUST NOT be used. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> token_endpoint_auth_signing_alg_values_supported;

        /* OIDC:
         * RECOMMENDED. URL of the OP's UserInfo Endpoint [OpenID.Core]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string userinfo_endpoint;

        /* OIDC:
         * REQUIRED. URL of the OP's JSON Web Key Set [JWK] document.  This contains the signing
         * key(s) the RP uses to validate signatures from the OP.  The JWK Set
         * MAY also contain the Server's encryption key(s), which are used by RPs
         * to encrypt requests to the Server.  When both signing and encryption
         * keys are made available, a use (Public Key Use) parameter value is REQUIRED for all keys in
         * the referenced JWK Set to indicate each key's intended usage.
         * Although some algorithms allow the same key to be used for both
         * signatures and encryption, doing so is NOT RECOMMENDED, as it is less
         * secure.  The JWK x5c parameter MAY be used to provide X.509
         * representations of keys provided.  When used, the bare key values
         * MUST still be present and MUST match those in the certificate. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string jwks_uri;


        /* OIDC:
         * OPTIONAL. URL of an OP iframe that supports cross-origin communications for session state information with the RP Client, using the HTML5 postMessage API. The page is loaded from an invisible iframe embedded in an RP page so that it can run in the OP's security context. It accepts postMessage requests from the relevant RP iframe and uses postMessage to post back the login status of the End-User at the OP. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string check_session_iframe;

        /* OIDC:
         * OPTIONAL. URL at the OP to which an RP can perform a redirect to request that the End-User be logged out at the OP. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string end_session_endpoint;

        /* OIDC:
         * RECOMMENDED.URL of the OP's Dynamic Client Registration Endpoint [OpenID.Registration]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string registration_endpoint;

        /* OIDC:
         * RECOMMENDED. JSON array containing a list of the OAuth 2.0 [RFC6749] scope values that this server supports.  The server MUST support the openid scope value.  Servers MAY choose not to advertise some supported scope values even when this parameter is used, although those defined in [OpenID.Core] SHOULD be listed, if supported. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> scopes_supported;

        /* OIDC:
         * A REQUIRED. JSON array containing a list of the OAuth 2.0 response_type values that this OP supports.  Dynamic OpenID Providers MUST support the code, id_token, and the token id_token Response Type values. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> response_types_supported;

        /* OIDC:
         * OPTIONAL.  JSON array containing a list of the OAuth 2.0 response_mode values that this OP supports, as specified in OAuth 2.0 Multiple Response Type Encoding Practices [OAuth.Responses].  If omitted, the default for Dynamic OpenID Providers is ["query", "fragment"]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> response_modes_supported;

        /* OIDC:
         * OPTIONAL.  JSON array containing a list of the OAuth 2.0 Grant Type values that this OP supports.  Dynamic OpenID Providers MUST support the authorization_code and implicit Grant Type values and MAY support other Grant Types.
If omitted, the default value is ["authorization_code", "implicit"]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> grant_types_supported;

        /* OIDC:
         * OPTIONAL.  JSON array containing a list of the Authentication Context Class References that this OP supports. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> acr_values_supported;

        /* OIDC:
         * Required. JSON array containing a list of the Subject Identifier types that this OP supports.  Valid types include pairwise and public. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> subject_types_supported;

        /* OIDC:
         * OPTIONAL, REQUIRED if id_token_signing_alg_values_supported is not none.  JSON array containing a list of the JWS signing algorithms (alg values) supported by the UserInfo Endpoint to encode the Claims in a JWT [JWT].  The value none MAY be included. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> userinfo_signing_alg_values_supported;

        /* OIDC:
         * OPTIONAL.  JSON array containing a list of the JWE encryption algorithms (alg values) [JWE] supported by the UserInfo Endpoint to encode the Claims in a JWT [JWT]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> userinfo_encryption_alg_values_supported;

        /* OIDC:
         * OPTIONAL.  JSON array containing a list of the JWE encryption algorithms (enc values) [JWE] supported by the UserInfo Endpoint to encode the Claims in a JWT [JWT]. If userinfo_encryption_enc_values_supported is included, userinfo_encryption_alg_values_supported MUST also be provided. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> userinfo_encryption_enc_values_supported;

        /* OIDC:
         * REQUIRED.  JSON array containing a list of the JWS signing algorithms (alg values) [JWA] supported by the OP for the ID Token to encode the Claims in a JWT [JWT]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> id_token_signing_alg_values_supported;

        /* OIDC:
         * OPTIONAL.  JSON array containing a list of the JWE encryption algorithms (alg values) [JWE] supported by the OP for the ID Token to encode the Claims in a JWT [JWT]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> id_token_encryption_alg_values_supported;

        /* OIDC:
         * OPTIONAL.  JSON array containing a list of the JWE encryption algorithms (enc values) [JWE] supported by the OP for the ID Token to encode the Claims in a JWT [JWT]. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> id_token_encryption_enc_values_supported;

        /* OIDC:
         * OPTIONAL. JSON array containing a list of the JWS [JWS] signing algorithms (alg values) supported by the OP for Request Objects, which are described in Section 6.1 of OpenID Connect Core 1.0 [OpenID.Core].  These algorithms are used both when the Request Object is passed by value (using the request parameter) and when it is passed by reference (using the request_uri parameter).

Servers SHOULD support none and RS256.*/
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> request_object_signing_alg_values_supported;

        /* OIDC:
         * OPTIONAL. JSON array containing a list of the display parameter values that the OpenID Provider supports. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> display_values_supported;

        /* OIDC:
         * OPTIONAL.  JSON array containing a list of the Claim Types that the OpenID Provider supports.  These Claim Types are described in Section 5.6 of OpenID Connect Core 1.0 [OpenID.Core].  Values defined by this specification are normal, aggregated, and distributed.  If omitted, the implementation supports only normal Claims. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> claim_types_supported;

        /* OIDC:
         * RECOMMENDED.  JSON array containing a list of the Claim Names of the Claims that the OpenID Provider MAY be able to supply values for.  Note that for privacy or other reasons, this might not be an exhaustive list. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> claims_supported;

        /* OIDC:
         * OPTIONAL.  Boolean value specifying whether the OP supports use of the claims parameter, with true indicating support. If omitted, the default value is false. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? claims_parameter_supported;

        /* OIDC:
         * OPTIONAL.  Languages and scripts supported for values in Claims being returned, represented as a JSON array of BCP47 [RFC5646] language tag values.  Not all languages and scripts are necessarily supported for all Claim values. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> claims_locales_supported;

        /* OIDC:
         * OPTIONAL.  Boolean value specifying whether the OP supports use of the request parameter, with true indicating support. If omitted, the default value is false. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? request_parameter_supported;

        /* OIDC:
         * OPTIONAL.  Boolean value specifying whether the OP supports use of the request_uri parameter, with true indicating support.  If omitted, the default value is true. */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? request_uri_parameter_supported;

        /* OIDC:
         * OPTIONAL.  Boolean value specifying whether the OP requires any request_uri values used to be pre-registered using the request_uris registration parameter.  Pre-registration is REQUIRED when the value is true.
If omitted, the default value is false.
         */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? require_request_uri_registration;

        /* OIDC:
         * OPTIONAL. URL that the OpenID Provider provides to people to read about the OP's requirements on how to use the data provided by the OP.
         */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string service_documentation;

        /* OIDC:
         * Optional. Languages and scripts supported for the user interface, represented as a JSON array of BCP47 [RFC5646] language tag values.
         */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> ui_locales_supported;

        /* OIDC:
         * Optional. JSON array containing a list of the JWE encryption algorithms (enc values) [JWE] supported by the OP for Request Objects. These algorithms are used both when the Request Object is passed by value and when it is passed by reference.
         */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> request_object_encryption_enc_values_supported;

        /* OIDC:
         * Optional. JSON array containing a list of the JWE encryption algorithms (alg values) [JWE] supported by the OP for Request Objects. These algorithms are used both when the Request Object is passed by value and when it is passed by reference.
         */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> request_object_encryption_alg_values_supported;

        /* OIDC:
         * OPTIONAL.  URL that the OpenID Provider provides to the person registering the Client to read about the OP's requirements on how the Relying Party can use the data provided by the OP.  The registration process SHOULD display this URL to the person registering the Client if it is given.
         */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string op_policy_uri;

        /* OIDC:
         * OPTIONAL.  URL that the OpenID Provider provides to the person registering the Client to read about OpenID Provider's terms of service.  The registration process SHOULD display this URL to the person registering the Client if it is given.
         */
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string op_tos_uri;
    }
}
