using System.Collections.Generic;

namespace LobbyWarden
{
    /// <summary>
    /// The menu's texts in the language of [Menu] Language. The texts are written in English, which
    /// needs no table. Nothing in the mod names another language, so English is the only one
    /// offered; a new one is its name in Names and its table (English text -> translation) in Tables.
    /// </summary>
    internal static class Lang
    {
        /// <summary>The languages offered; the first is the default.</summary>
        internal static readonly string[] Names = { "English" };

        static readonly Dictionary<string, Dictionary<string, string>> Tables = new();

        /// <summary>The text in the chosen language, or unchanged where it has no translation.</summary>
        internal static string T(string text) =>
            text != null && Cfg.Language != null && Tables.TryGetValue(Cfg.Language.Value, out var t)
            && t.TryGetValue(text, out var s) ? s : text;
    }
}
