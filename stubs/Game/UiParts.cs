// Stand-in for the game's small UI parts: UITooltip, UIGamePad (a gamepad key hint), UIGroupHandler, ButtonSfx and the split dialog (no game here).
using TMPro;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    // The object whose tooltip shows.
    private static GameObject m_hovered;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
    }

    public static void HideTooltip()
    {
        m_hovered = null;
    }
}

public class UIGamePad : MonoBehaviour
{
    // The key glyph shown beside the control.
    public GameObject m_hint;
}

// Marks a group of UI that takes the input as one.
public class UIGroupHandler : MonoBehaviour
{
}

// The click sound of a button.
public class ButtonSfx : MonoBehaviour
{
}

// The dialog that asks how many of a stack to take.
public class SplitDialog : MonoBehaviour
{
    public TMP_Text m_text;

    public bool IsActive
    {
        get { return gameObject.activeInHierarchy; }
    }
}
