using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Util;
using DaltaLin.AppServer;
using DaltaLin.Common;
using Intel.RemoteWake.WakeClientLib;
using Xunit;

namespace DaltaLin.Tests
{
    /// <summary>
    /// The server's calls to the wake request service, answered by the stand-in's session (its
    /// WakeURI and the keys are in this project's App.config).
    /// </summary>
    [Collection("Server")]
    public class WakeServerTests : IClassFixture<WakeServerTests.Platform>
    {
        /// <summary>
        /// xUnit creates this fixture once for the class, shares it among all of its tests, and
        /// disposes it after the last, which disables the session.
        /// </summary>
        public class Platform : IDisposable
        {
            public static readonly Guid AppId = Guid.NewGuid();
            public readonly Wake Wake = new Wake(AppId);
            public readonly BlockingCollection<Tuple<bool, string>> WakeEvents = new BlockingCollection<Tuple<bool, string>>();

            public Platform()
            {
                // Under Mono, the first HttpUtility.UrlEncode without an encoder set starts
                // System.Web's runtime, which swaps in the web configuration: appSettings read
                // empty from then on. Windows' .NET Framework does not.
                HttpEncoder.Current = new HttpEncoder();
                Wake.WakeEvent += (wake, targeted, wakePacket) => WakeEvents.Add(Tuple.Create(targeted, wakePacket));
                Wake.enable();
            }

            public void Dispose()
            {
                Wake.disable();
            }
        }

        private readonly Platform platform;
        private readonly WakeServer server;

        public WakeServerTests(Platform platform)
        {
            this.platform = platform;
            server = new WakeServer(platform.Wake.WakeURI);
        }

        /// <summary>
        /// Waits up to five seconds for a wake event, because the event can arrive after
        /// WakeWithMessage has already returned. Item1 is the targeted flag and Item2 is the
        /// message.
        /// </summary>
        private Tuple<bool, string> NextWakeEvent()
        {
            Tuple<bool, string> wakeEvent;
            Assert.True(platform.WakeEvents.TryTake(out wakeEvent, 5000));
            return wakeEvent;
        }

        [Fact]
        public void StatusGivesTheSessionOrTheError()
        {
            WakeRequestSession session = server.GetSessionState(platform.Wake.SessionId);
            Assert.Equal(platform.Wake.SessionId.ToString(), session.SessionId);
            Assert.Equal((int)Constants.Status.SLEEPING, session.Status);

            // A session the service does not know gives null, and the HTTP error text is left in
            // ReturnInfo.Result.
            Assert.Null(server.GetSessionState(Guid.NewGuid()));
            Assert.Contains("404", ReturnInfo.Result);
        }

        [Fact]
        public void GenericAndRelayedWakesReachThePlatform()
        {
            Assert.True(server.WakeWithMessage(platform.Wake.SessionId, Guid.Empty, ""));
            Assert.Equal("Generic Wake Sent", ReturnInfo.Result);
            Assert.False(NextWakeEvent().Item1);

            // The platform's own AppId makes the wake targeted, and the message travels with it.
            Assert.True(server.WakeWithMessage(platform.Wake.SessionId, Platform.AppId, "rw"));
            Assert.Equal("Targeted Wake Sent with rw message parameter", ReturnInfo.Result);
            Tuple<bool, string> relayed = NextWakeEvent();
            Assert.True(relayed.Item1);
            // The message reaches the platform as Base64 of its UTF-8 bytes.
            Assert.Equal("rw", Encoding.UTF8.GetString(Convert.FromBase64String(relayed.Item2)));

            // With no service behind port 1, the wake fails and the success text is not set.
            Assert.False(new WakeServer("http://127.0.0.1:1/sessions").WakeWithMessage(platform.Wake.SessionId, Guid.Empty, ""));
            Assert.NotEqual("Generic Wake Sent", ReturnInfo.Result);
        }

        [Fact]
        public void NotificationsSubscribeReadAndAcknowledgeUpdates()
        {
            // A port other than RegistrationTests' 18888, with a listener that also receives
            // notifications.
            ConnectionInfo.ServerPort = "18889";
            LinkedList<Client> clientList = new LinkedList<Client>();
            HandleConnections connections = new HandleConnections(true);
            Assert.True(connections.startConnections(clientList));
            try
            {
                ComputerListInfo.NotificationReceived = false;
                RegistrationTests.Send(new Packet { action = (int)ServerComm.Mode.Update, machineName = "pc6", SessionId = platform.Wake.SessionId,
                                                    WakeURI = platform.Wake.WakeURI, WakeState = platform.Wake.WakeState });
                Assert.True(RegistrationTests.WaitFor(() => ComputerListInfo.NotificationReceived));

                // Reading the updates fills in pc6's status from the queued session XML, and
                // acknowledging deletes what was read.
                Assert.True(server.ReadUpdates(clientList));
                Assert.Equal("SLEEPING", Assert.Single(clientList).Status);
                Assert.True(server.AcknowledgeUpdates());
            }
            finally
            {
                connections.stopConnections();
            }

            // When the notification listener cannot start, the server reports it and frees its port.
            TcpListener port80 = new TcpListener(IPAddress.Parse(ConnectionInfo.ServerIP), 80);
            port80.Start();
            try
            {
                // With port 80 taken, the notification listener cannot start, so startConnections
                // gives false.
                Assert.False(new HandleConnections(true).startConnections(clientList));
            }
            finally
            {
                port80.Stop();
            }
            // Start would throw if the failed startConnections still held port 18889, so binding
            // it here shows the port was freed.
            TcpListener serverPort = new TcpListener(IPAddress.Parse(ConnectionInfo.ServerIP), 18889);
            serverPort.Start();
            serverPort.Stop();
        }

        [Fact]
        public void SignatureLeavesOutASignatureAlreadyThere()
        {
            // Any fixed key serves here, because the test only compares signatures.
            byte[] key = Convert.FromBase64String("lkIHxudTAe59oWI3w2sFwA+R5OGjX6q4vnpx6pFu3VU=");
            Uri url = new Uri("http://127.0.0.1:18081/sessions/updates?apikeyid=key");
            string signature = WakeServer.CreateSignature(url, key);

            // Appending the signature as a parameter must not change the result, so an existing
            // signature is left out of what is signed, while a different path must give a
            // different signature.
            Assert.Equal(signature, WakeServer.CreateSignature(new Uri(url + "&signature=" + signature), key));
            Assert.NotEqual(signature, WakeServer.CreateSignature(new Uri("http://127.0.0.1:18081/sessions/other?apikeyid=key"), key));
        }
    }
}
