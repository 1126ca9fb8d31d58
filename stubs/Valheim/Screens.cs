// Stand-in for the game's input-capturing screens (Chat, Console, Menu, TextInput): while one is open the player is typing, not playing.
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_focused;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_focused;
    }
}

// The game's console, not System.Console.
public static class Console
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}
