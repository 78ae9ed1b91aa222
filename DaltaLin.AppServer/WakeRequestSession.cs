using System.Runtime.Serialization;

using DaltaLin.Common;

namespace DaltaLin.AppServer
{
    /// <summary>
    /// Class represent the Session of a Client added to the WakeRequestService
    /// </summary>
    [DataContract(Name = "Session", Namespace = "")]
    public class WakeRequestSession
    {
        [DataMember]
        public string LastStateChange { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string ExtendedStatus { get; set; }

        [DataMember(Name = "Id")]
        public string SessionId { get; set; }

       [DataMember]
        public long WakeableIn { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string LastKAReceived { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = true, Name = "KeepAlivePeriod")]
        public int KAPeriod { get; set; }

        protected WakeRequestSession()
        {
        }


        /// <summary>
        /// Create a instance based on existing session
        /// </summary>
        /// <param name="session">Session that database</param>
        protected WakeRequestSession(Session session)
        {
            SessionId = session.SessionId.ToString();
            Status = (int)session.Status;
            ExtendedStatus = session.ExtendedStatus == null ? string.Empty : session.ExtendedStatus;
            LastStateChange = CommonUtility.ISO8601UniversalDate(session.LastStateChange);
            LastKAReceived = CommonUtility.ISO8601UniversalDate(session.LastKAReceived);
            KAPeriod = session.KAPeriod;
            WakeableIn = session.WakeableIn;
        }

        /// <summary>
        /// Create a instance based on existing instance
        /// </summary>
        /// <param name="copyFrom">Instance to copy</param>
        protected WakeRequestSession(WakeRequestSession copyFrom)
        {
            SessionId = copyFrom.SessionId;
            Status = copyFrom.Status;
            ExtendedStatus = copyFrom.ExtendedStatus;
            LastStateChange = copyFrom.LastStateChange;
            LastKAReceived = copyFrom.LastKAReceived;
            KAPeriod = copyFrom.KAPeriod;
            WakeableIn = copyFrom.WakeableIn;
        }

        /// <summary>
        /// Creates a new <see cref="DaltaLin.AppServer.WakeRequestSession"/> instance based on <see cref="DaltaLin.Common.Session"/> instance
        /// </summary>
        /// <param name="session">Client Session that will be used as base</param>
        /// <returns>New instance of <see cref="DaltaLin.AppServer.WakeRequestSession"/> populated with values from given <see cref="DaltaLin.Common.Session"/> instance</returns>
        public static WakeRequestSession FromSession(Session session)
        {
            if (session == null)
                return null;
            return new WakeRequestSession(session);
        }
    }
}
