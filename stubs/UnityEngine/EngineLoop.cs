// Stand-in for Unity's player loop, with the hosts' handles on it (EngineLoop.Step / Roots / Click), and for
// Time, Screen, Input, KeyCode and Debug.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Behaviours with Update, in creation order.
        private static readonly List<Behaviour> _ticking = new List<Behaviour>();

        internal static void Track(Behaviour b) => _ticking.Add(b);

        // One frame: time moves on; Update on every enabled behaviour of an active object (started first, the
        // first time); then the frame's destroys; then the frame's taps and typed text are gone.
        public static void Step(float dt)
        {
            Time.Advance(dt);
            var frame = _ticking.ToArray();
            // Start is never sent here, as the flag is only set; Unity calls Start once before a
            // behaviour's first Update.
            foreach (var b in frame)
                if (!b._started && b.isActiveAndEnabled)
                    b._started = true;
            // Update is the only per-frame message sent in this stub; LateUpdate and FixedUpdate,
            // which Unity also calls, are not.
            foreach (var b in frame)
                if (b._started && b.isActiveAndEnabled)
                    Life.Send(b, "Update");
            Object.FlushDestroys();
            Input.EndFrame();
            _ticking.RemoveAll(b => b._dead);
        }

        // The root GameObjects alive, in creation order.
        public static List<GameObject> Roots()
            => new List<GameObject>(Array.FindAll(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.transform._parent == null));

        // A mouse click on target. A focused input field outside target ends its edit first. True when some
        // enabled component of target handles clicks.
        public static bool Click(GameObject target, PointerEventData.InputButton button)
        {
            var focused = TMP_InputField.Focused;
            if (focused != null && (target == null || !target.transform.IsChildOf(focused.transform)))
                focused.DeactivateInputField();
            if (target == null || Covered(target))
                return false;
            bool found = false;
            var data = new PointerEventData { button = button };
            // Only target's own components get the click; Unity's input module hands it to the
            // nearest object up the hierarchy that handles clicks.
            foreach (var c in target.GetComponents<Component>())
                if (c is IPointerClickHandler h && ((Behaviour)c).enabled)
                {
                    found = true;
                    try
                    {
                        h.OnPointerClick(data);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            return found;
        }

        // Whether a raycast target drawn later (after target in its tree, outside it) lies over target's centre:
        // Unity's raycaster gives the click to that one.
        private static bool Covered(GameObject target)
        {
            var c = new Vector3[4];
            ((RectTransform)target.transform).GetWorldCorners(c);
            var at = (Vector2)((c[0] + c[2]) * 0.5f);
            for (var t = target.transform; t._parent != null; t = t._parent)
                for (int i = t.GetSiblingIndex() + 1; i < t._parent.childCount; i++)
                    foreach (var g in t._parent.GetChild(i).gameObject.GetComponentsInChildren<UI.Graphic>())
                        if (g.enabled && g.raycastTarget && Blocks(g.transform, at) && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, at))
                            return true;
            return false;
        }

        // Not clipped away at the point by a RectMask2D above, nor turned off by a CanvasGroup.
        private static bool Blocks(Transform t, Vector2 at)
        {
            for (var m = t; m != null; m = m._parent)
                if (m.gameObject.GetComponent<UI.RectMask2D>() is UI.RectMask2D mask && mask.enabled
                    && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)m, at))
                    return false;
            for (; t != null; t = t._parent)
                foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
                    if (g.enabled && (!g.blocksRaycasts || g.ignoreParentGroups))
                        return g.blocksRaycasts;
            return true;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // Time.time runs with unscaled time in this stub; Unity scales it by Time.timeScale,
            // which is missing here.
            time += dt;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 in this stub, unlike Unity, which reports the actual screen or
        /// window size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _tapped = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static string _typed = "";

        /// <summary>
        /// Never set, so it stays at zero in this stub; Unity gives the pointer's current position.
        /// </summary>
        public static Vector3 mousePosition { get; }
        public static string inputString => _typed;

        public static bool GetKey(KeyCode key) => _held.Contains(key) || _tapped.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        // Host side: down and held for the next frame only.
        public static void Tap(KeyCode key)
        {
            _tapped.Add(key);
            _down.Add(key);
        }

        // Host side: held until Release, down in the first frame.
        public static void Hold(KeyCode key)
        {
            if (_held.Add(key))
                _down.Add(key);
        }

        public static void Release(KeyCode key) => _held.Remove(key);

        // Host side: the next frame's typed text.
        public static void Type(string s) => _typed += s;

        internal static void EndFrame()
        {
            _tapped.Clear();
            _down.Clear();
            _typed = "";
        }
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => System.Console.WriteLine("Exception: " + exception);
    }

    // Unity's key codes, with their numbers.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Exclaim = 33,
        DoubleQuote = 34,
        Hash = 35,
        Dollar = 36,
        Percent = 37,
        Ampersand = 38,
        Quote = 39,
        LeftParen = 40,
        RightParen = 41,
        Asterisk = 42,
        Plus = 43,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Colon = 58,
        Semicolon = 59,
        Less = 60,
        Equals = 61,
        Greater = 62,
        Question = 63,
        At = 64,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Caret = 94,
        Underscore = 95,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        LeftCurlyBracket = 123,
        Pipe = 124,
        RightCurlyBracket = 125,
        Tilde = 126,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        F13 = 294,
        F14 = 295,
        F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        RightApple = 309,
        LeftCommand = 310,
        LeftApple = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Help = 315,
        Print = 316,
        SysReq = 317,
        Break = 318,
        Menu = 319,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329
    }
}
