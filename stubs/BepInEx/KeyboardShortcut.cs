// A plain stand-in of BepInEx holding only the members this mod calls, so that its code runs; not the real BepInEx.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A main key with the modifier keys held with it; written and read as e.g. "R + LeftShift".
    /// </summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        internal static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
