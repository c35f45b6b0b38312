namespace DalreZa.Entities
{
    /// <summary>
    /// One CCS as Servers.json lists it.
    /// </summary>
    public class CCS
    {
        public int id { get; set; }
        public string Url { get; set; }
        public int Port { get; set; }
        public bool Ssl { get; set; }
    }
}
