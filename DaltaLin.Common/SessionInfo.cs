/*
 * Carries a wake session's identifier and state as plain properties, named like those the Wake
 * class exposes, such as WakeURI, WakeState and SubStatus.
 */
using System;

namespace DaltaLin.Common
{
    public class SessionInfo
    {
        public Guid SessionId { get; set; }
        public bool HibernateSupported { get; set; }
        public string WakeURI { get; set; }
        public string LanStatus { get; set; }
        public string LastWakePacket { get; set; }
        public string PlatformType { get; set; }
        public string SubStatus { get; set; }
        public string WakeState { get; set; }
        public string WlanStatus { get; set; }
    }
}
