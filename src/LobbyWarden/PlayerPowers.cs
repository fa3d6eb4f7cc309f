using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden;

// ---------------------------------------------------------------
// Per-player protections, host-side only: never-tumble, 'Cart can't
// hit' (stand up and refund damage near a cart) and 'Enemies ignore'.
// ---------------------------------------------------------------
internal static class PlayerPowers
{
    internal static readonly HashSet<string> NoTumble = new();  // steamIds whose tumbling we suppress
    internal static readonly HashSet<string> CartSafe = new();  // steamIds protected near carts ('Cart can't hit')
    internal static readonly HashSet<string> EnemiesIgnore = new(); // steamIds enemies won't target
    private static float _lastSafe;
    private static readonly Dictionary<string, int> _lastHp = new(); // heal-back baseline (steamId -> hp)

    private static float _lastVision;
    private static readonly HashSet<string> _ownedByUs = new();

    // We keep the host's debug-no-vision set holding every
    // ignored steamId; drop the entries we added the moment an id
    // stops being ignored.
    internal static void VisionTick()
    {
        try
        {
            if (!Game.IsHost() || !Game.InLevel()) return;
            // Once a second is enough to re-add ids the game may have dropped.
            if (Time.unscaledTime - _lastVision < 1f) return;   // catches respawns
            _lastVision = Time.unscaledTime;
            EnemyDirector dir = EnemyDirector.instance;
            if (dir == null) return;
            List<string> nv = Game.Get<List<string>>(dir, "debugNoVision", null);
            if (nv == null) return;
            foreach (var id in EnemiesIgnore)
                if (!nv.Contains(id)) nv.Add(id);
            // Only ids we added and that are no longer ignored are removed; entries placed by
            // others stay. This must run before _ownedByUs is rebuilt, or dropped ids would be
            // forgotten and stay in the list.
            nv.RemoveAll(id => _ownedByUs.Contains(id) && !EnemiesIgnore.Contains(id));
            _ownedByUs.Clear();
            foreach (var id in EnemiesIgnore)
                _ownedByUs.Add(id);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[VISION] " + ex.Message); }
    }

    /// <summary>
    /// NoAggro counts as "any" even when the set is empty.
    /// </summary>
    internal static bool AnyIgnored()
        => Game.IsHost() && (EnemiesIgnore.Count > 0 || Powers.NoAggro);

    internal static bool Ignored(PlayerAvatar p)
    {
        try
        {
            if (p == null) return false;
            // NoAggro covers only the local player, not everyone.
            if (Powers.NoAggro && Game.IsLocal(p)) return true;   // global
            // The Count check skips the SteamId lookup when nobody is ignored. An empty id is
            // never contained, so it returns false.
            return EnemiesIgnore.Count > 0 && EnemiesIgnore.Contains(Extras.SteamId(p));
        }
        catch { return false; }
    }

    private static float _lastIgnore;

    internal static void IgnoreTick()
    {
        try
        {
            if (!AnyIgnored() || !Game.InLevel()) return;
            // Throttled: the scan (list copy + CurrentState read on every
            // enemy) is too costly per rendered frame.
            if (Time.unscaledTime - _lastIgnore < 0.15f) return;
            _lastIgnore = Time.unscaledTime;
            EnemyForget.FollowUps();
            EnemyDirector dir = EnemyDirector.instance;
            if (dir == null || dir.enemiesSpawned == null) return;
            // Iterating a snapshot means changes to the spawned list during Forget cannot break
            // the loop.
            foreach (EnemyParent parent in dir.enemiesSpawned.ToList())
            {
                // If the field is missing, the enemy is treated as spawned.
                if (parent == null || !Game.Get<bool>(parent, "Spawned", true)) continue;
                // Every spawned enemy goes through Forget, before and regardless of the target
                // check.
                EnemyForget.Forget(parent);   // every enemy
                Enemy e = Game.Get<Enemy>(parent, "Enemy", null);
                if (e == null) continue;
                PlayerAvatar target = Game.Get<PlayerAvatar>(e, "TargetPlayerAvatar", null);
                // A null target is not ignored, so enemies with no target are left alone.
                if (!Ignored(target)) continue;
                EnemyState s = e.CurrentState;
                if (s == EnemyState.Chase || s == EnemyState.ChaseBegin
                    || s == EnemyState.ChaseSlow || s == EnemyState.Investigate
                    || s == EnemyState.Sneak)
                {
                    // Chase is disabled for 3 seconds before the state is set to ChaseEnd.
                    e.DisableChase(3.0f);
                    e.CurrentState = EnemyState.ChaseEnd;   // end the chase
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[IGNORE] " + ex.Message); }
    }

    internal static void SafetyTick()
    {
        try
        {
            if (!Game.IsHost()) return;
            if (NoTumble.Count == 0 && CartSafe.Count == 0) return;
            if (Time.unscaledTime - _lastSafe < 0.2f) return;
            _lastSafe = Time.unscaledTime;

            PhysGrabCart[] carts = null;   // only look up when someone needs it
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || Game.IsDead(p)) continue;
                string id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id)) continue;
                bool noTumble = NoTumble.Contains(id);
                bool cartSafe = CartSafe.Contains(id);
                if (!noTumble && !cartSafe)
                {
                    // protection dropped: don't let the old baseline
                    // haunt a later re-enable
                    _lastHp.Remove(id);
                    continue;
                }

                bool onCart = false;
                if (cartSafe)
                {
                    if (carts == null) carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
                    Vector3 pos = p.transform.position;
                    foreach (PhysGrabCart c in carts)
                        if (c != null && (c.transform.position - pos).sqrMagnitude < 3f * 3f)
                        { onCart = true; break; }
                }

                // heal-back: near a cart, any health lost since the last
                // pass is refunded up to the last value seen
                int health = p.playerHealth != null ? Game.Get<int>(p.playerHealth, "health", 0) : 0;
                // A refund needs a baseline from an earlier pass, so the first pass only records
                // health. Zero health is never healed. Example: baseline 100 and now 70 heals 30.
                if (onCart && p.playerHealth != null && _lastHp.TryGetValue(id, out int seen)
                    && health > 0 && health < seen)
                    { p.playerHealth.HealOther(seen - health, false); health = seen; }
                // The baseline is updated even away from carts, so damage taken elsewhere is not
                // refunded on reaching a cart.
                _lastHp[id] = health;

                // The host's own avatar is never stood up. Other players need NoTumble or must be
                // near a cart.
                if (Game.IsLocal(p) || !(noTumble || onCart)) continue;
                PlayerTumble t = Game.Get<PlayerTumble>(p, "tumble", null);
                // Players being back-carried are skipped.
                if (t != null && Game.Get<bool>(t, "isTumbling", false)
                    && !BackCarry.IsCarriedPlayer(t))
                    // never-tumble: force up. Cart-safe: not while the
                    // tumble was triggered by the player's own input
                    if (noTumble || !Game.Get<bool>(t, "isPlayerInputTriggered", false))
                        // cart-safe leaves players in a vehicle alone
                        if (noTumble || !Game.InVehicle(p))
                        {
                            t.TumbleSet(false, false, false);
                            Game.NoteAct(p, "stood up by 'Cart can't hit' (near a cart)");
                        }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[SAFE] " + ex.Message); }
    }
}
