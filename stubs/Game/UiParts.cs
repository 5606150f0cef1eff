// Stand-in for the game's small UI parts: UITooltip, UIGamePad (a gamepad key hint), UIGroupHandler, ButtonSfx and the split dialog (no game here).
using TMPro;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    // The object whose tooltip shows.
    private static GameObject m_hovered;

    // What the tooltip says is not kept: nothing shows it here.
    public void Set(string topic, string text, RectTransform anchor, Vector2 anchorOffset)
    {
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
