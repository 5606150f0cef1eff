// Stand-in for the game's ZInput: every key and named button the game reads goes through two low-level queries (no game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    // The game's named buttons and the keys they are bound to.
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Inventory", KeyCode.Tab }
    };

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
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryGetKeyStateLowLevel(KeyCode keyCode, bool down)
    {
        return down ? Input.GetKeyDown(keyCode) : Input.GetKey(keyCode);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryGetButtonState(string name, bool down)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && TryGetKeyStateLowLevel(key, down);
    }
}
