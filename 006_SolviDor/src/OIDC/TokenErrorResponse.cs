/*
 * Models the JSON error body a token endpoint returns, with string constants for the error codes,
 * a parser and compact serialization.
 */
using SolviDor.Logging;
using Newtonsoft.Json;

namespace SolviDor.OIDC
{
    public static class TokenErrorCodes
    {
        public static string invalid_request = "invalid_request";
        public static string unauthorized_client = "unauthorized_client";
        public static string access_denied = "access_denied";
        public static string unsupported_response_type = "unsupported_response_type";
        public static string invalid_scope = "invalid_scope";
        public static string server_error = "server_error";
        public static string temporarily_unavailable = "temporarily_unavailable";
    }

    public class TokenErrorResponse
    {
        public string? error = null;
        public string? error_description = null;
        public string? error_uri = null;

        /// <summary>
        /// A null or malformed input makes deserialization throw; the exception is caught and
        /// logged, and null is returned.
        /// </summary>
        public static TokenErrorResponse? ParseFromString(string data)
        {
            TokenErrorResponse? ter = null;
            try
            {
                ter = JsonConvert.DeserializeObject<TokenErrorResponse>(data);
            }
            catch (System.Exception ex)
            {
                MetaLogging.Instance().LogError("TokenErrorResponse exception", ex);
                return null;
            }

            return ter;
        }

        /// <summary>
        /// Null fields are omitted, so a response with only error set serializes to a
        /// single-property JSON object.
        /// </summary>
        public override string ToString()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;

            return JsonConvert.SerializeObject(this, Formatting.None, settings);
        }
    }
}
