// Stand-in for the game's Chat, Console, TextInput and Menu: each has the keyboard only while it exists and shows (no game here).
using TMPro;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public TMP_InputField m_input;

    public static Chat instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_input != null && m_input.isFocused;
    }
}

public class Console : MonoBehaviour
{
    private static Console m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.gameObject.activeInHierarchy;
    }
}

public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.gameObject.activeInHierarchy;
    }
}

public class Menu : MonoBehaviour
{
    private static Menu m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.gameObject.activeInHierarchy;
    }
}
