/*
 * Stream tests with a connected client. Each test calls a request helper, reads the JSON the peer
 * receives under its message id, and checks it field by field. It then feeds the peer's answer
 * back to confirm which reader event carries it and which fields it parses. Subscribe is shared
 * setup: it sends STREAM_SUBSCRIBE and returns the subscription the client now holds, so later
 * answers can be checked against its state. All times come from one fixed UTC instant, so
 * serialized timestamps can be compared as exact strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DalreZa.Entities;
using DalreZa.Entities.Enum;
using Xunit;
using static DalreZa.Common.Tests.CcsPeer;

namespace DalreZa.Common.Tests
{
    public class StreamTests : CcsTest
    {
        /// <summary>
        /// Fixed UTC instant used for every time argument.
        /// </summary>
        private static readonly DateTime Ten = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

        private async Task<Subscription> Subscribe(ushort fepuId, ushort streamId)
        {
            // The arguments are the fepu id, then the stream id, then the media player id, which
            // GetSubscription also takes.
            Assert.True(await CcsServices.SubscribeToStream(Ccs, fepuId, streamId, "player"));
            var sent = await Peer.ReadJson(MessageIDEnum.STREAM_SUBSCRIBE);
            Assert.Equal((fepuId, streamId), ((ushort)sent["fepu_id"], (ushort)sent["streamid"]));
            // Returns the client's own subscription object so the answers that update it can be
            // checked.
            return Client.GetSubscription(fepuId, streamId, "player");
        }

        [Fact]
        public async Task FepuCapabilities_ReachTheMatchingSubscription()
        {
            var sub = await Subscribe(1, 2);
            Assert.True(await new FepuServices().GetFepuCapabilities(Ccs, new Fepu { id = 1 }));
            // GET_FEPU sends the fepu id as a string, unlike the numeric ids in other requests.
            Assert.Equal("1", (string)(await Peer.ReadJson(MessageIDEnum.GET_FEPU))["fepuid"]);

            // The id 135 answer names fepu 1 and stream 2, so the capabilities land on the 1/2
            // subscription.
            var caps = await Raised(nameof(Reader.FepuCapabilitiesResponseEvent), () => Peer.SendJson(135,
                new { fepuid = 1, streamid = 2, cameras = new[] { new { Number = 3 } }, profiles = new[] { new { ProfileName = "High" } } }));
            Assert.Equal((1, 2), (caps.FepuId, caps.StreamId));
            Assert.Equal(3, sub.FepuCapabilities.cameras.Single().Number);
            Assert.Equal("High", sub.FepuCapabilities.profiles.Single().ProfileName);
        }

        [Fact]
        public async Task SubscribeToStream_KeepsTheSubscription_AndTheStreamMessagesCarryTheirFields()
        {
            var sub = await Subscribe(1, 2);
            // Subscriptions are keyed by fepu and stream as text, here 1/2.
            Assert.Same(sub, Client.Subscriptions["1/2"]);
            Assert.Equal("player", sub.MediaPlayerId);

            var ack = await Raised(nameof(Reader.StreamSubscriptionAcknowledgeEvent), () => Peer.SendJson(139, new { fepuid = 1, streamid = 2, status = true }));
            Assert.Contains("\"status\":true", ack.PayloadContent);
            // Stream info (id 9) is parsed and stored on the matching subscription.
            var info = await Raised(nameof(Reader.StreamInfoEvent), () => Peer.SendJson(9, new { fepuid = 1, streamid = 2, cameranumber = 3, profile = "Low" }));
            Assert.Equal((1, 2), (info.FepuId, info.StreamId));
            Assert.Equal((3, "Low"), (sub.StreamInfo.cameranumber, sub.StreamInfo.profile));

            // Binary messages start with 16-bit fepu and stream ids, and for id 10 the rest is the
            // payload.
            var parameters = await Raised(nameof(Reader.StreamParameterSetEvent), () => Peer.Send(10, U16(1), U16(2), new byte[] { 7, 8 }));
            Assert.Equal((1, 2), (parameters.FepuId, parameters.StreamId));
            Assert.Equal(new byte[] { 7, 8 }, parameters.Payload);
            // Id 16 adds a 16-bit sequence and one packet-type byte before the payload, which
            // gives 42 and 5 here.
            var packet = await Raised(nameof(Reader.EncoderStreamPacketEvent), () => Peer.Send(16, U16(1), U16(2), U16(42), new byte[] { 5 }, new byte[] { 9, 9, 9 }));
            Assert.Equal((1, 2, 42, 5), (packet.FepuId, packet.StreamId, packet.Sequence, (byte)packet.PacketType));
            Assert.Equal(new byte[] { 9, 9, 9 }, packet.Payload);
        }

        [Fact]
        public async Task Unsubscribe_TellsTheCcs_AndItsUnsubscribeMessagesCarryTheIds()
        {
            await Subscribe(1, 2);
            await Subscribe(1, 3);
            // UnsubscribeFromStream takes the stream id before the fepu id, so passing 2 then 1
            // removes subscription 1/2.
            Assert.True(await CcsServices.UnsubscribeFromStream(Ccs, 2, 1));
            Assert.Equal(2, (int)(await Peer.ReadJson(MessageIDEnum.STREAM_UNSUBSCRIBE))["streamid"]);
            Assert.Null(Client.GetSubscription(1, 2, "player"));

            // With only 1/3 left, UnsubscribeAll sends one unsubscribe for it and empties the
            // dictionary.
            await CcsServices.UnsubscribeAll(Ccs);
            var sent = await Peer.ReadJson(MessageIDEnum.STREAM_UNSUBSCRIBE);
            Assert.Equal((1, 3), ((int)sent["fepu_id"], (int)sent["streamid"]));
            Assert.Empty(Client.Subscriptions);

            // Id 140 is an unsubscribe started by the CCS and 141 is its acknowledge, and both
            // expose the fepu and stream ids.
            var dropped = await Raised(nameof(Reader.UnSubscribeFromStreamEvent), () => Peer.SendJson(140, new { fepuid = 1, streamid = 3 }));
            Assert.Equal((1, 3), (dropped.FepuId, dropped.StreamId));
            var ack = await Raised(nameof(Reader.UnSubscribeFromStreamAcknowledgeEvent), () => Peer.SendJson(141, new { fepuid = 1, streamid = 3 }));
            Assert.Equal((1, 3), (ack.FepuId, ack.StreamId));
        }

        [Fact]
        public async Task ChangeStreamProfile_SendsOneCameraSetting_AndItsAckIsRaised()
        {
            // Stream id 2 comes before fepu id 1 here as well.
            Assert.True(await CcsServices.ChangeStreamProfile(Ccs, 2, 1, new ProfileOption { ProfileName = "Low" }));
            var sent = await Peer.ReadJson(MessageIDEnum.STREAM_MODIFY);
            Assert.Equal(1, (int)sent["fepu_id"]);
            var setting = sent["camera_settings"].Single();
            // The single camera_settings entry leaves cameranumber null when only a profile is
            // given.
            Assert.Equal((2, null, "Low"), ((int)setting["streamid"], (int?)setting["cameranumber"], (string)setting["profile"]));

            var ack = await Raised(nameof(Reader.StreamModificationAcknowledgeEvent), () => Peer.SendJson(142, new { fepuid = 1, streamid = 2, status = true }));
            Assert.Contains("\"status\":true", ack.PayloadContent);
        }

        [Fact]
        public async Task StartStream_And_StopStream_NameTheFepuAndTheStream()
        {
            // StartStream and StopStream also take the stream id first.
            Assert.True(await Client.StartStream(Ccs, 2, 1));
            var start = await Peer.ReadJson(MessageIDEnum.STREAM_START);
            Assert.True(await Client.StopStream(Ccs, 2, 1));
            var stop = await Peer.ReadJson(MessageIDEnum.STREAM_STOP);
            foreach (var sent in new[] { start, stop })
            {
                Assert.Equal((1, 2), ((int)sent["fepu_id"], (int)sent["streamid"]));
            }
        }

        [Fact]
        public async Task PlaybackControls_SendTheirCommands_AndTheStreamUpdateIsRaised()
        {
            // The playback calls take fepu then stream. They are awaited one after another, so the
            // peer reads them in the same order.
            await Client.StreamPause(1, 2);
            await Client.StreamPlay(1, 2);
            await Client.StreamLive(1, 2);
            foreach (var id in new[] { MessageIDEnum.STREAM_PAUSE, MessageIDEnum.STREAM_PLAY, MessageIDEnum.STREAM_LIVE })
            {
                Assert.Equal(2, (int)(await Peer.ReadJson(id))["streamid"]);
            }
            await Client.StreamFast(1, 2, 4);
            Assert.Equal(4, (int)(await Peer.ReadJson(MessageIDEnum.STREAM_FAST))["speed"]);

            // A camera number of -1 sends cameranumber as null, and the time goes out as ISO 8601
            // UTC with milliseconds.
            await Client.StreamGoto(1, 2, -1, Ten);
            var withoutCamera = await Peer.ReadJson(MessageIDEnum.STREAM_GOTO);
            Assert.Null(withoutCamera["cameranumber"]);
            Assert.Equal("2026-12-01T10:00:00.000Z", withoutCamera["utctime"].ToString());
            await Client.StreamGoto(1, 2, 3, Ten);
            Assert.Equal(3, (int)(await Peer.ReadJson(MessageIDEnum.STREAM_GOTO))["cameranumber"]);

            var update = await Raised(nameof(Reader.EncoderStreamUpdateEvent), () => Peer.SendJson(18, new { fepuid = 1, streamid = 2, state = "paused" }));
            Assert.Contains("paused", update.PayloadContent);
        }

        [Fact]
        public async Task PTZ_SendsMovesAndPresets_AndThePresetListIsRaised()
        {
            // PTZ calls take fepu then stream, and pan, tilt and zoom are sent as floats.
            Assert.True(await CcsServices.PTZStart(Ccs, 1, 2, new PTZ { pan = 1.5f, tilt = -2, zoom = 0.5f }));
            var move = await Peer.ReadJson(MessageIDEnum.PTZ_START);
            Assert.Equal((1.5f, -2f, 0.5f), ((float)move["pan"], (float)move["tilt"], (float)move["zoom"]));
            Assert.True(await CcsServices.PTZSavePreset(Ccs, 1, 2, "Door"));
            Assert.Equal("Door", (string)(await Peer.ReadJson(MessageIDEnum.PTZ_SAVEPRESET))["presetname"]);
            Assert.True(await CcsServices.PTZGoto(Ccs, 1, 2, 1));
            Assert.Equal(1, (int)(await Peer.ReadJson(MessageIDEnum.PTZ_GOTO))["presetindex"]);
            Assert.True(await Client.PTZDeletePreset(Ccs, 1, 2, 1));
            Assert.Equal(1, (int)(await Peer.ReadJson(MessageIDEnum.PTZ_DELPRESET))["presetindex"]);
            Assert.True(await CcsServices.PTZRequestPresets(Ccs, 1, 2));
            Assert.Equal(2, (int)(await Peer.ReadJson(MessageIDEnum.PTZ_REQPRESETS))["streamid"]);

            var presets = await Raised(nameof(Reader.PTZPresetsResponseEvent), () => Peer.SendJson(153, new { fepuid = 1, streamid = 2, presets = new[] { new { index = 1, name = "Door" } } }));
            Assert.Contains("Door", presets.PayloadContent);
        }

        [Fact]
        public async Task Downloads_RefuseMissingIds_WithoutSendingAnything()
        {
            var client = Guid.NewGuid();
            // Fepu 0 is refused. Stream 0 is refused only together with camera 0, since stream 0
            // with camera 3 is accepted in the next test.
            Assert.False(await CcsServices.StartDownload(0, 2, 1, Ten, 5, client));
            Assert.False(await CcsServices.StartDownload(1, 0, 0, Ten, 5, client));
            Assert.False(await CcsServices.StartDownload(0, 2, 1, "rec.mkv", client));
            // An empty file name is refused.
            Assert.False(await CcsServices.StartDownload(1, 2, 1, "", client));
            Assert.False(await CcsServices.CancelDownload(Ccs, 1, 0, 1));
            Assert.False(await Client.GetRecordedFileList(0, 2, 1, Ten, Ten));
            Assert.False(await Client.EventDownload(0, 1, client));

            // The ping is the first thing the peer reads, which shows that none of the refused
            // calls sent anything.
            await Client.PingCcs();
            Assert.Equal(0, (await Peer.Read()).Id);
        }

        [Fact]
        public async Task Downloads_ByTimeOrFile_DeliverPacketsForAFile_AndCanBeCancelled()
        {
            var client = Guid.NewGuid();
            // The 15 is a length in minutes, so the end time comes out at 10:15, and the client id
            // is sent in Guid "D" format.
            Assert.True(await CcsServices.StartDownload(1, 0, 3, Ten, 15, client));
            var byTime = await Peer.ReadJson(MessageIDEnum.START_DOWNLOAD);
            Assert.Equal((0, 3, client.ToString("D")), ((int)byTime["streamid"], (int)byTime["cameranumber"], (string)byTime["clientid"]));
            Assert.Equal(("2026-12-01T10:00:00.000Z", "2026-12-01T10:15:00.000Z"), (byTime["utcstarttime"].ToString(), byTime["utcendtime"].ToString()));
            Assert.True(await CcsServices.StartDownload(1, 2, 0, "rec.mkv", client));
            Assert.Equal("rec.mkv", (string)(await Peer.ReadJson(MessageIDEnum.START_DOWNLOAD))["file"]);

            var ack = await Raised(nameof(Reader.DownloadRequestACKEvent), () => Peer.SendJson(144, new { fepuid = 1, streamid = 2, downloadid = 7, status = true }));
            Assert.Contains("\"downloadid\":7", ack.PayloadContent);
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "download.bin");
            // Each id 145 packet carries fepu, stream and sequence, then the client id as its
            // 36-character "D" text, then the data.
            for (ushort sequence = 1; sequence <= 2; sequence++)
            {
                var packet = await Raised(nameof(Reader.DownloadVideoPacketEvent),
                    () => Peer.Send(145, U16(1), U16(2), U16(sequence), Encoding.UTF8.GetBytes(client.ToString("D")), new[] { (byte)sequence }));
                Assert.Equal((1, 2, sequence), (packet.FepuId, packet.StreamId, packet.Sequence));
                // Appending the payloads in sequence order rebuilds the file.
                Helper.AppendAllBytes(file, packet.Payload);
            }
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(file));

            // The cancel names download id 7, the id given in the acknowledge.
            Assert.True(await CcsServices.CancelDownload(Ccs, 1, 2, 7));
            Assert.Equal(7, (int)(await Peer.ReadJson(MessageIDEnum.CANCEL_DOWNLOAD))["downloadid"]);
            var cancelled = await Raised(nameof(Reader.DownloadCancelACKEvent), () => Peer.SendJson(147, new { fepuid = 1, streamid = 2, downloadid = 7, status = true }));
            Assert.Contains("\"downloadid\":7", cancelled.PayloadContent);
        }

        [Fact]
        public async Task GetRecordedFileList_SendsTheRange_AndTheListCarriesItsIds()
        {
            // Request id 9 and version 1 are sent, with an ISO end time one hour after Ten.
            Assert.True(await CcsServices.GetRecordedFileList(1, 2, 9, Ten, Ten.AddHours(1)));
            var sent = await Peer.ReadJson(MessageIDEnum.GET_RECORDED_FILE_LIST);
            Assert.Equal((9, 1, "2026-12-01T11:00:00.000Z"), ((int)sent["requestid"], (int)sent["version"], sent["utcendtime"].ToString()));

            byte[] json = Encoding.UTF8.GetBytes("[{\"file\":\"rec.mkv\",\"streamid\":2}]");
            // Six 16-bit fields come before the JSON. The reader takes fepu 1, stream 2 and
            // sequence 9 from them and keeps only the JSON as the payload.
            var list = await Raised(nameof(Reader.RecordedFilesListResponseEvent), () => Peer.Send(158, U16(1), U16(1), U16(0), U16(1), U16(2), U16(9), json));
            Assert.Equal((1, 2, 9), (list.FepuId, list.StreamId, list.Sequence));
            Assert.Equal(json, list.Payload);
        }

        [Fact]
        public async Task Events_ListPlayDownloadAndDelete()
        {
            Assert.True(await Client.GetEventList(1, 5, Ten, Ten.AddMinutes(1)));
            var sent = await Peer.ReadJson(MessageIDEnum.GET_EVENT_LIST);
            // Unlike the other requests, the event list sends Unix seconds: Ten is 1796119200, and
            // one minute later adds 60.
            Assert.Equal((5, 1796119200L, 1796119260L), ((int)sent["requestid"], (long)sent["utcstarttime"], (long)sent["utcendtime"]));
            // Id 160 has a 16-bit fepu and request id before its JSON.
            var list = await Raised(nameof(Reader.EventListResponseEvent), () => Peer.Send(160, U16(1), U16(5), Encoding.UTF8.GetBytes("[{\"eventid\":1796119200}]")));
            Assert.Equal((1, 5), (list.FepuId, list.Sequence));
            Assert.Contains("1796119200", list.PayloadContent);

            Assert.True(await Client.EventPlayback(1, 2, 1796119200));
            Assert.Equal(1796119200L, (long)(await Peer.ReadJson(MessageIDEnum.EVENT_PLAYBACK))["eventid"]);
            var client = Guid.NewGuid();
            Assert.True(await Client.EventDownload(1, 1796119200, client));
            Assert.Equal(client.ToString("D"), (string)(await Peer.ReadJson(MessageIDEnum.EVENT_DOWNLOAD))["clientid"]);

            // A null time sends eventid as null, while a time sends its Unix seconds, so Ten gives
            // 1796119200.
            Assert.True(await Client.EventDelete(1, 6, null));
            Assert.Null((await Peer.ReadJson(MessageIDEnum.EVENT_DELETE))["eventid"]);
            Assert.True(await Client.EventDelete(1, 6, Ten));
            Assert.Equal(1796119200L, (long)(await Peer.ReadJson(MessageIDEnum.EVENT_DELETE))["eventid"]);
            var deleted = await Raised(nameof(Reader.EventDeleteResponseEvent), () => Peer.SendJson(164, new { fepuid = 1, requestid = 6, deleted = 1 }));
            Assert.Contains("\"deleted\":1", deleted.PayloadContent);
        }
    }
}
