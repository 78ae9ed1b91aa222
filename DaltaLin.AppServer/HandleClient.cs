/*
 * Serves one accepted TCP connection on its own thread. It reads the whole stream until the peer
 * closes its side, decodes it as ASCII JSON into a Packet, closes the socket without replying, and
 * then applies the packet to the shared computer list. CLIENT_INFO packets update matching
 * machines or append a new one, CLIENT_DOWN packets remove one, and other actions are ignored.
 * List changes happen under LockHolder.Lock and raise the ComputerListInfo flags so other code can
 * notice them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Reflection;
using log4net;

namespace DaltaLin.AppServer
{
    public class HandleClient
    {
        //Logging
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        TcpClient clientSocket;
        String clNo;

        LinkedList<Common.Packet> computerList;

        /// <summary>
        /// The list is shared by reference with the listener and the other client handlers, so
        /// changes made here are seen by all of them.
        /// </summary>
        public void startClient(TcpClient inClientSocket, string clientNo,
                                LinkedList<Common.Packet> computers)
        {
            this.clientSocket = inClientSocket;
            this.clNo = clientNo;
            this.computerList = computers;
            Thread thisThread = new Thread(talkToClient);
            thisThread.Name = clientNo;
            thisThread.Start();
        }

        private void talkToClient()
        {
            Byte[] bytes = new Byte[1024];
            String jsonData;
            DataContractJsonSerializer _jsSerializer = new DataContractJsonSerializer(typeof(Common.Packet));
            Boolean newClient = true;

            try
            {
                NetworkStream networkStream = clientSocket.GetStream();
                StringBuilder received = new StringBuilder();
                int count;
                // Read returns 0 only when the peer shuts down its sending side, so the client
                // must close or half-close the connection before anything is parsed.
                while ((count = networkStream.Read(bytes, 0, 1024)) > 0)
                    received.Append(System.Text.Encoding.ASCII.GetString(bytes, 0, count));
                jsonData = received.ToString();
                log.Info ("jsonData: " + jsonData);

                // Everything after the first closing brace is dropped and the brace is put back,
                // so "{...}junk" parses as "{...}". Input with no brace is rejected.
                int _endIdx = jsonData.IndexOf('}');
                if (_endIdx == -1)
                {
                    clientSocket.Close();
                    log.Error ("non-Json data received");
                    return;
                }
                jsonData = jsonData.Substring(0, _endIdx);
                jsonData = jsonData + "}";
                MemoryStream memStream = new MemoryStream(Encoding.ASCII.GetBytes(jsonData));
                // If the text is not a Packet object, the cast gives null and the logging line
                // below throws NullReferenceException, which the catch at the end handles.
                Common.Packet pkt = _jsSerializer.ReadObject(memStream) as Common.Packet;
                log.InfoFormat(" >> From Client {0}; action={1}: machineName={2}: SessionId={3}; WakeURI={4}; WakeState={5}", clNo,
                                                            pkt.action, pkt.machineName, pkt.SessionId, pkt.WakeURI, pkt.WakeState);
                clientSocket.Close();

                switch (pkt.action)
                {
                    case ((int)Common.Constants.action.CLIENT_INFO):
                        lock (LockHolder.Lock)
                        {
                            // Every entry with the same machine name is updated, not just the
                            // first, and each match marks the session data as changed.
                            foreach (Common.Packet computer in computerList)
                            {
                                if (pkt.machineName == computer.machineName)
                                {
                                    computer.SessionId = pkt.SessionId;
                                    computer.WakeURI = pkt.WakeURI;
                                    computer.WakeState = pkt.WakeState;
                                    newClient = false;
                                    ComputerListInfo.SessionUpdated = true;
                                }
                            }
                            if (newClient) {
                                // An unknown machine is added only if it reports a non-empty
                                // session id; otherwise the packet is dropped without a log entry.
                                if (pkt.SessionId != Guid.Empty) {
                                    computerList.AddLast(pkt);
                                    log.InfoFormat(" >> Client {0} added", clNo);
                                    ComputerListInfo.Updated = true;
                                }
                            } else {
                                log.InfoFormat(" >> Client {0} information updated", clNo);
                            }
                        }
                        break;
                    case ((int)Common.Constants.action.CLIENT_DOWN):
                        lock (LockHolder.Lock)
                        {
                            foreach (Common.Packet computer in computerList)
                            {
                                if (pkt.machineName == computer.machineName)
                                {
                                    // The break right after Remove is required, because continuing
                                    // the foreach over a modified LinkedList would throw
                                    // InvalidOperationException.
                                    computerList.Remove(computer);
                                    ComputerListInfo.Updated = true;
                                    break;
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex) {
                clientSocket.Close();
                log.Error (" >> " + ex.ToString());
            }
        }
    }
}
