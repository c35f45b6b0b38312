/*
 * A stand-in for a CCS, the central video server that DalreZa.Common is a client of. No real CCS can
 * be had here, so this plain console program answers the library's commands on 127.0.0.1 from its
 * data file (users, FEPUs with their streams, recordings, events) and from its state in memory
 * (logins, subscriptions, stream states, PTZ positions and presets, downloads), printing one line
 * for each request and answer. It sends no real video: its packets are bytes made from the state.
 *
 * dotnet run --project stubs/CcsServer -- [--port N] [--data FILE] [--cert FILE.pfx]
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalreZa.Entities.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Takes flags as name and value pairs, where an unknown flag or a flag without a value prints the
// usage and exits with 2, then loads the data with dates kept as plain strings and sets every
// stream to live at speed 1 with a zeroed pan, tilt and zoom and no presets. Each accepted
// connection gets its own Session over the same data object, which the sessions lock while they
// handle a request or send a packet. A Session reads a 2-byte id and a 4-byte field, where the
// field is the whole payload of a ping or pong. When its connection closes, the Session cancels
// its own subscriptions and downloads.
int port = 5100;
string dataFile = Path.Combine(AppContext.BaseDirectory, "ccs.json");
X509Certificate2 certificate = null;
for (int i = 0; i < args.Length; i += 2)
{
    switch (i + 1 < args.Length ? args[i] : "")
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": dataFile = args[i + 1]; break;
        case "--cert": certificate = X509CertificateLoader.LoadPkcs12FromFile(args[i + 1], null); break;
        default:
            Console.Error.WriteLine("usage: CcsServer [--port N] [--data FILE] [--cert FILE.pfx]");
            return 2;
    }
}

var data = Session.Parse(File.ReadAllText(dataFile));
foreach (var stream in data["fepus"].SelectMany(f => f["streams"]))
{
    stream["state"] = "live";
    stream["speed"] = 1;
    stream["position"] = new JObject { ["pan"] = 0f, ["tilt"] = 0f, ["zoom"] = 0f };
    stream["presets"] = new JArray();
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"CCS stand-in on 127.0.0.1:{port}{(certificate == null ? "" : " over TLS")}, data from {dataFile}");
while (true)
{
    _ = new Session(await listener.AcceptTcpClientAsync(), certificate, data).Run();
}

/// <summary>
/// One client connection. Requests are handled one at a time under a lock on the shared data;
/// stream packets and downloads are sent from tasks of their own.
/// </summary>
class Session
{
    private const string Version = "1.0-stand-in";
    private static int _downloadIds;
    private readonly TcpClient _client;
    private readonly X509Certificate2 _certificate;
    private readonly JObject _data;
    private readonly string _name;
    private Stream _stream;
    private string _user;
    private readonly Dictionary<string, CancellationTokenSource> _subscriptions = new();
    private readonly Dictionary<int, CancellationTokenSource> _downloads = new();

    public Session(TcpClient client, X509Certificate2 certificate, JObject data)
    {
        _client = client;
        _certificate = certificate;
        _data = data;
        _name = $"[{client.Client.RemoteEndPoint}]";
    }

    public static JObject Parse(string json) =>
        JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

    public async Task Run()
    {
        try
        {
            _stream = _client.GetStream();
            if (_certificate != null)
            {
                var ssl = new SslStream(_stream);
                await ssl.AuthenticateAsServerAsync(_certificate);
                _stream = ssl;
            }
            Console.WriteLine($"{_name} connected");
            while (true)
            {
                ushort id = BinaryPrimitives.ReadUInt16BigEndian(await Read(2));
                byte[] field = await Read(4);
                byte[] payload = id <= 1 ? field : await Read(BinaryPrimitives.ReadInt32BigEndian(field));
                lock (_data)
                {
                    try
                    {
                        Handle(id, payload);
                    }
                    catch (Exception e) when (e is not IOException)
                    {
                        Console.WriteLine($"{_name} could not handle {id}: {e.Message}");
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"{_name} closed: {e.Message}");
        }
        lock (_data)
        {
            foreach (var stop in _subscriptions.Values.Concat(_downloads.Values))
            {
                stop.Cancel();
            }
        }
        _client.Dispose();
    }

    private async Task<byte[]> Read(int count)
    {
        var bytes = new byte[count];
        await _stream.ReadExactlyAsync(bytes);
        return bytes;
    }

    private static string Name(ushort id) => id == 0 ? "PING" : id == 1 ? "PONG" : ((MessageIDEnum)id).ToString();

    private void Handle(ushort id, byte[] payload)
    {
        string text = id <= 1 ? Convert.ToHexString(payload) : Encoding.UTF8.GetString(payload);
        Console.WriteLine($"{_name} <- {id} {Name(id)} {text}");
        if (id == 1 || (_user == null && id != (ushort)MessageIDEnum.CREDENTIALS))
        {
            return;
        }
        if (id == 0)
        {
            Write(1, payload, text);
            return;
        }

        JObject r = payload.Length > 0 ? Parse(text) : new JObject();
        int fepuId = (int?)r["fepu_id"] ?? (int?)r["fepuid"] ?? 0;
        int streamId = (int?)r["streamid"] ?? 0;
        JToken fepu = _data["fepus"].FirstOrDefault(f => (int)f["id"] == fepuId);
        JToken stream = fepu?["streams"].FirstOrDefault(s => (int)s["id"] == streamId);

        switch ((MessageIDEnum)id)
        {
            case MessageIDEnum.CREDENTIALS:
                Login(r);
                break;
            case MessageIDEnum.GET_FEPUS:
                SendJson(133, _data["fepus"].Select(f => new { id = (int)f["id"], name = (string)f["name"] }));
                break;
            case MessageIDEnum.GET_FEPU:
                foreach (var s in fepu?["streams"] ?? new JArray())
                {
                    SendJson(135, new
                    {
                        fepuid = fepuId,
                        streamid = (int)s["id"],
                        cameras = fepu["cameras"].Select(c => new { Number = (int)c }),
                        profiles = fepu["profiles"].Select(p => new { ProfileName = (string)p })
                    });
                }
                break;
            case MessageIDEnum.STREAM_MODIFY:
                Modify(fepu, fepuId, r["camera_settings"]?.FirstOrDefault());
                break;
            case MessageIDEnum.STREAM_SUBSCRIBE:
                Subscribe(fepuId, streamId, stream);
                break;
            case MessageIDEnum.STREAM_UNSUBSCRIBE:
                if (_subscriptions.Remove($"{fepuId}/{streamId}", out var subscription))
                {
                    subscription.Cancel();
                }
                SendJson(141, new { fepuid = fepuId, streamid = streamId });
                break;
            case MessageIDEnum.STREAM_START:
                Update(fepuId, streamId, stream, "live", 1, null);
                break;
            case MessageIDEnum.STREAM_STOP:
                Update(fepuId, streamId, stream, "stopped", 1, (string)stream?["utctime"]);
                break;
            case MessageIDEnum.STREAM_PAUSE:
                Update(fepuId, streamId, stream, "paused", (int?)stream?["speed"] ?? 1, (string)stream?["utctime"]);
                break;
            case MessageIDEnum.STREAM_PLAY:
            case MessageIDEnum.STREAM_FAST:
                string utc = (string)stream?["utctime"];
                Update(fepuId, streamId, stream, utc == null ? "live" : "playback", (int?)r["speed"] ?? 1, utc);
                break;
            case MessageIDEnum.STREAM_LIVE:
                Update(fepuId, streamId, stream, "live", 1, null);
                break;
            case MessageIDEnum.STREAM_GOTO:
                if (stream != null && r["cameranumber"] != null)
                {
                    stream["camera"] = r["cameranumber"];
                }
                Update(fepuId, streamId, stream, "playback", 1, (string)r["utctime"]);
                break;
            case MessageIDEnum.EVENT_PLAYBACK:
                JToken played = Events(fepuId).FirstOrDefault(e => (long)e["eventid"] == (long?)r["eventid"]);
                Update(fepuId, streamId, played == null ? null : stream, "playback", 1, played == null ? null : Iso(Time(played)));
                break;
            case MessageIDEnum.START_DOWNLOAD:
                var from = r["file"] == null ? Utc(r["utcstarttime"]) : DateTime.MinValue;
                var to = r["file"] == null ? Utc(r["utcendtime"]) : DateTime.MaxValue;
                int camera = (int?)r["cameranumber"] ?? 0;
                Download(fepuId, streamId, (string)r["clientid"], Recordings(fepuId, from, to).Where(rec => r["file"] != null
                    ? (string)rec["file"] == (string)r["file"]
                    : streamId != 0 ? (int)rec["streamid"] == streamId : (int)rec["camera"] == camera), from, to);
                break;
            case MessageIDEnum.EVENT_DOWNLOAD:
                JToken ev = Events(fepuId).FirstOrDefault(e => (long)e["eventid"] == (long?)r["eventid"]);
                int eventStream = (int?)ev?["streamid"] ?? 0;
                var at = ev == null ? DateTime.MinValue : Time(ev);
                Download(fepuId, eventStream, (string)r["clientid"],
                    Recordings(fepuId, at, at.AddMinutes(1)).Where(rec => ev != null && (int)rec["streamid"] == eventStream), at, at.AddMinutes(1));
                break;
            case MessageIDEnum.CANCEL_DOWNLOAD:
                int downloadId = (int?)r["downloadid"] ?? 0;
                bool sending = _downloads.Remove(downloadId, out var download);
                download?.Cancel();
                SendJson(147, new { fepuid = fepuId, streamid = streamId, downloadid = downloadId, status = sending });
                break;
            case MessageIDEnum.PTZ_START:
                if (stream != null)
                {
                    foreach (string axis in new[] { "pan", "tilt", "zoom" })
                    {
                        stream["position"][axis] = (float)stream["position"][axis] + ((float?)r[axis] ?? 0);
                    }
                }
                break;
            case MessageIDEnum.PTZ_SAVEPRESET:
                if (stream != null)
                {
                    var presets = (JArray)stream["presets"];
                    int index = Enumerable.Range(1, presets.Count + 1).First(n => presets.All(p => (int)p["index"] != n));
                    var preset = (JObject)stream["position"].DeepClone();
                    preset.AddFirst(new JProperty("name", (string)r["presetname"]));
                    preset.AddFirst(new JProperty("index", index));
                    presets.Add(preset);
                }
                break;
            case MessageIDEnum.PTZ_DELPRESET:
                Preset(stream, r)?.Remove();
                break;
            case MessageIDEnum.PTZ_GOTO:
                var target = Preset(stream, r);
                if (target != null)
                {
                    stream["position"] = new JObject { ["pan"] = target["pan"], ["tilt"] = target["tilt"], ["zoom"] = target["zoom"] };
                }
                break;
            case MessageIDEnum.PTZ_REQPRESETS:
                SendJson(153, stream == null
                    ? new { fepuid = fepuId, streamid = streamId, status = false }
                    : new { fepuid = fepuId, streamid = streamId, position = stream["position"], presets = stream["presets"] });
                break;
            case MessageIDEnum.GET_RECORDED_FILE_LIST:
                var files = Recordings(fepuId, Utc(r["utcstarttime"]), Utc(r["utcendtime"]))
                    .Where(rec => streamId == 0 || (int)rec["streamid"] == streamId)
                    .Select(rec => new { file = rec["file"], streamid = rec["streamid"], utcstarttime = rec["utcstarttime"], utcendtime = rec["utcendtime"] })
                    .ToList();
                Send(158, U16(1), U16(files.Count), U16(0), U16(fepuId), U16(streamId), U16((int?)r["requestid"] ?? 0), Json(files));
                break;
            case MessageIDEnum.GET_EVENT_LIST:
                var events = Events(fepuId)
                    .Where(e => (long)e["eventid"] >= (long)r["utcstarttime"] && (long)e["eventid"] <= (long)r["utcendtime"])
                    .Select(e => new { eventid = e["eventid"], streamid = e["streamid"], cameranumber = e["cameranumber"], type = e["type"] });
                Send(160, U16(fepuId), U16((int?)r["requestid"] ?? 0), Json(events));
                break;
            case MessageIDEnum.EVENT_DELETE:
                var deleted = Events(fepuId).Where(e => r["eventid"] == null || (long)e["eventid"] == (long)r["eventid"]).ToList();
                deleted.ForEach(e => e.Remove());
                SendJson(164, new { fepuid = fepuId, requestid = (int?)r["requestid"] ?? 0, deleted = deleted.Count });
                break;
        }
    }

    private void Login(JObject r)
    {
        JToken user = _data["users"].FirstOrDefault(u => (string)u["username"] == (string)r["username"]);
        string password = (string)user?["password"];
        bool ok = user != null && ((int?)r["method"] ?? 0) switch
        {
            0 => (string)r["password"] == password,
            1 => DigestMatches(r, password),
            _ => false
        };
        SendJson(129, new { status = ok, ccsversion = Version });
        if (ok)
        {
            _user = (string)user["username"];
            SendJson(127, new { username = (string)user["username"], permissions = user["permissions"] });
            byte[] clock = I32((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Write(0, clock, Convert.ToHexString(clock));
        }
    }

    /// <summary>
    /// RFC 7616: response = H(H(username:realm:password):nonce:nc:cnonce:qop:H(method:uri)).
    /// </summary>
    private static bool DigestMatches(JObject r, string password)
    {
        Func<byte[], byte[]> hash = (string)r["digestalgorithm"] switch
        {
            "SHA-256" => SHA256.HashData,
            "MD5" => MD5.HashData,
            _ => null
        };
        if (hash == null)
        {
            return false;
        }
        string H(string text) => Convert.ToHexStringLower(hash(Encoding.UTF8.GetBytes(text)));
        string ha1 = H($"{r["username"]}:{r["digestrealm"]}:{password}");
        string ha2 = H($"{r["digestmethod"]}:{r["digesturi"]}");
        string expected = H($"{ha1}:{r["digestnonce"]}:{r["digestnc"]}:{r["digestcnonce"]}:{r["digestqop"]}:{ha2}");
        return string.Equals(expected, (string)r["digestresponse"], StringComparison.OrdinalIgnoreCase);
    }

    private void Modify(JToken fepu, int fepuId, JToken setting)
    {
        int streamId = (int?)setting?["streamid"] ?? 0;
        JToken stream = fepu?["streams"].FirstOrDefault(s => (int)s["id"] == streamId);
        int? camera = (int?)setting?["cameranumber"];
        string profile = (string)setting?["profile"];
        bool ok = stream != null
            && (camera == null || fepu["cameras"].Any(c => (int)c == camera))
            && (profile == null || fepu["profiles"].Any(p => (string)p == profile));
        SendJson(142, new { fepuid = fepuId, streamid = streamId, status = ok });
        if (ok)
        {
            stream["camera"] = camera ?? (int)stream["camera"];
            stream["profile"] = profile ?? (string)stream["profile"];
            SendStreamInfo(fepuId, stream);
        }
    }

    private void SendStreamInfo(int fepuId, JToken stream)
    {
        SendJson(9, new { fepuid = fepuId, streamid = (int)stream["id"], cameranumber = (int)stream["camera"], profile = (string)stream["profile"] });
    }

    private void Subscribe(int fepuId, int streamId, JToken stream)
    {
        SendJson(139, new { fepuid = fepuId, streamid = streamId, status = stream != null });
        if (stream == null)
        {
            return;
        }
        SendStreamInfo(fepuId, stream);
        Send(10, U16(fepuId), U16(streamId), U16((int)stream["camera"]), Encoding.UTF8.GetBytes((string)stream["profile"]));
        string key = $"{fepuId}/{streamId}";
        if (_subscriptions.ContainsKey(key))
        {
            return;
        }
        var stop = _subscriptions[key] = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            for (int sequence = 1; !stop.IsCancellationRequested; )
            {
                await Task.Delay(200);
                lock (_data)
                {
                    string state = (string)stream["state"];
                    if (!stop.IsCancellationRequested && state != "paused" && state != "stopped")
                    {
                        string content = $"{key} camera {stream["camera"]} {stream["profile"]} {state} x{stream["speed"]} {stream["utctime"]} #{sequence}";
                        Send(16, U16(fepuId), U16(streamId), U16(sequence++), new byte[] { 0 }, Encoding.UTF8.GetBytes(content));
                    }
                }
            }
        });
    }

    private void Update(int fepuId, int streamId, JToken stream, string state, int speed, string utctime)
    {
        if (stream == null)
        {
            SendJson(18, new { fepuid = fepuId, streamid = streamId, status = false });
            return;
        }
        stream["state"] = state;
        stream["speed"] = speed;
        stream["utctime"] = utctime;
        SendJson(18, new { fepuid = fepuId, streamid = streamId, state, speed, utctime });
    }

    private static JToken Preset(JToken stream, JObject r) =>
        stream?["presets"].FirstOrDefault(p => (int)p["index"] == (int?)r["presetindex"]);

    private IEnumerable<JToken> Events(int fepuId) => _data["events"].Where(e => (int)e["fepuid"] == fepuId);

    private IEnumerable<JToken> Recordings(int fepuId, DateTime from, DateTime to) =>
        _data["recordings"].Where(rec => (int)rec["fepuid"] == fepuId && Utc(rec["utcstarttime"]) < to && Utc(rec["utcendtime"]) > from);

    private static DateTime Time(JToken ev) => DateTime.UnixEpoch.AddSeconds((long)ev["eventid"]);

    private static DateTime Utc(JToken time) =>
        DateTime.Parse((string)time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static string Iso(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    /// <summary>
    /// 144, then one 145 of 1 KiB a recorded minute in [from, to), 100 ms apart, then an empty 145.
    /// </summary>
    private void Download(int fepuId, int streamId, string clientId, IEnumerable<JToken> recordings, DateTime from, DateTime to)
    {
        var minutes = recordings.SelectMany(rec =>
        {
            var start = Utc(rec["utcstarttime"]) > from ? Utc(rec["utcstarttime"]) : from;
            var end = Utc(rec["utcendtime"]) < to ? Utc(rec["utcendtime"]) : to;
            start = start.AddTicks(-(start.Ticks % TimeSpan.TicksPerMinute));
            return Enumerable.Range(0, (int)Math.Ceiling((end - start).TotalMinutes)).Select(m => $"{rec["file"]}@{Iso(start.AddMinutes(m))} ");
        }).ToList();
        if (minutes.Count == 0)
        {
            SendJson(144, new { fepuid = fepuId, streamid = streamId, clientid = clientId, status = false });
            return;
        }
        int downloadId = ++_downloadIds;
        var stop = _downloads[downloadId] = new CancellationTokenSource();
        SendJson(144, new { fepuid = fepuId, streamid = streamId, downloadid = downloadId, clientid = clientId, status = true });
        _ = Task.Run(async () =>
        {
            byte[] client = Encoding.ASCII.GetBytes(clientId);
            for (int sequence = 1; sequence <= minutes.Count + 1; sequence++)
            {
                await Task.Delay(100);
                lock (_data)
                {
                    if (stop.IsCancellationRequested)
                    {
                        return;
                    }
                    byte[] bytes = sequence > minutes.Count ? Array.Empty<byte>()
                        : Enumerable.Repeat(Encoding.UTF8.GetBytes(minutes[sequence - 1]), 1024).SelectMany(b => b).Take(1024).ToArray();
                    Send(145, U16(fepuId), U16(streamId), U16(sequence), client, bytes);
                }
            }
            lock (_data)
            {
                _downloads.Remove(downloadId);
            }
        });
    }

    private static byte[] U16(int value)
    {
        var bytes = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)value);
        return bytes;
    }

    private static byte[] I32(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

    private void SendJson(ushort id, object value)
    {
        byte[] payload = Json(value);
        Write(id, I32(payload.Length).Concat(payload).ToArray(), Encoding.UTF8.GetString(payload));
    }

    private void Send(ushort id, params byte[][] parts)
    {
        byte[] payload = parts.SelectMany(p => p).ToArray();
        Write(id, I32(payload.Length).Concat(payload).ToArray(), $"{payload.Length} bytes");
    }

    /// <summary>
    /// Writes the id and the rest of the frame; a ping or pong is the id and 4 bytes.
    /// </summary>
    private void Write(ushort id, byte[] rest, string shown)
    {
        try
        {
            _stream.Write(U16(id).Concat(rest).ToArray());
            Console.WriteLine($"{_name} -> {id} {shown}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"{_name} -> {id} not sent: {e.Message}");
            _client.Dispose();
        }
    }
}
