/*
 * Serves one accepted TCP connection on its own thread. It reads everything the client sends until
 * the client closes its side, then deserializes the text up to the first closing brace as a JSON
 * Packet. The packet's action is then applied to the shared client list. An Update refreshes every
 * entry whose machineName matches, or appends a new entry, and moves push-notification
 * subscriptions from the old wake URI to the new one when notifications are enabled; a Delete
 * removes the first matching entry. All list changes happen under LockHolder.Lock because the same
 * list is shared by every connection thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.IO;
using DaltaLin.Common;
using log4net;
using System.Reflection;

namespace DaltaLin.AppServer
{
    public class HandleClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private TcpClient clientSocket;
        private string clNo;
        private LinkedList<DaltaLin.Common.Client> clientList;
        /// <summary>
        /// When false, no WakeServer Subscribe or Unsubscribe call is made, but the client list is
        /// still updated.
        /// </summary>
        bool bUseNotification;

        public HandleClient(bool Notifications)
        {
            bUseNotification = Notifications;
        }

        /// <summary>
        /// Call this once per instance: the fields set here are read by the new thread, and
        /// clientNo becomes both the thread name and the id shown in log lines.
        /// </summary>
        public void startClient(TcpClient inClientSocket, String clientNo, LinkedList<DaltaLin.Common.Client> clientList)
        {
            this.clientSocket = inClientSocket;
            this.clNo = clientNo;
            this.clientList = clientList;
            Thread ctThread = new Thread(talkToClient);
            ctThread.Name = clientNo;
            ctThread.Start();
        }
        private void talkToClient()
        {
            byte[] bytesFrom = new byte[1024];
            string dataFromClient;
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Packet));
            bool newClient = true;
            try
            {
                NetworkStream networkStream = clientSocket.GetStream();
                StringBuilder received = new StringBuilder();
                int count;
                // Read returns 0 only when the peer shuts down its sending side, so the whole
                // message is buffered before parsing; each chunk of up to 1024 bytes is decoded as
                // ASCII.
                while ((count = networkStream.Read(bytesFrom, 0, 1024)) > 0)
                    received.Append(System.Text.Encoding.ASCII.GetString(bytesFrom, 0, count));
                dataFromClient = received.ToString();
                log.Info("jsonData: " + dataFromClient);
                // Only the text before the first '}' is kept and the brace is re-appended, so
                // anything after the first closing brace is dropped; input with no '}' is rejected
                // without parsing.
                int i = dataFromClient.IndexOf('}');
                if (i == -1)
                {
                    clientSocket.Close();
                    log.Error("non-Json data received");
                    return;
                }
                dataFromClient = dataFromClient.Substring(0, i);
                dataFromClient += "}";
                MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(dataFromClient));
                // Deserialization from JSON  
                Packet pkt = ser.ReadObject(ms) as Packet;
                log.InfoFormat(" >> From Client {0}; action={1}: machineName={2}: SessionId={3}; WakeURI={4}; WakeState={5}",
                    clNo, pkt.action, pkt.machineName, pkt.SessionId, pkt.WakeURI, pkt.WakeState);
                // Nothing is written back to the client, so the socket is closed as soon as the
                // packet is read and the list work below runs without holding the connection.
                clientSocket.Close();
                switch (pkt.action)
                {
                    case (int)ServerComm.Mode.Update:
                        lock (LockHolder.Lock)//Critical section starts, if it is a new session id ask the newly exposed URI to subscribe for push notifications
                        {
                            // The loop does not stop at the first match, so every entry with this
                            // machineName is moved to the new session: the old session is
                            // unsubscribed at the old WakeURI, then the new session is subscribed
                            // at pkt.WakeURI.
                            foreach (DaltaLin.Common.Client currentClient in clientList)
                            {
                                if (pkt.machineName == currentClient.machineName)
                                {
                                    WakeServer server = new WakeServer(currentClient.WakeURI);
                                    if (bUseNotification)
                                        server.Unsubscribe(currentClient.SessionId);
                                    currentClient.SessionId = pkt.SessionId;
                                    currentClient.WakeURI = pkt.WakeURI;
                                    currentClient.WakeState = pkt.WakeState;
                                    newClient = false;
                                    // SessionUpdated marks a changed session on an existing entry,
                                    // while Updated, set on add and on delete, marks a change in
                                    // list membership.
                                    ComputerListInfo.SessionUpdated = true;
                                    server = new WakeServer(pkt.WakeURI);
                                    if (bUseNotification)
                                        server.Subscribe(pkt.SessionId);
                                }
                            }
                            // Reached only if no entry matched; an unknown machine is added with
                            // Status UNKNOWN unless its SessionId equals Guid.Empty, in which case
                            // the packet is dropped without a log line.
                            if (newClient)
                            {
                                if (pkt.SessionId != Guid.Empty)
                                {
                                    Client newcl = new Client();
                                    newcl.machineName = pkt.machineName;
                                    newcl.SessionId = pkt.SessionId;
                                    newcl.WakeURI = pkt.WakeURI;
                                    newcl.WakeState = pkt.WakeState;
                                    newcl.Status = "UNKNOWN";
                                    clientList.AddLast(newcl);
                                    log.InfoFormat(" >> Client {0} added", clNo);
                                    ComputerListInfo.Updated = true;
                                    WakeServer server = new WakeServer(newcl.WakeURI);
                                    if (bUseNotification)
                                        server.Subscribe(newcl.SessionId);
                                }
                            }
                            else
                            {
                                log.InfoFormat(" >> Client {0} information updated", clNo);
                            }
                        } //Critical section ends
                        break;
                    case (int)ServerComm.Mode.Delete:
                        lock (LockHolder.Lock)//Critical section starts
                        {
                            if (clientList.Count > 0)
                            {
                                // The break right after Remove is required because the LinkedList
                                // enumerator throws if the loop goes on after the list has
                                // changed; as a result only the first matching entry is removed.
                                foreach (Client client in clientList)
                                {
                                    if (pkt.machineName == client.machineName)
                                    {
                                        clientList.Remove(client);
                                        ComputerListInfo.Updated = true;
                                        break;
                                    }
                                }
                            }
                        }//Critical section ends
                        break;
                }

            }
            catch (Exception ex)
            {
                // A failed read, malformed JSON or a null packet ends up here: the socket is
                // closed, the error is logged, and the thread exits.
                clientSocket.Close();
                log.Error(" >> " + ex.ToString());
            }
        }
    }
}
