namespace SolviDor.OIDC
{
    /// <summary>
    /// list of prompt types for authentication
    /// </summary>
    public static class Prompt
    {
        /// <summary>
        /// prompt type: none
        /// </summary>
        public const string NONE = "none";
        /// <summary>
        /// prompt type: login
        /// </summary>
        public const string LOGIN = "login";
        /// <summary>
        /// prompt type: consent
        /// </summary>
        public const string CONSENT = "consent";
        /// <summary>
        /// prompt type: select_account
        /// </summary>
        public const string SELECTACCOUNT = "select_account";
    }

}
