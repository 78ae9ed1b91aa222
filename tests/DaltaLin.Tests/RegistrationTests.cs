/*
 * Tests the server's registration of clients over TCP. Each test sends JSON packets to a
 * HandleConnections listening on port 18888 and polls the shared client list and the static
 * ComputerListInfo flags until the server has acted. The tests cover adding a machine, replacing
 * its session, deleting it, and ignoring packets without a session or without a closing brace.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using DaltaLin.AppServer;
using DaltaLin.Common;
using Xunit;

namespace DaltaLin.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because they share
    /// static ConnectionInfo and ComputerListInfo state and TCP ports.
    /// </summary>
    [Collection("Server")]
    public class RegistrationTests : IDisposable
    {
        private readonly LinkedList<Client> clientList = new LinkedList<Client>();
        private readonly HandleConnections connections = new HandleConnections(false);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets an empty list and a fresh
        /// listener; the flags are static and would otherwise carry over from the previous test.
        /// </summary>
        public RegistrationTests()
        {
            ConnectionInfo.ServerPort = "18888";
            ComputerListInfo.Updated = false;
            ComputerListInfo.SessionUpdated = false;
            Assert.True(connections.startConnections(clientList));
        }

        /// <summary>
        /// Stops the listener after each test so that the next one can bind the same port.
        /// </summary>
        public void Dispose()
        {
            connections.stopConnections();
        }

        // Sends the packet as the client program does: one JSON Packet per connection.
        internal static void Send(Packet packet)
        {
            // Disposing the TcpClient closes the connection, and that marks the end of the one
            // packet the server reads from it.
            using (TcpClient tcpc = new TcpClient())
            {
                tcpc.Connect(ConnectionInfo.ServerIP, Convert.ToInt32(ConnectionInfo.ServerPort));
                new DataContractJsonSerializer(typeof(Packet)).WriteObject(tcpc.GetStream(), packet);
            }
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms, so it waits about five seconds, then gives the
        /// condition's final value.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// Port 1 on the loopback address has no wake request service, so queries the server makes
        /// for this session cannot succeed.
        /// </summary>
        private static Packet Update(string machineName, Guid sessionId)
        {
            return new Packet { action = (int)ServerComm.Mode.Update, machineName = machineName, SessionId = sessionId,
                                WakeURI = "http://127.0.0.1:1/sessions", WakeState = "AVAILABLE" };
        }

        [Fact]
        public void UpdateAddsTheMachineThenUpdatesItsSession()
        {
            Send(Update("pc1", Guid.NewGuid()));
            Assert.True(WaitFor(() => ComputerListInfo.Updated));
            Client client = Assert.Single(clientList);
            Assert.Equal("pc1", client.machineName);
            Assert.Equal("UNKNOWN", client.Status);

            // A second Update for the same machine with a new session must replace the session in
            // the existing entry rather than add a second one.
            Guid newSession = Guid.NewGuid();
            Send(Update("pc1", newSession));
            Assert.True(WaitFor(() => ComputerListInfo.SessionUpdated));
            Assert.Equal(newSession, Assert.Single(clientList).SessionId);
        }

        [Fact]
        public void DeleteRemovesTheMachine()
        {
            Send(Update("pc2", Guid.NewGuid()));
            Assert.True(WaitFor(() => clientList.Count == 1));
            // The add above set Updated, so it is cleared here; otherwise the wait below would
            // pass before the delete is handled.
            ComputerListInfo.Updated = false;

            Send(new Packet { action = (int)ServerComm.Mode.Delete, machineName = "pc2" });
            Assert.True(WaitFor(() => ComputerListInfo.Updated));
            Assert.Empty(clientList);
        }

        [Fact]
        public void EmptySessionOrTextWithoutJsonAddsNothing()
        {
            // Guid.Empty counts as no session, so pc3 must not be listed.
            Send(Update("pc3", Guid.Empty));
            using (TcpClient tcpc = new TcpClient())
            {
                tcpc.Connect(ConnectionInfo.ServerIP, Convert.ToInt32(ConnectionInfo.ServerPort));
                // The text has no closing brace, so the server finds no complete JSON object and
                // pc4 must not be listed.
                byte[] text = Encoding.ASCII.GetBytes("{\"SessionId\":\"" + Guid.NewGuid() + "\",\"action\":0,\"machineName\":\"pc4\"");
                tcpc.GetStream().Write(text, 0, text.Length);
            }
            Send(Update("pc5", Guid.NewGuid()));
            Assert.True(WaitFor(() => clientList.Count > 0));
            // The pause gives a late entry for pc3 or pc4 time to appear before the list is
            // checked for pc5 alone.
            Thread.Sleep(200);
            Assert.Equal("pc5", Assert.Single(clientList).machineName);
        }
    }
}
