/*
 * Each Tick, as host in a level, checks every FloaterAttackLogic in the scene. For each attack not
 * inactive, it logs a one-line summary whenever that summary differs from the last one logged for
 * the instance. It switches the attack to its end state when the controller, enemy parent or
 * health shows no living Mentalist. Summaries are kept by Unity instance ID and dropped once the
 * attack is inactive.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    // As host in a level: a Mentalist attack that has no active, spawned and living Mentalist
    // behind it is ended. Each attack's state is logged whenever it changes.
    internal static class MentalistGuard
    {
        /// <summary>
        /// Last summary logged per attack instance ID, so an unchanged attack is not logged again.
        /// </summary>
        private static readonly Dictionary<int, string> _last = new Dictionary<int, string>();

        internal static void Tick()
        {
            if (!Game.IsHost() || !Game.InLevel()) return;
            try
            {
                FloaterAttackLogic[] logics = UnityEngine.Object.FindObjectsByType<FloaterAttackLogic>(FindObjectsSortMode.None);
                // A null result from the search is treated as an empty array.
                for (int li = 0; li < (logics == null ? 0 : logics.Length); li++)
                {
                    FloaterAttackLogic fal = logics[li];
                    if (fal == null) continue;
                    FloaterAttackLogic.FloaterAttackState s = fal.state;
                    int id = fal.GetInstanceID();
                    if (s == FloaterAttackLogic.FloaterAttackState.inactive)
                    {
                        _last.Remove(id);
                        continue;
                    }
                    EnemyFloater fl = fal.controller;
                    Enemy en = fl == null ? null : fl.enemy;
                    EnemyParent ep = en == null ? null : en.EnemyParent;
                    // the Mentalist counts while its parent is active and spawned and it is not dead
                    // (EnemyHealth.dead, or healthCurrent <= 0).
                    EnemyHealth eh = en == null ? null : en.GetComponentInChildren<EnemyHealth>(true);
                    // holderReal needs the enemy parent to be active in the hierarchy and its
                    // Spawned value to read true.
                    bool holderReal = ep != null && ep.gameObject.activeInHierarchy &&
                        Game.Get<bool>(ep, "Spawned", true);
                    bool holderDead = eh != null && (Game.Get<bool>(eh, "dead") || Game.Get<int>(eh, "healthCurrent", 1) <= 0);
                    // Any missing link, whether no controller, a disabled controller, an inactive
                    // or unspawned parent, or a dead holder, makes alive false; a missing
                    // EnemyHealth alone does not count as dead.
                    bool alive = fl != null && fl.isActiveAndEnabled && holderReal && !holderDead;
                    int holding = 0;
                    try
                    {
                        // If the captured list can't be read, holding stays 0; it only feeds the
                        // logged counts.
                        System.Collections.IList list = Game.Get<System.Collections.IList>(fal, "capturedPlayerAvatars", null);
                        holding = list == null ? 0 : list.Count;
                    }
                    catch { }
                    // the attack state, the Mentalist's own state and the spawned/dead signals,
                    // logged when they change
                    string state = "attack " + s.ToString() +
                        ", mentalist " + (fl == null ? "missing" : fl.currentState.ToString()) +
                        ", spawned " + holderReal + ", dead " + holderDead +
                        ", hp " + (eh == null ? "?" : Game.Get<int>(eh, "healthCurrent", -1).ToString()) +
                        ", players lifted " + holding;
                    string seen;
                    if (!_last.TryGetValue(id, out seen) || seen != state)
                    {
                        _last[id] = state;
                        Plugin.Log.LogInfo("[MENTALIST] " + state);
                    }
                    if (!alive)
                    {
                        // This runs on every pass while the attack stays past inactive with no
                        // living Mentalist behind it.
                        fal.StateSet(FloaterAttackLogic.FloaterAttackState.end);
                        Plugin.Log.LogInfo("[MENTALIST] its attack kept going without a living Mentalist behind it: ended (" + holding + " player(s) let go)");
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MENTALIST] " + e.Message); }
        }
    }
}
