// Stand-in for the BepInEx loader: a keyboard shortcut setting (a main key and modifier keys), read from the
// Unity stand-in's input and written to the settings file as "Key + Modifier + Modifier".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];

        public string Serialize() =>
            MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                // A keybind that fails to parse is only warned of here, while BepInEx logs it as
                // an error; both return Empty.
                ConfigFile.Warn("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
