namespace SolviDor.OIDC
{
    /// <summary>
    /// display for displaying the type of the login
    /// </summary>
    public static class Display
    {
        /// <summary>
        /// display type: full user agent page view
        /// </summary>
        public const string PAGE = "page";

        /// <summary>
        /// display type: popup user agent window view
        /// </summary>
        public const string POPUP = "popup";
        /// <summary>
        /// Values stay lowercase because they are the OpenID Connect display parameter values.
        /// </summary>
        public const string TOUCH = "touch";
        public const string WAP = "wap";
    }

}
