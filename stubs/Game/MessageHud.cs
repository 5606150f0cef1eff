// Stand-in for the game's MessageHud: the on-screen messages, printed as "[message] text" (no game here).
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center
    }

    private static MessageHud m_instance;

    public static MessageHud instance
    {
        get { return m_instance; }
    }

    private void Awake()
    {
        m_instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool showIfSameAsLast = true)
    {
        System.Console.WriteLine("[message] " + Localization.instance.Localize(text));
    }
}
