/*
 * A CCS's answer to a login; the example stops when status is false.
 */
namespace DalreZa.Entities
{
    public class LoginAuthResponse
    {
        public bool status { get; set; }
        public string ccsversion { get; set; }
    }
}
