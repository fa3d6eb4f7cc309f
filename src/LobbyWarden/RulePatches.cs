using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace LobbyWarden
{
    // ALL THE GAME RULES IN ONE PLACE.
    //
    // Every patch here checks its flag and does nothing when it is OFF, so the
    // second a switch is flipped in the menu the game goes back to stock - no
    // restart, nothing stays changed.
    //
    // The upgrade caps work by CLAMPING, not by cancelling: every upgrade
    // method of PunManager takes (steamId, level), so every one of them is
    // patched once, generically, and the cap is worked out from the player id:
    //   - as the host, any player                      -> the host cap (Rules)
    //   - our OWN id, and we are not the host          -> OUR ownCaps cap
    internal static class RulePatches
    {
        static int _ok;
        static int _failed;
        static float _stuckSince;
        static float _stuckLog;
        static float _fallStillFor;
        static Vector3 _fallLastPos;
        static float _ocLogAt;
        static float _ownCapAt;
        static float _hostCapAt;

        internal static void Apply(Harmony h)
        {
            // Reverse map from method name to upgrade key. It must be filled before the patches
            // below go in, because UpgradePre and UpgradePost find their key through
            // __originalMethod.Name.
            foreach (var kv in Extras.Methods) ByMethod[kv.Value] = kv.Key;

            // the real upgrades (caps + shared upgrades) - host side
            foreach (var kv in Extras.Methods)
                Patch(h, typeof(PunManager), kv.Value, nameof(UpgradePre), nameof(UpgradePost));

            Patch(h, typeof(ItemGrenade),  "TickEndRPC",        null, nameof(GrenadePost));
            Patch(h, typeof(ItemBattery),  "Update",            null, nameof(BatteryPost));
            Patch(h, typeof(ItemGun),      "ShootBulletRPC",    null, nameof(GunBulletPost));
            Patch(h, typeof(ItemGun),      "ShootRPC",          nameof(GunShootPre), null);
            Patch(h, typeof(RunManager),   "SetRunLevel",       null, nameof(RunLevelPost));
            Patch(h, typeof(PlayerController), "FixedUpdate",   null, nameof(FlyPostProxy));
            Patch(h, typeof(EnemyHealth),  "Hurt",              nameof(OneShotPreProxy), null);

            // "No tumbling" on SOMEBODY ELSE: the tumble is host-side, so the
            // knock-over itself is cancelled here.
            // "No tumbling" on MYSELF as a guest: TumbleRpcPost below takes the
            // knock-over straight back.
            Patch(h, typeof(PlayerTumble), "TumbleSet",         nameof(TumbleSetPre), null);
            Patch(h, typeof(PlayerTumble), "TumbleSetRPC",      null, nameof(TumbleRpcPost));
            // The prefix and postfix work as a pair through __state: the flag the prefix clears is
            // set again after the call.
            Patch(h, typeof(PlayerTumble), "TumbleRequest",     nameof(TumbleRequestPre),
                                                                nameof(TumbleRequestPost));
            Patch(h, typeof(PhysGrabCart), "CartMassOverride",  nameof(CartMassPre), null);

            // "Stop grabber": a monster held by the grabber is never overcharged
            Patch(h, typeof(SemiFunc), "EnemyOvercharge",      nameof(OverchargePre), null);

            // The ok/failed totals cover every patch attempt above, the upgrade methods included.
            Plugin.Log.LogInfo($"Rule patches: ok={_ok} failed={_failed}");
        }

        static void Patch(Harmony h, Type type, string method,
                          string pre, string post)
        {
            try
            {
                var orig = AccessTools.Method(type, method);
                // A method missing from this game build counts as failed, and the other patches
                // still go in.
                if (orig == null)
                {
                    _failed++;
                    Plugin.Log.LogWarning($"Patch skipped (method not found): {type.Name}.{method}");
                    return;
                }
                // A null name means that side is not patched, so one helper covers prefix-only and
                // postfix-only patches.
                h.Patch(orig,
                    prefix:   pre  == null ? null : new HarmonyMethod(typeof(RulePatches), pre),
                    postfix:  post == null ? null : new HarmonyMethod(typeof(RulePatches), post));
                _ok++;
            }
            catch (Exception e)
            {
                _failed++;
                Plugin.Log.LogWarning($"Patch FAILED: {type.Name}.{method} -> {e.Message}");
            }
        }

        // "Cart can't hit" for the HOST: cancel the knock-over instead of fighting
        // it afterwards (cancelling up front means no stun and no flicker)
        internal static bool TumbleSetPre(PlayerTumble __instance,
                                          bool _isTumbling, bool _playerInput)
        {
            try
            {
                if (!Game.IsHost() || __instance == null) return true;
                if (!_isTumbling)
                {
                    // somebody just put on a back: his own PC asking to stand
                    // back up unasked is refused (his own key, `_playerInput`,
                    // still gets through)
                    if (!_playerInput && BackCarry.JustPickedUp(__instance))
                    {
                        // One timestamp is shared by all three rider notes, so together they log
                        // at most once every 3 s.
                        if (Time.unscaledTime - _riderNoteAt > 3f)
                        {
                            _riderNoteAt = Time.unscaledTime;
                            Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(__instance.playerAvatar) + " was just put on a back: his PC asked to stand up again (Cart can't hit / No tumbling) - refused, he stays carried");
                        }
                        return false;
                    }
                    return true;
                }
                // BackCarry's own knock-over and the passenger's own PlayerTumble
                // always get through
                if (BackCarry.Knocking || BackCarry.IsCarriedPlayer(__instance)) return true;
                var av = __instance.playerAvatar;
                if (av == null) return true;
                // somebody just handed over on a back must not tip the carrier;
                // the carrier's own key (`_playerInput`) still gets through
                if (!_playerInput && BackCarry.JustGotPassenger(av))
                {
                    if (Time.unscaledTime - _riderNoteAt > 3f)
                    {
                        _riderNoteAt = Time.unscaledTime;
                        Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(av) + " just got somebody on his back: a knock-over of the carrier was blocked (the passenger's hit box)");
                    }
                    return false;
                }
                var id = Extras.SteamId(av);
                if (string.IsNullOrEmpty(id)) return true;
                // the player's "No tumbling" power overrides everything else
                if (PlayerPowers.NoTumble.Contains(id)) return false;
                // a rider in a driving cart is not knocked over by anybody else;
                // his own key (`_playerInput`) is untouched
                if (!_playerInput && AutopilotFleet.InDrivenCart(av))
                {
                    if (Time.unscaledTime - _riderNoteAt > 3f)
                    {
                        _riderNoteAt = Time.unscaledTime;
                        Plugin.Log.LogInfo($"[TUMBLE] {Game.NameOf(av)} rides in a driving cart: a knock-over was blocked");
                    }
                    return false;
                }
                // a player in a vehicle is left to the game ("Cart can't hit"
                // does not apply there)
                if (!_playerInput && Game.InVehicle(av)) return true;
                if (PlayerPowers.CartSafe.Contains(id))
                {
                    // The note is logged for both own-key and outside tumbles, but only the
                    // outside ones are refused.
                    TumbleNote(id, Game.NameOf(av), !_playerInput);
                    if (!_playerInput)
                    {
                        Game.NoteAct(av, "knock-over blocked by 'Cart can't hit'");
                        return false;
                    }
                }
            }
            catch { }
            return true;
        }

        // "No tumbling" on MYSELF as a GUEST: this fires when the host's
        // verdict comes back, and the knock-over is taken back with a fresh
        // stand-up request of our own.
        internal static void TumbleRpcPost(PlayerTumble __instance, bool __0, bool __1)
        {
            try
            {
                // Only knock-overs (__0 true) on a guest are handled; on the host TumbleSetPre has
                // already decided.
                if (!__0 || __instance == null || Game.IsHost()) return;
                bool wanted = Powers.NoTumble || (Cfg.OwnCartSafe != null && Cfg.OwnCartSafe.Value);
                var av = __instance.playerAvatar;
                if (av == null || !Game.IsLocal(av)) return;
                if (!wanted)
                {
                    // knocking a guest over is being LOGGED even with every power off,
                    // so we know whether the client ever receives anything at all
                    if (!__1 && Time.unscaledTime - _guestKnockLog > 10f)
                    {
                        _guestKnockLog = Time.unscaledTime;
                        Plugin.Log.LogInfo("[TUMBLE] you were knocked over as a guest; 'Cart can't hit' and 'No tumbling' are OFF (My tools)");
                    }
                    return;
                }
                // our own tumble key is a decision of OURS
                if (__1 || Game.Get<bool>(__instance, "isPlayerInputTriggered", false))
                    return;
                if (BackCarry.IsCarriedPlayer(__instance)) return;   // the hit box
                if (Game.InVehicle(av)) return;                      // riding a vehicle
                TumbleNote(Extras.SteamId(av) ?? "me", Game.NameOf(av), true);
                // bypass the debug flag for this one request, then put it back
                var pc = PlayerController.instance;
                // The flag is cleared only if it was set, and the finally block restores it even
                // when TumbleRequest throws.
                bool saved = pc != null && Game.Get<bool>(pc, "DebugNoTumble", false);
                if (saved) Game.Set(pc, "DebugNoTumble", false);
                try   { __instance.TumbleRequest(false, false); }
                finally { if (saved) Game.Set(pc, "DebugNoTumble", true); }
            }
            catch { }
        }

        // While the game's DebugNoTumble flag is set, the stand-up request of
        // our own tumbling avatar is let through for this one call and the
        // flag is put back right after; a knock-over passes untouched.
        internal static void TumbleRequestPre(PlayerTumble __instance,
            bool __0, bool __1, out bool __state)
        {
            __state = false;
            try
            {
                // Only a stand-up request (both flags false) is let through; a knock-over or
                // replay keeps the game's flag as it is.
                if (__0 || __1 || __instance == null) return;            // knock-over / replay
                var pc = PlayerController.instance;
                if (pc == null || !Game.Get<bool>(pc, "DebugNoTumble", false)) return;
                var av = __instance.playerAvatar;
                if (av == null || !Game.IsLocal(av)) return;
                if (!Game.Get<bool>(__instance, "isTumbling", false)) return;
                Game.Set(pc, "DebugNoTumble", false);               // let it through ...
                // __state carries from this prefix to the postfix of the same call, so
                // TumbleRequestPost sets the flag back only when it was cleared here.
                __state = true;                              // ... and put it back after
            }
            catch { }
        }

        internal static void TumbleRequestPost(bool __state)
        {
            try
            {
                // When the prefix did not clear the flag, it is left alone, so a flag that was
                // already off stays off.
                if (!__state) return;
                var pc = PlayerController.instance;
                if (pc != null) Game.Set(pc, "DebugNoTumble", true);
            }
            catch { }
        }

        // Stuck in tumble mode while DebugNoTumble is on: after 1.5 s of lying
        // there (not by our own key, not carried) we ask to stand back up on
        // our own, again every 1.5 s while it lasts.
        internal static void StuckTumbleTick()
        {
            try
            {
                var pc = PlayerController.instance;
                var av = Game.Me();
                if (pc == null || av == null || !Game.Get<bool>(pc, "DebugNoTumble", false))
                { _stuckSince = 0f; return; }
                var tumble = Game.Get<PlayerTumble>(av, "tumble", null);
                if (tumble == null || !Game.Get<bool>(tumble, "isTumbling", false)
                    || Game.Get<bool>(tumble, "isPlayerInputTriggered", false)
                    || BackCarry.IsCarriedPlayer(tumble))
                { _stuckSince = 0f; return; }

                // wait a little first (the game may stand us back up on its own)
                if (_stuckSince <= 0f) { _stuckSince = Time.unscaledTime; return; }
                if (Time.unscaledTime - _stuckSince < 1.5f) return;
                _stuckSince = Time.unscaledTime;
                if (Time.unscaledTime - _stuckLog > 5f)
                {
                    _stuckLog = Time.unscaledTime;
                    Plugin.Log.LogInfo("[TUMBLE] stuck in tumble mode with No tumbling on - standing up again");
                }
                // the host stands himself up directly; as a guest the request is
                // the only way
                if (Game.IsHost()) tumble.TumbleSet(false, false, false);
                else tumble.TumbleRequest(false, false);
            }
            catch { }
        }

        // Tumbling with a fall distance of 8 m or more while lying still: the
        // game still counts the avatar as falling. After 1 s without moving
        // the fall counter is reset; a dead avatar is never touched.
        internal static void FallStuckTick()
        {
            try
            {
                var av = Game.Me();
                var pc = PlayerController.instance;
                if (av == null || pc == null
                    || pc.CollisionController == null || av.tumble == null)
                    { _fallStillFor = 0f; return; }
                var cc = pc.CollisionController;
                if (!av.tumble.isTumbling || cc.fallDistance < 8f || Game.IsDead(av))
                {
                    _fallStillFor = 0f;
                    // The position is kept current while the check is idle, so the first frame
                    // that qualifies measures from where we really are, not from a stale position.
                    _fallLastPos = av.tumble.transform.position;
                    return;
                }
                var pos = av.tumble.transform.position;
                float move = (pos - _fallLastPos).magnitude;
                _fallLastPos = pos;
                // not really moving anymore = lying there
                _fallStillFor = move < 2.5f * Time.unscaledDeltaTime
                    ? _fallStillFor + Time.unscaledDeltaTime : 0f;
                if (_fallStillFor < 1f) return;
                float fell = cc.fallDistance;
                // The distance is read before the reset so the log line can report how far the
                // game thought we fell.
                cc.ResetFalling();
                _fallStillFor = 0f;
                if (Time.unscaledTime - _fallLogAt > 5f)
                {
                    _fallLogAt = Time.unscaledTime;
                    Plugin.Log.LogInfo("[TUMBLE] you lay still but the game still counted you as falling (" + fell.ToString("0") + " m): reset, you can stand up again");
                }
            }
            catch { }
        }

        // A diagnostic for reports that standing up does nothing: once the
        // local avatar has been down for 0.4 s, a tumble or jump press (not in
        // the host menu) arms it, and 1.5 s later, if still down, one line with
        // every timer and flag that can hold the stand-up is logged - at most
        // one report every 8 s.
        internal static void TumbleDiagTick()
        {
            try
            {
                var av = Game.Me();
                var pc = PlayerController.instance;
                if (av == null || pc == null) return;
                var tumble = Game.Get<PlayerTumble>(av, "tumble", null);
                bool lying = tumble != null && Game.Get<bool>(tumble, "isTumbling", false);
                if (!lying)
                {
                    _diagTumbleSince = -1f;
                    _diagAskedAt = -1f;
                    return;
                }
                // -1 marks "not down yet"; the first tick down only records the time.
                if (_diagTumbleSince < 0f)
                {
                    _diagTumbleSince = Time.unscaledTime;
                    return;
                }
                if (Time.unscaledTime - _diagTumbleSince < 0.4f) return;
                if (_diagAskedAt < 0f)
                {
                    if (HostMenu.IsOpen) return;                 // keys typed into the menus
                    if (SemiFunc.InputDown(InputKey.Tumble)
                     || SemiFunc.InputDown(InputKey.Jump))
                        _diagAskedAt = Time.unscaledTime;
                    return;
                }
                if (Time.unscaledTime - _diagAskedAt < 1.5f) return;
                // The press is cleared before the 8 s throttle, so a throttled report still needs
                // a fresh press to arm again.
                _diagAskedAt = -1f;
                if (Time.unscaledTime - _diagLogAt < 8f) return;
                _diagLogAt = Time.unscaledTime;
                var held = Game.Get<PhysGrabObject>(tumble, "physGrabObject", null);
                int grabbers = 0;
                // This has its own try so a failure reading grabbers leaves the count at 0 and the
                // report is still logged.
                try { if (held != null && held.playerGrabbing != null) grabbers = held.playerGrabbing.Count; } catch { }
                Plugin.Log.LogInfo("[TUMBLE] you pressed tumble / jump to stand up 1.5 s ago and you are still down. "
                    + $"Started by your own key: {Game.Get<bool>(tumble, "isPlayerInputTriggered", false)}; "
                    + $"the game holds you down (tumbleOverride): {Game.Get<bool>(tumble, "tumbleOverride", false)}; "
                    + $"stun left {Game.Get<float>(tumble, "tumbleStunTimer", 0f):0.0} s; "
                    + $"hold left {Game.Get<float>(tumble, "tumbleOverrideTimer", 0f):0.0} s; "
                    + $"held by {grabbers} player(s); "
                    + $"key blocked {Game.Get<float>(pc, "tumbleInputDisableTimer", 0f):0.0} s, "
                    + $"input blocked {Game.Get<float>(pc, "InputDisableTimer", 0f):0.0} s; "
                    + $"No tumbling: {Game.Get<bool>(pc, "DebugNoTumble", false)}; "
                    + $"wings from Lobby Warden: {Wings.Has(av)}; "
                    + $"host: {Game.IsHost()}. If every number is 0 and nothing holds you, another mod stops the stand-up (send this line).");
            }
            catch { }
        }

        static void TumbleNote(string id, string who, bool blocked)
        {
            try
            {
                // Blocked and own-key notes use separate keys per player, each throttled to one
                // line every 2 s.
                string key = id + (blocked ? "|blocked" : "|own");
                if (_tumbleLogAt.TryGetValue(key, out float at) && Time.unscaledTime - at < 2f) return;
                _tumbleLogAt[key] = Time.unscaledTime;
                Plugin.Log.LogInfo("[TUMBLE] " + who + (blocked
                    ? ": a knock-over was blocked (Cart can't hit)"
                    : ": tumbles by his own key (allowed)"));
            }
            catch { }
        }

        // -------------------------------------------------- upgrade caps --
        // The host's cap for one upgrade: the global cap, narrowed by the
        // per-upgrade limit when those are enabled (0 = no cap).
        internal static int HostCap(string key)
        {
            try
            {
                int cap = Rules.UpgradeCap.Value;
                if (Cfg.UpgradeCapsEnabled.Value)
                {
                    int li = Cfg.LimitOf(key);
                    // Example: global 10 with limit 4 gives 4; global 0 (no cap) with limit 4
                    // gives 4; limit 0 keeps the global value.
                    if (li > 0) cap = cap > 0 ? Math.Min(cap, li) : li;
                }
                return cap;
            }
            catch { return 0; }
        }

        // "Stop grabber": with the power on, SemiFunc.EnemyOvercharge is
        // skipped, so a monster held by the grabber is never overcharged.
        internal static bool OverchargePre()
        {
            // Returning false skips SemiFunc.EnemyOvercharge for this call; with the power off the
            // game's method runs as usual.
            if (!Powers.NoOvercharge) return true;
            if (Time.unscaledTime - _ocLogAt > 10f)
            {
                _ocLogAt = Time.unscaledTime;
                Plugin.Log.LogInfo("[GRAB] the grabber does not overcharge on monsters (your own beam only)");
            }
            return false;
        }

        internal static void CartMassPre(PhysGrabCart __instance, ref float __0)
        {
            CartStabilizer.MassPre(__instance, ref __0);
        }

        internal static bool UpgradePre(MethodBase __originalMethod,
                                        string __0, ref int __1, ref int __result)
        {
            try
            {
                // Zero and negative amounts are never clamped, so the take-backs from OwnCapTick
                // and HostOwnCapTick pass through this same prefix untouched.
                if (__1 <= 0) return true;                          // a tap-down, nothing to blow up
                string key;
                // Methods that are not in the map pass through unchanged.
                if (!ByMethod.TryGetValue(__originalMethod.Name, out key)) return true;

                int cap;
                if (Game.IsHost())
                {
                    cap = Rules.UpgradeCap.Value;
                    if (Cfg.UpgradeCapsEnabled.Value)
                    {
                        int per = Cfg.LimitOf(key);
                        // Same narrowing as HostCap: the smaller of the two caps, or whichever of
                        // them is set; 0 means no cap.
                        if (per > 0) cap = cap > 0 ? Math.Min(cap, per) : per;
                    }
                }
                else
                {
                    var mine = Extras.SteamId(Game.Me());
                    // A guest only clamps upgrades aimed at its own id; levels for everyone else
                    // stay as the host sends them.
                    if (string.IsNullOrEmpty(mine) || __0 != mine) return true;   // leaves everyone else alone
                    cap = Cfg.OwnCapFor(key);
                }
                // A cap of 0 or below means unlimited, so the request passes unchanged.
                if (cap <= 0) return true;

                int cur = Extras.UpgradeLevelById(__0, key);
                // Returning false skips PunManager's method entirely; __result is set to the
                // current level so callers that read the return value see an unchanged level.
                if (cur >= cap) { __result = cur; return false; }     // already there: do nothing at all
                // Clamp example: cap 5, current level 3, request +4 gives +2, so the player ends
                // exactly at 5 and the original method still runs with the smaller amount.
                if (cur + __1 > cap) __1 = cap - cur;
            }
            catch { }
            return true;
        }

        // Own caps as a GUEST: re-cap ourselves when we are topped up elsewhere,
        // 1/s, the whole difference in one go.
        internal static void OwnCapTick()
        {
            try
            {
                // The 1 s throttle is taken before the other checks, so even a guest whose caps
                // are off does this work at most once a second.
                if (Time.unscaledTime - _ownCapAt < 1f) return;
                _ownCapAt = Time.unscaledTime;
                if (Game.IsHost() || !Photon.Pun.PhotonNetwork.InRoom) return;
                if (Cfg.OwnCapsEnabled == null || !Cfg.OwnCapsEnabled.Value) return;
                var pun = PunManager.instance;
                var mine = Extras.SteamId(Game.Me());
                if (pun == null || string.IsNullOrEmpty(mine)) return;
                foreach (var nm in Extras.UpgradeNames)
                {
                    int cap = Cfg.OwnCapFor(nm);
                    if (cap <= 0) continue;
                    int cur = Extras.UpgradeLevelById(mine, nm);
                    if (cur <= cap) continue;
                    MethodInfo mi;
                    // A null lookup is cached too, so a missing method is searched for only once
                    // and then skipped below.
                    if (!_upMethods.TryGetValue(nm, out mi))
                    {
                        mi = AccessTools.Method(typeof(PunManager), Extras.Methods[nm]);
                        _upMethods[nm] = mi;
                    }
                    // The method is invoked as (steamId, amount); any other signature is skipped.
                    if (mi == null || mi.GetParameters().Length != 2) continue;
                    // cap - cur is negative (lobby 7, cap 5 gives -2), so this lowers the level.
                    // It runs through the patched method, and UpgradePre lets it through because
                    // the amount is below 1.
                    mi.Invoke(pun, new object[] { mine, cap - cur });
                    Plugin.Log.LogInfo($"[OWNCAP] {Extras.Pretty(nm)}: the lobby has {cur}, kept at my cap {cap} (only on my side)");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[OWNCAP] " + e.Message); }
        }

        // A cap setting changed in the menu: the host's own caps are re-checked
        // on the next tick.
        internal static void CapChanged()
        { _hostCapAt = -99f; }

        // The host's own levels over the per-upgrade limits, 1/s, for every
        // upgrade that is not shared with the team.
        internal static void HostOwnCapTick()
        {
            try
            {
                if (Time.unscaledTime - _hostCapAt < 1f) return;
                _hostCapAt = Time.unscaledTime;
                if (!Game.IsHost() || Cfg.UpgradeCapsEnabled == null || !Cfg.UpgradeCapsEnabled.Value) return;
                var me = Game.Me();
                var mine = Extras.SteamId(me);
                if (me == null || string.IsNullOrEmpty(mine)) return;
                foreach (var nm in Extras.UpgradeNames)
                {
                    // Only upgrades that are not shared are pulled back: shared upgrades are
                    // skipped here. For those that are, UpgradePost returns early (sharing off, or
                    // 'Own only'), so the negative amount is never copied to the team.
                    if (Rules.SharedUpgrades.Value && !Cfg.ShareExcluded(nm)) continue;
                    int cap = Cfg.LimitOf(nm);
                    if (cap <= 0) continue;
                    int cur = Extras.UpgradeLevelById(mine, nm);
                    if (cur <= cap) continue;
                    Extras.Upgrade(me, nm, cap - cur, true);
                    Plugin.Log.LogInfo($"[CAP] {Extras.Pretty(nm)}: I had {cur}, back to my own cap {cap} (Own only - nobody else is touched)");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CAP] " + e.Message); }
        }

        // "if i upgrade u also i want u to upgrade" - as host an upgrade is
        // copied to the rest of the lobby right after it went through. The
        // copies run inside Extras.InShare, so they are never copied again.
        internal static void UpgradePost(MethodBase __originalMethod, string __0, int __1)
        {
            try
            {
                if (!Rules.SharedUpgrades.Value) return;
                // Each copy made below calls the patched upgrade method again; without the InShare
                // check every copy would be shared again and loop.
                if (Extras.InShare || __1 == 0) return;              // own a copy / taking back
                if (!Game.IsHost()) return;
                string key;
                if (!ByMethod.TryGetValue(__originalMethod.Name, out key)) return;
                if (Extras.FromMenu(__0, key))
                {
                    Plugin.Log.LogInfo($"[SHARE] {Extras.Pretty(key)} +{__1} came from the Lobby Warden menu: kept for that player, not given to the team");
                    return;
                }
                if (Cfg.ShareExcluded(key))
                {
                    Plugin.Log.LogInfo($"[SHARE] {Extras.Pretty(key)} +{__1} for {__0}: set to 'Own only', NOT given to the rest of the team");
                    return;
                }

                foreach (var p in Game.Players())
                {
                    // The player who received the upgrade is found by steam id and skipped, so he
                    // does not get it twice.
                    if (p == null || Extras.SteamId(p) == __0) continue;
                    Extras.Upgrade(p, key, __1, false);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] shared upgrades: " + e.Message); }
        }

        // "if i blow up so would u" - nearby grenades set off with the real tick.
        internal static void GrenadePost(ItemGrenade __instance)
        {
            try
            {
                if (!Rules.GrenadeChain.Value) return;
                if (!Game.IsHost() || __instance == null) return;

                var method = AccessTools.Method(typeof(ItemGrenade), "TickStart");
                if (method == null) return;
                var pos = __instance.transform.position;
                float radius = Cfg.GrenadeChainRadius.Value;
                int max = Cfg.GrenadeChainMax.Value;
                foreach (var obj in UnityEngine.Object.FindObjectsByType<ItemGrenade>(FindObjectsSortMode.None))
                {
                    // GrenadeChainMax caps how many grenades one explosion can set off; 0 or less
                    // sets off none.
                    if (max <= 0) break;
                    if (obj == null || obj == __instance) continue;
                    // Grenades already ticking are skipped so they are not started a second time.
                    if (Game.Get<bool>(obj, "isActive", false)) continue;
                    // Squared distances avoid a square root: a radius of 3 is compared against 9.
                    if ((obj.transform.position - pos).sqrMagnitude > radius * radius) continue;
                    method.Invoke(obj, null);
                    max--;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] grenade chain: " + e.Message); }
        }

        // ------------------ shotgun: one shot takes everything down --------
        // One hit is already enough for every enemy (any damage >= their max
        // health kills), so only the shotgun's damage is raised while the switch
        // is on.
        internal static bool IsBoomstick(ItemGun g)
        {
            if (g == null) return false;
            string n = g.name.ToLowerInvariant();
            // A null config value becomes "", leaving only the two built-in name matches.
            string want = (Cfg.GunItemName.Value ?? "").Trim().ToLowerInvariant();
            return n.Contains("shotgun") || n.Contains("boomstick") // with no explicit name: both
                   || (want.Length > 0 && n.Contains(want));
        }

        // "My tool does not run out" (own, OwnNeverEmpty) /
        // 'Items never run empty' (host, everybody): keep a battery at 100%.
        internal static void BatteryPost(ItemBattery __instance)
        {
            try
            {
                // At full charge it returns early, so nothing is written on most frames.
                if (__instance == null || __instance.batteryLife >= 100f) return;
                if (Game.IsHost())
                {
                    if (!Rules.ItemsNeverEmpty.Value) return;
                }
                else
                {
                    if (Cfg.OwnNeverEmpty == null || !Cfg.OwnNeverEmpty.Value) return;
                    var view = __instance.photonView;
                    // A guest only tops up batteries its own client owns.
                    if (view == null || !view.IsMine) return;        // never meddle with another player's battery
                }
                __instance.batteryLife = 100f;
            }
            catch { }
        }

        internal static void GunBulletPost(ItemGun __instance)
        {
            try
            {
                if (!Game.IsHost()) return;                          // the hit is the host's call
                var hc = Game.Get<HurtCollider>(__instance, "hurtCollider", null);
                if (hc == null) return;
                // The gun's own damage is kept aside on the first one-shot and put back on the
                // first bullet after the switch went off, like the drain values below.
                int id = hc.GetInstanceID();
                if (Rules.BoomstickOneShot.Value && IsBoomstick(__instance))
                {
                    if (!_dmgOrig.ContainsKey(id)) _dmgOrig[id] = hc.enemyDamage;
                    hc.enemyDamage = 99999;
                }
                else if (_dmgOrig.TryGetValue(id, out int d)) { hc.enemyDamage = d; _dmgOrig.Remove(id); }
            }
            catch { }
        }

        // "Boomstick needs no battery": the gun's own drain values are kept
        // aside and zeroed while the switch is on, and put back once it is off.
        internal static void GunShootPre(ItemGun __instance)
        {
            try
            {
                if (__instance == null || !Game.IsHost()) return;
                // Entries are keyed by Unity instance id and removed once restored, so each gun
                // holds at most one saved set.
                int id = __instance.GetInstanceID();
                if (Rules.BoomstickNoBattery.Value && IsBoomstick(__instance))
                {
                    // The drain values are saved only on the first shot. A later shot would
                    // otherwise save the zeros written below as the "original" values, and they
                    // could never be put back.
                    if (!_gunOrig.ContainsKey(id))
                        _gunOrig[id] = new float[] { __instance.batteryDrain, __instance.batteryDrainFullBar ? 1f : 0f, __instance.batteryDrainFullBars };
                    __instance.batteryDrain = 0f;
                    __instance.batteryDrainFullBar = false;
                    __instance.batteryDrainFullBars = 0;
                }
                else
                {
                    float[] orig;
                    // Drain values are restored only for guns saved above, so guns that were never
                    // zeroed keep their own values.
                    if (_gunOrig.TryGetValue(id, out orig))
                    {
                        __instance.batteryDrain = orig[0];
                        __instance.batteryDrainFullBar = orig[1] > 0.5f;
                        __instance.batteryDrainFullBars = (int)orig[2];
                        _gunOrig.Remove(id);
                    }
                }
            }
            catch { }
        }

        internal static void RunLevelPost(RunManager __instance)
        {
            Round.ApplyNextMap(__instance);
        }

        internal static void FlyPostProxy(PlayerController __instance)
        {
            Powers.FlyPost(__instance);
        }

        internal static void OneShotPreProxy(ref int __0)
        {
            Powers.OneShotPre(ref __0);
        }

        static readonly Dictionary<string, string> ByMethod = new Dictionary<string, string>();
        /// <summary>
        /// -99 lets the first log line after start pass its throttle at once; -1 on the diagnostic
        /// fields means "not started".
        /// </summary>
        static float _riderNoteAt = -99f;
        static float _guestKnockLog = -99f;
        static float _diagTumbleSince = -1f;
        static float _diagAskedAt = -1f;
        static float _diagLogAt = -99f;
        static float _fallLogAt = -99f;
        static readonly Dictionary<string, float> _tumbleLogAt = new Dictionary<string, float>();
        static readonly Dictionary<string, MethodInfo> _upMethods = new Dictionary<string, MethodInfo>();
        static readonly Dictionary<int, float[]> _gunOrig = new Dictionary<int, float[]>();
        static readonly Dictionary<int, int> _dmgOrig = new Dictionary<int, int>();
    }
}
