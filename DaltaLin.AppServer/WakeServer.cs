/*
 * Talks to the wake-request REST service at one server base address: it reads a session's state
 * and posts wake requests for a session. Each URL is built from a format string and then signed
 * with an HMAC-SHA256 of its path and query, using the Base64-decoded secret key, with the
 * signature appended as the last query parameter. Wake outcomes and the errors of both calls are
 * written to the shared ReturnInfo.Result so the UI can show them.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Web;
using DaltaLin.Common;
using log4net;

namespace DaltaLin.AppServer
{
    public class WakeServer
    {
        //Logging
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        //Wake Request
        private static readonly string SIGNATURE_QUERY = "&signature={0}";
        /// <summary>
        /// Placeholders follow the token order callers pass (server, session id, API key id,
        /// application id), so appId uses index 3 although it is passed last. For example,
        /// S/abc/wakerequests?appId=G&amp;apikeyid=K.
        /// </summary>
        private static readonly string WR_WAKE_URL_FORMAT = "{0}/{1}/wakerequests?appId={3}&apikeyid={2}";
        private static readonly string WR_SERVER_URL_FORMAT = "{0}/{1}?apikeyid={2}";
        /// <summary>
        /// Static, so the keep-alive choice applies to every WakeServer instance.
        /// </summary>
        private static bool HttpKeepAlive = true;

        public const string CRLF = "\r\n";

        private String WakeRequestApiKey;
        private String WakeRequestSecretKey;

        String wakeServer = "";

        /// <summary>
        /// The key id and secret are fixed here, and only the server base address varies per
        /// instance.
        /// </summary>
        public WakeServer(string wakeServer)
        {
            WakeRequestApiKey = "<WAKE_REQUEST_API_KEY_ID>";
            WakeRequestSecretKey = "<WAKE_REQUEST_SECRET_KEY>";
            this.wakeServer = wakeServer;
        }
        /// <summary>
        /// Returns null when either key is empty, and callers treat that as failure.
        /// </summary>
        private string CreateSignedUrl(string urlFormat, params string[] tokens)
        {
            if (string.IsNullOrEmpty(WakeRequestApiKey) || string.IsNullOrEmpty(WakeRequestSecretKey))
            {
                log.Info ("ERROR: WakeRequest ApiKeyId and Secret are required. Please check the Key values");
                return null;
            }
            // Format the base url with the tokens provided
            var baseUrl = string.Format(urlFormat, tokens);
            // The secret key is kept as Base64 text and decoded here into the raw HMAC key bytes.
            byte[] bKey = Convert.FromBase64String(WakeRequestSecretKey);
            // Sign the base url with our signature token by using SHA256 hash of the URI and our token
            Uri uri;
            // If the URL cannot be parsed, uri stays null and CreateSignature throws
            // ArgumentNullException.
            Uri.TryCreate(baseUrl, UriKind.RelativeOrAbsolute, out uri);
            return baseUrl + string.Format(SIGNATURE_QUERY, CreateSignature(uri, bKey));
        }
        #region HMAC SHA256
        /// <summary>
        /// Computes a base64-encoded hash-based message authentication code (HMAC) for the specified Uri by using the HMACSHA256 algorithm and the specified key.
        /// </summary>
        /// <param name="uri">Uri to sign.</param>
        /// <param name="key">SAS key to use to sign the Uri.</param>
        /// <returns>An SAS signature as a base64-encoded string.</returns>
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
            // Only the text before any "signature" parameter is signed, with trailing ? and &
            // trimmed, so a URL that already carries its signature yields the same base string as
            // the unsigned one. URLs from CreateSignedUrl have none and are signed whole.
            int index = uri.PathAndQuery.IndexOf("signature", StringComparison.OrdinalIgnoreCase);
            string baseString = "";
            if (index < 0)
            {
                baseString = uri.PathAndQuery.TrimEnd('?', '&');
            }
            else
            {
                baseString = uri.PathAndQuery.Substring(0, index).TrimEnd('?', '&');
            }

            byte[] bytes = Encoding.UTF8.GetBytes(baseString);

            byte[] signatureBytes = null;
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                signatureBytes = hmac.ComputeHash(bytes);
            }
            // The Base64 digest is URL-encoded so that its +, / and = characters survive as a
            // query value.
            return HttpUtility.UrlEncode(Convert.ToBase64String(signatureBytes));
        }

        #endregion HMAC SHA256
        public WakeRequestSession GetSessionState(Guid sessionId)
        {
            var baseUrl = CreateSignedUrl(WR_SERVER_URL_FORMAT, wakeServer, sessionId.ToString(),
                                     WakeRequestApiKey );
            if (baseUrl == null)
                return null;
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(baseUrl);
            webRequest.Method = "GET";
            // The session is requested as XML because it is read back into WakeRequestSession with
            // DataContractSerializer.
            webRequest.Accept = "application/xml";
            webRequest.KeepAlive = HttpKeepAlive;
            var serializer = new DataContractSerializer(typeof(WakeRequestSession));
            try {
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    // Any failure, including HTTP error statuses that GetResponse raises as
                    // WebException, is caught below, recorded in ReturnInfo.Result and turned into
                    // null.
                    return (WakeRequestSession)serializer.ReadObject(response.GetResponseStream());
                }
            }
            catch(Exception ex) {
                ReturnInfo.Result = ex.Message;
                log.Error (ex);
            }
            return null;
        }

        public bool WakeWithMessage(Guid sessionId, Guid applicationId, string message)
        {
            var baseUrl = CreateSignedUrl(WR_WAKE_URL_FORMAT, wakeServer, sessionId.ToString(),
                                     WakeRequestApiKey, applicationId.ToString());
            if (baseUrl == null)
            {
                ReturnInfo.Result = "no baseurl";
                return false;
            } 
            log.Info(" >> baseurl = " + baseUrl);
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create (baseUrl);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/xml";
            webRequest.Accept = "application/xml";

            webRequest.KeepAlive = HttpKeepAlive;

            var serializer = new DataContractSerializer(typeof(WakeupRequest));
            try {
                // The body must be fully written and the request stream closed before GetResponse
                // sends the request.
                using (Stream requestStream = webRequest.GetRequestStream())
                    serializer.WriteObject(requestStream, new WakeupRequest(message));
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse()) 
                {
                    // Only 204 No Content counts as a successful wake. Any other non-error status
                    // falls to the else branch, which reports the status and the X-SubStatusCode
                    // header.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        if (applicationId == Guid.Empty)
                            ReturnInfo.Result = "Generic Wake Sent";
                        else
                            ReturnInfo.Result = "Targeted Wake Sent with " + message + " message parameter";
                        log.Info(ReturnInfo.Result);
                        return true;
                    } else {
                        ReturnInfo.Result = "Wake not sent. Received error from kaServer: " + response.StatusCode + " " + response.StatusDescription + CRLF + "Substatuscode received: " + response.Headers.Get("X-SubStatusCode") + CRLF;
                        log.Info (ReturnInfo.Result);
                    }
                }
            } catch (Exception ex) {
                ReturnInfo.Result = ex.Message;
                log.Error (ex);
            }
            return false;
        }

    }
}
