/*
 * Names the three ways an OIDC client can authenticate at the token endpoint.
 */
namespace SolviDor.OIDC
{
    public enum ClientAuthenticationMethods
    {
        none,
        client_secret_basic,
        client_secret_post
    }
}
