// Stand-in for the game's ZInput: named buttons over Unity's Input, and the mouse wheel.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();

    public Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
    };

    public static float GetMouseScrollWheel()
    {
        return Input.GetAxis("Mouse ScrollWheel");
    }

    public static bool GetButtonDown(string name)
    {
        return instance != null && instance.m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }
}
