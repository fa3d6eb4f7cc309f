/*
 * Drives the mod's periodic work from one Unity Update loop using unscaled time: hotkeys and some
 * ticks run every frame, a host and HUD batch every 0.2 seconds, and the anticheat scan plus
 * background settings every second. Each frame is timed through Perf.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden;

internal class FeatureRunner : MonoBehaviour
{
    /// <summary>
    /// Unscaled seconds since each batch last ran; they reset to zero rather than subtracting the
    /// threshold, so any overshoot (0.21 gives 0.01 extra) is dropped.
    /// </summary>
    private float _t02, _t1;
    private bool _err;

    private void Update()
    {
        long tok = Perf.Begin();
        // An exception anywhere skips the rest of that frame's steps; only the first is logged,
        // because _err is never cleared.
        try
        {
        float dt = Time.unscaledDeltaTime;
        Hotkeys();
        Wings.Poll();
        Autopilot.GuestHudTick();
        _t02 += dt; _t1 += dt;
        Voice.Tick(dt);   // per frame
        MoreTools.SlotKeyTick();
        Perf.Sec(Perf.SFeatFrame, tok);
        if (_t02 >= 0.2f)
        {
            long ts = Perf.Begin();
            Eye();
            Perms.HostTick();
            Autopilot.PublishHud();
            Moderation.Tick();
            LobbyGuard.Tick();
            PlayerPowers.VisionTick();
            PlayerPowers.IgnoreTick();
            _t02 = 0f;
            Perf.Sec(Perf.SFeatFifth, ts);
        }
        if (_t1 >= 1f) { _t1 = 0f; Guard.Tick(); Compat(); }
        }
        catch (Exception e) { if (!_err) { _err = true; Plugin.Log.LogWarning("FeatureRunner: " + e); } }
        finally { Perf.End(tok); }
    }

    private static void Hotkeys()
    {
        // KeyCode.None means unbound, so the key is not polled.
        if (Cfg.PerfOverlayKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.PerfOverlayKey.Value))
            Rules.PerfOverlay.Value = !Rules.PerfOverlay.Value;
        ThirdPerson.Keys();
        // Everything below is host-only; the overlay and third-person keys work for every player.
        if (!Game.IsHost()) return;
        if (Cfg.GodKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.GodKey.Value))
            Actions.GodMe = !Actions.GodMe;
        if (Cfg.OneShotKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.OneShotKey.Value))
            Powers.OneShot = !Powers.OneShot;
        if (Cfg.MaxUpgradesKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.MaxUpgradesKey.Value))
        {
            PlayerAvatar me = Game.Me();
            if (me != null) Extras.AllUpgrades(me, Cfg.UpgradeAmount.Value, true);
        }
    }

    private static void Eye()
    {
        try
        {
            // "None" = no override from us
            string mode = Cfg.EyeEffect.Value;
            // An empty value or "None" leaves the game's eye state alone.
            if (string.IsNullOrEmpty(mode) || mode == "None") return;
            PlayerAvatar me = Game.Me();
            if (me == null || me.playerHealth == null) return;
            // A name outside the enum makes Enum.Parse throw, and the catch turns that into a
            // no-op.
            PlayerHealth.EyeOverrideState eye = (PlayerHealth.EyeOverrideState)Enum.Parse(typeof(PlayerHealth.EyeOverrideState), mode);
            me.playerHealth.EyeMaterialOverride(eye, 0.5f, 0);
        }
        catch { /* game states shift between builds */ }
    }

    private static void Compat()
    {
        try
        {
            // Only turns background running on; switching the option off later does not reset it.
            if (Cfg.RunInBackground.Value && !Application.runInBackground)
                Application.runInBackground = true;
            PublicSave.Sync();
        }
        catch { }
    }
}
