using System.Collections.Generic;

namespace LobbyWarden
{
    /// <summary>
    /// The menu's texts in the language of [Menu] Language. The texts are written in English, which
    /// needs no table; another language is its name in Names and its table (English text ->
    /// translation) in Tables. German covers the tabs, the main headings and buttons.
    /// </summary>
    internal static class Lang
    {
        /// <summary>The languages offered; the first is the default.</summary>
        internal static readonly string[] Names = { "English", "Deutsch" };

        static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
        {
            ["Deutsch"] = new()
            {
                ["Me"] = "Ich", ["Home"] = "Start", ["Players"] = "Spieler", ["Round"] = "Runde", ["Map"] = "Karte",
                ["Valuables"] = "Wertsachen", ["Spawn"] = "Erschaffen", ["Team upgrades"] = "Team-Upgrades",
                ["Late join"] = "Später beitreten", ["Shop options"] = "Shop-Optionen", ["Cart options"] = "Wagen-Optionen",
                ["Rules"] = "Regeln", ["Settings"] = "Einstellungen", ["Mod profiles"] = "Mod-Profile",
                ["Guest"] = "Gast", ["My tools"] = "Meine Werkzeuge", ["Cart"] = "Wagen", ["Looks"] = "Aussehen",
                ["Every server"] = "Jeder Server", ["Cosmetic tokens"] = "Kosmetik-Marken", ["Crush list"] = "Quetschliste",
                ["GUEST"] = "GAST", ["= close"] = "= schließen", ["Search options"] = "Optionen suchen", ["Nothing found"] = "Nichts gefunden",
                ["Everyone + world / extraction"] = "Alle + Welt / Extraktion", ["World"] = "Welt",
                ["Charger and batteries"] = "Ladestation und Batterien", ["Go to a level"] = "Zu einem Level",
                ["Language"] = "Sprache", ["Theme"] = "Farben", ["Hotkeys"] = "Tasten", ["Menu"] = "Menü",
                ["Every setting"] = "Alle Einstellungen", ["Banned players"] = "Gesperrte Spieler", ["Actions"] = "Aktionen",
                ["Heal the whole team"] = "Das ganze Team heilen", ["Revive the whole team"] = "Das ganze Team wiederbeleben",
                ["Call everyone to me"] = "Alle zu mir holen", ["Set cash"] = "Geld setzen", ["Set level"] = "Level setzen",
                ["Reset"] = "Zurücksetzen", ["Default look"] = "Standardaussehen", ["Strong colours"] = "Kräftige Farben",
                ["Player slot viewer"] = "Inventar der Spieler", ["Nobody is carrying anything right now."] = "Gerade trägt niemand etwas.",
                ["worst frame"] = "schlechtestes Bild", ["per frame"] = "pro Bild",
            },
        };

        /// <summary>The text in the chosen language, or unchanged where it has no translation.</summary>
        internal static string T(string text) =>
            text != null && Cfg.Language != null && Tables.TryGetValue(Cfg.Language.Value, out var t)
            && t.TryGetValue(text, out var s) ? s : text;
    }
}
