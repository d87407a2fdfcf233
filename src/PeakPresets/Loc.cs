/*
 * Picks the Ukrainian or English string by the game's current language.
 */
using UnityEngine;

namespace PeakPresets;

public static class Loc
{
    public static bool IsUkrainian => LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Ukrainian;

    public static string T(string uk, string en) => IsUkrainian ? uk : en;
}
