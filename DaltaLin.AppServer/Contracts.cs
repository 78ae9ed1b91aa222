/*
 * Defines the XML contracts exchanged with the wake server: the body posted for a wake request and
 * the session state read back. WakeupRequest carries an optional text message as Base64 of its
 * UTF-8 bytes. WakeRequestSession is filled either by DataContractSerializer from a server
 * response or from a common Session through FromSession, which turns its dates into ISO 8601
 * strings.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using DaltaLin.Common;

namespace DaltaLin.AppServer
{
    [DataContract(Name = "WakeRequest", Namespace = "")]
    public class WakeupRequest
    {
        /// <summary>
        /// Only a null value is left out of the XML, so the empty string set by both constructors
        /// is still written as an element.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string WakeMessage { get; set; }

        public WakeupRequest()
        {
            WakeMessage = "";
        }

        /// <summary>
        /// For example, the message "rw" becomes the bytes 0x72 0x77 and is sent as "cnc=".
        /// </summary>
        public WakeupRequest(string message)
        {
            if (message != "") {
                UTF8Encoding encoder = new UTF8Encoding();
                byte[] messageBytes = encoder.GetBytes(message);
                WakeMessage = Convert.ToBase64String(messageBytes);
            }
            else
                WakeMessage = "";
        }
    }

    [DataContract(Name = "Session", Namespace = "")]
    public class WakeRequestSession
    {
        /// <summary>
        /// With no Order set, DataContractSerializer expects these elements in alphabetical order
        /// of their XML names (ExtendedStatus, Id, KeepAlivePeriod and so on).
        /// </summary>
        [DataMember]
        public string LastStateChange { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string ExtendedStatus { get; set; }

        [DataMember(Name = "Id")]
        public string SessionId { get; set; }

        [DataMember]
        public Int64 WakeableIn { get; set; }

        #region Server Response
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string LastKAReceived { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = true, Name = "KeepAlivePeriod")]
        public Int32 KAPeriod { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string LastWakeAttempt { get; set; }
        #endregion Server Response

        protected WakeRequestSession() { }
        protected WakeRequestSession(Session session)
        {
            SessionId = session.SessionId.ToString();
            Status = (int)session.Status;
            // A null extended status becomes an empty string, so this path never yields null here.
            ExtendedStatus = (session.ExtendedStatus == null) ? string.Empty : session.ExtendedStatus;
            LastStateChange = DaltaLin.Common.CommonUtility.ISO8601UniversalDate(session.LastStateChange);
            LastKAReceived = DaltaLin.Common.CommonUtility.ISO8601UniversalDate(session.LastKAReceived);
            KAPeriod = session.KAPeriod;
            WakeableIn = session.WakeableIn;
            LastWakeAttempt = DaltaLin.Common.CommonUtility.ISO8601UniversalDate(session.LastWakeAttempt);
        }
        protected WakeRequestSession(WakeRequestSession copyFrom)
        {
            SessionId = copyFrom.SessionId;
            Status = copyFrom.Status;
            ExtendedStatus = copyFrom.ExtendedStatus;
            LastStateChange = copyFrom.LastStateChange;
            LastKAReceived = copyFrom.LastKAReceived;
            KAPeriod = copyFrom.KAPeriod;
            WakeableIn = copyFrom.WakeableIn;
            LastWakeAttempt = copyFrom.LastWakeAttempt;
        }
        /// <summary>
        /// Returns null for null input, so callers can pass a missing session straight through.
        /// </summary>
        public static WakeRequestSession FromSession(Session session)
        {
            if (session == null)
                return null;
            return new WakeRequestSession(session);
        }
    }

}
