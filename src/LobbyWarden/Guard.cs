using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden;

// ---------------------------------------------------------------
// Anticheat scanner. Lobby Warden guests report their mod list;
// a reported mod whose name holds one of the configured flag words
// is flagged.
//
// All host-local - nothing here kicks anyone by itself.
// ---------------------------------------------------------------
internal static class Guard
{
    /// <summary>
    /// One finding per player and reason; Count is how many repeats were folded into it.
    /// </summary>
    internal class Flag
    {
        public float At;
        public string Id = "";
        public string Player = "";
        public string Why = "";
        public int Count = 1;
    }

    internal static readonly List<Flag> Flags = new();
    internal static string Latest = "";      // newest flag text
    internal static float LatestAt;
    private static readonly Dictionary<string, float> _ignore = new();   // runtime ignore-list: steamid -> time it runs out
    internal static void Ignore(PlayerAvatar p, float seconds)
    {
        string id = Extras.SteamId(p);
        if (!string.IsNullOrEmpty(id)) _ignore[id] = Time.unscaledTime + seconds;
    }

    internal static void Clear()
    {
        Flags.Clear(); Latest = "";
    }

    /// <summary>
    /// A repeat is the same Id with a Why that starts with the same first word as the new reason.
    /// Repeats return early, so they never update Latest or the log.
    /// </summary>
    private static void Add(string id, string name, string why)
    {
        // Collapse repeats so one player flooding the list doesn't evict
        // another player's finding from the 60-slot list; a repeat bumps
        // the count and keeps only the latest "why".
        foreach (Flag x in Flags)
            if (x.Id == id && x.Why.StartsWith(why.Split(' ')[0], StringComparison.Ordinal))
            { x.Count++; x.At = Time.unscaledTime; x.Why = why; return; }
        Flags.Add(new Flag { Id = id, Player = name, Why = why, At = Time.unscaledTime });
        // The list is capped at 60 entries, with the oldest at index 0 dropped first.
        if (Flags.Count > 60) Flags.RemoveAt(0);
        Plugin.Log.LogInfo($"[ANTICHEAT] {name}: {why}");
        if (Cfg.AntiCheatNotify.Value) { Latest = name + ": " + why; LatestAt = Time.unscaledTime; }
    }

    internal static void Tick()
    {
        try
        {
            if (!Rules.Anticheat.Value || !Game.IsHost() || !Game.InLevel()) return;

            HashSet<string> words = Cfg.Split(Rules.FlagWords.Value);
            // An empty flag-word list turns the scan off.
            if (words.Count == 0) return;

            // Flag by the mods a client reports running (LobbyWarden guests
            // report their mod list back over the same mod channel).
            foreach (Mods.PlayerMods p in Mods.All())
            {
                if (p == null || p.IsMe || _ignore.TryGetValue(p.Id, out float until) && Time.unscaledTime < until) continue;
                // Clear does not empty _flaggedMods, so a mod that was flagged once is not flagged
                // again after a Clear.
                if (!_flaggedMods.TryGetValue(p.Id, out var done)) { done = new(); _flaggedMods[p.Id] = done; }
                if (p.LobbyWarden)
                {
                    foreach (Mods.ModInfo m in p.List)
                    {
                        if (string.IsNullOrEmpty(m.Name)) continue;
                        // This is a case-insensitive substring match. For example, the word "fly"
                        // matches a mod named "SkyFlyer".
                        if (words.Any(w => m.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) && done.Add(m.Name))
                            Add(p.Id, p.Player, $"running '{m.Name}'");
                    }
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[ANTICHEAT] " + ex.Message); }
    }

    // mod-level flags already raised, per player, so the report loop
    // fires once per mod instead of every tick
    private static readonly Dictionary<string, HashSet<string>> _flaggedMods = new();
}
