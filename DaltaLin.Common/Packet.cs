using System;
using System.Runtime.Serialization;

namespace DaltaLin.Common
{
    /// <summary>
    /// What a client sends the server, one JSON object per connection. The server cuts the text at
    /// the first '}', so the packet stays flat.
    /// </summary>
    [DataContract]
    public class Packet
    {
        [DataMember]
        public int action { get; set; }

        [DataMember]
        public string machineName { get; set; }

        [DataMember]
        public string WakeURI { get; set; }

        [DataMember]
        public string WakeState { get; set; }

        [DataMember]
        public Guid SessionId { get; set; }
    }
}
