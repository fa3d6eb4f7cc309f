using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;
using Object = UnityEngine.Object;

namespace LobbyWarden
{
    internal static class ExtraShop
    {
        internal static BepInEx.Configuration.ConfigEntry<bool> ReviveOn;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveAfter;
        private static readonly Dictionary<string, float> _deadFor = new();

        internal static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            ReviveOn = c.Bind("ExtraShop", "ReviveInShop", true, "Host: a player who dies in the shop is revived by himself after 'ReviveAfterSeconds'.");
            ReviveAfter = c.Bind("ExtraShop", "ReviveAfterSeconds", 11f, new BepInEx.Configuration.ConfigDescription(
                "Seconds a player stays dead in the shop before he is revived.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 60f)));

            // The revive seconds moved from 4.5 to 11. A change the host made by hand is left alone;
            // the old untouched default is lifted once, behind its own marker.
            var done = c.Bind("ExtraShop", "ReviveDefaultsOnce", false, "Internal: the new standard for 'Revive in the shop' was applied once.");
            // The marker is set first, so this runs once per config file. Revive is switched on
            // once, and the seconds are raised only if they still equal the old 4.5.
            if (!done.Value) { done.Value = true; ReviveOn.Value = true; if (Mathf.Approximately(ReviveAfter.Value, 4.5f)) ReviveAfter.Value = 11f; }
        }

        // no shop patches here on purpose.
        // revive in the shop: one host tick that only reads game state. Outside the shop nothing runs.
        // AllPlayersDeadCheckDisabled is only meaningful while the revive is on - and it is held one tick longer when
        // it stops, so the shop exit finds it already free, not false-until-the-next-Update.
        private static bool _heldCheck;
        internal static void Apply(Harmony h) { }
        internal static void Tick()
        {
            try {
                bool on = ReviveOn != null && ReviveOn.Value && Game.IsHost() && SemiFunc.RunIsShop();
                var rm = RunManager.instance;
                // The flag is written while reviving is on, and once more with false on the tick
                // it stops. After that, _heldCheck is false and the game's own value is left
                // alone.
                if (rm != null) { if (on || _heldCheck) { if (rm.allPlayersDeadCheckDisabled != on) rm.allPlayersDeadCheckDisabled = on; _heldCheck = on; } }
                // Timers are dropped outside the shop, so a later death there starts counting from
                // 0.
                if (!on) { if (_deadFor.Count > 0) _deadFor.Clear(); return; }
                foreach (var p in Game.Players()) {
                    if (p == null) continue;
                    var id = Extras.SteamId(p); if (string.IsNullOrEmpty(id)) continue;
                    if (!Game.IsDead(p)) { _deadFor.Remove(id); continue; }
                    // Unscaled seconds are added up per player, and the total is stored only while
                    // below the limit.
                    _deadFor.TryGetValue(id, out float t); t += Time.unscaledDeltaTime;
                    if (t < ReviveAfter.Value) { _deadFor[id] = t; continue; }
                    // The timer is removed before the revive, so after a failed revive a player
                    // who is still dead starts a new full wait.
                    _deadFor.Remove(id);
                    bool ok = Actions.Revive(p); // host-owned revive
                    Plugin.Log.LogInfo("[SHOP] revive: " + Game.NameOf(p) + " was dead for " + t.ToString("0.0") + " s in the shop - " + (ok ? "revived" : "revive failed"));
                }
            } catch { }
        }
    }
}
