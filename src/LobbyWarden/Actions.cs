/*
 * Host-side actions on players and monsters, built on the `Game` reflection helpers and reporting
 * success as a bool or a count. `GodSet` and `KillLoop` hold steam ids that the periodic `GodTick`
 * and `KillLoopTick` act on each time they run; `Toggle` and `InSet` keep those sets. A dead
 * player in both sets is left dead by `GodTick`, so the two ticks do not undo each other. Monster
 * kills first try real damage through the enemy's health and fall back to despawning, handing each
 * handled monster to `Spawner.Retire` with a delay.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden;

/// <summary>
/// Player and monster actions for the host.
/// </summary>
internal static class Actions
{
    /// <summary>Steam ids of players kept alive by GodTick: hurt players are
    /// healed back to full, dead ones are revived.</summary>
    internal static readonly HashSet<string> GodSet = new HashSet<string>();
    /// <summary>Steam ids of players that KillLoopTick keeps killing.</summary>
    internal static readonly HashSet<string> KillLoop = new HashSet<string>();
    /// <summary>
    /// Flag for the local player's own god mode, pushed into its health component by `ApplyGod`;
    /// `GodTick` skips the local player.
    /// </summary>
    internal static bool GodMe;

    /* --------------------------------------------------------------- heal -- */

    internal static bool Heal(PlayerAvatar p)
    {
        try
        {
            // Without a health component nothing can be healed, so the call reports failure.
            if (p.playerHealth == null) return false;
            // Heals by the whole max health, read from the component with 100 as the fallback,
            // rather than by the missing amount.
            p.playerHealth.HealOther(Game.Get<int>(p.playerHealth, "maxHealth", 100), true);
            return true;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Heal: " + e.Message); return false; }
    }

    /* ------------------------------------------------------------- revive -- */

    internal static bool Revive(PlayerAvatar p)
    {
        try
        {
            // Living players are refused, so calling this on someone alive returns false and
            // changes nothing.
            if (!Game.IsDead(p)) return false;
            p.Revive(false);
            // Revive() doesn't restore HP, so heal the player a little later.
            try { if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(RuleRunner.ReviveHealLater(p, Cfg.AutoReviveHp.Value)); } catch { }
            return true;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Revive: " + e.Message); return false; }
    }

    /* --------------------------------------------------------------- kill -- */

    internal static bool Kill(PlayerAvatar p)
    {
        // The kill is noted with the guard before death is dealt, so the guard knows of it by the
        // time the death happens.
        try { LobbyGuard.NoteKill(p); p.PlayerDeath(-1); return true; }
        catch (System.Exception e) { Plugin.Log.LogWarning("Kill: " + e.Message); return false; }
    }

    /* ---------------------------------------------------------- teleport -- */

    /// <summary>Teleports to one of the truck slots; the slot index wraps
    /// around the number of slots.</summary>
    internal static bool ToTruck(PlayerAvatar p, int slot = 0)
    {
        List<Game.Spot> slots = Game.TruckSlots();
        if (slots.Count == 0) return false;
        // A negative slot is made positive before wrapping, e.g. slot -5 with 3 slots gives 5 % 3
        // = 2.
        Game.Spot s = slots[Mathf.Abs(slot) % slots.Count];
        return Game.TeleportPlayer(p, s.Pos, s.Rot, "to truck", true);
    }

    /// <summary>Exit-point teleport. Lands outside the extraction point.</summary>
    internal static bool ToExtraction(PlayerAvatar p, ExtractionPoint ep = null, float ring = 0f)
    {
        Vector3 pos; Quaternion rot;
        // The ring angle in degrees becomes a count of 22.5-degree steps, e.g. 45 gives 2 and 30
        // rounds 1.33 down to 1.
        if (!Game.ExtractionOutside(ep, Mathf.RoundToInt(ring / 22.5f), out pos, out rot)) return false;
        return Game.TeleportPlayer(p, pos, rot, "to extraction", true);
    }

    /* ------------------------------------------------- god / kill toggles -- */

    internal static void ApplyGod()
    {
        try
        {
            PlayerAvatar me = Game.Me();
            if (me == null || me.playerHealth == null) return;
            if (!Game.IsHost()) { Game.Set(me.playerHealth, "godMode", GodMe); return; }
            Game.Set(me.playerHealth, "godMode", GodMe);
        }
        catch { }
    }

    /// <summary>Host only: revives dead god players (unless they are in the
    /// kill loop) and heals the living ones back to full health.</summary>
    internal static void GodTick()
    {
        try
        {
            if (!Game.IsHost() || GodSet.Count == 0) return;
            foreach (PlayerAvatar p in Game.Players())
            {
                // The local player is skipped here; its protection comes from `GodMe` instead.
                if (p == null || Game.IsLocal(p) || p.playerHealth == null) continue;
                string id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id) || !GodSet.Contains(id)) continue;
                // Kill-loop membership wins over god mode: a dead player in both sets is not
                // revived here.
                if (Game.IsDead(p)) { if (!InSet(KillLoop, p)) Revive(p); continue; }
                int hp = Game.Get<int>(p.playerHealth, "health", 100);
                int max = Game.Get<int>(p.playerHealth, "maxHealth", 100);
                // Heals only the gap, e.g. 60 of 100 health heals 40; a full player is left alone.
                if (hp < max) p.playerHealth.HealOther(max - hp, false);
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("GodTick: " + e.Message); }
    }

    /// <summary>Revives dead kill-loop players and kills the living ones.</summary>
    internal static void KillLoopTick()
    {
        try
        {
            // Unlike `GodTick` this has no host check and does not skip the local player.
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null) continue;
                string id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id) || !KillLoop.Contains(id)) continue;
                // Uses the game's revive directly, so no delayed heal is scheduled; a player
                // therefore alternates, revived on one tick and killed on the next.
                if (Game.IsDead(p)) { p.Revive(false); continue; }
                // Note the kill so the guard doesn't take it for an illegal death.
                LobbyGuard.NoteKill(p);
                p.PlayerDeath(-1);
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("KillLoop: " + e.Message); }
    }

    /// <summary>
    /// A player without a steam id is never counted as a member.
    /// </summary>
    internal static bool InSet(HashSet<string> set, PlayerAvatar p)
    {
        string id = Extras.SteamId(p);
        return !string.IsNullOrEmpty(id) && set.Contains(id);
    }

    internal static void Toggle(HashSet<string> set, PlayerAvatar p)
    {
        string id = Extras.SteamId(p);
        if (string.IsNullOrEmpty(id)) return;
        // `Remove` returns false when the id was absent, so one call either adds or removes;
        // calling it twice restores the set.
        if (!set.Remove(id)) set.Add(id);
    }

    /* ------------------------------------------------- dead-body assets -- */

    internal static int BringDeadHeads(Vector3 around)
    {
        // `n` counts the heads moved and also picks each head's place on the ring.
        int n = 0;
        try
        {
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || !Game.IsDead(p)) continue;
                PlayerDeathHead head = Game.Get<PlayerDeathHead>(p, "playerDeathHead", null);
                PhysGrabObject obj = head == null ? null : Game.Get<PhysGrabObject>(head, "physGrabObject", null);
                if (obj == null) continue;
                // Each head goes 1.5 units out at n times 72 degrees around the point and 0.6 up,
                // so five heads close the circle and a sixth lands on the first one's spot.
                obj.Teleport(around + Quaternion.Euler(0f, 72f * n, 0f) * Vector3.forward * 1.5f + Vector3.up * 0.6f,
                             Quaternion.identity);
                n++;
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("BringDeadHeads: " + e.Message); }
        return n;
    }

    /* ---------------------------------------------------------- monsters -- */

    /// <summary>The director's spawned monsters, without null entries.</summary>
    internal static List<EnemyParent> Monsters()
    {
        // Any failure, such as a missing director, yields an empty list instead of an exception.
        try { return EnemyDirector.instance.enemiesSpawned.Where(e => e != null).ToList(); }
        catch { return new List<EnemyParent>(); }
    }

    internal static Vector3 MonsterPos(EnemyParent ep)
    {
        try
        {
            // The enemy's center transform is preferred; any failure or missing part falls back to
            // the parent's own position.
            Enemy e = Game.Get<Enemy>(ep, "Enemy", null);
            if (e != null && e.CenterTransform != null) return e.CenterTransform.position;
        }
        catch { }
        return ep.transform.position;
    }

    /// <summary>
    /// Any exception during the check counts as inactive.
    /// </summary>
    internal static bool MonsterActive(EnemyParent ep)
    {
        // Active means active in the hierarchy and still spawned.
        try { return ep != null && ep.gameObject.activeInHierarchy && Game.Get<bool>(ep, "Spawned", true); }
        catch { return false; }
    }

    internal static List<EnemyParent> ActiveMonsters()
    {
        return Monsters().Where(MonsterActive).ToList();
    }

    /// <summary>Zero the monster's damage resistance, Hurt it past its health
    /// so the game's own death runs, then retire it. Without health it is
    /// despawned instead.</summary>
    internal static bool KillMonster(EnemyParent ep)
    {
        try
        {
            if (ep == null) return false;
            // Health is looked up through the enemy's field first, then among its children
            // including inactive ones.
            Enemy brain = Game.Get<Enemy>(ep, "Enemy", null);
            EnemyHealth h = brain != null ? Game.Get<EnemyHealth>(brain, "Health", null) : null;
            if (h == null && brain != null) h = brain.GetComponentInChildren<EnemyHealth>(true);
            if (h != null)
            {
                // The resistance is saved, zeroed for the hit and put back, so only this one hit
                // ignores it.
                float dr = Game.Get<float>(h, "damageResistance", 0f);
                int hp = Game.Get<int>(h, "healthCurrent", 100);
                Game.Set(h, "damageResistance", 0f);
                // Damage is at least 99999 or twice the current health, e.g. 60000 health takes
                // 120000.
                h.Hurt(Mathf.Max(99999, hp * 2), Vector3.up);
                Game.Set(h, "damageResistance", dr);
                // Any of three signs counts as dead; if none shows, control falls through to the
                // despawn path below.
                if (Game.Get<bool>(h, "dead", false) || Game.Get<bool>(h, "deadImpulse", false) || Game.Get<int>(h, "healthCurrent", 1) <= 0)
                {
                    Spawner.Retire(ep, 3f);
                    return true;
                }
            }
            ep.Despawn();                  // no health to kill: despawn
            Spawner.Retire(ep, 1f);
            Plugin.Log.LogInfo("[MONSTER] '" + ep.name + "' has no health to kill - despawned it instead");
            return true;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("KillMonster: " + e.Message); return false; }
    }

    internal static int KillMonsters()
    {
        int n = 0;
        // Only active monsters are tried; the count includes monsters that were despawned instead
        // of killed.
        foreach (EnemyParent ep in ActiveMonsters())
            if (KillMonster(ep)) n++;
        return n;
    }

    internal static bool BringMonster(EnemyParent ep, Vector3 pos)
    {
        try
        {
            Enemy e = Game.Get<Enemy>(ep, "Enemy", null);
            if (e == null) return false;
            // Returns false only when the parent has no enemy; the game's teleport call is trusted
            // to move it.
            e.EnemyTeleported(pos);
            return true;
        }
        catch (System.Exception e2) { Plugin.Log.LogWarning("BringMonster: " + e2.Message); return false; }
    }

    /* -------------------------------------------------- monster controls -- */

    /// <summary>Despawn through the game's own Despawn(), retire the monster
    /// and set its state to unspawn.</summary>
    internal static bool DespawnMonster(EnemyParent ep)
    {
        try
        {
            if (ep == null) return false;
            // Despawn comes first, then retirement, then the state change on the enemy, which is
            // skipped if the parent has none.
            ep.Despawn();
            Spawner.Retire(ep, 1f);
            Enemy e = Game.Get<Enemy>(ep, "Enemy", null);
            if (e != null) e.CurrentState = EnemyState.Unspawn;
            Plugin.Log.LogInfo("[MONSTER] despawned '" + ep.name + "'");
            return true;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("DespawnMonster: " + e.Message); return false; }
    }

    /// <summary>Destroy for real: pull it out of the director's list first,
    /// then destroy its object.</summary>
    internal static bool RemoveMonster(EnemyParent ep)
    {
        try
        {
            GameObject go = ep.gameObject;
            // A failed removal from the director's list is ignored so the object is still
            // destroyed.
            try { EnemyDirector.instance.enemiesSpawned.Remove(ep); } catch { }
            Spawner.Destroy(go);
            return true;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("RemoveMonster: " + e.Message); return false; }
    }

    internal static int BringMonstersToMe()
    {
        PlayerAvatar me = Game.Me();
        if (me == null || !Game.IsHost()) return 0;
        // The target is 2.5 units in front of the host.
        Vector3 to = me.transform.position + me.transform.forward * 2.5f;
        int n = 0;
        foreach (EnemyParent ep in Monsters())
            if (BringMonster(ep, to + UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up * 0.5f)) n++;
        Plugin.Log.LogInfo("[MONSTER] brought " + n + " monster(s) to the host");
        return n;
    }

    /// <summary>Crown a player (host only) and remember the holder.</summary>
    internal static bool GiveCrown(PlayerAvatar p)
    {
        try
        {
            // `LastError` carries the reason for each refusal so callers can show it.
            if (!Game.IsHost()) { Game.LastError = "only the host can do this"; return false; }
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id)) { Game.LastError = "no steam id yet"; return false; }
            if (PunManager.instance == null) { Game.LastError = "no PunManager"; return false; }
            // The crown is synced first, then applied locally, then the holder's id is stored in
            // the config if that entry exists.
            PunManager.instance.CrownPlayerSync(id);
            // Update the crown right away.
            if (StatsManager.instance != null) StatsManager.instance.UpdateCrown(id);
            if (Cfg.CrownHolder != null) Cfg.CrownHolder.Value = id;
            Plugin.Log.LogInfo("[CROWN] " + Game.NameOf(p) + " got the crown (kept on him until it is given to somebody else)");
            return true;
        }
        catch (System.Exception e) { Game.LastError = e.Message; Plugin.Log.LogWarning("[CROWN] " + e.Message); return false; }
    }
}
