// Stand-in for the game's ZInput: every key and named button the game reads goes through two low-level queries (no game here).
using UnityEngine;

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key)
    {
        return TryGetKeyStateLowLevel(key, true);
    }

    public static bool GetKey(KeyCode key)
    {
        return TryGetKeyStateLowLevel(key, false);
    }

    public static bool GetButtonDown(string name)
    {
        return TryGetButtonState(name, true);
    }

    // True when the key went down this frame (down) or is held (otherwise).
    private static bool TryGetKeyStateLowLevel(KeyCode keyCode, bool down)
    {
        return down ? Input.GetKeyDown(keyCode) : Input.GetKey(keyCode);
    }

    // The one named button the game reads here: Inventory, bound to Tab.
    private static bool TryGetButtonState(string name, bool down)
    {
        return name == "Inventory" && TryGetKeyStateLowLevel(KeyCode.Tab, down);
    }
}
