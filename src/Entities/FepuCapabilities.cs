/*
 * Lists the cameras and profiles a FEPU offers, as filled from JSON; a Subscription keeps one
 * beside its StreamInfo.
 */
using System.Collections.Generic;

namespace DalreZa.Entities
{
    public class FepuCapabilities
    {
        public List<CameraOption> cameras { get; set; }
        public List<ProfileOption> profiles { get; set; }
    }

    public class CameraOption
    {
        public int Number { get; set; }
    }

    public class ProfileOption
    {
        public string ProfileName { get; set; }
    }
}
