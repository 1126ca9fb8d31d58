// Stand-in for Unity's ColorUtility: parses HTML colour strings (#RGB, #RGBA, #RRGGBB, #RRGGBBAA or a colour name).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        private static readonly Dictionary<string, string> named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "#ff0000", ["cyan"] = "#00ffff", ["blue"] = "#0000ff", ["darkblue"] = "#0000a0",
            ["lightblue"] = "#add8e6", ["purple"] = "#800080", ["yellow"] = "#ffff00", ["lime"] = "#00ff00",
            ["fuchsia"] = "#ff00ff", ["white"] = "#ffffff", ["silver"] = "#c0c0c0", ["grey"] = "#808080",
            ["black"] = "#000000", ["orange"] = "#ffa500", ["brown"] = "#a52a2a", ["maroon"] = "#800000",
            ["green"] = "#008000", ["olive"] = "#808000", ["navy"] = "#000080", ["teal"] = "#008080",
            ["aqua"] = "#00ffff", ["magenta"] = "#ff00ff",
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            if (named.TryGetValue(htmlString, out string hex))
            {
                htmlString = hex;
            }
            if (htmlString[0] != '#')
            {
                return false;
            }
            string digits = htmlString.Substring(1);
            if (digits.Length == 3 || digits.Length == 4)
            {
                // Short form: each digit stands for a doubled pair.
                var expanded = new System.Text.StringBuilder();
                foreach (char ch in digits)
                {
                    expanded.Append(ch).Append(ch);
                }
                digits = expanded.ToString();
            }
            if ((digits.Length != 6 && digits.Length != 8)
                || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }
            if (digits.Length == 6)
            {
                value = (value << 8) | 0xff;
            }
            color = new Color(((value >> 24) & 0xff) / 255f, ((value >> 16) & 0xff) / 255f, ((value >> 8) & 0xff) / 255f, (value & 0xff) / 255f);
            return true;
        }
    }
}
