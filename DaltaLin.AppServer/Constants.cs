/*
 * Process-wide settings and shared state live in static fields, so the UI, the listener and the
 * client threads all read and write the same values.
 */
using System;
using System.Windows;

namespace DaltaLin.AppServer
{
    public class LocalConstants
    {
        public const string ServerPort = "ServerPort";
        public const string AppId = "AppId";
    }
    public class ConnectionInfo
    {
        public static string ServerIP = "ServerIP";
        public static string ServerPort = "ServerPort";
    }

    public class ReturnInfo
    {
        public static string Result = "No Error";
    }

    public class ComputerListInfo
    {
        public static bool Updated = false;
        public static bool SessionUpdated = false;
    }

    public class LockHolder
    {
        /// <summary>
        /// Client threads hold this while they change the computer list.
        /// </summary>
        public static Object Lock = new object();
    }
}
