// STAND-IN: this is not the platform's wake library. It stands in for that library and for the
// wake request service that keeps its session, so that the client program runs and the server has
// a service to ask. It keeps one session in memory, serves it over HTTP on the port of the
// loading program's "WakeURI" setting, checks no signature and accepts any apikeyid.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using DaltaLin.Common;

namespace Intel.RemoteWake.WakeClientLib
{
    public class Wake
    {
        public delegate void WakeStatusChangedDelegate(Wake wake);
        public delegate void WakeContextChangedDelegate(Wake wake);
        public delegate void WakeEventDelegate(Wake wake, bool targeted, string wakePacket);

        public event WakeStatusChangedDelegate WakeSessionChanged;
        public event WakeContextChangedDelegate WakeContextChanged;
        public event WakeEventDelegate WakeEvent;

        private readonly Guid appId;
        private readonly object gate = new object();
        private readonly Session session = new Session { WakeableIn = -1 };
        private readonly List<IPAddress> subscribers = new List<IPAddress>();
        private readonly List<string> updates = new List<string>();
        private readonly Dictionary<string, List<string>> reads = new Dictionary<string, List<string>>();
        private HttpListener listener;
        private string basePath;
        private bool busy;

        public Wake(Guid appId)
        {
            this.appId = appId;
            WakeState = "DISABLED";
            SubStatus = "NormalMode";
        }

        public string WakeURI { get; private set; }
        public Guid SessionId { get { return session.SessionId; } }
        public string WakeState { get; private set; }
        public bool HibernateSupported { get { return false; } }
        public string LanStatus { get { return "UNKNOWN"; } }
        public string LastWakePacket { get; private set; }
        public string PlatformType { get { return "STAND-IN"; } }
        public string SubStatus { get; private set; }
        public string WlanStatus { get { return "UNKNOWN"; } }
        public int MaxSecondsInS0 { get { return 0; } }
        public int SecondsNextNoWakeDuration { get { return 0; } }

        /// <summary>
        /// Opens a new session and serves it at WakeURI until disable().
        /// </summary>
        public void enable()
        {
            WakeURI = ConfigurationManager.AppSettings["WakeURI"].TrimEnd('/');
            Uri uri = new Uri(WakeURI);
            basePath = uri.AbsolutePath.TrimEnd('/') + "/";
            listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + uri.Port + basePath);
            listener.Start();
            lock (gate)
            {
                session.SessionId = Guid.NewGuid();
                session.LastKAReceived = DateTime.UtcNow;
                WakeState = "AVAILABLE";
                Changed();
            }
            listener.BeginGetContext(Serve, listener);
            new Thread(() =>
            {
                WakeSessionChanged?.Invoke(this);
                WakeContextChanged?.Invoke(this);
            }).Start();
        }

        public void disable()
        {
            lock (gate)
            {
                WakeState = "DISABLED";
                Changed();
            }
            listener.Close();
            WakeSessionChanged?.Invoke(this);
        }

        public void setBusy(bool busy)
        {
            lock (gate)
            {
                this.busy = busy;
                Changed();
            }
        }

        public void setRemoteWakeMode()
        {
            SetMode("RemoteWakeMode");
        }

        public void setRemoteWakeAVMode()
        {
            SetMode("RemoteWakeAVMode");
        }

        public void setNormalMode()
        {
            SetMode("NormalMode");
        }

        private void SetMode(string mode)
        {
            lock (gate)
            {
                SubStatus = mode;
                Changed();
            }
        }

        /// <summary>
        /// Records a change of the session and tells its subscribers. Callers hold the gate.
        /// </summary>
        private void Changed()
        {
            session.Status = (WakeState == "AVAILABLE" && !busy) ? Constants.Status.SLEEPING : Constants.Status.UNKNOWN;
            session.ExtendedStatus = SubStatus;
            session.LastStateChange = DateTime.UtcNow;
            if (subscribers.Count > 0)
                Notify(subscribers.ToArray());
        }

        /// <summary>
        /// Queues the session's state for the next read of updates and sends each subscriber an
        /// empty POST, from a thread of the pool. Callers hold the gate.
        /// </summary>
        private void Notify(IPAddress[] subscribersToTell)
        {
            updates.Add(SessionXml());
            foreach (IPAddress address in subscribersToTell)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        WebRequest request = WebRequest.Create("http://" + address + "/");
                        request.Method = "POST";
                        request.ContentLength = 0;
                        request.GetResponse().Close();
                    }
                    catch (WebException)
                    {
                        // The subscriber is gone; its updates wait in the queue.
                    }
                });
            }
        }

        /// <summary>
        /// The session as the service sends it: elements in no namespace, in alphabetical order.
        /// </summary>
        private string SessionXml()
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("Session");
                writer.WriteElementString("ExtendedStatus", session.ExtendedStatus);
                writer.WriteElementString("Id", session.SessionId.ToString());
                writer.WriteElementString("KeepAlivePeriod", XmlConvert.ToString(session.KAPeriod));
                writer.WriteElementString("LastKAReceived", CommonUtility.ISO8601UniversalDate(session.LastKAReceived));
                writer.WriteElementString("LastStateChange", CommonUtility.ISO8601UniversalDate(session.LastStateChange));
                writer.WriteElementString("LastWakeAttempt", CommonUtility.ISO8601UniversalDate(session.LastWakeAttempt));
                writer.WriteElementString("Status", XmlConvert.ToString((int)session.Status));
                writer.WriteElementString("WakeableIn", XmlConvert.ToString(session.WakeableIn));
                writer.WriteEndElement();
            }
            return xml.ToString();
        }

        /// <summary>
        /// Answers one request of the wake request service, relative to WakeURI:
        /// GET {id}, POST {id}/wakerequests, POST and DELETE {id}/subscriptions, GET updates and
        /// DELETE updates/{token}.
        /// </summary>
        private void Serve(IAsyncResult result)
        {
            HttpListener current = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = current.EndGetContext(result);
                current.BeginGetContext(Serve, current);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException)
            {
                return; // disable() closed the listener
            }

            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string[] parts = (path.Length > basePath.Length ? path.Substring(basePath.Length) : "").Split('/');
            string action = parts.Length > 1 ? parts[1] : "";
            string method = request.HttpMethod;
            int status = 404;
            string body = null;
            bool woken = false;
            bool targeted = false;
            string message = "";
            lock (gate)
            {
                if (parts[0] == "updates" && action == "" && method == "GET")
                {
                    string token = Guid.NewGuid().ToString();
                    reads[token] = new List<string>(updates);
                    context.Response.AddHeader("X-Read-Token", token);
                    body = "<Sessions>" + string.Concat(updates) + "</Sessions>";
                    status = 200;
                }
                else if (parts[0] == "updates" && method == "DELETE")
                {
                    List<string> read;
                    if (reads.TryGetValue(action, out read))
                    {
                        foreach (string update in read)
                            updates.Remove(update);
                        reads.Remove(action);
                    }
                    status = 200;
                }
                else if (parts[0] == session.SessionId.ToString())
                {
                    if (action == "" && method == "GET")
                    {
                        body = SessionXml();
                        status = 200;
                    }
                    else if (action == "wakerequests" && method == "POST")
                    {
                        XmlDocument wakeRequest = new XmlDocument();
                        wakeRequest.Load(request.InputStream);
                        XmlElement wakeMessage = wakeRequest.DocumentElement["WakeMessage"];
                        message = (wakeMessage == null) ? "" : wakeMessage.InnerText;
                        Guid caller;
                        targeted = Guid.TryParse(request.QueryString["appId"], out caller) && caller == appId;
                        LastWakePacket = message;
                        session.LastWakeAttempt = DateTime.UtcNow;
                        Changed();
                        woken = true;
                        status = 204;
                    }
                    else if (action == "subscriptions" && method == "POST")
                    {
                        IPAddress address = request.RemoteEndPoint.Address;
                        if (!subscribers.Contains(address))
                            subscribers.Add(address);
                        Notify(new[] { address });
                        status = 200;
                    }
                    else if (action == "subscriptions" && method == "DELETE")
                    {
                        subscribers.Remove(request.RemoteEndPoint.Address);
                        status = 204;
                    }
                }
            }

            context.Response.StatusCode = status;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/xml";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();

            // The answer goes out first: a handler may hold this thread for a while.
            if (woken)
            {
                WakeEvent?.Invoke(this, targeted, message);
                WakeSessionChanged?.Invoke(this);
            }
        }
    }
}
