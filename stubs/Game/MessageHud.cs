// Stand-in for the game's MessageHud: the on-screen messages, printed as "[message] text" (no game here).
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private static MessageHud m_instance;
    private string m_last;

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
        text = Localization.instance.Localize(text);
        if (!showIfSameAsLast && text == m_last)
        {
            return;
        }
        m_last = text;
        System.Console.WriteLine("[message] " + text + (amount > 1 ? " x" + amount : ""));
    }
}
