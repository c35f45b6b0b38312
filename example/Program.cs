/*
 * How a caller joins the parts of DalreZa.Common: find a CCS in Servers.json, connect, answer the
 * CCS's pings, log in, list the FEPUs, watch a stream of the first for two seconds, then
 * unsubscribe and disconnect. Run it from this folder: dotnet run -- CCS_ID USER PASSWORD
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalreZa.Common;
using DalreZa.Entities;
using Newtonsoft.Json;

if (args.Length != 3 || !int.TryParse(args[0], out int ccsId))
{
    Console.Error.WriteLine("usage: dotnet run -- CCS_ID USER PASSWORD");
    return 2;
}
CCS ccs = CcsServices.GetCcs(ccsId);
if (ccs?.Url == null)
{
    Console.Error.WriteLine($"There is no CCS with id {ccsId} in Servers.json.");
    return 1;
}

var client = SocketClient.Instance;
var reader = client.CCSStreamReader;
reader.PingReceivedEvent += async (_, ping) => await client.Pong(ccs, ping.Payload);
var fepuList = new TaskCompletionSource<List<Fepu>>();
reader.FepuListResponseEvent += (_, message) => fepuList.TrySetResult(JsonConvert.DeserializeObject<List<Fepu>>(message.PayloadContent));
int packets = 0;
reader.EncoderStreamPacketEvent += (_, _) => Interlocked.Increment(ref packets);

client.Connect(ccs);
using var users = new UserServices();
var login = await users.LoginUser(ccs, args[1], args[2]);
if (!login.status)
{
    Console.Error.WriteLine($"The CCS refused the login of {args[1]}.");
    await client.DisconnectAsync();
    return 1;
}
Console.WriteLine($"Logged in as {args[1]}; CCS version {reader.CCSVersionConnected}");

await new FepuServices().GetFepus(ccs);
var fepus = await fepuList.Task.WaitAsync(TimeSpan.FromSeconds(5));
foreach (var fepu in fepus)
{
    Console.WriteLine($"FEPU {fepu.id}: {fepu.name}");
}

ushort fepuId = fepus[0].id, streamId = 1;
await CcsServices.SubscribeToStream(ccs, fepuId, streamId, "example");
await Task.Delay(TimeSpan.FromSeconds(2));
var info = client.GetSubscription(fepuId, streamId, "example").StreamInfo;
Console.WriteLine($"Stream {fepuId}/{streamId}: camera {info?.cameranumber}, profile {info?.profile}; {packets} packets in 2 seconds");

await CcsServices.UnsubscribeFromStream(ccs, streamId, fepuId);
await client.DisconnectAsync();
return 0;
