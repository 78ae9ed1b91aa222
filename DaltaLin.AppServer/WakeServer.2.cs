/*
 * Client for a wake-request REST service. Each call fills a URL format, then CreateSignedUrl
 * appends an HMAC-SHA256 signature of the path and query, keyed by the base64-decoded secret from
 * app settings. The request is sent with HttpWebRequest using XML bodies. The outcome becomes a
 * bool, and a readable message goes into the static ReturnInfo.Result, which every instance and
 * thread shares. ReadUpdates stores the server's read token in readToken, and AcknowledgeUpdates
 * needs it, so ReadUpdates must run first on the same instance. Subscribe and Unsubscribe use the
 * same URL and differ only by POST versus DELETE.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Web;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Collections.Generic;

using DaltaLin.Common;
using System.Threading;

namespace DaltaLin.AppServer
{
    /// <summary>
    /// Class with functions to call to the WakeRequestService rest services
    /// </summary>
    public class WakeServer
    {
       
        #region Fields
        /// <summary>
        /// One logger, named after the declaring type.
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region WakeRequestService

        /// <summary>
        /// Appended after signing. CreateSignature ignores everything from "signature" on, so
        /// re-signing an already signed URL gives the same value.
        /// </summary>
        private static readonly string SIGNATURE_QUERY = "&signature={0}";

        /// <summary>
        /// Placeholder {3} (app id) comes before {2} (api key) in the text, so callers pass the key
        /// third and the app id fourth. Example: tokens (S, X, K, A) give
        /// "S/X/wakerequests?appId=A&amp;apikeyid=K".
        /// </summary>
        private static readonly string WR_WAKE_URL_FORMAT = "{0}/{1}/wakerequests?appId={3}&apikeyid={2}";

        /// <summary>
        /// Session state URL: {0} is the server base, {1} the session id, {2} the api key.
        /// </summary>
        private static readonly string WR_SERVER_URL_FORMAT = "{0}/{1}?apikeyid={2}";

        /// <summary>
        /// Callers pass "" for {2}, so the query reads "data=&amp;apikeyid=K".
        /// </summary>
        private static readonly string WR_SUBSCRIBE_URL_FORMAT = "{0}/{1}/subscriptions?data={2}&apikeyid={3}";

        /// <summary>
        /// Lists pending updates for all subscribed sessions, not just one.
        /// </summary>
        private static readonly string WR_UPDATES_URL_FORMAT = "{0}/updates?apikeyid={1}";

        /// <summary>
        /// {1} is the read token, URL-encoded by AcknowledgeUpdates because it sits in the path.
        /// </summary>
        private static readonly string WR_ACK_URL_FORMAT = "{0}/updates/{1}?apikeyid={2}";

        /// <summary>
        /// Line ending used to close the error messages stored in ReturnInfo.Result.
        /// </summary>
        public const string CRLF = "\r\n";

        /// WakeRequestService API Key to be used by default
        private string WakeRequestApiKey = null;

        /// WakeRequestService Secret Key to be used by default
        private string WakeRequestSecretKey = null;

        /// <summary>
        /// Set by each successful ReadUpdates from the X-Read-Token header, which may leave it
        /// null, and used by AcknowledgeUpdates. It is never cleared after an acknowledge.
        /// </summary>
        public string readToken = null;

        /// <summary>
        /// Becomes {0} in every format, which adds its own "/", so a value ending in "/" yields a
        /// double slash.
        /// </summary>
        string wakeServer = "";

        /// <summary>
        /// Applied only to the session-state GET and the wake POST.
        /// </summary>
        private static bool HttpKeepAlive = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="wakeServer">Wake Service obtained from discovery</param>
        public WakeServer(string wakeServer)
        {
            // A missing setting yields null. CreateSignedUrl then returns null, and every service
            // call fails before any request is sent.
            WakeRequestApiKey = System.Configuration.ConfigurationManager.AppSettings["WakeRequestApiKey"];
            WakeRequestSecretKey = System.Configuration.ConfigurationManager.AppSettings["WakeRequestSecretKey"];
            this.wakeServer = wakeServer;
        }

        #endregion WakeRequestService

        #endregion Fields

        #region Methods

        #region Helper Methods

        /// <summary>
        /// Creates a signed URI from the URL format by appending the APIKEY, SIGNATURE and other tokens
        /// WakeRequestService http requests needs the apikeyid in the form XXXX/sessions/updates/states?apikeyid=guid
        /// </summary>
        /// <param name="urlFormat"></param>
        /// <param name="tokens"></param>
        /// <returns>signed URI</returns>
        private string CreateSignedUrl(string urlFormat, params string[] tokens)
        {
            // Both keys are required. The null return makes callers report "no baseurl", except
            // GetSessionState, which just returns null.
            if (string.IsNullOrEmpty(this.WakeRequestApiKey) || string.IsNullOrEmpty(this.WakeRequestSecretKey))
            {
                log.Info("ERROR: WakeRequest ApiKeyId and Secret are required. Please check the Key values");
                return null;
            }

            // Each format's highest placeholder index must be below the number of tokens passed,
            // or string.Format throws.
            string baseUrl = string.Format(urlFormat, tokens);

            // The secret must be base64. Otherwise Convert throws FormatException, and it reaches
            // the caller because callers invoke this before their try blocks.
            byte[] key = Convert.FromBase64String(WakeRequestSecretKey);
            Uri uri;
            // The TryCreate result is not checked; if parsing fails, uri stays null and
            // CreateSignature throws ArgumentNullException.
            Uri.TryCreate(baseUrl, UriKind.RelativeOrAbsolute, out uri);
            // The signature becomes the last query parameter, after everything that was signed.
            return baseUrl + string.Format(SIGNATURE_QUERY, CreateSignature(uri, key));
        }

        /// <summary>
        /// Creates a URI signature, per the requirements of WakeRequest
        /// Signature should signs the path and query string
        /// </summary>
        /// <param name="uri">This is Uri that we wish to sign.</param>
        /// <param name="key">This is byte array key used to sign the path and query of the provided Uri.</param>
        /// <returns>string Signature</returns>
        public static string CreateSignature(Uri uri, byte[] key)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri", "uri is required");
            }

            if (key == null)
            {
                throw new ArgumentNullException("key", "key is requried");
            }

            // Only PathAndQuery is signed, so scheme and host don't affect the result. The search
            // is case-insensitive and cuts at the first "signature" found. Example:
            // "/S/X?apikeyid=K&signature=Z" signs "/S/X?apikeyid=K".
            var sigIndex = uri.PathAndQuery.IndexOf("signature", StringComparison.OrdinalIgnoreCase);
            var stringToSign = "";
            if (sigIndex < 0)
            {
                // Trailing '?' and '&' are trimmed, so "/p?a=1&" and "/p?a=1" sign identically.
                stringToSign = uri.PathAndQuery.TrimEnd('?', '&');
            }
            else
            {
                stringToSign = uri.PathAndQuery.Substring(0, sigIndex).TrimEnd('?', '&');
            }
            // The server must hash the same UTF-8 bytes of this exact string for the signatures to
            // match.
            var bytes = System.Text.Encoding.UTF8.GetBytes(stringToSign);
            byte[] hash = null;
            // The HMAC object is disposed as soon as the single hash is computed.
            using (var mac = new HMACSHA256(key))
            {
                hash = mac.ComputeHash(bytes);
            }
            // Base64 output may contain '+', '/' and '=', so it is URL-encoded to survive in the
            // query string.
            return HttpUtility.UrlEncode(Convert.ToBase64String(hash));
        }

        #endregion Helper Methods

        #region WakeRequestService Service Methods

        /// <summary>
        /// Return a instance of <see cref="WakeRequestSession"/> for the passed session
        /// </summary>
        /// <param name="sessionId">ID of the session that wish to read</param>
        /// <returns><see cref="WakeRequestSession"/> or null if error</returns>
        public WakeRequestSession GetSessionState(Guid sessionId)
        {
            // Tokens map to {0} server, {1} session id, {2} api key.
            string url = this.CreateSignedUrl(WR_SERVER_URL_FORMAT, this.wakeServer, sessionId.ToString(), this.WakeRequestApiKey);

            // ReturnInfo.Result is left untouched on this path.
            if (url == null)
                return null;

            log.Info(" >> GetSessionState baseurl = " + url);
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.Method = "GET";
            request.Accept = "application/xml";
            request.KeepAlive = HttpKeepAlive;

            // The XML root must match the "Session" contract with an empty namespace, as declared
            // on WakeRequestSession.
            DataContractSerializer ser = new DataContractSerializer(typeof(WakeRequestSession));
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // HTTP error codes make GetResponse throw WebException, which is handled by
                    // the catch below. Any 2xx body is deserialized without checking the status.
                    return (WakeRequestSession)ser.ReadObject(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                // On any error only the message is kept, and null is returned.
                ReturnInfo.Result = ex.Message;
                log.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Wakes the session with a wakeup request (Generic wake or targeted).  WakeMessage is optional
        /// on most wake calls but required for remote wake support because no applicationId is passed
        /// on a remote wake request.  WakeMessage provides equivalent information.
        /// </summary>
        /// <param name="sessionId">ID of the session  that wish to wake</param>
        /// <param name="applicationId">ApplicationId of up-level application</param>
        /// <param name="message">optional 4-byte message to pass to server</param>
        /// <returns>True if OK, False otherwise</returns>
        public bool WakeWithMessage(Guid sessionId, Guid applicationId, string message)
        {
            // The app id goes last to fill {3}. Guid.Empty still appears in the URL as all zeros.
            string url = this.CreateSignedUrl(WR_WAKE_URL_FORMAT, this.wakeServer, sessionId.ToString(), this.WakeRequestApiKey, applicationId.ToString());
            
            if (url == null)
            {
                ReturnInfo.Result = "no baseurl";
                return false;
            }
            
            log.Info(" >> WakeRequest baseurl = " + url);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.Method = "POST";
            request.ContentType = "application/xml";
            request.Accept = "application/xml";
            request.KeepAlive = HttpKeepAlive;

            // The body is a WakeupRequest, which base64-encodes a non-empty message.
            DataContractSerializer serializer = new DataContractSerializer(typeof(WakeupRequest));

            try
            {
                // The request stream must be written and closed before GetResponse sends the POST.
                using (Stream requestStream = request.GetRequestStream())
                    serializer.WriteObject(requestStream, new WakeupRequest(message));
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 204 No Content counts as success; any other 2xx status falls to the
                    // else branch.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        // An empty app id marks the wake as generic in the result text.
                        if (applicationId == Guid.Empty)
                            ReturnInfo.Result = "Generic Wake Sent";
                        else ReturnInfo.Result = "Targeted Wake Sent with " + message + " message parameter";
                        log.Info(ReturnInfo.Result);
                       return true;
                    }
                    else
                    {
                        // An absent X-SubStatusCode header concatenates as an empty string.
                        ReturnInfo.Result = "Wake not sent. Received error from Wake Server: " + response.StatusCode + " " + response.StatusDescription
                            + "\r\nSubstatuscode received: " + response.Headers.Get("X-SubStatusCode") + CRLF;
                        log.Info(ReturnInfo.Result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Error statuses arrive here as WebException, so only its message is kept, without
                // the sub-status.
                ReturnInfo.Result = ex.Message;
                log.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Subscribe to updates to the passed session.  Can support multiple subscribes on the same session
        /// All subscription updates will be sent on one read updates call
        /// </summary>
        /// <param name="sessionId">ID of the session that wish to read</param>
        /// <remarks>Note that its willl return the last state (and no body) on every subscribe so to 
        /// support state changes that occurred when client wasn't looking for subscription updates</remarks>
        /// <returns>True if OK, False otherwise</returns>
        public bool Subscribe(Guid sessionId)
        {
            // An empty id is rejected without sending a request or changing ReturnInfo.Result.
            if (sessionId == Guid.Empty)
                return false;

            // The empty string fills the data parameter ({2}), with the key as {3}.
            string url = this.CreateSignedUrl(WR_SUBSCRIBE_URL_FORMAT, this.wakeServer, sessionId.ToString(), "", this.WakeRequestApiKey);

            if (url == null)
            {
                ReturnInfo.Result = "no baseurl";
                return false;
            }


            log.Info(" >> Subscribe baseurl = " + url);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/xml";
            request.Accept = "application/xml";
            // Declares an empty body, since nothing is written to the request stream.
            request.ContentLength = 0;
            // Declared outside the try so the general catch can still read a response it has
            // received.
            HttpWebResponse response = null;

            try
            {
                using (response = (HttpWebResponse)request.GetResponse())
                {
                    // Subscribe succeeds on 200, whereas Unsubscribe expects 204.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        ReturnInfo.Result = "Subscribe sent";
                        log.Info(ReturnInfo.Result);
                        return true;
                    }
                    else
                    {
                        ReturnInfo.Result = "Subscribe failed. Received error from Wake Server: " + response.StatusCode + " " + response.StatusDescription
                            + "\r\nSubstatuscode received: " + response.Headers.Get("X-SubStatusCode") + CRLF;
                        log.Info(ReturnInfo.Result);
                    }
                }
            }
            catch (WebException wex)
            {
                // For HTTP error codes the WebException carries the server's response, so its
                // status and sub-status are reported before it is closed.
                HttpWebResponse errorResponse = wex.Response as HttpWebResponse;
                if (errorResponse != null)
                    ReturnInfo.Result = "Subscribe failed. Received error from Wake Server: " 
                        + errorResponse.StatusCode + " " 
                        + " \r\nSubstatuscode received: " 
                        + errorResponse.Headers.Get("X-SubStatusCode") + CRLF;
                else ReturnInfo.Result = wex.Message;
                log.Info(ReturnInfo.Result);
                if (errorResponse != null)
                    errorResponse.Close();
            }
            catch (Exception ex)
            {
                // Non-null here only if the failure happened after GetResponse returned.
                if (response != null)
                {
                    ReturnInfo.Result = "Subscribe failed. Received error from Wake Server: " + response.StatusCode + " " + response.StatusDescription
                        + "\r\nSubstatuscode received: " + response.Headers.Get("X-SubStatusCode") + CRLF;
                    log.Info(ReturnInfo.Result);
                }
                else ReturnInfo.Result = ex.Message;
                log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Unsubscribe to updates to the passed session
        /// </summary>
        /// <param name="sessionId">ID of the session that wish to read</param>
        /// <returns>True if OK, False otherwise</returns>
        public bool Unsubscribe(Guid sessionId)
        {
            if (sessionId == Guid.Empty) return false;

            // Same URL as Subscribe; the DELETE method below is what unsubscribes.
            string url = this.CreateSignedUrl(WR_SUBSCRIBE_URL_FORMAT, this.wakeServer, sessionId.ToString(), "",this.WakeRequestApiKey);

            if (url == null)
            {
                ReturnInfo.Result = "no baseurl";
                return false;
            }

            log.Info(" >> Unsubscribe baseurl = " + url);
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "DELETE";
            request.ContentType = "application/xml";
            request.Accept = "application/xml";
            request.ContentLength = 0;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Success is 204 here, not the 200 that Subscribe accepts.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        ReturnInfo.Result = "Unsubscribe sent";
                        log.Info(ReturnInfo.Result);
                        return true;
                    }
                    else
                    {
                        ReturnInfo.Result = "Unsubscribe failed. Received error from Wake Server: " + response.StatusCode + " " + response.StatusDescription
                            + "\r\nSubstatuscode received: " + response.Headers.Get("X-SubStatusCode") + CRLF;
                        log.Info(ReturnInfo.Result);
                    }
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse errorResponse = wex.Response as HttpWebResponse;
                if (errorResponse != null)
                    ReturnInfo.Result = "Unsubscribe failed. Received error from Wake Server: "
                        + errorResponse.StatusCode + " "
                        + " \r\nSubstatuscode received: "
                        + errorResponse.Headers.Get("X-SubStatusCode") + CRLF;
                else ReturnInfo.Result = wex.Message;
                log.Info(ReturnInfo.Result);
                if (errorResponse != null)
                    errorResponse.Close();
            }
            catch (Exception ex)
            {
                // Non-web failures keep only the exception message.
                ReturnInfo.Result = ex.Message;
                log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Read Updates to any subscribed sessions
        /// </summary>
        /// <returns>True if OK, False otherwise</returns>
        public bool ReadUpdates(LinkedList<DaltaLin.Common.Client> clientList)
        {
            // Tokens map to {0} server and {1} api key; the call is not tied to any session id.
            string url = this.CreateSignedUrl(WR_UPDATES_URL_FORMAT, this.wakeServer, this.WakeRequestApiKey);

            if (url == null)
            {
                ReturnInfo.Result = "no baseurl";
                return false;
            }

            log.Info(" >> ReadUpdates baseurl = " + url);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.ContentType = "application/xml";
            request.Accept = "application/xml";
            // A GET with an explicit empty body length.
            request.ContentLength = 0;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Read server response
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        ReturnInfo.Result = "ReadUpdate sent";
                        log.Info(ReturnInfo.Result);
                        DataContractSerializer serializer = new DataContractSerializer(typeof(NotificationList));
                        // The whole notification list is read before any client is touched.
                        NotificationList returnedList = (NotificationList)serializer.ReadObject(response.GetResponseStream());
                        // Overwritten on every successful read, so only the latest token can be
                        // acknowledged.
                        readToken = response.Headers["X-Read-Token"];

                        // debug code-----------
                        log.Info("--- Read Updates ---");

                        log.Info(" >>> Read Token: " + readToken);

                        // Each notification is logged, then copied into every client whose id
                        // matches.
                        foreach (NotificationSession session in returnedList)
                        {
                            log.Info(" >>> SessionId: " + session.SessionId);
                            string status = Enum.GetName(typeof(Common.Constants.Status), session.Status);
                            log.Info(" >>> Status: " + status);
                            log.Info(" >>> ExtendedStatus: " + session.ExtendedStatus);
                            log.Info(" >>> KAPeriod: " + session.KAPeriod);
                            log.Info(" >>> LastKAReceived: " + session.LastKAReceived);
                            log.Info(" >>> LastStateChange: " + session.LastStateChange);

                            log.Info(" >>> WakeableIn: " + session.WakeableIn);

                            // Other threads touching the client list must lock the same
                            // LockHolder.Lock. The lock is taken once per notification, not around
                            // the whole loop.
                            lock (LockHolder.Lock)
                            {
                                foreach (DaltaLin.Common.Client client in clientList)
                                {
                                    // A case-sensitive string compare against Guid.ToString(),
                                    // which is lowercase with hyphens, so an id sent in uppercase
                                    // never matches. Duplicate client ids are all updated, since
                                    // the loop has no break.
                                    if (session.SessionId == client.SessionId.ToString())
                                    {
                                        // Stores the enum name, which is null for a status number
                                        // the enum doesn't define.
                                        client.Status = Enum.GetName(typeof(Common.Constants.Status), session.Status);
                                        client.ExtendedStatus = session.ExtendedStatus;
                                        client.KAPeriod = session.KAPeriod;
                                        client.LastKAReceived = session.LastKAReceived;
                                        client.WakeableIn = session.WakeableIn;
                                        client.LastStateChange = session.LastStateChange;
                                    }
                                }
                            }
                        }
                        log.Info("--- Read Updates ---");
                        // Returns true even when no client matched; clients with unknown sessions
                        // stay unchanged.
                        return true;
                    }
                    else
                    {
                        ReturnInfo.Result = "ReadUpdate failed. Received error from Wake Server: " + response.StatusCode + " " + response.StatusDescription
                            + "\r\nSubstatuscode received: " + response.Headers.Get("X-SubStatusCode") + CRLF;
                        log.Info(ReturnInfo.Result);
                    }
                }
            }
            catch (Exception ex)
            {
                ReturnInfo.Result = ex.Message;
                log.Error(ex);
            }

            // Failures after deserialization start leave readToken at its previous value.
            return false;
        }

        /// <summary>
        /// Acknowledge updates so the updates don't appear on next ReadUpdates
        /// </summary>
        /// <returns>True if OK, False otherwise</returns>
        public bool AcknowledgeUpdates()
        {
            // Guards against acknowledging before any successful ReadUpdates.
            if (string.IsNullOrEmpty(readToken))
            {
                log.Error("No read token found. Call read updates first");
                return false;
            }
            // The token is URL-encoded because it becomes a path segment ({1}).
            string url = this.CreateSignedUrl(WR_ACK_URL_FORMAT, this.wakeServer, HttpUtility.UrlEncode(this.readToken), this.WakeRequestApiKey);

            if (url == null)
            {
                ReturnInfo.Result = "no baseurl";
                return false;
            }
            
            log.Info(" >> AcknowledgeUpdates baseurl = " + url);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // DELETE with no body, and no Accept or ContentType headers.
            request.Method = "DELETE";
            request.ContentLength = 0;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Success is 200. readToken is kept, so a second call re-sends the same token.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        ReturnInfo.Result = "AcknowledgeUpdates sent";
                        log.Info(ReturnInfo.Result);
                        return true;
                    }
                    else
                    {
                        ReturnInfo.Result = "AcknowledgeUpdates failed. Received error from Wake Server: " + response.StatusCode + " " + response.StatusDescription
                            + "\r\nSubstatuscode received: " + response.Headers.Get("X-SubStatusCode") + CRLF;
                        log.Info(ReturnInfo.Result);
                    }
                }
            }
            catch (Exception ex)
            {
                ReturnInfo.Result = ex.Message;
                log.Error(ex);
            }

            return false;
        }

        #endregion WakeRequestService Service Methods

        #endregion Methods
    }
}
