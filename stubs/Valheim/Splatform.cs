// Stand-in for the game's Splatform namespace: the distribution platform and its local user's id.
namespace Splatform
{
    public struct PlatformUserID
    {
    }

    public class PlatformUser
    {
        public PlatformUserID PlatformUserID;
    }

    public class Platform
    {
        public PlatformUser LocalUser = new PlatformUser();
    }

    public static class PlatformManager
    {
        // None unless the host sets one; callers then fall back to UserInfo.
        public static Platform DistributionPlatform;
    }
}
