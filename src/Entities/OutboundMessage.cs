using System.Linq;

namespace DalreZa.Entities
{
    /// <summary>
    /// A frame as it goes on the wire: the id and length bytes are already in network order.
    /// </summary>
    public class OutboundMessage
    {
        public byte[] MessageId { get; set; }
        public byte[] PayloadLength { get; set; }
        public byte[] Payload { get; set; }

        public byte[] ToByteArray()
        {
            var bytes = MessageId.Concat(PayloadLength);
            return (Payload == null ? bytes : bytes.Concat(Payload)).ToArray();
        }
    }
}
