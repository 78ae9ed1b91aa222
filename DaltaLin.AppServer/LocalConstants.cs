/*
 * Compile-time string constants, each spelled the same as its name.
 */
namespace DaltaLin.AppServer
{
    public class LocalConstants
    {
        public const string ServerPort = "ServerPort";
        public const string AppId = "AppId";
        public const string Notifications = "Notifications";
    }
}
