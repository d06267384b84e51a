/*
 * Plain holder for the form fields of an authorization-code token request, with no validation of
 * its own.
 */
using Newtonsoft.Json;

namespace SolviDor.OIDC
{
    public class TokenRequest
    {
        /* required */
        public string grant_type;
        public string code;

        /* optional */
        public string client_id;
        public string client_secret;

        public string redirect_uri;
    }
}
