// Stand-in for the game's UnifiedPopup, PopupBase and YesNoPopup: a question is printed and the host answers it (no game here).
using System.Collections.Generic;

public delegate void PopupButtonCallback();

public class PopupBase
{
    public string header;
    public string text;
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback yesCallback;
    public PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText, bool warning)
    {
        this.header = header;
        this.text = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

public static class UnifiedPopup
{
    private static readonly List<PopupBase> s_shown = new List<PopupBase>();

    public static void Push(PopupBase popup)
    {
        s_shown.Add(popup);
        System.Console.WriteLine("[popup] " + popup.header + ": " + popup.text);
    }

    public static void Pop()
    {
        if (s_shown.Count > 0)
        {
            s_shown.RemoveAt(s_shown.Count - 1);
        }
    }

    // Stand-in only: the player presses Yes or No on the popup in front; false when none is shown.
    public static bool Answer(bool yes)
    {
        YesNoPopup popup = s_shown.Count > 0 ? s_shown[s_shown.Count - 1] as YesNoPopup : null;
        if (popup == null)
        {
            return false;
        }
        (yes ? popup.yesCallback : popup.noCallback)();
        return true;
    }
}
