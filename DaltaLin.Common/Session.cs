using System;

namespace DaltaLin.Common
{
    /// <summary>
    /// A session as the wake request service keeps it.
    /// </summary>
    public class Session
    {
        public Guid SessionId { get; set; }
        public Constants.Status Status { get; set; }
        public string ExtendedStatus { get; set; }
        public DateTime LastStateChange { get; set; }
        public DateTime LastKAReceived { get; set; }
        public DateTime LastWakeAttempt { get; set; }
        public int KAPeriod { get; set; }
        public long WakeableIn { get; set; }
    }
}
