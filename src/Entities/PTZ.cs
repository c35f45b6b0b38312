/*
 * Holds the pan, tilt and zoom values of a camera.
 */
namespace DalreZa.Entities
{
    public class PTZ
    {
        public float pan { get; set; }
        public float tilt { get; set; }
        public float zoom { get; set; }
    }
}
