/*
 * Starts the server side of the program: it picks an IPv4 address of the local host and listens
 * there for TCP clients on ConnectionInfo.ServerPort. When notifications are enabled, it also runs
 * an HttpListener on that address. A background thread accepts connections in a loop and hands
 * each one to a new HandleClient, passing along the shared client list and the notification
 * setting. Incoming HTTP notifications are answered with an empty 200 response and set
 * ComputerListInfo.NotificationReceived. stopConnections shuts both listeners down, which also
 * ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using DaltaLin.Common;
using log4net;
using System.Reflection;

namespace DaltaLin.AppServer
{
    public class HandleConnections
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public const string CRLF = "\r\n";
        private LinkedList<DaltaLin.Common.Client> clientList;
        Thread hcThread;
        TcpListener serverSocket;
        int counter = 0;
        HttpListener notificationListener;
        bool bUseNotification;
        

        public HandleConnections(bool Notifications)
        {
            bUseNotification = Notifications;
        }

        public bool startConnections(LinkedList<DaltaLin.Common.Client> clientList)
        {
            this.clientList = clientList;
            String myHost;
            IPHostEntry localhost;
            try
            {
                myHost = System.Net.Dns.GetHostName();
                localhost = Dns.GetHostEntry(myHost);            
                // Each IPv4 address overwrites ServerIP, so the last one in AddressList is used;
                // if there is no IPv4 address, ServerIP keeps whatever value it already had.
                foreach (IPAddress ip in localhost.AddressList)
                {
                    if (ip.AddressFamily.ToString() == ProtocolFamily.InterNetwork.ToString())
                    {
                        ConnectionInfo.ServerIP = ip.ToString();
                    }
                }

                serverSocket = new TcpListener(IPAddress.Parse(ConnectionInfo.ServerIP), Convert.ToInt32(ConnectionInfo.ServerPort));
                serverSocket.Start();
                log.Info(" >> TCPListener started at " + ConnectionInfo.ServerIP + ":" + ConnectionInfo.ServerPort);

                if (bUseNotification)
                {
                    String prefix = "http://" + ConnectionInfo.ServerIP + "/";
                    notificationListener = new HttpListener();
                    notificationListener.Prefixes.Add(prefix);
                    notificationListener.Start();
                    // Only one request context is asked for here; ProcessNotification asks for the
                    // next one after it handles each request.
                    notificationListener.BeginGetContext(new AsyncCallback(ProcessNotification), null);
                    log.Info(" >> NotificationListener started at " + prefix); 
                }
            }
            catch (WebException e)
            {
                log.Error("WebException",e);
                // Whatever was already started is released, and the accept thread is never
                // created; exception types not listed here are not caught and propagate to the
                // caller.
                stopConnections();
                return false;
            }
            catch (SocketException e)
            {
                log.Error("SocketException",e);
                stopConnections();
                return false;
            }
            catch (HttpListenerException e)
            {
                log.Error("HttpListenerException", e);
                stopConnections();
                return false;
            }
            hcThread = new Thread(connectionHandler);
            hcThread.Start();
            return true;
        }

        public void ProcessNotification(IAsyncResult iar)
        {
            try
            {
                HttpListenerContext context = notificationListener.EndGetContext(iar);
                log.Info(" >>> New notification received:");
                log.Info(" >>> Request uri:"+context.Request.RawUrl);
                ComputerListInfo.NotificationReceived = true;
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = 0;
                context.Response.OutputStream.Close();
            }
            catch (Exception e)
            {
                log.Error("Notification", e);
            }
            // After stopConnections closes the listener, EndGetContext fails and IsListening is
            // false, so the callback chain stops instead of asking for another request.
            if (notificationListener.IsListening)
                notificationListener.BeginGetContext(new AsyncCallback(ProcessNotification), null);
        }

        /// <summary>
        /// Either listener may still be null if startConnections failed early, so each one is
        /// checked before it is stopped.
        /// </summary>
        public void stopConnections()
        {
            if (serverSocket != null)
            {
                serverSocket.Stop();
            }
            if (notificationListener != null)
            {
                notificationListener.Close();
            }
        }

        private void connectionHandler()
        {
            try
            {
                // counter numbers connections from 1 and is touched only by this thread; its value
                // names each HandleClient thread and appears in its log lines.
                counter = 0;
                while (true)
                {
                    counter += 1;
                    TcpClient clientSocket = serverSocket.AcceptTcpClient();
                    log.Info(" >> Client " + counter + " has connected...");
                    HandleClient client = new HandleClient(bUseNotification);
                    client.startClient(clientSocket, Convert.ToString(counter),clientList);
                }
            }
            catch (SocketException e)
            {
                // Stopping the TcpListener makes the blocked AcceptTcpClient call throw a
                // SocketException, which is the normal way this loop ends.
                log.Error("SocketException",e);
            }
            finally
            {
                if (serverSocket != null)
                {
                    serverSocket.Stop();
                }
            }
            log.Info(" >> handleConnections Exiting...");
        }

    }
    
}
