/*
 * Changes the result of Localization.Localize(string) unless the active language is English. It
 * strips one leading "$", looks the key up in HoeLocalization, and replaces the result with the
 * translation.
 */
using System;
using HarmonyLib;
using SmarterHoe.I18n;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(Localization), "Localize", new Type[] { typeof(string) })]
public static class Localization_Localize_Patch
{
    public static void Postfix(string text, ref string __result)
    {
        if (string.IsNullOrEmpty(text)) return;
        
        string lang = HoeLocalization.GetActiveLanguage();
        if (lang == "English") return;
        
        string keyName = text.StartsWith("$") ? text.Substring(1) : text;
        string translatedText = HoeLocalization.Localize(keyName);
        
        // A lookup that returns the key unchanged counts as no translation. For example,
        // "$piece_cultivate" is looked up as "piece_cultivate", and the vanilla result is kept if
        // only that comes back.
        if (!string.Equals(translatedText, keyName, StringComparison.Ordinal))
        {
            __result = translatedText;
        }
    }
}
