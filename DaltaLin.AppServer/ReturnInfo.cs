/*
 * Shared result text that WakeServer calls overwrite and the window displays.
 */
namespace DaltaLin.AppServer
{
    public class ReturnInfo
    {
        public static string Result = "No Error";
    }
}
