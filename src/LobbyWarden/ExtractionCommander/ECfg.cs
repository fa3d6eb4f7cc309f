/*
 * Holds the Extraction Commander's five settings as static BepInEx entries, all bound under the
 * one section ExtractionCommander, which the host menu's section table sends to its Round tab.
 */
using BepInEx.Configuration;

namespace LobbyWarden.ExtractionCommander
{
    // The Extraction Commander's settings, bound at the plug-in's start (null until then).
    internal static class ECfg
    {
        internal static ConfigEntry<bool> Enabled, HostOnly, PressToCancel, SendEarly;
        internal static ConfigEntry<int> AutoExtractAfter;

        /// <summary>
        /// Each Bind call loads the key's saved value from the config file, or falls back to the
        /// given default when the key is new.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("ExtractionCommander", "Enabled", true,
                "The extraction waits for a press on the box with the hand on the extraction point. Off: the game extracts by itself as soon as the goal is reached.");
            HostOnly = c.Bind("ExtractionCommander", "HostOnly", false,
                "Only the host can send or cancel the haul (anyone can while the host is dead).");
            PressToCancel = c.Bind("ExtractionCommander", "PressToCancel", true,
                "A second press before the extraction goes calls it off.");
            SendEarly = c.Bind("ExtractionCommander", "SendEarly", false,
                "A press can send the haul before it reaches the goal: the extraction is filled up to its goal with money first.");
            // The range makes BepInEx clamp stored values, so 500 in the file reads back as 300,
            // while 0 keeps the automatic start off.
            AutoExtractAfter = c.Bind("ExtractionCommander", "AutoExtractAfter", 0, new ConfigDescription(
                "Seconds after the goal is reached until the extraction starts by itself without a press. 0 = never.",
                new AcceptableValueRange<int>(0, 300)));
        }
    }
}
