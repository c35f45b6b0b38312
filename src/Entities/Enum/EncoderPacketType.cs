namespace DalreZa.Entities.Enum
{
    /// <summary>
    /// The packet type byte of an encoder stream packet (message 16).
    /// </summary>
    public enum EncoderPacketType : byte
    {
    }
}
