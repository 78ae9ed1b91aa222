namespace DaltaLin.Common
{
    /// <summary>
    /// A client listed by the server: what it reported, and the state the wake request service
    /// last gave for its session.
    /// </summary>
    public class Client : Packet
    {
        public string Status { get; set; }
        public string ExtendedStatus { get; set; }
        public string LastKAReceived { get; set; }
        public string LastStateChange { get; set; }
        public int KAPeriod { get; set; }
        public long WakeableIn { get; set; }
    }
}
