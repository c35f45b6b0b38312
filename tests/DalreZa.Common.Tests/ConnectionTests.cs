/*
 * Connection tests against a local peer socket. ConnectTests starts unconnected and tries Connect
 * and Connect2 over plain TCP, against a closed port, and over TLS with trusted and untrusted
 * certificates. ConnectionTests starts connected and covers disconnect and reconnect, ping and
 * pong echo, skipping unknown ids, and loss of the socket mid-frame. When a ping reaches the peer
 * with id 0, the link is taken to be working.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using DalreZa.Entities;
using Xunit;
using static DalreZa.Common.Tests.CcsPeer;

namespace DalreZa.Common.Tests
{
    public class ConnectTests : CcsTest
    {
        /// <summary>
        /// Stops the base class from connecting, so each test here makes the connection itself.
        /// </summary>
        protected override bool ConnectFirst => false;

        [Fact]
        public async Task Connect_StartsTheReaderAndRaisesConnectionMade()
        {
            // Accept starts before Connect so the peer is already waiting when the client dials.
            var accept = Peer.Accept();
            await Raised(nameof(Reader.ConnectionMadeEvent), async () =>
            {
                Assert.True(Client.Connect(Ccs));
                await accept;
            });
            await Client.PingCcs();
            Assert.Equal(0, (await Peer.Read()).Id);
        }

        [Fact]
        public async Task Connect_ToAClosedPort_ThrowsSocketException()
        {
            // Binding to port 0 gives a free port, and stopping the listener at once leaves
            // nothing listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = new CCS { Url = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            listener.Stop();

            Assert.Throws<SocketException>(() => Client.Connect(closed));
            // Reset is called between the sync and async attempts, and both attempts must fail the
            // same way.
            Client.Reset();
            await Assert.ThrowsAsync<SocketException>(() => Client.Connect2(closed));
        }

        [Fact]
        public async Task Connect_OverTls_NeedsATrustedCertificate()
        {
            using var certificate = SelfSignedCertificate();
            // The self-signed certificate is added to the current user's root store so validation
            // succeeds, and it is removed in finally.
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(certificate);
            try
            {
                var accept = Peer.Accept(certificate);
                Assert.True(Client.Connect(new CCS { Url = "127.0.0.1", Port = Peer.Port, Ssl = true }));
                await accept;
                await Client.PingCcs();
                Assert.Equal(0, (await Peer.Read()).Id);
            }
            finally
            {
                roots.Remove(certificate);
            }
        }

        [Fact]
        public async Task Connect_OverTls_RefusesAnUntrustedCertificate_AgainOnARetry()
        {
            using var certificate = SelfSignedCertificate();
            var ccs = new CCS { Url = "127.0.0.1", Port = Peer.Port, Ssl = true };
            // Each variant is tried twice to show that a refused certificate is refused again on
            // the retry rather than accepted.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                _ = Peer.Accept(certificate);
                Assert.Throws<AuthenticationException>(() => Client.Connect(ccs));
            }
            for (int attempt = 0; attempt < 2; attempt++)
            {
                _ = Peer.Accept(certificate);
                await Assert.ThrowsAsync<AuthenticationException>(() => Client.Connect2(ccs));
            }
        }
    }

    public class ConnectionTests : CcsTest
    {
        [Fact]
        public async Task Disconnect_RaisesConnectionLost_AndResetAllowsAReconnect()
        {
            // DisconnectAsync on its own raises ConnectionLostEvent, and Reset then lets Connect2
            // reach a new peer.
            await Raised(nameof(Reader.ConnectionLostEvent), Client.DisconnectAsync);
            Client.Reset();

            using var next = new CcsPeer();
            var accept = next.Accept();
            await Raised(nameof(Reader.ConnectionMadeEvent), async () =>
            {
                Assert.True(await Client.Connect2(new CCS { Url = "127.0.0.1", Port = next.Port }));
                await accept;
            });
            await Client.PingCcs();
            Assert.Equal(0, (await next.Read()).Id);
        }

        [Fact]
        public async Task Disconnect_FromAnEventHandler_StopsTheReader()
        {
            // Calling DisconnectAsync from inside a reader event handler must still stop the
            // reader and raise ConnectionLostEvent.
            Action<object, InboundMessage> disconnect = (_, _) => Client.DisconnectAsync();
            Reader.PongReceivedEvent += disconnect;
            try
            {
                // Id 1 with four bytes is a pong frame, which fires the handler.
                await Raised(nameof(Reader.ConnectionLostEvent), () => Peer.Write(U16(1), I32(7)));
            }
            finally
            {
                Reader.PongReceivedEvent -= disconnect;
            }
            Assert.False(Reader.IsRunning);
        }

        [Fact]
        public async Task Ping_Pong_EchoTheirFourBytes()
        {
            await Client.PingCcs();
            var ping = await Peer.Read();
            Assert.Equal(0, ping.Id);
            var echo = await Raised(nameof(Reader.PongReceivedEvent), () => Peer.Write(U16(1), ping.Payload));
            Assert.Equal(ping.Payload, echo.Payload);

            // Id 0 sent by the peer is a ping from the CCS. Pong refuses a three-byte payload and
            // echoes a four-byte one back under id 1.
            var ccsPing = await Raised(nameof(Reader.PingReceivedEvent), () => Peer.Write(U16(0), I32(1766050000)));
            Assert.False(await Client.Pong(Ccs, new byte[3]));
            Assert.True(await Client.Pong(Ccs, ccsPing.Payload));
            var pong = await Peer.Read();
            Assert.Equal(1, pong.Id);
            Assert.Equal(I32(1766050000), pong.Payload);
        }

        [Fact]
        public async Task Reader_SkipsUnknownMessages_AndReadsLargePayloadsWhole()
        {
            // A 100 KiB message with unknown id 200 is sent first and must be skipped. The 90 KiB
            // packet that follows must arrive whole, and only the id 16 packet raises the event.
            var data = Enumerable.Range(0, 90 * 1024).Select(i => (byte)i).ToArray();
            var packet = await Raised(nameof(Reader.EncoderStreamPacketEvent), async () =>
            {
                await Peer.Send(200, new byte[100 * 1024]);
                // Id 16 carries fepu 1, stream 2, sequence 3 and type byte 4, followed by the
                // data.
                await Peer.Send(16, U16(1), U16(2), U16(3), new byte[] { 4 }, data);
            });
            Assert.Equal(data, packet.Payload);
        }

        [Fact]
        public async Task Reader_RaisesConnectionLost_WhenTheSocketClosesMidFrame()
        {
            await Raised(nameof(Reader.ConnectionLostEvent), async () =>
            {
                // The header announces 100 payload bytes, but only 10 follow before the socket
                // closes.
                await Peer.Write(U16(133), I32(100), new byte[10]);
                Peer.Dispose();
            });
            Assert.False(Reader.IsRunning);
        }
    }
}
