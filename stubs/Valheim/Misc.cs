// Stand-in for small game types the plug-in names: Skills, UserInfo and ZSyncAnimation.
public class Skills
{
    public enum SkillType
    {
        None,
        Axes,
        Pickaxes,
    }
}

// The local user's platform identity.
public class UserInfo
{
    public Splatform.PlatformUserID UserId;

    public static UserInfo GetLocalUser()
    {
        return new UserInfo();
    }
}

// Drives a character's animator; there is no animator here.
public class ZSyncAnimation
{
    public void SetTrigger(string name)
    {
    }
}
