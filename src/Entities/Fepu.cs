/*
 * One entry of the FEPU list that the example deserializes from JSON.
 */
namespace DalreZa.Entities
{
    public class Fepu
    {
        public ushort id { get; set; }
        public string name { get; set; }
    }
}
