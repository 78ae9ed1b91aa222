/*
 * Process-wide static flags, all false until other code sets them.
 */
namespace DaltaLin.AppServer
{
    public class ComputerListInfo
    {
        static public bool Updated = false;
        static public bool SessionUpdated = false;
        static public bool NotificationReceived = false;
    }
}
