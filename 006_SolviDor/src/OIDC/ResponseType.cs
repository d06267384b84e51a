namespace SolviDor.OIDC
{
    /// <summary>
    /// response types to distinguish between implicitobject and explicit OpenID Connect flows
    /// </summary>
    public static class ResponseType
    {
        /// <summary>
        /// response key for authorization code
        /// </summary>
        public const string code = "code";
        /// <summary>
        /// response key for access_token
        /// </summary>
        public const string token = "token";
    }

}
