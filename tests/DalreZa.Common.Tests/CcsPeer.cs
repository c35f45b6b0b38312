/*
 * Plays the CCS's end of one loopback TCP connection for the library's tests, optionally as a TLS
 * server, and reads and writes frames byte for byte. CcsTest wires a fresh peer to
 * SocketClient.Instance before each test. After the test it disconnects, waits for the reader to
 * stop, resets the client and closes the peer. Every test drives that one shared client, so test
 * parallelism is turned off for the whole assembly.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DalreZa.Entities;
using DalreZa.Entities.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalreZa.Common.Tests
{
    /// <summary>
    /// The CCS's side of one loopback connection: reads the frames the library writes and writes
    /// the frames a CCS would.
    /// </summary>
    public sealed class CcsPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Port reads the chosen one back, so tests
        /// never collide on a fixed port.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;
        public Stream Stream { get; private set; }
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public CcsPeer()
        {
            _listener.Start();
        }

        /// <summary>
        /// Must finish before Read, Write or Send, which all use Stream; with a certificate the TLS
        /// handshake also happens here.
        /// </summary>
        public async Task Accept(X509Certificate2 certificate = null)
        {
            _client = await _listener.AcceptTcpClientAsync();
            Stream = _client.GetStream();
            if (certificate != null)
            {
                var ssl = new SslStream(Stream);
                Stream = ssl;
                await ssl.AuthenticateAsServerAsync(certificate);
            }
        }

        /// <summary>
        /// For example, the bytes 00 84 00 00 00 02 7B 7D read as id 132 with the payload {}, while
        /// 00 00 and four bytes read as id 0 with those bytes and no length.
        /// </summary>
        public async Task<(ushort Id, byte[] Payload)> Read()
        {
            ushort id = BinaryPrimitives.ReadUInt16BigEndian(await ReadBytes(2));
            byte[] lengthOrEcho = await ReadBytes(4);
            return id <= 1 ? (id, lengthOrEcho) : (id, await ReadBytes(BinaryPrimitives.ReadInt32BigEndian(lengthOrEcho)));
        }

        /// <summary>
        /// Fails the test on any other id; DateParseHandling.None keeps time strings as the text
        /// the library wrote.
        /// </summary>
        public async Task<JObject> ReadJson(MessageIDEnum id)
        {
            var frame = await Read();
            Assert.Equal((ushort)id, frame.Id);
            return JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(frame.Payload), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private async Task<byte[]> ReadBytes(int count)
        {
            var bytes = new byte[count];
            // At most five seconds per read, so a frame that never comes fails the test instead of
            // hanging it.
            await Stream.ReadExactlyAsync(bytes).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            return bytes;
        }

        public async Task Write(params byte[][] parts)
        {
            await Stream.WriteAsync(parts.SelectMany(p => p).ToArray());
        }

        /// <summary>
        /// The length is the sum of all parts, e.g. parts of 3 and 2 bytes give 00 00 00 05; frames
        /// with id 0 or 1 carry no length and must go through Write.
        /// </summary>
        public Task Send(ushort id, params byte[][] payload)
        {
            return Write(U16(id), I32(payload.Sum(p => p.Length)), payload.SelectMany(p => p).ToArray());
        }

        public Task SendJson(ushort id, object payload)
        {
            return Send(id, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
        }

        /// <summary>
        /// The cast keeps only the low 16 bits, so 65536 is written as 00 00 and -1 as FF FF.
        /// </summary>
        public static byte[] U16(int value)
        {
            var bytes = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)value);
            return bytes;
        }

        public static byte[] I32(int value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            return bytes;
        }

        public void Dispose()
        {
            _client?.Dispose();
            _listener.Stop();
        }
    }

    /// <summary>
    /// Each test gets its own peer, and SocketClient.Instance connected to it unless the class
    /// says otherwise; the connection is closed and reset after the test.
    /// </summary>
    public abstract class CcsTest : IAsyncLifetime
    {
        protected static SocketClient Client => SocketClient.Instance;
        protected static CcsStreamReader Reader => Client.CCSStreamReader;
        protected readonly CcsPeer Peer = new CcsPeer();
        protected CCS Ccs => new CCS { id = 1, Url = "127.0.0.1", Port = Peer.Port };
        /// <summary>
        /// Tests that connect on their own override this with false and then accept and connect
        /// themselves.
        /// </summary>
        protected virtual bool ConnectFirst => true;

        public async Task InitializeAsync()
        {
            if (ConnectFirst)
            {
                // Accept starts before Connect, which is not awaited, and is awaited after it, so
                // each test begins with Peer.Stream set.
                var accept = Peer.Accept();
                Client.Connect(Ccs);
                await accept;
            }
        }

        public async Task DisposeAsync()
        {
            // Hooked before IsRunning is read: the reader turns IsRunning false before it raises
            // ConnectionLost, so one that stops in between is not waited for in vain.
            var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<object> onLost = _ => lost.TrySetResult();
            Reader.ConnectionLostEvent += onLost;
            try
            {
                // Only a running reader is disconnected and waited for; the wait throws a
                // TimeoutException after five seconds.
                if (Reader.IsRunning)
                {
                    await Client.DisconnectAsync();
                    await lost.Task.WaitAsync(TimeSpan.FromSeconds(5));
                }
            }
            finally
            {
                // These run in finally, so a failed disconnect or wait still resets the client and
                // closes the peer before the next test.
                Reader.ConnectionLostEvent -= onLost;
                Client.Reset();
                Peer.Dispose();
            }
        }

        /// <summary>
        /// Runs act and returns the message of the first time the reader's event is raised after it.
        /// </summary>
        protected static async Task<InboundMessage> Raised(string eventName, Func<Task> act)
        {
            // An unknown event name makes GetEvent return null, and reading EventHandlerType then
            // throws.
            EventInfo ev = typeof(CcsStreamReader).GetEvent(eventName);
            var raised = new TaskCompletionSource<InboundMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Events typed Action<object> carry no message and complete with null; any other event
            // gets an Action<object, InboundMessage>, and AddEventHandler throws if its type
            // differs.
            Delegate handler = ev.EventHandlerType == typeof(Action<object>)
                ? new Action<object>(_ => raised.TrySetResult(null))
                : new Action<object, InboundMessage>((_, message) => raised.TrySetResult(message));
            ev.AddEventHandler(Reader, handler);
            try
            {
                // The handler is attached before act runs, so a raise during act counts, and
                // TrySetResult keeps only the first one.
                await act();
                return await raised.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            finally
            {
                ev.RemoveEventHandler(Reader, handler);
            }
        }

        /// <summary>
        /// Issued for the loopback address and valid from a day back to a day ahead, so small clock
        /// differences do not matter.
        /// </summary>
        protected static X509Certificate2 SelfSignedCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // The round trip through PFX gives a certificate whose private key SslStream can use
            // as a server, which the ephemeral key from CreateSelfSigned is not on Windows.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
