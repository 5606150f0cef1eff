// Stand-in for the game's Chat, Console, TextInput and Menu: none of them is up here, so none has the
// keyboard (no game here).
public class Chat
{
    public static Chat instance { get; }

    public bool HasFocus()
    {
        return false;
    }
}

public static class Console
{
    public static bool IsVisible()
    {
        return false;
    }
}

public static class TextInput
{
    public static bool IsVisible()
    {
        return false;
    }
}

public static class Menu
{
    public static bool IsVisible()
    {
        return false;
    }
}
