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
        return new UserInfo { UserId = new Splatform.PlatformUserID("Steam", System.Environment.UserName) };
    }
}

// Drives a character's animator; here it remembers the last trigger.
public class ZSyncAnimation
{
    public string m_lastTrigger;

    public void SetTrigger(string name)
    {
        m_lastTrigger = name;
    }
}
