using DalreZa.Entities.Enum;
using Serilog;

namespace DalreZa.Entities
{
    /// <summary>
    /// One frame read from the CCS; the ids and sequence are set only for the messages that carry them.
    /// </summary>
    public class InboundMessage
    {
        public ushort MessageId { get; set; }
        public int PayloadLength { get; set; }
        public byte[] Payload { get; set; }
        public string PayloadContent { get; set; }
        public ushort FepuId { get; set; }
        public ushort StreamId { get; set; }
        public ushort Sequence { get; set; }
        public EncoderPacketType PacketType { get; set; }

        public void LogIt()
        {
            Log.Information($"Message {MessageId}: length {PayloadLength}, fepu {FepuId}, stream {StreamId}, sequence {Sequence}");
        }
    }
}
