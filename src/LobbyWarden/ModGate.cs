using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Stops mod-injected death/revive/heal calls unless the host allowed that player.
    ///
    /// Prefix on PlayerAvatar.PlayerDeathRPC, ReviveRPC and FinalHealRPC, which are [PunRPC],
    /// so a direct call from another client still lands here. When the call comes from a player
    /// running a control mod who was not allowed, the original does not run.
    /// </summary>
    internal static class ModGate
    {
        // Words that only show up when a mod gives you cheat tools. Plugin names are matched
        // loosely (lowercased, spaces, underscores and dashes dropped).
        private static readonly string[] Control = new string[]
        {
            "gametools", "solohost", "repoadmin", "adminmenu", "hostmenu", "cheat", "trainer"
        };

        /// <summary>
        /// Collects every name a player's mod list carries, display names and raw keys alike, so a
        /// control mod is caught by either. A null list gives an empty result rather than an error.
        /// </summary>
        internal static List<string> Names(Mods.PlayerMods pm)
        {
            var list = new List<string>();
            if (pm == null) return list;
            foreach (var m in pm.List) if (!string.IsNullOrEmpty(m.Name)) list.Add(m.Name);
            foreach (var k in pm.RawKeys) list.Add(k);
            return list;
        }

        /// <summary>
        /// A name counts when its normalized form contains any control word anywhere, so
        /// "Game_Tools-Plus" matches "gametools". Duplicates from name and key are dropped.
        /// </summary>
        internal static List<string> ControlNames(Mods.PlayerMods pm)
        {
            return Names(pm)
                .Where(n => { var x = Norm(n); return Control.Any(c => x.Contains(c)); })
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Null becomes empty, so "Admin Menu", "admin_menu" and "ADMIN-MENU" all become
        /// "adminmenu".
        /// </summary>
        private static string Norm(string s)
        {
            return (s ?? "").ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        }

        /// <summary>
        /// Allow list lives only in memory, so every player starts blocked again after a restart.
        /// </summary>
        private static readonly HashSet<string> _allowed = new HashSet<string>();
        internal static bool IsAllowed(string steamId) { return !string.IsNullOrEmpty(steamId) && _allowed.Contains(steamId); }
        internal static void SetAllowed(string steamId, bool on)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            if (on) _allowed.Add(steamId); else _allowed.Remove(steamId);
            Plugin.Log.LogInfo("[MODGATE] " + steamId + (on ? " allowed" : " no longer allowed"));
        }

        /// <summary>
        /// These names must match the methods on PlayerAvatar exactly; a missing one is logged and
        /// skipped, not fatal.
        /// </summary>
        private static readonly string[] GatedRpcs = { "PlayerDeathRPC", "ReviveRPC", "FinalHealRPC" };

        internal static void Apply(Harmony h)
        {
            foreach (var name in GatedRpcs)
            {
                try
                {
                    // Each method is patched on its own, so one missing or failing patch leaves
                    // the others in place.
                    var original = AccessTools.Method(typeof(PlayerAvatar), name);
                    if (original == null)
                    {
                        Plugin.Log.LogWarning("Patch skipped (method not found): PlayerAvatar." + name);
                        continue;
                    }
                    h.Patch(original, prefix: new HarmonyMethod(typeof(ModGate), nameof(GatePre)));
                }
                catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: PlayerAvatar." + name + " -> " + e.Message); }
            }
        }

        // Mod lists of all players, cached for a few seconds.
        private static List<Mods.PlayerMods> _cache = new List<Mods.PlayerMods>();
        /// <summary>
        /// Starts far in the past so the first gated call always fills the cache.
        /// </summary>
        private static float _cacheAt = -10f;

        /// <summary>
        /// Returning true lets the original RPC run, false drops it. Any doubt about the caller
        /// resolves to true.
        /// </summary>
        internal static bool GatePre(PlayerAvatar __instance, object[] __args, System.Reflection.MethodBase __originalMethod)
        {
            try
            {
                // Only the host decides; on other clients the call always runs.
                if (!Game.IsHost()) return true;
                if (__args == null || __args.Length == 0) return true;
                // Only a PhotonMessageInfo as the last argument says who sent it; without one
                // there is no sender to judge.
                if (!(__args[__args.Length - 1] is PhotonMessageInfo)) return true;

                var info = (PhotonMessageInfo)__args[__args.Length - 1];          // who called it
                var sender = info.Sender;
                if (sender == null) return true;
                // Calls from the host itself are never gated.
                if (sender.IsMasterClient || sender.IsLocal) return true;

                // Somebody targeting themselves (killing themselves) is not an attack on the
                // lobby. Someone killing other people is.
                var target = __instance.photonView == null ? null : __instance.photonView.Owner;
                // Same actor on both sides means the player acted on their own avatar.
                if (target != null && target.ActorNumber == sender.ActorNumber) return true;

                // Who is the sender, matched by the live player list.
                PlayerAvatar who = Game.Players().FirstOrDefault(a => { try { return a.photonView.Owner.ActorNumber == sender.ActorNumber; } catch { return false; } });
                // A sender with no avatar in the live list cannot be tied to a Steam id, so the
                // call is let through.
                if (who == null) return true;

                // Cached for 3 seconds.
                if (Time.unscaledTime - _cacheAt > 3f) { _cache = Mods.All(); _cacheAt = Time.unscaledTime; }
                // The mod list is looked up by Steam id, not by actor number; no entry for that id
                // lets the call through.
                string sid = Extras.SteamId(who);
                var pm = _cache.FirstOrDefault(x => x.Id == sid);
                if (pm == null) return true;
                var control = ControlNames(pm);
                if (control.Count == 0) return true;                               // clean player
                // The allow check comes after the control check, so allowing a player only matters
                // when they run a control mod.
                if (IsAllowed(sid)) return true;                                   // you said yes

                Plugin.Log.LogInfo("[MODGATE] blocked " + Game.NameOf(who) + " (" + string.Join(", ", control.ToArray()) + ") on " + Game.NameOf(__instance));
                // The method name loses its "RPC" part for the report, for example
                // "PlayerDeathRPC" becomes "PlayerDeath".
                LobbyGuard.Report(sid, Game.NameOf(who), "mod action blocked (" + (__originalMethod == null ? "?" : __originalMethod.Name.Replace("RPC", "")) + " on " + Game.NameOf(__instance) + ")");
                return false;
            }
            catch { return true; }     // never make gameplay worse
        }
    }
}
