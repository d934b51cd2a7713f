namespace MiniReader.Entities.Center
{
    public class OAuthResponse
    {
        /// <summary>
        /// The OAuth2 access token.
        /// </summary>
        public string access_token { get; set; }

        /// <summary>
        /// Must be "Bearer".
        /// </summary>
        public string token_type { get; set; }

        /// <summary>
        /// The OAuth2 refresh token.
        /// </summary>
        public string refresh_token { get; set; }

        /// <summary>
        /// Number of seconds until the access token is expired.
        /// </summary>
        public int expires_in { get; set; }

        /// <summary>
        /// Space-separated scopes granted to the token, following OAuth2.
        /// </summary>
        public string scope { get; set; }
    }
}
