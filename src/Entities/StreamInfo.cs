/*
 * Holds which camera and profile a FEPU stream shows.
 */
namespace DalreZa.Entities
{
    public class StreamInfo
    {
        public ushort fepuid { get; set; }
        public ushort streamid { get; set; }
        public int cameranumber { get; set; }
        public string profile { get; set; }
    }
}
