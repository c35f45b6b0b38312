/*
 * Reads a binary message stream on a thread-pool thread, splits it into frames and raises one
 * event per recognised message id with an InboundMessage. Start stores the stream and queues
 * StreamRead, which loops until Stop sets the shutdown event. Each pass reads a big-endian id,
 * usually a big-endian length, then a body that is either UTF-8 JSON or a fixed binary header
 * followed by raw bytes. Fields taken from the header or the JSON are copied onto the message
 * before its handler runs. ConnectionMadeEvent and ConnectionLostEvent bracket the loop, and
 * handlers run on the reader thread.
 */
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DalreZa.Entities;
using Newtonsoft.Json.Linq;

namespace DalreZa.Common
{
    public class CcsStreamReader
    {
        /// <summary>
        /// Set by Start and used by the loop thread. Each per-frame BinaryReader wraps it with
        /// leaveOpen, so disposing a reader never closes it.
        /// </summary>
        private Stream _stream;
        public string CCSVersionConnected { get; set; }
        /// <summary>
        /// Created anew on each Start and polled without waiting between frames; Stop signals it.
        /// </summary>
        private ManualResetEvent ShutdownEvent { get; set; }
        /// <summary>
        /// Holds the result of queuing StreamRead. It is cleared when the loop ends, either
        /// normally or on an error.
        /// </summary>
        private bool _running = false;
        /// <summary>
        /// Timeout.Infinite, so reads block until data arrives or the stream fails. The setter is
        /// private and nothing here changes the value.
        /// </summary>
        public int ReceiveTimeout { get; private set; } = Timeout.Infinite;
        /// <summary>
        /// One event per recognised message id, each seeded with a no-op handler so it can be
        /// invoked without a null check. Subscribers receive this reader and the parsed message.
        /// </summary>
        public event Action<object, InboundMessage> ClientLoginResponseEvent = (x, e) => { };
        public event Action<object, InboundMessage> ClientPermissionsEvent = (x, e) => { };
        public event Action<object, InboundMessage> FepuListResponseEvent = (x, e) => { };
        public event Action<object, InboundMessage> FepuCapabilitiesResponseEvent = (x, e) => { };
        public event Action<object, InboundMessage> StreamSubscriptionAcknowledgeEvent = (x, e) => { };
        public event Action<object, InboundMessage> UnSubscribeFromStreamEvent = (x, e) => { };
        public event Action<object, InboundMessage> UnSubscribeFromStreamAcknowledgeEvent = (x, e) => { };
        public event Action<object, InboundMessage> PingReceivedEvent = (x, e) => { };
        public event Action<object, InboundMessage> PongReceivedEvent = (x, e) => { };
        public event Action<object, InboundMessage> EncoderStreamPacketEvent = (x, e) => { };
        public event Action<object, InboundMessage> StreamInfoEvent = (x, e) => { };
        public event Action<object, InboundMessage> StreamModificationAcknowledgeEvent = (x, e) => { };
        public event Action<object, InboundMessage> EncoderStreamUpdateEvent = (x, e) => { };
        public event Action<object, InboundMessage> StreamParameterSetEvent = (x, e) => { };
        public event Action<object, InboundMessage> PTZPresetsResponseEvent = (x, e) => { };
        public event Action<object, InboundMessage> DownloadRequestACKEvent = (x, e) => { };
        public event Action<object, InboundMessage> DownloadVideoPacketEvent = (x, e) => { };
        public event Action<object, InboundMessage> DownloadCancelACKEvent = (x, e) => { };
        public event Action<object, InboundMessage> EventListResponseEvent = (x, e) => { };
        public event Action<object, InboundMessage> EventDeleteResponseEvent = (x, e) => { };
        public event Action<object, InboundMessage> RecordedFilesListResponseEvent = (x, e) => { };

        /// <summary>
        /// Raised on the reader thread once before the first frame is read. ConnectionLostEvent is
        /// raised once after the loop ends, whether by Stop or by an exception.
        /// </summary>
        public event Action<object> ConnectionMadeEvent = x => { };
        public event Action<object> ConnectionLostEvent = x => { };

        public bool IsRunning
        {
            get { return _running; }
        }

        /// <summary>
        /// Setting ReadTimeout on a stream that does not support timeouts throws, so Start needs
        /// such a stream. The shutdown event is created before queuing so the loop never sees it
        /// null.
        /// </summary>
        public void Start(Stream stream)
        {
            ShutdownEvent = new ManualResetEvent(false);
            _stream = stream;
            _stream.ReadTimeout = ReceiveTimeout;
            _running = System.Threading.ThreadPool.QueueUserWorkItem(StreamRead);
        }

        /// <summary>
        /// Stop does not interrupt a blocked read. The loop checks the event only between frames,
        /// so it exits after the current frame is read and its handler returns. Before any Start,
        /// Stop does nothing.
        /// </summary>
        public void Stop()
        {
            if (ShutdownEvent != null)
                ShutdownEvent.Set();
        }

        /// <summary>
        /// Returns exactly payloadLength bytes or throws. BinaryReader.ReadBytes returns fewer
        /// bytes only at end of stream, which is reported as a closed socket. A negative length,
        /// such as one from a declared length shorter than a fixed header, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private byte[] ReadPayloadBytes(BinaryReader reader, int payloadLength)
        {
            const int chunkSize = 81920;

            if (payloadLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(payloadLength));
            }

            // Lengths up to one chunk, zero included, take a single read.
            if (payloadLength <= chunkSize)
            {
                byte[] payload = reader.ReadBytes(payloadLength);

                if (payload.Length < payloadLength)
                {
                    throw new Exception("Socket Closed");
                }
                return payload;
            }

            // Grow the buffer only as data actually arrives instead of allocating the announced length up front.
            using var buffer = new MemoryStream();
            int remaining = payloadLength;
            // Example: 200000 bytes are read as 81920, 81920 and 36160. A stream that ends partway
            // through any chunk throws before anything is returned.
            while (remaining > 0)
            {
                int toRead = Math.Min(remaining, chunkSize);
                byte[] chunk = reader.ReadBytes(toRead);
                if (chunk.Length < toRead)
                {
                    throw new Exception("Socket Closed");
                }
                buffer.Write(chunk, 0, chunk.Length);
                remaining -= chunk.Length;
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Any exception ends the reader for good, because it leaves the loop through the outer
        /// catch. This includes a short read, a bad length or an exception thrown by a handler.
        /// </summary>
        private void StreamRead(object stateInfo)
        {
            Log.Information(string.Format("[{0}] CcsStreamReader has been initialised.", Thread.CurrentThread.ManagedThreadId));
            try
            {
                ConnectionMadeEvent?.Invoke(this);

                // WaitOne(0) only polls, so frames keep being read until Stop has been called.
                while (!ShutdownEvent.WaitOne(0))
                {
                    // A new reader per frame with leaveOpen true, so disposing it at the end of
                    // the pass leaves the stream open for the next frame. Only bytes and integers
                    // are read, so its encoding plays no part.
                    using (var reader = new BinaryReader(_stream, Encoding.Default, true))
                    {
                        Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Waiting to receive a message.");

                        // The id is two big-endian bytes. Reading an Int16 and casting back to
                        // ushort keeps ids above 32767 intact; for example, bytes 0x00 0x8B give
                        // 139.
                        ushort messageId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());

                        int packetPayloadLength = 0;

                        // Ping (0) and pong (1) have no length field. Every other id is followed
                        // by a four-byte big-endian body length, and that whole body must be
                        // consumed to keep the stream aligned with the next frame.
                        if (messageId != 0 && messageId != 1)
                            packetPayloadLength = IPAddress.NetworkToHostOrder(reader.ReadInt32());

                        // Every case assigns this handler, and it is invoked only after the
                        // message is built.
                        Action<object, InboundMessage> selectAndInvokeProcessor;
                        ushort streamId = 0;
                        ushort fepuId = 0;
                        ushort sequence = 0;
                        byte packetType = 0x0;
                        byte[] payloadBytes = null;
                        // Stays empty for frames whose body is kept as bytes: 0, 1, 10, 16, 145,
                        // 158 and unknown ids.
                        string payload = "";

                        switch (messageId)
                        {
                            //STREAM_SUBSCRIPTION_ACK
                            case 139:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Subscription Ack Message.");
                                selectAndInvokeProcessor = StreamSubscriptionAcknowledgeEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //UNSUBSCRIBE_FROM_STREAM
                            case 140:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received UnSubscribe Message.");
                                selectAndInvokeProcessor = UnSubscribeFromStreamEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                try
                                {
                                    // If the JSON is invalid or lacks either key, the ids stay 0
                                    // and a warning is logged, but the event is still raised.
                                    JObject streamInfo = JObject.Parse(payload);
                                    fepuId = (ushort)streamInfo["fepuid"];
                                    streamId = (ushort)streamInfo["streamid"];
                                }
                                catch (Exception)
                                {
                                    Serilog.Log.Warning("Unable to read Unsub: " + payload);
                                }
                                break;
                            //UNSUBSCRIBE_FROM_STREAM_ACK
                            case 141:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received UnSubscribe Ack Message.");
                                selectAndInvokeProcessor = UnSubscribeFromStreamAcknowledgeEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                try
                                {
                                    // A parse failure leaves both ids at 0, as in the unsubscribe
                                    // case.
                                    JObject streamInfo = JObject.Parse(payload);
                                    fepuId = (ushort)streamInfo["fepuid"];
                                    streamId = (ushort)streamInfo["streamid"];
                                }
                                catch (Exception)
                                {
                                    Serilog.Log.Warning("Unable to read Unsub: " + payload);
                                }
                                break;

                            //STREAM_INFO
                            case 9:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received StreamInfo Message.");
                                selectAndInvokeProcessor = StreamInfoEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                try
                                {
                                    JObject streamInfo = JObject.Parse(payload);
                                    fepuId = (ushort)streamInfo["fepuid"];
                                    streamId = (ushort)streamInfo["streamid"];
                                }
                                catch (Exception)
                                {
                                    Serilog.Log.Warning("Unable to read StreamInfo: " + payload);
                                }
                                
                                break;

                            //CLIENT_LOGIN_RESPONSE
                            case 129:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received ClientLoginResponse Message.");
                                selectAndInvokeProcessor = ClientLoginResponseEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //CLIENT_PERMISSIONS
                            case 127:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received ClientPermissions Message.");
                                selectAndInvokeProcessor = ClientPermissionsEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //MODIFY STREAM ACK
                            case 142:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received MODIFY STREAM ACK Message.");
                                selectAndInvokeProcessor = StreamModificationAcknowledgeEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //Get Fepu List Response
                            case 133:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Get Fepu List Response Message.");
                                selectAndInvokeProcessor = FepuListResponseEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //Get Fepu Capabilities Response
                            case 135:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Get Fepu Capabilities Response Message.");
                                selectAndInvokeProcessor = FepuCapabilitiesResponseEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                try
                                {
                                    // Capabilities carry the same fepuid and streamid keys, and a
                                    // failure leaves both at 0.
                                    JObject capabilities = JObject.Parse(payload);
                                    fepuId = (ushort)capabilities["fepuid"];
                                    streamId = (ushort)capabilities["streamid"];
                                }
                                catch (Exception)
                                {
                                    Serilog.Log.Warning("Unable to read FEPU capabilities: " + payload);
                                }
                                break;

                            //PING
                            case 0:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Ping Message.");
                                selectAndInvokeProcessor = PingReceivedEvent;
                                // Overwriting the length also makes the InboundMessage report 4
                                // for ping and pong frames.
                                packetPayloadLength = 4; //number of bytes for the 32-bit time
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                break;

                            //PONG
                            case 1:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Pong Message.");
                                selectAndInvokeProcessor = PongReceivedEvent;
                                packetPayloadLength = 4; //number of bytes for the 32-bit time
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                break;

                            //ENCODER_STREAM_UPDATE                  
                            case 18:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received ENCODER_STREAM_UPDATE Message.");
                                selectAndInvokeProcessor = EncoderStreamUpdateEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //STREAM_PARAM_SET
                            case 10:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received STREAM_PARAM_SET Message.");
                                selectAndInvokeProcessor = StreamParameterSetEvent;
                                // A four-byte binary header, fepu id then stream id, comes before
                                // the body, so 4 is subtracted. For example, a declared length of
                                // 20 leaves 16 body bytes.
                                fepuId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                streamId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength - 4);
                                break;

                            //ENCODER_STREAM_PACKET
                            case 16:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Encoder Stream Packet Message.");
                                selectAndInvokeProcessor = EncoderStreamPacketEvent;
                                // The header is three big-endian ushorts plus a one-byte packet
                                // type, 7 bytes in all. A declared length below 7 gives a negative
                                // count, and that ends the reader.
                                fepuId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                streamId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                sequence = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                packetType = reader.ReadByte();
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength - 7);
                                break;

                            //DOWNLOAD_REQUEST_ACK
                            case 144:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Download Request ACK Message.");
                                Log.Information("### Message 144 DOWNLOAD ACK ###");
                                selectAndInvokeProcessor = DownloadRequestACKEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            case 145:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Download Video Packet Message.");
                                selectAndInvokeProcessor = DownloadVideoPacketEvent;
                                // Six header bytes plus a 36-byte filename field make the 42
                                // subtracted from the declared length. Reading the filename also
                                // advances the stream past those bytes.
                                fepuId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                streamId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                sequence = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                string filename = Encoding.UTF8.GetString(ReadPayloadBytes(reader, 36));
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength - 42);
                                break;

                            //DOWNLOAD_CANCEL_ACK
                            case 147:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Download Cancel ACK Message.");
                                Log.Information("### Message 147 DOWNLOAD CANCEL ACK ###");
                                selectAndInvokeProcessor = DownloadCancelACKEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //PTZ_GET_PRESETS_ACK
                            case 153:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received PTZ_GET_PRESETS_ACK Message.");
                                selectAndInvokeProcessor = PTZPresetsResponseEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //GET EVENT LIST ACK
                            case 160:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received GET EVENT LIST ACK Message.");
                                selectAndInvokeProcessor = EventListResponseEvent;
                                // Fepu id and sequence, four bytes, come before a UTF-8 body.
                                fepuId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                sequence = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength - 4);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            //DELETE EVENT ACK
                            case 164:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received DELETE EVENT ACK Message.");
                                selectAndInvokeProcessor = EventDeleteResponseEvent;
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                payload = Encoding.UTF8.GetString(payloadBytes);
                                break;

                            case 158:
                                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] Received Recorded Files List Message.");
                                selectAndInvokeProcessor = RecordedFilesListResponseEvent;
                                // Twelve header bytes in all: six skipped, then fepu id, stream id
                                // and sequence. The rest of the body is kept as raw bytes with no
                                // text decoding.
                                ReadPayloadBytes(reader, 6); //Throw away the 3 UINT16 fields until we need to use them
                                fepuId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                streamId = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                sequence = (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16());
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength - 12);
                                break;
                            default:
                                // Unknown ids still have their body read so the next frame starts
                                // at the right byte; they always carry a length, since 0 and 1 are
                                // handled above.
                                selectAndInvokeProcessor = DefaultResponseEvent;
                                Serilog.Log.Warning("Ignoring Unknown Message!");
                                payloadBytes = ReadPayloadBytes(reader, packetPayloadLength);
                                break;
                        }


                        // PayloadLength keeps the declared length. For frames with a binary header
                        // this includes the header bytes, so it can exceed Payload.Length.
                        var inboundMessage = new InboundMessage
                        {
                            MessageId = messageId,
                            PayloadLength = packetPayloadLength,
                            Payload = payloadBytes,
                            PayloadContent = payload
                        };

                        // Only these ids get header fields copied; for the others, FepuId,
                        // StreamId and Sequence keep whatever InboundMessage gives them by
                        // default. Payload is already set above, so the reassignments store the
                        // same array.
                        if (messageId == 16)
                        {
                            inboundMessage.FepuId = fepuId;
                            inboundMessage.StreamId = streamId;
                            inboundMessage.Sequence = sequence;
                            inboundMessage.PacketType = (Entities.Enum.EncoderPacketType)packetType;
                            inboundMessage.Payload = payloadBytes;
                        }
                        else if (messageId == 145)
                        {
                            inboundMessage.FepuId = fepuId;
                            inboundMessage.StreamId = streamId;
                            inboundMessage.Sequence = sequence;
                            inboundMessage.Payload = payloadBytes;
                        }
                        else if (messageId == 10)
                        {
                            inboundMessage.FepuId = fepuId;
                            inboundMessage.StreamId = streamId;
                            inboundMessage.Payload = payloadBytes;
                        }
                        else if (messageId == 9 || messageId == 135)
                        {
                            inboundMessage.FepuId = fepuId;
                            inboundMessage.StreamId = streamId;
                            inboundMessage.Payload = payloadBytes;
                        }
                        else if (messageId == 140)
                        {
                            inboundMessage.FepuId = fepuId;
                            inboundMessage.StreamId = streamId;
                        }
                        else if (messageId == 141)
                        {
                            inboundMessage.FepuId = fepuId;
                            inboundMessage.StreamId = streamId;
                        }
                        else if (messageId == 160)
                        {
                            inboundMessage.FepuId = fepuId;
                            inboundMessage.Sequence = sequence;
                        }
                        else if (messageId == 158)
                        {
                            inboundMessage.FepuId = fepuId;
                            inboundMessage.StreamId = streamId;
                            inboundMessage.Sequence = sequence;
                            inboundMessage.Payload = payloadBytes;
                        }

                        inboundMessage.LogIt();
                        // The handler runs synchronously here. A slow handler delays reading the
                        // next frame, and an exception from one stops the reader through the outer
                        // catch.
                        selectAndInvokeProcessor(this, inboundMessage);
                    }
                }
                // Reached only after Stop. The flag is cleared before ConnectionLostEvent, so
                // handlers already see IsRunning as false.
                _running = false;
                ConnectionLostEvent?.Invoke(this);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Thread.CurrentThread.ManagedThreadId}] The reader stopped on an error.");
                _running = false;
                if (ConnectionLostEvent != null)
                {
                    ConnectionLostEvent(this);
                }
            }
        }

        /// <summary>
        /// Handler for unknown ids. It only logs the thread id and ignores the message.
        /// </summary>
        public void DefaultResponseEvent(object sender, InboundMessage message)
        {
            Log.Information("[{0}] ** Default Event Handler! **", Thread.CurrentThread.ManagedThreadId);
        }
    }
}
