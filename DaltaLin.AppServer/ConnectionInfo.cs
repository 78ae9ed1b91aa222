/*
 * Static strings equal to their own field names, and publicly assignable.
 */
namespace DaltaLin.AppServer
{
    public class ConnectionInfo
    {
        public static string ServerIP = "ServerIP";
        public static string ServerPort = "ServerPort";
    }
}
