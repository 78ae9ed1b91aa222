/*
 * Serializes a wake request as a "WakeRequest" XML root holding an optional WakeMessage element
 * with base64-encoded UTF-8 text.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace DaltaLin.AppServer
{
    /// <summary>
    /// Class represents the body of a wake request sent to the WakeRequestService
    /// </summary>
    [DataContract(Name = "WakeRequest", Namespace = "")]
    public class WakeupRequest
    {
        /// <summary>
        /// EmitDefaultValue=false omits only null, so "" is still written as an empty element.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string WakeMessage { get; set; }

        public WakeupRequest()
        {
            WakeMessage = "";
        }

        public WakeupRequest(string message)
        {
            // Example: "rw" gives bytes 0x72 0x77, then "cnc=". A null message passes this test
            // and makes GetBytes throw.
            if (message != "")
            {
                UTF8Encoding encoder8 = new UTF8Encoding();
                byte[] bytes = encoder8.GetBytes(message);
                WakeMessage = Convert.ToBase64String(bytes);
            }
            else WakeMessage = "";
        }
    }
}
