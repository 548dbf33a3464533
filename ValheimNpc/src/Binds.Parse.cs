using System.Linq;

namespace ValheimNpc
{
    internal static partial class Binds
    {
        /// <summary>Сочетание кнопок геймпада из настройки ("JoyButtonY+JoyButtonA+…"): только известные кнопки,
        /// без повторов; разобранное запоминается по строке.</summary>
        private static string[] Parse(string combo)
        {
            combo = combo ?? "";
            // The cache key is the raw setting text, with null folded into the empty key.
            if (s_parsed.TryGetValue(combo, out string[] buttons)) return buttons;
            // Unknown names and repeats are dropped, so "JoyButtonA+JoyButtonA" yields a single
            // button.
            buttons = combo.Split('+').Select(b => b.Trim()).Where(b => PadButtons.Contains(b)).Distinct().ToArray();
            s_parsed[combo] = buttons;
            return buttons;
        }
    }
}
