using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden;

// ---- voice monitor: who is loud --------------------------------
internal static class Voice
{
    internal class Info
    {
        public float Level;         // smoothed loudness
        public float Peak;          // decaying max
        public float LoudFor;       // seconds recently above threshold
        public bool Talking;
        public string Name = "";
    }
    internal static readonly Dictionary<string, Info> ByPlayer = new(); // steamId -> snapshot
    // set while the monitor panel is being looked at, so levels are
    // read then even with the monitor option off
    internal static float PanelSeenAt = -10f;

    internal static void Tick(float dt)
    {
        try
        {
            // Runs when the option is on, or when the panel was seen within the last second.
            if (!Cfg.VoiceMonitor.Value && Time.unscaledTime - PanelSeenAt > 1f) return;
            float thr = Cfg.VoiceLoudThreshold.Value, decay = Cfg.VoicePeakDecay.Value;
            foreach (PlayerAvatar p in Game.Players()) // works for everyone, host included
            {
                if (p == null) continue;
                string id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id)) continue;

                object vc = Game.Get<object>(p, "voiceChat", null);
                if (vc == null) continue;
                // level = the player's mic clip loudness without TTS; falls
                // back to the raw clip value on builds without that field.
                float amp = Game.Get<float>(vc, "clipLoudnessNoTTS", -1f);
                // The -1 default marks the field as missing, since real loudness is never
                // negative.
                if (amp < 0f) amp = Game.Get<float>(vc, "clipLoudness", 0f);

                if (!ByPlayer.TryGetValue(id, out Info inf)) { inf = new Info(); ByPlayer[id] = inf; }
                inf.Name = Game.NameOf(p);
                // Level jumps up at once but falls smoothly. At 60 fps, dt*12 is about 0.2, so
                // each frame closes a fifth of the gap.
                inf.Level = amp >= inf.Level ? amp : Mathf.Lerp(inf.Level, amp, Mathf.Clamp01(dt * 12f));
                inf.Talking = amp > 0.005f;
                // Peak drops by decay per second but never below the current level.
                inf.Peak = Mathf.Max(inf.Peak - decay * dt, inf.Level);
                // This resets as soon as the level falls to the threshold, so it measures
                // continuous loud time only.
                inf.LoudFor = inf.Level > thr ? inf.LoudFor + dt : 0f;
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Level, Name and the entries themselves are kept.
    /// </summary>
    internal static void Reset()
    {
        foreach (Info inf in ByPlayer.Values) { inf.Peak = 0; inf.LoudFor = 0; }
    }
}
