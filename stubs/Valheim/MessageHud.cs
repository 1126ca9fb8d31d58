// Stand-in for the game's MessageHud: on-screen messages, printed to the console as "[HUD] text".
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2,
    }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    public static MessageHud instance;

    // Left empty here, so messages arrive through ShowMessage and are printed.
    public TMP_Text m_messageText;
    public Image m_messageIcon;
    public Queue<MsgData> m_msgQeue = new Queue<MsgData>();
    public MsgData currentMsg;
    public float m_msgQueueTimer;
    public List<string> _crossFadeTextBuffer = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool hideIcon = false, bool localize = true)
    {
        string shown = localize ? Localization.instance.Localize(text) : text;
        if (amount > 1)
        {
            shown += " x" + amount;
        }
        System.Console.WriteLine("[HUD] " + shown);
    }
}
