// Stand-in for BepInEx's keyboard shortcut setting type (BepInEx is not available here); reads
// UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A main key and modifier keys; text form "Main + Mod1 + Mod2", empty text for no key.</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        /// <summary>Main key went down this frame while all modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>Main key and all modifiers are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        /// <summary>Main key went up this frame while all modifiers are held.</summary>
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "";
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        /// <summary>Parses the text form; "" or "None" is Empty. Throws for an unknown key name.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
