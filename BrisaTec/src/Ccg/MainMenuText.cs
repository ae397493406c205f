/*
 * Collects the main menu status string keys as compile-time constants, so the authentication,
 * connection and logout states share one spelling wherever they are used.
 */
namespace BrisaTec.Ccg
{
    class MainMenuText
    {
    	public const string Authenticating = "MainMenu_Authenticating";
    	public const string Authenticated = "MainMenu_Authenticated";
    	public const string AuthenticationFailed = "MainMenu_AuthFailed";

        public const string Connecting = "MainMenu_Connecting";
    	public const string Connected = "MainMenu_Connected";
    	public const string ConnectFailed = "MainMenu_ConnectFailed";
        public const string TryAgainLater = "MainMenu_TryAgainLater";

        /// <summary>
        /// Cancel and LoggingOut lack the MainMenu_ prefix that the other keys share.
        /// </summary>
        public const string Cancel = "Cancel";
        public const string LoggingOut = "Menu_LoggingOut";
    }
}
