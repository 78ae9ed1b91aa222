/*
 * Runs the TCP listener that receives client packets. startConnections binds to this host's IPv4
 * address and ConnectionInfo.ServerPort, then starts a background accept loop that hands each
 * connection to a new HandleClient along with the shared computer list. stopConnections stops the
 * listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using log4net;

namespace DaltaLin.AppServer
{
    public class HandleConnections
    {
        //Logging
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        LinkedList<Common.Packet> computerList;
        Thread hcThread;
        TcpListener serverSocket;
        int counter;

        public Boolean startConnections(LinkedList<Common.Packet> computers)
        {
            computerList = computers;
            try
            {
                String hostname = Dns.GetHostName();
                IPHostEntry IPHost = Dns.GetHostEntry(hostname);
                // If the host has several IPv4 addresses, the loop keeps overwriting ServerIP, so
                // the last one listed wins. With none, ServerIP keeps its earlier value.
                foreach (IPAddress _ipaddr in IPHost.AddressList)
                {
                    if (_ipaddr.AddressFamily.ToString() == ProtocolFamily.InterNetwork.ToString())
                        ConnectionInfo.ServerIP = _ipaddr.ToString();
                }

                // ServerPort must already hold a number and ServerIP an address. Convert.ToInt32
                // and IPAddress.Parse throw FormatException on bad text, which this catch does not
                // cover.
                serverSocket = new TcpListener(IPAddress.Parse(ConnectionInfo.ServerIP), Convert.ToInt32(ConnectionInfo.ServerPort));
                serverSocket.Start();
                log.Info (" >> TCPListener started at " + ConnectionInfo.ServerIP + ":" + ConnectionInfo.ServerPort);
            }
            catch (SocketException socketException)
            {
                log.Error ("SocketException", socketException);
                return false;
            }
            hcThread = new Thread(new ThreadStart(connectionHandler));
            hcThread.Start();
            return true;
        }

        public void stopConnections()
        {
            serverSocket.Stop();
        }

        private void connectionHandler()
        {
            try
            {
                counter = 0;
                while (true)
                {
                    // The counter is incremented before each accept, so clients are numbered from
                    // 1 in arrival order.
                    counter++;
                    TcpClient clientSocket = serverSocket.AcceptTcpClient();
                    log.Info(" >> Client " + counter + " has connected...");
                    HandleClient client = new HandleClient();
                    client.startClient(clientSocket, Convert.ToString(counter), computerList);
                }
            }

            catch (SocketException socketException)
            {
                // Stopping the listener makes the blocked AcceptTcpClient throw SocketException,
                // which is how stopConnections ends this loop.
                log.Error ("SocketException", socketException);
            }
            finally
            {
                if (serverSocket != null)
                    serverSocket.Stop();
            }
            log.Info (" >> handleConnections Exiting...");
        }
    }
}
