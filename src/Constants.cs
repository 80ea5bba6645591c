namespace TwitterWebPart
{
    using System.Configuration;

    /// <summary>
    /// class holding the web part's settings.
    /// </summary>
    class Constants
    {
        /// <summary>
        /// Path of the list holding the users' access tokens, below the site's root web.
        /// </summary>
        public static string _twitterWebpartList = "/Lists/TwitterWebPartList/";

        /// <summary>
        /// The registered application's credentials, from web.config's appSettings.
        /// </summary>
        public static string _consumerKey = ConfigurationManager.AppSettings["ConsumerKey"];
        public static string _consumerSecret = ConfigurationManager.AppSettings["ConsumerSecret"];
    }
}
