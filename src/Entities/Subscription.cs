/*
 * Holds one stream subscription; the example finds it by FEPU id, stream id and subscriber name.
 */
namespace DalreZa.Entities
{
    public class Subscription
    {
        public ushort FepuId { get; set; }
        public ushort StreamId { get; set; }
        public string MediaPlayerId { get; set; }
        public StreamInfo StreamInfo { get; set; }
        public FepuCapabilities FepuCapabilities { get; set; }
    }
}
