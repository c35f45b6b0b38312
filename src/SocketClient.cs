/*
 * Keeps one TCP connection to the central server, optionally wrapped in TLS, and writes framed
 * commands on it, while a CcsStreamReader started on the same stream raises events for inbound
 * messages. A connect method must succeed before any command is sent, because connecting creates
 * _stream and starts the reader on it. Each command method builds an anonymous object, serializes
 * it to JSON and passes it down the Send chain, which puts a big-endian 16-bit message id and a
 * 32-bit byte length in front of the payload. Subscriptions is keyed "fepuId/streamId", filled by
 * SubscribeToStream and emptied on every connect, and the reader's stream-info and capabilities
 * handlers update its entries in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DalreZa.Entities;
using DalreZa.Entities.Enum;
using Newtonsoft.Json;
using Serilog;
using System.Linq;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace DalreZa.Common
{
    public sealed class SocketClient
    {
        private string _host;
        private int _port;
        private bool _ssl;
        private TcpClient _tcp;
        /// <summary>
        /// Holds either the raw network stream or an SslStream wrapping it. All writes and the
        /// reader use this one object; it is assigned only when a connect opens a new socket and
        /// stays null until then.
        /// </summary>
        private Stream _stream;
        private CcsStreamReader _ccsStreamReader;
        public CcsStreamReader CCSStreamReader
        {
            get => _ccsStreamReader;
            set => _ccsStreamReader = value;
        }

        /// <summary>
        /// Set by Login and cleared by OnClientLoginResponseEvent when the server reports a failed
        /// login; the digest fields of a method-1 login are read back from it.
        /// </summary>
        public LoginAuth loginAuthToken; 

        /// <summary>
        /// Dictionary of streams we've subscribed to.
        /// First parameter is the stream name (in the form FEPU_ID/STREAM_ID), 
        /// second parameter is a Subscription object.
        /// </summary>
        public ConcurrentDictionary<string, Subscription> Subscriptions { get; private set; }

        /// <summary>
        /// Milliseconds, applied both to the TcpClient and to the stream's WriteTimeout, so a write
        /// that blocks longer than 3 seconds fails.
        /// </summary>
        public static int SendTimeout { get; private set; } = 3000;

        /// <summary>
        /// Created when the type loads; UserServices works through this instance, so its handlers
        /// hook the same reader that this class starts.
        /// </summary>
        public static SocketClient Instance { get; } = new SocketClient();

        private bool IsConnected { get; set; }

        public string ClientVersion { get; set; }


        /// <summary>
        /// The three reader events are wired here, before any connection, so responses that arrive
        /// right after the reader starts already have handlers. The TcpClient made here is replaced
        /// only by Reset.
        /// </summary>
        public SocketClient()
        {
            _tcp = new TcpClient
            {
                SendTimeout = SendTimeout
            };
            _ccsStreamReader = new CcsStreamReader();
            _ccsStreamReader.FepuCapabilitiesResponseEvent += FepuCapabilitiesResponseEventHandler;
            _ccsStreamReader.StreamInfoEvent += OnStreamInfoEvent;
            _ccsStreamReader.ClientLoginResponseEvent += OnClientLoginResponseEvent;
            Subscriptions = new ConcurrentDictionary<string, Subscription>();
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than requested, so the loop keeps reading into the rest
        /// of the buffer until payloadLength bytes are filled. For example, 100 bytes arriving as
        /// 60 and then 40 give a second read at offset 60 that asks for 40. The whole buffer is
        /// then decoded as UTF-8.
        /// </summary>
        private async Task<string> ReadJSONPayloadAsync(int payloadLength)
        {
            Serilog.Log.Information("ReadJsonPayloadAsyncLoop 2 ReadJSONPayload TOP : payloadLength : " + payloadLength);
            byte[] payload = new Byte[payloadLength];


            int runningBytesRead = 0;
            while (runningBytesRead < payloadLength)
            {
                runningBytesRead += await _stream.ReadAsync(payload, runningBytesRead, payloadLength - runningBytesRead);
            }

            string retval = Encoding.UTF8.GetString(payload);
            Serilog.Log.Information("ReadJsonPayloadAsyncLoop 3 Read JSONPayload  : " + retval);

            return retval;
        }

        private void OnClientLoginResponseEvent(Object sender, InboundMessage message)
        {
            /*
             * This is a bit strange to do, but using an object with the key's name and its
             * contents built around the value of a case-insensitive search of the object's
             * members is a useful approach when calling incremental versions of the API
             * that make different assumptions throughout the contents of its payload.
             */
            var obj = JObject.Parse(message.PayloadContent);
            // The key lookup ignores case, so "status" and "Status" both match. If the key is
            // absent, GetValue returns null and Convert.ToBoolean(null) gives false, which also
            // clears the token.
            bool loginStatus = Convert.ToBoolean(obj.GetValue("status", StringComparison.OrdinalIgnoreCase));
            if(loginStatus == false)
            {
                this.loginAuthToken = null;
            }
        }

        /// <summary>
        /// The key is built in the same "fepu/stream" form that SubscribeToStream uses. Info for a
        /// stream that has no entry is dropped. Only the StreamInfo property is replaced, so code
        /// that already holds the Subscription object sees the update.
        /// </summary>
        private void OnStreamInfoEvent(Object sender, InboundMessage message)
        {
            /* 
                         * Find the corresponding subscription in the SUBSCRIPTIONS list
                         * using the FEPU ID/STREAM ID as a key.
                         */
            string streamName = $"{message.FepuId}/{message.StreamId}";
            if (Subscriptions.TryGetValue(streamName, out Subscription sub))
            {
                sub.StreamInfo = JsonConvert.DeserializeObject<StreamInfo>(message.PayloadContent);
            }
        }
        /// <summary>
        /// Discards the bool that Ping returns.
        /// </summary>
        public async Task PingCcs()
        {
           await Ping();
        }

        /// <summary>
        /// This method is called from the event raised by our 
        /// CCSStreamReader object; if the subscription is 
        /// present in SUBSCRIPTIONS, then update the FepuCapabilities
        /// attached to it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        public void FepuCapabilitiesResponseEventHandler(object sender, InboundMessage message)
        {
            FepuCapabilities fepuCaps;
            Subscription sub;

            // A null payload returns before any parsing, so no subscription is touched.
            if (message.PayloadContent == null)
                return;

            // A payload that fails to deserialize is logged along with its raw text and then
            // ignored, so the subscription keeps its earlier capabilities.
            try
            {
                fepuCaps = JsonConvert.DeserializeObject<FepuCapabilities> (message.PayloadContent);
            } catch (Exception ex)
            {
                Log.Warning($"Invalid FEPU CAPABILITIES data: {ex.Message}");
                Log.Warning(message.PayloadContent ?? "");
                return;
            }

            string streamName = $"{message.FepuId}/{message.StreamId}";

            // Capabilities for a stream that is not in Subscriptions are dropped.
            if (Subscriptions.TryGetValue(streamName, out sub))
            {
                sub.FepuCapabilities = fepuCaps;
            }
        }

        /// <summary>
        /// Scans all entries and compares keys in "fepu/stream" form. A null id formats as empty
        /// text, so (null, 5) builds "/5"; that key never matches an entry made from ushort ids.
        /// When nothing matches, FirstOrDefault yields a default pair, whose Value is null.
        /// </summary>
        public Subscription GetSubscription(ushort? fepuId, ushort? streamId, string mediaPlayerId)
        {
            return Subscriptions.FirstOrDefault(kvp => kvp.Key == $"{fepuId}/{streamId}").Value;
        }

        /// <summary>
        /// Uses a 3-second default for both the TCP connect and the TLS handshake.
        /// </summary>
        public bool Connect(CCS ccs)
        {
            return Connect(ccs, TimeSpan.FromSeconds(3.0));
        }

        /// <summary>
        /// Stores the endpoint and TLS flag that ConnectAsync reads, then returns its result.
        /// Timeout, socket and authentication exceptions propagate to the caller.
        /// </summary>
        public bool Connect(CCS ccs, TimeSpan timeout)
        {
            _host = ccs.Url;
            _port = ccs.Port;
            _ssl = ccs.Ssl;
            return ConnectAsync(timeout);
        }

        /// <summary>
        /// Closes the stream and the socket, then builds a fresh TcpClient with the same send
        /// timeout. The new client reports Connected as false, so the next connect opens a new
        /// socket.
        /// </summary>
        public void Reset()
        {
            if (_tcp.Connected)
            {
                _tcp.GetStream().Close();
            }

            _tcp.Close();
            _tcp = new TcpClient
            {
                SendTimeout = SendTimeout
            };
        }

        /// <summary>
        /// Another proposed CCS connection mechanism, saved for further testing.
        /// This leverages the SocketReader's ability to operate as independent
        /// threads, as the Connect method must await the connection (which can
        /// take some time if teh network is experiencing issues).
        /// </summary>
        /// <param name="ccs"></param>
        /// <returns></returns>
        public async Task<bool> Connect2(CCS ccs)
        {
            // Unlike ConnectAsync, this path awaits the connect and the handshake with no timeout
            // of its own.
            _host = ccs.Url;
            _port = ccs.Port;
            _ssl = ccs.Ssl;

            // An already connected socket skips straight to the shared step below, which still
            // clears Subscriptions and calls Start again.
            if (!_tcp.Connected)
            {
                try
                {
                    await _tcp.ConnectAsync(_host, _port);

                    if (!_ssl)
                    {
                        _stream = _tcp.GetStream();
                        _stream.WriteTimeout = SendTimeout;
                    }
                    else
                    {
                        _stream = new SslStream(_tcp.GetStream(),
                        false,
                        new RemoteCertificateValidationCallback(ValidateServerCertificate),
                        null);
                        _stream.WriteTimeout = SendTimeout;
                        // The handshake checks the certificate against _host, with
                        // ValidateServerCertificate deciding whether to accept it.
                        await ((SslStream)_stream).AuthenticateAsClientAsync(_host);
                    }
                } catch (AuthenticationException)
                {
                    Reset();
                    throw;
                } catch (AggregateException e)
                {
                    if (e.InnerException is SocketException || e.InnerException is AuthenticationException)
                        throw e.InnerException;
                    else
                        throw;
                }
            }

            if (_tcp.Connected)
            {
                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] ***** Socket is connected to: {_host}:{_port} *****");
                IsConnected = true;
                // Subscriptions made before this connect are discarded, so callers must subscribe
                // again after connecting.
                Subscriptions.Clear();
                // The reader starts only after the stream exists and any TLS handshake has
                // finished.
                _ccsStreamReader.Start(_stream);
                return true;
            }
            return false;
        }

        public bool ConnectAsync()
        {
            return ConnectAsync(TimeSpan.FromSeconds(3.0));
        }

        /// <summary>
        /// Blocks the calling thread. The connect and the handshake each get the full timeout, so
        /// the worst case is about twice the timeout. A connect that is too slow throws
        /// TimeoutException and a handshake that is too slow throws AuthenticationException, and
        /// neither is wrapped. A failure resets the socket, so a retry connects and shakes hands anew.
        /// </summary>
        public bool ConnectAsync(TimeSpan timeout)
        {
            if (!_tcp.Connected)
            {
                try
                {
                    if (! _tcp.ConnectAsync(_host, _port).Wait(timeout))
                    {
                        Reset();
                        throw new TimeoutException();
                    }

                    if (!_ssl)
                    {
                        _stream = _tcp.GetStream();
                        _stream.WriteTimeout = SendTimeout;
                    }
                    else
                    {
                        _stream = new SslStream(_tcp.GetStream(),
                        false,
                        new RemoteCertificateValidationCallback(ValidateServerCertificate),
                        null);
                        _stream.WriteTimeout = SendTimeout;
                        if (!((SslStream)_stream).AuthenticateAsClientAsync(_host).Wait(timeout))
                        {
                            Reset();
                            throw new AuthenticationException();
                        }
                    }
                }
                catch (AggregateException e)
                {
                    // Failures inside Wait arrive wrapped in AggregateException. Socket and
                    // authentication errors are rethrown unwrapped so callers can catch those
                    // types directly; any other error is rethrown as the aggregate.
                    Reset();
                    if (e.InnerException is SocketException || e.InnerException is AuthenticationException)
                        throw e.InnerException;
                    else
                        throw;
                }
            }

            if (_tcp.Connected)
            {
                Log.Information($"[{Thread.CurrentThread.ManagedThreadId}] ***** Socket is connected to: {_host}:{_port} *****");
                IsConnected = true;
                Subscriptions.Clear();
                _ccsStreamReader.Start(_stream);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passed to the SslStream as its validation callback; a false result makes the handshake
        /// fail with AuthenticationException.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Only accept certificates that validate without policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Called by the client to provide login details of the CCS
        /// </summary>
        /// <param name="loginToken">Login details to send to the CCS.</param>
        public async Task<bool> Login(LoginAuth loginToken)
        {
            this.loginAuthToken = loginToken;

            string jsonMessage = null;

            // Method 0 sends the password. Method 1 sends the digest fields in its place and adds
            // "method" to the payload.
            if(loginToken.loginmethod == 0)
            jsonMessage = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                machineId = loginToken.machineId,
                username = loginToken.username,
                password = loginToken.password,
                version = loginToken.version
            });
            else if(loginToken.loginmethod == 1)
            jsonMessage = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                machineId = loginToken.machineId,
                username = loginToken.username,
                method = loginToken.loginmethod,
                digestresponse = loginToken.digestresponse,
                digestrealm = loginToken.digestrealm,
                digestmethod = loginToken.digestmethod,
                digesturi = loginToken.digesturi,
                digestnonce = this.loginAuthToken.digestnonce,
                digestalgorithm = this.loginAuthToken.digestalgorithm,
                digestqop = this.loginAuthToken.digestqop,
                digestcnonce = this.loginAuthToken.digestcnonce,
                digestnc = this.loginAuthToken.digestnc,
                version = loginToken.version
            });

            // The returned true means only that the credentials were written. The server's verdict
            // arrives later through ClientLoginResponseEvent.
            await Send(MessageIDEnum.CREDENTIALS, jsonMessage);

            return true;
        }

        /// <summary>
        /// The reader is stopped first, then the stream and the socket are closed. Unlike Reset,
        /// this leaves the closed TcpClient in _tcp.
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Close everything
            _ccsStreamReader.Stop();
            if (_tcp.Connected)
                _tcp.GetStream().Close();
            _tcp.Close();
        }

        /// <summary>
        /// Request the FEPUs attached to the CCS.
        /// </summary>
        /// <returns>True once the request has been sent.</returns>
        public async Task<bool> GetFepus()
        {
            // Built directly rather than through Send: the frame has only a header with a zero
            // length and no payload.
            var message = new OutboundMessage
            {
                // messageId for GET_FEPUS is 132
                MessageId = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Convert.ToInt16(MessageIDEnum.GET_FEPUS))),
                // Payload with 0-length.
                PayloadLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(0)),
            };
            await _stream.WriteAsync(message.ToByteArray());


            return true;
        }

        /// <summary>
        /// Requests basic info for the given FEPU.
        /// </summary>
        /// <param name="ccs">CCS to which to send the request.</param>
        /// <param name="fepu">FEPU from which to request information.</param>
        /// <returns>True once the request has been sent.</returns>
        public async Task<bool> GetFepuCapabilities(CCS ccs, Fepu fepu)
        {
            // The FEPU id is sent as a string. The reply reaches
            // FepuCapabilitiesResponseEventHandler, which stores it only on subscriptions that
            // match its FEPU and stream ids.
            await Send(MessageIDEnum.GET_FEPU, new
            {
                fepuid = fepu.id.ToString()
            });

            return true;
        }

        public async Task<bool> StopStream(CCS ccs, ushort streamId, ushort fepuId)
        {
                await Send(MessageIDEnum.STREAM_STOP,
                new
                {
                    streamid = streamId,
                    fepu_id = fepuId
                });

                return true;
        }

        /// <summary>
        /// Unsubscribes from every stream in Subscriptions, each through UnsubscribeFromStream.
        /// </summary>
        public async Task UnsubscribeAll(CCS ccs)
        {
            foreach (var sub in Subscriptions.Values)
            {
                await UnsubscribeFromStream(ccs, sub.StreamId, sub.FepuId);
            }
        }

        public async Task<bool> SubscribeToStream(CCS ccs, ushort fepuId, ushort streamId, string mediaPlayerId)
        {
            // A duplicate key keeps the existing Subscription, including its StreamInfo,
            // capabilities and earlier MediaPlayerId, and is only logged; the subscribe command is
            // sent either way. The entry is added before sending so that stream info arriving in
            // reply finds it.
            if (! Subscriptions.TryAdd($"{fepuId}/{streamId}", new Subscription { FepuId = fepuId, StreamId = streamId, MediaPlayerId = mediaPlayerId }))
            {
                Log.Warning($"Unable to add {fepuId}/{streamId} to SUBSCRIPTIONS (exists already?)");
            }
            else
            {
                Log.Information($"Added {fepuId}/{streamId} to SUBSCRIPTIONS");
            }

                await Send(MessageIDEnum.STREAM_SUBSCRIBE, new
                {
                    fepu_id = fepuId,
                    streamid = streamId
                });

                return true;
        }

        /// <summary>
        /// Unsubscribe from a FEPU (stream) if it's already subscribed to. If the
        /// stream was not subscribed to, a warning is logged.
        /// </summary>
        /// <param name="fepuId">ID of FEPU from which to unsubscribe.</param>
        /// <param name="streamId">ID of stream from which to unsubscribe.</param>
        /// <returns>
        /// Returns true, regardless of whether the client was subscribing to the
        /// stream in question. 
        /// </returns>
        public async Task<bool> UnsubscribeFromStream(CCS ccs, ushort streamId, ushort fepuId)
        {
            if (!Subscriptions.TryRemove($"{fepuId}/{streamId}", out _))
            {
                Log.Warning($"Unable to remove {fepuId}/{streamId} from SUBSCRIPTION");
            }
            else
            {
                Log.Information($"{fepuId}/{streamId} has been removed from SUBSCRIPTION");
            }

                await Send(MessageIDEnum.STREAM_UNSUBSCRIBE, new
                {
                    streamid = streamId,
                    fepu_id = fepuId
                });

                return true;
        }

        public async Task<bool> ModifyStream(CCS ccs, ushort streamId, ushort fepuId, ProfileOption newProfile, CameraOption newCamera)
        {
            /* This is a hack to send the profile name if requested or null */
            var profileName = newProfile?.ProfileName;

            // camera_settings is always a one-element array. A null profile or camera serializes
            // as JSON null, so changing only camera 3 sends
            // {"streamid":…,"cameranumber":3,"profile":null}.
            List<object> cameraSettings = new List<object>();
            cameraSettings.Add(new
            {
                streamid = streamId,
                cameranumber = newCamera?.Number,
                profile = profileName

            });

            // Serialized here and sent through the string overload of Send.
            var jsonMessage = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                fepu_id = fepuId,
                camera_settings = cameraSettings
            });

            await Send(MessageIDEnum.STREAM_MODIFY, jsonMessage);

            return true;
        }

        public async Task<bool> PTZStart(CCS ccs, ushort fepuId, ushort streamId, PTZ ptz)
        {
            // The pan, tilt and zoom values are copied from ptz without any change or range check.
            await Send(MessageIDEnum.PTZ_START, new
            {
                fepu_id = fepuId,
                streamid = streamId,
                pan = ptz.pan,
                tilt = ptz.tilt,
                zoom = ptz.zoom
            });

            return true;
        }

        public async Task<bool> PTZRequestPresets(CCS ccs, ushort fepuId, ushort streamId)
        {
            await Send(MessageIDEnum.PTZ_REQPRESETS, new
            {
                fepu_id = fepuId,
                streamid = streamId
            });

            return true;
        }

        /// <summary>
        /// Presets are saved by name, while the delete and goto commands below address them by
        /// index.
        /// </summary>
        public async Task<bool> PTZSavePreset(CCS ccs, ushort fepuId, ushort streamId, string presetName)
        {
            await Send(MessageIDEnum.PTZ_SAVEPRESET, new
            {
                fepu_id = fepuId,
                streamid = streamId,
                presetname = presetName
            });

            return true;
        }

        public async Task<bool> PTZDeletePreset(CCS ccs, ushort fepuId, ushort streamId, ushort presetIdx)
        {
            await Send(MessageIDEnum.PTZ_DELPRESET, new
            {
                fepu_id = fepuId,
                streamid = streamId,
                presetindex = presetIdx
            });

            return true;
        }

        public async Task<bool> PTZGotoPreset(CCS ccs, ushort fepuId, ushort streamId, ushort presetIdx)
        {
            await Send(MessageIDEnum.PTZ_GOTO, new
            {
                fepu_id = fepuId,
                streamid = streamId,
                presetindex = presetIdx
            });

            return true;
        }

        /// <summary>
        /// Request a download of video from the specified camera's archives,
        /// beginning at the UTC start time for the specified duration.
        /// </summary>
        /// <param name="fepuId">ID of FEPU from which to initiate download.</param>
        /// <param name="streamId">ID of stream from which to initiate download.</param>
        /// <param name="cameraId">Camera number associated with the FEPU.</param>
        /// <param name="utcDateTime">Time from which to start download.</param>
        /// <param name="durationMinutes">Length of the download in minutes.</param>
        /// <param name="clientId">GUID of client wanting to start download.</param>
        /// <returns>
        /// False if the IDs are invalid, otherwise true once the request has been sent.
        /// </returns>
        public async Task<bool> StartDownload(ushort fepuId, ushort streamId, int cameraId, DateTime utcDateTime, int durationMinutes, Guid clientId)
        {
            // Rejects a zero FEPU id, or a request where the stream id and the camera number are
            // both zero. One of the two is enough to identify the source.
            if ((streamId == 0 && cameraId == 0) || fepuId == 0)
            {
                return false;
            }

            DateTime utcStartTime = utcDateTime;
            // For example, a 10:00 start with 15 minutes gives a 10:15 end.
            DateTime utcEndTime = utcDateTime.AddMinutes(durationMinutes);

            // The format appends a literal Z without converting the time, so utcDateTime must
            // already hold UTC.
            await Send(MessageIDEnum.START_DOWNLOAD, new
            {
                streamid = streamId,
                cameranumber = cameraId,
                fepu_id = fepuId,
                utcstarttime = utcStartTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                utcendtime = utcEndTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                clientid = clientId.ToString("D")
            });

            return true;
        }

        public async Task<bool> StartDownload(ushort fepuId, ushort streamId, int cameraId, string filename, Guid clientId)
        {
            // The stream id and camera number are not checked here; only a FEPU id and a file name
            // are required.
            if (fepuId == 0 || String.IsNullOrEmpty(filename))
            {
                return false;
            }

            await Send(MessageIDEnum.START_DOWNLOAD, new
            {
                fepu_id = fepuId,
                streamid = streamId,
                cameranumber = cameraId,
                clientid = clientId,
                file = filename

            });

            return true;
        }

        public async Task<bool> CancelDownload(CCS ccs, ushort fepuId, ushort streamId, ushort downloadId)
        {
            // Both the stream id and the FEPU id must be non-zero; the download id is passed
            // through unchecked.
            if (streamId == 0 || fepuId == 0)
            {
                return false;
            }

            await Send(MessageIDEnum.CANCEL_DOWNLOAD, new
            {
                streamid = streamId,
                fepu_id = fepuId,
                downloadid = downloadId
            });

            return true;
        }

        public async Task<bool> GetRecordedFileList(ushort fepuId, ushort streamId, int requestId, DateTime utcStartDateTime, DateTime utcEndDateTime)
        {
            if (fepuId == 0)
            {
                return false;
            }

            // The version field is always 1. The request id is sent so the caller can match the
            // reply to this request.
            await Send(MessageIDEnum.GET_RECORDED_FILE_LIST, new
            {
                fepu_id = fepuId,
                streamid = streamId,
                requestid = requestId,
                version = 1,
                utcstarttime = utcStartDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                utcendtime = utcEndDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });

            return true;
        }

        public async Task<bool> StartStream(CCS ccs, ushort streamId, ushort fepuId)
        {
                await Send(MessageIDEnum.STREAM_START, new
                {
                    streamid = streamId,
                    fepu_id = fepuId
                });

                return true;
        }

        /// <summary>
        /// Request the heartbeat of the CCS. This should be called when there are no data
        /// being exchanged for a period between the configjured minimum and maximum (see
        /// CCS_PING_(MIN/MAX).
        /// </summary>
        public async Task<bool> Ping()
        {
            Random random = new Random();
            int payloadLength = random.Next(1, 9);

            var message = new OutboundMessage
            {
                // Payload for pings always indicates echo request.
                MessageId = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Convert.ToInt16(0))),
                // Always length 1-8.
                PayloadLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payloadLength)),
            };

            // Written directly to _stream, so a connect must have succeeded first.
            await _stream.WriteAsync(message.ToByteArray());

            return true;
        }

        public async Task<bool> Pong(CCS ccs, byte[] pingPongPayload)
        {
            // Any array that is not exactly 4 bytes returns false and nothing is written. The 4
            // bytes go into the frame's length field, so they are echoed back verbatim in the
            // header.
            if (pingPongPayload.Length != 4)
            {
                return false;
            }


            var message = new OutboundMessage
            {
                // Payload for pongs always indicates echo response.
                MessageId = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Convert.ToInt16(1))),
                // Length of 4-byte ping.
                PayloadLength = pingPongPayload,

            };

            await _stream.WriteAsync(message.ToByteArray());
            return true;
        }

        public async Task<bool> StreamPause(ushort fepuId, ushort streamId)
        {
            // Pause, play and live send the same payload shape and differ only in message id.
            await Send(MessageIDEnum.STREAM_PAUSE, new
            {
                fepu_id = fepuId,
                streamid = streamId
            });

            return true;
        }

        public async Task<bool> StreamPlay(ushort fepuId, ushort streamId)
        {
            await Send(MessageIDEnum.STREAM_PLAY, new
            {
                fepu_id = fepuId,
                streamid = streamId
            });

            return true;
        }

        public async Task<bool> StreamLive(ushort fepuId, ushort streamId)
        {
            await Send(MessageIDEnum.STREAM_LIVE, new
            {
                fepu_id = fepuId,
                streamid = streamId
            });

            return true;
        }

        public async Task<bool> StreamFast(ushort fepuId, ushort streamId, Int32 speed)
        {
            // speed is passed through unchanged, with no range check.
            await Send(MessageIDEnum.STREAM_FAST, new
            {
                fepu_id = fepuId,
                streamid = streamId,
                speed = speed
            });

            return true;
        }

        public async Task<bool> StreamGoto(ushort fepuId, ushort streamId, Int32 cameranumber, DateTime utcDateTime)
        {
            // A camera number of -1 leaves the cameranumber field out. Each branch is serialized
            // to a string because the two anonymous types differ and the conditional needs one
            // type: -1 sends {fepu_id, streamid, utctime}, while 2 adds "cameranumber":2.
            await Send(MessageIDEnum.STREAM_GOTO, cameranumber == -1 ? 
                Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                fepu_id = fepuId,
                streamid = streamId,
                utctime = utcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            }) : Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                fepu_id = fepuId,
                streamid = streamId,
                cameranumber = cameranumber,
                utctime = utcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                }));

            return true;
        }

        public async Task<bool> GetEventList(ushort fepuId, ushort requestId, DateTime utcStartDateTime, DateTime utcEndDateTime)
        {
            // The times are sent as whole seconds since the Unix epoch, cut off by the cast;
            // 00:01:30.9 after the epoch becomes 90. Subtract ignores DateTime.Kind, so the inputs
            // must already be UTC.
            await Send(MessageIDEnum.GET_EVENT_LIST, new
            {
                fepu_id = fepuId,
                requestid = requestId,
                utcstarttime = (long) (utcStartDateTime.Subtract(DateTime.UnixEpoch).TotalSeconds),
                utcendtime = (long) (utcEndDateTime.Subtract(DateTime.UnixEpoch).TotalSeconds)
            });

            return true;
        }

        public async Task<bool> EventPlayback(ushort fepuId, ushort streamId, long eventId)
        {
            await Send(MessageIDEnum.EVENT_PLAYBACK, new
            {
                fepu_id = fepuId,
                streamid = streamId,
                eventid = eventId
            });

            return true;
        }

        /// <summary>
        /// Request a download of the event with the supplied id.
        /// </summary>
        /// <param name="fepuId"></param>
        /// <param name="eventId"></param>
        /// <param name="clientId"></param>
        /// <returns>
        /// False if the FEPU ID is invalid, otherwise true once the request has been sent.
        /// </returns>
        public async Task<bool> EventDownload(ushort fepuId, long eventId, Guid clientId)
        {
            if (fepuId == 0)
            {
                return false;
            }

            // Only the FEPU id is checked; eventId and clientId are sent as given.
            await Send(MessageIDEnum.EVENT_DOWNLOAD, new
            {
                fepu_id = fepuId,
                eventid = eventId,
                clientid = clientId
            });

            return true;
        }

        public async Task<bool> EventDelete(ushort fepuId, ushort requestId, DateTime? utcDateTime)
        {
            // The (object) cast gives both branches one type. A null time sends only the FEPU and
            // request ids. Otherwise eventid is the time in whole Unix seconds, so 10 seconds
            // after the epoch sends 10.
            await Send(MessageIDEnum.EVENT_DELETE, utcDateTime == null ?
                (object)new
                {
                    fepu_id = fepuId,
                    requestid = requestId
                } :
                new
                {
                    fepu_id = fepuId,
                    requestid = requestId,
                    eventid = (long) (utcDateTime.Value.Subtract(DateTime.UnixEpoch).TotalSeconds)
                });

            return true;
        }

        private ValueTask Send(MessageIDEnum id, object jsonObject)
        {
            // Serializes with Newtonsoft, then hands the text to the string overload.
            return Send(id, Newtonsoft.Json.JsonConvert.SerializeObject(jsonObject));
        }

        private ValueTask Send(MessageIDEnum id, string payload)
        {
            // The length later written is the UTF-8 byte count, not the character count; "é"
            // counts as 2.
            return Send(id, Encoding.UTF8.GetBytes(payload));
        }

        /// <summary>
        /// The id (the enum's numeric value as 16 bits) and the payload length (32 bits) are put
        /// into network byte order, so a length of 5 becomes bytes 00 00 00 05 on a little-endian
        /// host. The ValueTask is returned without awaiting, so the caller's await covers the
        /// write.
        /// </summary>
        private ValueTask Send(MessageIDEnum id, byte[] payload)
        {
            return _stream.WriteAsync(new OutboundMessage
            {
                MessageId = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Convert.ToInt16(id))),
                Payload = payload,
                PayloadLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length)),
            }.ToByteArray());
        }
    }


}
