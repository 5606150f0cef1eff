// Stand-in for BepInEx's BepInEx.Configuration.KeyboardShortcut: a main key plus held modifiers, read through Unity's Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        // True in the frame the main key goes down with exactly these modifiers held (no other Shift/Ctrl/Alt).
        public bool IsDown()
        {
            if (MainKey == default || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode m in Modifiers)
                if (!Input.GetKey(m)) return false;
            foreach (KeyCode m in ModifierKeys)
                if (m != MainKey && !Modifiers.Contains(m) && Input.GetKey(m)) return false;
            return true;
        }

        // Text form: "F + LeftShift" (main key first); empty for no key.
        public override string ToString()
        {
            if (MainKey == default) return "";
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            string[] parts = text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0) return default;
            KeyCode[] keys = parts.Select(p => Enum.TryParse(p, true, out KeyCode k) && Enum.IsDefined(k)
                ? k : throw new FormatException("Unknown key: " + p)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
