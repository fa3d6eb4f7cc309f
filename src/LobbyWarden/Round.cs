using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden;

/// <summary>The running round: extraction points, finishing and stopping a run, map swap, lobby size, cart storage and monster timers.</summary>
internal static class Round
{
    // ---------------------------------------------------------------- finish the run

    private static int _runId;          // bumping this cancels a round that is still running
    private static int _finishSurplusBefore = -1; // money in the extraction before Finish added its bit, so Stop can take it off again
    private static int _finishGoalBefore = -1;    // the haul goal before Finish lowered it to 0
    private static ExtractionPoint _finishPoint;
    internal static bool FinishRunning;  // true while Finish is working on an extraction point
    internal static bool NextOnly = false;                     // force the picked map for the next load only
    internal static string NextMap = "";                       // label of the forced next level ("" = random)
    internal static int Banked;
    private static float _lastStorageTick;

    /// <summary>Every extraction point in the level, with nothing to cast by hand.</summary>
    internal static List<Ex> Extractions()
    {
        var list = new List<Ex>();
        try
        {
            var active = Game.ActiveExtraction();
            int n = 1;
            // Numbers start at 1 in the game's order of points; after an exception the list holds
            // the points read until then.
            foreach (var p in Game.ExtractionPoints())
                list.Add(new Ex { Point = p, Number = n++, State = Game.StateOfExtraction(p),
                    Locked = p.isLocked, Current = p == active, Goal = p.haulGoal });
        }
        catch (Exception e) { Plugin.Log.LogWarning("[EXT] list: " + e.Message); }
        return list;
    }

    internal class Ex
    {
        public ExtractionPoint Point;
        public int Number;
        public ExtractionPoint.State State;
        public bool Locked;
        public bool Current;
        public int Goal;
    }

    /// <summary>What the list shows for an extraction point.</summary>
    internal static string StateText(Ex e)
    {
        // Being the current point wins over the stored state, except once the point is completed.
        if (e.Current && e.State != ExtractionPoint.State.Completed) return "active";
        return e.State switch
        {
            ExtractionPoint.State.Idle => e.Locked ? "locked" : "ready",
            ExtractionPoint.State.Completed => "done",
            ExtractionPoint.State.Inactive => "-",
            _ => e.State.ToString().ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Opens an extraction point, like interacting with its object. With no point given it opens the
    /// first one that is free right now.
    /// </summary>
    internal static bool Open(ExtractionPoint ep, out string why)
    {
        why = "";
        try
        {
            if (!Game.IsHost()) { why = "only the host can do this"; return false; }
            if (!Game.InLevel()) { why = "only inside a level"; return false; }
            if (ep == null)
                ep = Game.ExtractionPoints().FirstOrDefault(p => !p.isLocked && Game.StateOfExtraction(p) == ExtractionPoint.State.Idle);
            if (ep == null) { why = "no free extraction point (one may already be open, or all are done)"; return false; }
            if (ep.isLocked) { why = "it is locked while another point is open"; return false; }
            var state = Game.StateOfExtraction(ep);
            if (state != ExtractionPoint.State.Idle) { why = "it is not idle (" + state + ")"; return false; }
            ep.OnClick();
            Plugin.Log.LogInfo("[EXT] opened extraction point");
            return true;
        }
        catch (Exception e)
        {
            why = e.Message;
            Plugin.Log.LogWarning("[EXT] open: " + e.Message);
            return false;
        }
    }

    /// <summary>Sets the haul goal of an extraction point to an exact amount through the game's HaulGoalSet.</summary>
    internal static bool SetGoal(ExtractionPoint ep, int value)
    {
        try
        {
            // The method is looked up by name on each call; when it is missing nothing is changed
            // and false comes back.
            var m = AccessTools.Method(typeof(ExtractionPoint), "HaulGoalSet");
            if (m == null) { Plugin.Log.LogWarning("[EXT] HaulGoalSet not found in this game version"); return false; }
            m.Invoke(ep, new object[] { value });
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[EXT] set goal: " + e.Message); return false; }
    }

    /// <summary>Whether Stop has something to stop on this extraction point (the active one when none is given).</summary>
    internal static bool CanStop(ExtractionPoint ep)
    {
        try
        {
            if (!Game.IsHost() || !Game.InLevel()) return false;
            if (ep == null) ep = Game.ActiveExtraction();
            if (ep == null) return false;
            var state = Game.StateOfExtraction(ep);
            // A point in Haul only counts as stoppable while this mod's Finish is running on that
            // same point.
            if (FinishRunning && _finishPoint == ep && state == ExtractionPoint.State.Haul) return true;
            return state == ExtractionPoint.State.Success || state == ExtractionPoint.State.Warning || state == ExtractionPoint.State.Surplus;
        }
        catch { return false; }
    }

    /// <summary>Stops a running Finish before the haul is sent, or cancels an extraction that is already under way.</summary>
    internal static string Stop(ExtractionPoint ep)
    {
        try
        {
            if (!Game.IsHost()) return "Only the host can do this.";
            if (ep == null) ep = Game.ActiveExtraction();
            if (ep == null) return "There is no extraction point to stop.";
            var state = Game.StateOfExtraction(ep);
            // A point in Haul is treated as a Finish to undo; the goal and surplus come back only
            // when it is the point Finish recorded.
            if (state == ExtractionPoint.State.Haul)
            {
                FinishCancelled(ep);
                Plugin.Log.LogInfo("[EXT] stop: Finish ended before the haul was sent");
                return "Stopped. The extraction is open again.";
            }
            if (state == ExtractionPoint.State.Success || state == ExtractionPoint.State.Warning || state == ExtractionPoint.State.Surplus)
            {
                ep.StateSet(ExtractionPoint.State.Cancel);
                Plugin.Log.LogInfo("[EXT] stop: cancel sent to the extraction point");
                return "Stopped. Nothing leaves the extraction.";
            }
            return "Nothing to stop (it is not running).";
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[EXT] stop: " + e.Message);
            return "Could not stop it (details in the log).";
        }
    }

    /// <summary>
    /// Fills the extraction up to its goal: goal minus the haul already on the point is what must go in; the
    /// surplus it already holds counts towards that, and only the shortfall above that is added.
    /// Returns how many dollars were added, -1 if there was nothing to add.
    /// </summary>
    internal static int FillToGoal(ExtractionPoint ep)
    {
        try
        {
            // -1 also covers a goal the game has not fetched yet; Complete relies on that to fall
            // back to lowering the goal.
            if (ep == null || !Game.IsHost() || !ep.haulGoalFetched) return -1;
            int goal = ep.haulGoal;
            int haul = RoundDirector.instance != null ? RoundDirector.instance.currentHaul : 0;
            int have = Surplus();
            // Example: goal 10000, haul 6000 and 1500 already in gives need 4000; the surplus is
            // set to 4000 and 2500 is reported as added. With 4000 or more already in, nothing is
            // set and 0 comes back.
            int need = Mathf.Max(0, goal - haul);
            // SetSurplus replaces the total rather than adding to it, which is why need, not need
            // minus have, is passed.
            if (need > have && !SetSurplus(need, ep)) return -1;
            int added = Mathf.Max(0, need - have);
            Plugin.Log.LogInfo($"[EXT] filled up to the goal: goal ${goal}, loot on it ${haul}, money already in ${have} -> " + (added > 0 ? $"${added} added" : "nothing needed"));
            return added;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[EXT] fill to goal: " + e.Message); return -1; }
    }

    /// <summary>The money already put into the extraction (the "surplus" that goes towards the goal).</summary>
    internal static int Surplus()
        => Game.Get<int>(RoundDirector.instance, "extractionPointSurplus", 0);

    /// <summary>Sets the extraction point's surplus (the money counted towards its haul goal).</summary>
    internal static bool SetSurplus(int dollars, ExtractionPoint at = null)
    {
        try
        {
            // The point is chosen in the same order as in Fill: the one given, then the active
            // one, then the first in the level.
            var ep = at ?? Game.ActiveExtraction() ?? Game.ExtractionPoints().FirstOrDefault();
            if (ep == null) return false;
            // Negative amounts are raised to 0.
            dollars = Mathf.Max(0, dollars);
            if (SemiFunc.IsMultiplayer())
            {
                var pv = ep.GetComponent<PhotonView>();
                if (pv == null) return false;
                // RpcTarget.All runs it on the host as well, so there is no separate local call in
                // multiplayer.
                pv.RPC("ExtractionPointSurplusRPC", RpcTarget.All, dollars);
            }
            else
                ep.ExtractionPointSurplusRPC(dollars, default(PhotonMessageInfo));
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[EXT] surplus: " + e.Message); return false; }
    }

    /// <summary>
    /// Undoes what Finish changed on this point: the goal goes back to what it was before it was lowered,
    /// the surplus back to what Finish found, and a Finish that is still running is cancelled.
    /// </summary>
    internal static void FinishCancelled(ExtractionPoint ep)
    {
        try
        {
            if (!Game.IsHost()) return;
            // The run id is bumped before anything is put back, so a running Finish exits at its
            // next check and cannot lower or fill the point again afterwards.
            _runId++;
            FinishRunning = false;
            if (_finishPoint != null && _finishPoint == ep)
            {
                // Values of -1 mean Finish never recorded them, so only what was actually saved is
                // restored, and only on the point Finish worked on.
                if (_finishGoalBefore >= 0) { SetGoal(ep, _finishGoalBefore); Plugin.Log.LogInfo($"[EXT] cancel: goal put back to ${_finishGoalBefore}"); }
                if (_finishSurplusBefore >= 0) { SetSurplus(_finishSurplusBefore, ep); Plugin.Log.LogInfo($"[EXT] cancel: money added by Finish taken off again (extraction cash back to ${_finishSurplusBefore})"); }
            }
            _finishPoint = null;
            // Both saved values go back to -1, so a second Stop cannot restore stale numbers.
            _finishSurplusBefore = _finishGoalBefore = -1;
            LobbyWarden.ExtractionCommander.Button.BypassUntil = 0f;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[EXT] cancel cleanup: " + e.Message); }
    }

    /// <summary>
    /// Opens the extraction point if needed, fills it up to its goal and presses the extraction button(s),
    /// so the extraction finishes by itself. If the goal could not be read, the goal is lowered to 0 instead.
    /// </summary>
    internal static IEnumerator Complete(ExtractionPoint target, Action<string> say)
    {
        if (!Game.IsHost()) { say("Only the host can do this."); yield break; }
        // The run id is captured here and checked after every wait; Stop goes through
        // FinishCancelled, which bumps _runId, so a cancelled Finish drops out at its next check
        // and never touches the point again.
        int run = ++_runId;
        // The bypass lasts 30 s from now, and every early exit below sets it back to 0, so a
        // failed Finish leaves no bypass behind.
        LobbyWarden.ExtractionCommander.Button.BypassUntil = Time.unscaledTime + 30f;
        if (!Game.InLevel()) { LobbyWarden.ExtractionCommander.Button.BypassUntil = 0f; say("Only works inside a level."); yield break; }
        var ep = target ?? Game.ActiveExtraction();
        if (ep != null && Game.StateOfExtraction(ep) == ExtractionPoint.State.Completed) { LobbyWarden.ExtractionCommander.Button.BypassUntil = 0f; say("That extraction point is already done."); yield break; }
        if (ep == null || Game.StateOfExtraction(ep) == ExtractionPoint.State.Idle)
        {
            if (!Open(ep, out var why)) { LobbyWarden.ExtractionCommander.Button.BypassUntil = 0f; say("Could not open it: " + why); yield break; }
            // With no point given, Open picked the first free one, so the active point is only
            // read after one frame has passed.
            if (ep == null) yield return null;   // open a free point: give the active one time to come up
            float waited = 0f;
            // Polls every 0.1 s for up to about 5 s (roughly 50 passes) until the point reports
            // Haul. When the point is there but never reaches Haul, the code carries on without
            // the block below, so Stop has nothing recorded to undo.
            while (waited < 5f)
            {
                ep = target ?? Game.ActiveExtraction();
                if (ep != null && Game.StateOfExtraction(ep) == ExtractionPoint.State.Haul) break;
                waited += 0.1f;
                yield return new WaitForSeconds(0.1f);
            }
            if (ep == null) { LobbyWarden.ExtractionCommander.Button.BypassUntil = 0f; say("The extraction point did not open in time."); yield break; }
        }

        // Remembered so Stop can take the money off again
        if (Game.StateOfExtraction(ep) == ExtractionPoint.State.Haul)
        {
            _finishPoint = ep;
            _finishSurplusBefore = Surplus();
            // -1 tells FinishCancelled to leave the goal alone unless the loop below actually
            // lowers it.
            _finishGoalBefore = -1;      // the goal has not been lowered yet
            FinishRunning = true;
        }

        // Let the extraction screen come up first
        yield return new WaitForSeconds(1.2f);
        bool pressed = false, left = false;
        int filled = -1;               // -1: not filled - otherwise the dollars added
        bool lowered = false;
        // 12 passes at 0.35 s each is about 4.2 s, after the 1.2 s wait above.
        for (int i = 0; i < 12; i++)   // about 4 s
        {
            if (run != _runId) yield break;
            if (ep == null) break;
            var st = Game.StateOfExtraction(ep);
            // Any state other than Haul or Idle means the extraction has moved on, so filling and
            // pressing stop here.
            if (st != ExtractionPoint.State.Haul && st != ExtractionPoint.State.Idle) { left = true; break; }   // the extraction is on its way
            // FillToGoal returns -1 while the goal is not fetched yet, so it is retried on each
            // pass until it works once.
            if (filled < 0) filled = FillToGoal(ep);
            // From the fifth pass on (about 1.4 s into the loop), an unreadable goal is lowered to
            // 0 instead. The old goal is saved only the first time, so repeating SetGoal(ep, 0)
            // never overwrites it with 0.
            if (filled < 0 && i >= 4)
            {
                if (!lowered) _finishGoalBefore = ep.haulGoal;
                SetGoal(ep, 0);
                lowered = true;
            }
            // The first pass only fills; pressing starts on the second pass so the fill has had
            // one wait to arrive first.
            if (i >= 1 && st == ExtractionPoint.State.Haul) pressed |= PressExtractionButtons(ep);   // from the second pass on
            yield return new WaitForSeconds(0.35f);
        }
        // A Stop may have come during the last wait, so the run id is checked once more before
        // reporting.
        if (run != _runId) yield break;
        FinishRunning = false;
        // When nothing was pressed and the point did not move on, the bypass is left to run out by
        // itself.
        if (left || pressed) LobbyWarden.ExtractionCommander.Button.BypassUntil = 0f;
        say(left | pressed ? "Extraction finished - the button was pressed for you." : "Extraction goal set to $0 - it finishes by itself in a few seconds.");
        Plugin.Log.LogInfo("[EXT] finish: " + (filled >= 0 ? "filled up to the goal" : lowered ? "goal lowered to 0 (the game did not tell its goal)" : "nothing to fill (it was already on its way)") + ", button " + (pressed ? "pressed" : "not pressed") + ", extraction " + (left ? "is running" : "still waiting (state " + (ep == null ? "-" : Game.StateOfExtraction(ep).ToString()) + ")"));
    }

    /// <summary>
    /// Presses the confirm of the mod's own Extraction Commander box on this extraction point, and the button of
    /// the Add Extraction Button mod if that one is installed and its quota is reached.
    /// </summary>
    private static bool PressExtractionButtons(ExtractionPoint ep)
    {
        bool clicked = false;
        // Each button has its own try, so an exception from one does not stop the other from being
        // pressed.
        try
        {
            var commander = ep.GetComponent<LobbyWarden.ExtractionCommander.Button>();
            if (commander != null && commander.ForceConfirm())
            {
                clicked = true;
                Plugin.Log.LogInfo("[EXT] finish: pressed the Extraction Commander box");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[EXT] finish, commander box: " + e.Message); }
        try
        {
            // The other extraction-button mod, if it is installed
            foreach (var b in ep.GetComponents<MonoBehaviour>())
            {
                // Matched by full type name only, so this mod does not reference the other one
                // directly.
                if (b == null || b.GetType().FullName != "AddExtractionButton.ExtractionClownController") continue;
                var t = b.GetType();
                var isQuotaReached = AccessTools.Method(t, "IsQuotaReached");
                var proxyConsumed = AccessTools.Field(t, "_proxyConsumed");
                var pendingSuccess = AccessTools.Field(t, "_pendingSuccess");
                // All three members must exist before any field is written, so a partial match
                // changes nothing.
                if (isQuotaReached == null || proxyConsumed == null || pendingSuccess == null)
                {
                    // A version of that mod this one is not built against - do not guess at it
                    Plugin.Log.LogInfo("[EXT] finish: the other extraction-button mod is a version Lobby Warden does not know; press its button by hand");
                    continue;
                }
                if ((bool)isQuotaReached.Invoke(b, null))
                {
                    proxyConsumed.SetValue(b, true);
                    pendingSuccess.SetValue(b, true);
                    clicked = true;
                    Plugin.Log.LogInfo("[EXT] finish: pressed the button of the Add Extraction Button mod");
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[EXT] finish, other button mod: " + e.Message); }
        return clicked;
    }

    /// <summary>Fills that extraction: <paramref name="dollars"/> of cash plus cosmetic crates of the given rarities.</summary>
    internal static string Fill(int dollars, IEnumerable<SemiFunc.Rarity> crates)
    {
        if (!Game.IsHost()) return "Only the host can do this.";
        if (!Game.InLevel()) return "Only works inside a level.";
        var ep = Game.ActiveExtraction() ?? Game.ExtractionPoints().FirstOrDefault();
        if (ep == null) return "There is no extraction point.";

        // The cash replaces the extraction's surplus rather than adding to it, and no crates spawn
        // when it fails.
        if (!SetSurplus(dollars)) return "Could not add the cash (see the log).";

        int made = 0;
        int maxCrates = Cfg.FillMaxObjects.Value;
        int each = Cfg.FillCratesPerType.Value;
        Vector3 center = ep.extractionArea != null ? ep.extractionArea.transform.position : ep.transform.position;
        float gap = 0.9f + Cfg.FillGap.Value;                              // grid cell
        // Layers fit the configured height at 0.8 per layer, at least one. Example: height 2.0
        // gives 2 layers, so crate 33 wraps back to the bottom layer on the same spot as crate 1.
        int layers = Mathf.Max(1, Mathf.FloorToInt(Cfg.FillHeight.Value / 0.8f));
        const float stepUp = 0.8f;                                         // height between layers
        foreach (var rarity in crates)
        {
            // made is shared across all rarities, so FillMaxObjects caps the total, not each
            // rarity.
            for (int n = 0; n < each && made < maxCrates; made++, n++)
            {
                // Cells sit at -1.5, -0.5, 0.5 and 1.5 grid steps around the centre. With FillGap
                // 0.1 one step is 1.0, so a layer spans 3 units on each side.
                int i = made % 16;                                          // 4x4 per layer
                int layer = (made / 16) % layers;
                Vector3 offset = new Vector3((i % 4 - 1.5f) * gap, stepUp * layer + 0.5f, (i / 4 - 1.5f) * gap);
                // The break leaves only the current rarity; the next rarity still tries to spawn.
                // A failed spawn is not counted in made.
                if (Spawner.SpawnCrate(rarity, center + offset) == null) break;   // spawning failed - stop
            }
        }
        Plugin.Log.LogInfo($"[EXT] filled with ${dollars} and {made} cosmetic box(es)");
        return $"Added ${dollars:N0}" + (made > 0 ? $" and {made} cosmetic box(es)" : " (cash only)") + " to the extraction.";
    }

    // ---------------------------------------------------------------- save the run itself
    internal static string SaveRun()
    {
        try
        {
            // The game's own save
            SemiFunc.SaveFileSave();
            Plugin.Log.LogInfo("[ROUND] run saved");
            return "Run saved.";
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[ROUND] save: " + e.Message);
            return "The save did not work (details in the log).";
        }
    }

    // ---------------------------------------------------------------- destroy every door
    internal static IEnumerator DestroyDoorsRoutine(Action<string> say)
    {
        if (!Game.IsHost()) { say("Only the host can do this."); yield break; }
        if (!Game.InLevel()) { say("Only works inside a level."); yield break; }
        var hinges = UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).Where(h => h != null).ToList();
        int total = hinges.Count, done = 0;
        if (total == 0) { say("No doors found here."); yield break; }
        foreach (var h in hinges)
        {
            try { h.DestroyHinge(); } catch { }
            done++;
            // Yields a frame every second door and after the last one, so progress shows during
            // large levels. done also counts hinges whose DestroyHinge threw.
            if (done % 2 == 0 || done == total) { say($"Destroying doors... {done} / {total}"); yield return null; }
        }
        Plugin.Log.LogInfo($"[WORLD] destroyed {done} door(s)");
        say($"Destroyed {done} door(s).");
    }

    // ---------------------------------------------------------------- lobby size
    // The ceiling is 20 players; the size itself is applied by Lobby.
    internal static int LobbySize() => Lobby.CurrentMax();
    internal static int LobbyMax() => 20;
    internal static void SetLobbySize(int n)
    {
        try
        {
            // Clamped to 2..20 before it is applied, and the stored rule always gets the clamped
            // value.
            n = Mathf.Clamp(n, 2, LobbyMax());
            Lobby.ApplySize(n);
            Rules.LobbySize.Value = n;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[ROUND] lobby size: " + e.Message); }
    }

    // ---------------------------------------------------------------- swap map (now / at the next load)
    /// <summary>The maps among the game's levels.</summary>
    internal static List<Game.LevelEntry> Maps() => Game.Levels().Where(l => l.Group == "Maps").ToList();

    /// <summary>While a map is picked, the next load starts on it; the pick is cleared after one use unless it is sticky.</summary>
    internal static void ApplyNextMap(RunManager rm)
    {
        try
        {
            if (string.IsNullOrEmpty(NextMap) || !Game.IsHost() || rm == null) return;
            var lvl = Maps().FirstOrDefault(l => l.Label == NextMap);
            // An unknown label leaves NextMap as it is and the level unchanged.
            if (lvl == null) return;
            rm.levelCurrent = lvl.Level;
            Plugin.Log.LogInfo("[ROUND] next map forced to " + NextMap);
            // The pick is kept only when it is sticky and not marked as next-only.
            if (NextOnly || !Cfg.MapPickSticky.Value) NextMap = "";      // one-time pick spent
        }
        catch (Exception e) { Plugin.Log.LogWarning("[ROUND] next map: " + e.Message); }
    }

    /// <summary>
    /// Loads a map right away: the picked one, otherwise a different map at random - never the one already on.
    /// </summary>
    internal static string SwapMapNow()
    {
        try
        {
            var maps = Maps();
            if (maps.Count == 0) return "No maps found.";
            var pick = string.IsNullOrEmpty(NextMap) ? null : maps.FirstOrDefault(l => l.Label == NextMap);
            if (pick == null)
            {
                var cur = RunManager.instance.levelCurrent;
                var others = maps.Where(l => l.Level != cur).ToList();
                // With a single map, this one is loaded again rather than failing.
                if (others.Count == 0) others = maps;                 // the only map there is: this one again
                // Random.Range with ints excludes the upper bound, so every index is valid.
                pick = others[UnityEngine.Random.Range(0, others.Count)];
            }
            if (!Game.GoToLevel(pick.Level)) return "Level change failed - see the log.";
            return "Swapping to " + pick.Label + "...";
        }
        catch (Exception e) { Plugin.Log.LogWarning("[ROUND] swap: " + e.Message); return "Level change failed."; }
    }

    // ---------------------------------------------------------------- charging station
    /// <summary>Charging station: keep it full while the rule is on.</summary>
    internal static void ChargeTick()
    {
        try
        {
            if (!Rules.ChargeInfinite.Value) return;
            var cs = ChargingStation.instance;
            if (cs == null) return;
            Game.Set(cs, "chargeFloat", 1f);
            Game.Set(cs, "chargeTotal", 100);
        }
        catch { }
    }

    /// <summary>Charging station healing: hurt players within 'ChargeHealRadius' get healed by 'ChargeHealRate' HP per call (host only).</summary>
    internal static void ChargeHealTick()
    {
        try
        {
            if (!Rules.ChargeHeal.Value || !Game.IsHost()) return;
            var cs = ChargingStation.instance;
            if (cs == null) return;
            Vector3 at = cs.transform.position;
            foreach (var p in Game.Players())
            {
                if (p == null || Game.IsDead(p) || p.playerHealth == null) continue;
                float r = Cfg.ChargeHealRadius.Value;
                // Squared distances avoid a square root. Example: radius 3 compares against 9.
                if ((p.transform.position - at).sqrMagnitude > r * r) continue;
                int hp = Game.Get<int>(p.playerHealth, "health", 100), max = Game.Get<int>(p.playerHealth, "maxHealth", 100);
                // The heal never overshoots: hp 90 of 100 with rate 25 heals 10. Unreadable fields
                // fall back to 100/100, which heals nothing.
                if (hp < max) p.playerHealth.HealOther(Mathf.Min(Cfg.ChargeHealRate.Value, max - hp), false);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[RULES] charge heal: " + e.Message); }
    }

    // ---------------------------------------------------------------- cart storage
    internal static float BankedFor(PhysGrabCart cart)
        => cart != null && _bank.TryGetValue(cart.GetInstanceID(), out var v) ? v : 0f;

    private static void RefreshScreen(PhysGrabCart cart)
    {
        try
        {
            var screen = Game.Get<ValueScreen>(cart, "valueScreen");
            if (screen != null) screen.UpdateValue(Game.Get<int>(cart, "haulCurrent", 0));
        }
        catch { }
    }

    /// <summary>Things that must never be banked or stored in a cart (players, dead heads, monsters, carts, items).</summary>
    internal static bool NeverBank(PhysGrabObject pgo)
    {
        try
        {
            // null counts as never bankable; an exception during the checks counts as bankable.
            if (pgo == null) return true;
            if (pgo.GetComponent<PlayerTumble>() != null || pgo.GetComponentInParent<PlayerAvatar>() != null) return true;
            if (pgo.GetComponent<PlayerDeathHead>() != null) return true;
            if (pgo.GetComponentInParent<EnemyRigidbody>() != null || pgo.GetComponentInParent<EnemyParent>() != null) return true;
            if (pgo.GetComponent<PhysGrabCart>() != null) return true;
            if (pgo.GetComponent<ItemAttributes>() != null) return true;
        }
        catch { }
        return false;
    }

    private static void Park(int cid, GameObject go)
    {
        try
        {
            if (go == null) return;
            var pgo = go.GetComponent<PhysGrabObject>();
            if (pgo != null && NeverBank(pgo)) { Plugin.Log.LogWarning($"[CART] '{go.name}' is a player / head / monster / item: not stored"); return; }
            if (!_parked.TryGetValue(cid, out var list)) { list = new List<GameObject>(); _parked[cid] = list; }
            // Each object is parked at most once per cart.
            if (list.Contains(go)) return;
            list.Add(go);
            ParkedBox.Hold(go);
            Plugin.Log.LogInfo("[CART] stored a cosmetic box in the cart (the cart space is free again; parked far away for every player)");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[CART] park: " + e.Message); }
    }

    private static void Unpark(int cid)
    {
        if (!_parked.TryGetValue(cid, out var list)) return;
        PhysGrabCart cart = null;
        foreach (var c in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
            if (c != null && c.GetInstanceID() == cid) { cart = c; break; }
        var cabin = cart != null ? Game.Get<Transform>(cart, "inCart") : null;
        // j counts only live boxes, so the slots stay packed. When the cart is gone, at is null
        // for every box.
        int j = 0;
        foreach (var go in list)            // back into the cart, spread out a little
        {
            if (go == null) continue;
            try
            {
                Vector3? at = null;
                if (cabin != null)
                    at = cabin.position + cabin.right * (0.25f * ((j % 3) - 1)) + Vector3.up * (0.3f + 0.35f * (j / 3));
                j++;
                ParkedBox.Free(go, at);     // back to being a normal world box
            }
            catch { }
        }
        _parked.Remove(cid);
    }

    private static bool CartInExtraction(PhysGrabCart cart)
    {
        try
        {
            var room = cart.GetComponent<RoomVolumeCheck>() ?? cart.GetComponentInChildren<RoomVolumeCheck>();
            return room != null && room.inExtractionPoint;
        }
        catch { return false; }
    }

    private static void UnparkAll()
    {
        foreach (int cid in _parked.Keys.ToList()) Unpark(cid);
        _parked.Clear();
    }

    /// <summary>Sets a valuable's worth to the banked total.</summary>
    private static void SetVaultValue(ValuableObject vo, float total)
    {
        if (vo == null) return;
        // Both the original and the current worth are set, so the banked total is the object's
        // full value.
        Game.Set(vo, "dollarValueOriginal", total);
        Game.Set(vo, "dollarValueCurrent", total);
        Game.Set(vo, "dollarValueSet", true);
        try
        {
            var pv = Game.Get<PhotonView>(vo, "photonView") ?? vo.GetComponent<PhotonView>();
            // Other clients are told only by the master client; the local fields are already set
            // above.
            if (pv != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                pv.RPC("DollarValueSetRPC", RpcTarget.Others, total);
        }
        catch { }
    }

    /// <summary>Hides or shows the whole box: renderers, colliders, and the rigidbodies frozen while hidden.</summary>
    private static void HideVault(GameObject go, bool hidden)
    {
        try
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (r != null) r.enabled = !hidden;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) if (c != null) c.enabled = !hidden;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null) continue;
                // While hidden the body is frozen in place; showing it brings back gravity and
                // physics but leaves interpolation off.
                if (hidden) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.useGravity = false; rb.isKinematic = true; rb.interpolation = RigidbodyInterpolation.None; rb.Sleep(); }
                else { rb.isKinematic = false; rb.useGravity = true; }
            }
        }
        catch { }
    }

    /// <summary>Keeps the vault box in the cart: snapped to the cart, hidden, and with its spawn immunity topped up.</summary>
    private static void HoldVault(PhysGrabCart cart, ValuableObject vo)
    {
        try
        {
            var go = vo.gameObject;
            var cabin = Game.Get<Transform>(cart, "inCart");
            Vector3 at = cabin != null ? cabin.position : cart.transform.position;
            // Moved only when more than 1 cm off (0.0001 is 0.01 squared).
            if ((go.transform.position - at).sqrMagnitude > 0.0001f) go.transform.position = at;
            HideVault(go, true);
            var impact = Game.Get<PhysGrabObjectImpactDetector>(vo, "impactDetector") ?? go.GetComponent<PhysGrabObjectImpactDetector>();
            // Topped up to 1 on every scan, ten times a second, so it does not run out while the
            // cart holds the vault.
            if (impact != null) Game.Set(impact, "indestructibleSpawnTimer", 1f);
        }
        catch { }
    }

    /// <summary>Store (cosmetic boxes) + Vault (valuables: one hidden valuable per cart holds every banked $).</summary>
    internal static void CartStorageTick()
    {
        try
        {
            // Outside a level every record is dropped and parked boxes are freed, so nothing
            // carries over into the next level.
            if (!Game.InLevel()) { _vault.Clear(); _bank.Clear(); _cartSeen.Clear(); UnparkAll(); Banked = 0; return; }
            bool bankOn = Rules.CartStorage.Value;                              // bank valuables
            bool cosmeticsOn = Cfg.CartStoreCosmetics != null && Cfg.CartStoreCosmetics.Value;   // store cosmetic boxes
            // Only the host keeps storage; any other client frees what it parked and forgets the
            // rest.
            if (!Game.IsHost()) { _cartSeen.Clear(); if (_parked.Count > 0) UnparkAll(); _vault.Clear(); _bank.Clear(); Banked = 0; return; }
            // The scan still runs with both switches off as long as something is stored, so it can
            // be handed back or tracked.
            if (!bankOn && !cosmeticsOn && _vault.Count == 0 && _parked.Count == 0) { _cartSeen.Clear(); return; }
            // Unscaled time keeps the throttle at ten scans a second even when the game's time
            // scale changes.
            if (Time.unscaledTime - _lastStorageTick < 0.1f) return;              // the scan is enough ten times a second
            _lastStorageTick = Time.unscaledTime;

            bool keepCosmetics = cosmeticsOn;
            float veto = Cfg.CartVanishDelay != null ? Mathf.Max(0f, Cfg.CartVanishDelay.Value) : 0f;
            var seenNow = new HashSet<int>();                               // which boxes this scan touched

            // Stored objects that turn out to be players, heads, monsters, items or carts go back to the world
            foreach (var kv in _parked.ToList())
                for (int i = kv.Value.Count - 1; i >= 0; i--)
                {
                    var go = kv.Value[i];
                    var po = go != null ? go.GetComponent<PhysGrabObject>() : null;
                    if (go == null || po == null || !NeverBank(po)) continue;
                    kv.Value.RemoveAt(i);
                    ParkedBox.Free(go, null);
                    Plugin.Log.LogWarning($"[CART] '{go.name}' had been stored away by mistake: put back");
                }

            var carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
            foreach (var cart in carts)
            {
                if (cart == null) continue;
                int cid = cart.GetInstanceID();
                bool dirty = false;
                var inCart = Game.Get<List<PhysGrabObject>>(cart, "itemsInCart");       // the game's own contents, ours to edit

                // Vault: one hidden valuable per cart, holding the $ it is fed
                if (_vault.TryGetValue(cid, out var vault) && vault == null) { _bank.TryGetValue(cid, out var gone); _vault.Remove(cid); _bank.Remove(cid); dirty = true; if (gone >= 1f) Plugin.Log.LogInfo($"[CART] the cart's money box (${gone:0}) has left the cart: the extraction took it or it was destroyed"); vault = null; }
                if (vault != null)
                {
                    HoldVault(cart, vault);
                    // The bank follows the vault's live worth, so value it loses in the cart also
                    // shows in the total.
                    _bank[cid] = Game.Get<float>(vault, "dollarValueCurrent", 0f);
                }

                // Stored cosmetic boxes: docked inside the cart while it stands in an extraction, otherwise kept parked
                bool inExtraction = CartInExtraction(cart);
                if (_parked.TryGetValue(cid, out var parked) && parked.Count > 0)
                {
                    parked.RemoveAll(g => g == null);
                    var cabin = Game.Get<Transform>(cart, "inCart");
                    int j = 0, armed = 0;
                    foreach (var go in parked)
                    {
                        if (inExtraction && cabin != null)
                        {
                            if (!ParkedBox.IsDocked(go)) armed++;
                            // Three columns 0.25 apart along the cabin's right axis, rows 0.35
                            // apart from 0.3 up. Example: j = 4 is the middle column, 0.65 up. The
                            // vector is turned into cabin-local space for Dock.
                            Vector3 pos = cabin.InverseTransformVector(cabin.right * (0.25f * ((j % 3) - 1)) + Vector3.up * (0.3f + 0.35f * (j / 3)));
                            ParkedBox.Dock(go, cabin, pos);
                        }
                        else
                        {
                            ParkedBox.Undock(go);
                        }
                        j++;
                    }
                    if (armed > 0) Plugin.Log.LogInfo($"[CART] the cart stands in the extraction: {armed} stored cosmetic box(es) held hidden inside the cart (frozen, no colliders), so the extraction takes them (green coin)");
                }

                // Contents of the cart: cosmetic boxes get stored, valuables banked into the vault
                if (inCart != null)
                    foreach (var pgo in inCart.ToList())
                    {
                        // Objects a player is holding are never taken.
                        if (pgo == null || Game.IsHeld(pgo)) continue;
                        // The vault itself sits in the cart and would otherwise be banked into
                        // itself.
                        if (vault != null && pgo.gameObject == vault.gameObject) continue;     // our own valuable: let it rest in the cabin
                        if (NeverBank(pgo)) continue;                                       // players, heads, monsters, items, carts - never stored
                        int pid = pgo.GetInstanceID();
                        var vo = pgo.GetComponent<ValuableObject>();
                        bool isCosmetic = pgo.GetComponentInChildren<CosmeticWorldObject>(true) != null
                                          || pgo.GetComponentInParent<CosmeticWorldObject>() != null
                                          || (vo == null && pgo.GetComponent<NotValuableObject>() != null);
                        if (vo == null && !isCosmetic) continue;                            // anything else is left to the game
                        if (isCosmetic && _diagBox.Add(pgo.GetInstanceID())) Plugin.Log.LogInfo($"[CART] cosmetic box '{pgo.name}' is in a cart (store switch {(keepCosmetics ? "ON" : "OFF")}, has ValuableObject: {vo != null})");
                        if (isCosmetic && !keepCosmetics) continue;                        // the switch is off: a box stays a box
                        // While the cart stands in an extraction, loose cosmetic boxes are not
                        // parked.
                        if (isCosmetic && inExtraction) continue;                            // a waiting extraction takes those itself
                        if (!isCosmetic && !bankOn) continue;                             // valuables are banked only with the store switch on

                        // Wait out the grab-veto window before taking anything
                        seenNow.Add(pid);
                        // The first sighting starts the veto window; with a delay of 0 a box is
                        // taken on the scan that first sees it.
                        if (!_cartSeen.TryGetValue(pid, out float first)) { _cartSeen[pid] = Time.time; first = Time.time; }
                        if (Time.time - first < veto) continue;            // still inside the grab-veto window

                        if (isCosmetic)
                        {
                            Park(cid, pgo.gameObject);
                            _cartSeen.Remove(pid);
                            continue;
                        }

                        float have = Game.Get<float>(vo, "dollarValueCurrent", 0f);
                        // Valuables with no worth left stay in the cart and are not tracked.
                        if (have <= 0f) { _cartSeen.Remove(pid); continue; }

                        // The first valuable becomes the cart's money box; later ones add their worth to it and are destroyed
                        if (vault == null) { vault = vo; _vault[cid] = vo; inCart.Remove(pgo); HoldVault(cart, vo); SetVaultValue(vo, have); _bank[cid] = have; _cartSeen.Remove(pid); dirty = true; Plugin.Log.LogInfo($"[CART] banked ${have:0} - '{pgo.name}' is this cart's money box from now on (the cart holds ${have:0})"); }
                        else
                        { float total = Game.Get<float>(vault, "dollarValueCurrent", 0f) + have; SetVaultValue(vault, total); Spawner.Destroy(pgo.gameObject); _cartSeen.Remove(pid); _bank[cid] = total; dirty = true; Plugin.Log.LogInfo($"[CART] banked ${have:0} (cart now holds ${total:0})"); }
                    }

                // A cart seen for the first time with money already banked gets one screen refresh
                // when CartPocket is on.
                if (_present.Add(cid) && Cfg.CartPocket != null && Cfg.CartPocket.Value && BankedFor(cart) > 0f) dirty = true;
                if (dirty) RefreshScreen(cart);
            }
            // Carts that are gone leave the set, so one seen again later counts as new.
            _present.RemoveWhere(id => !carts.Any(c => c != null && c.GetInstanceID() == id));
            // A box that leaves and comes back starts a fresh veto window.
            foreach (var sid in _cartSeen.Keys.Where(k => !seenNow.Contains(k)).ToList()) _cartSeen.Remove(sid);   // boxes that left the cart before the veto ran out: forget them
            // The total is rounded once, after all carts are summed.
            Banked = Mathf.RoundToInt(_bank.Values.Sum());
        }
        catch (Exception e) { Plugin.Log.LogWarning("[RULES] cart storage: " + e.Message); }
    }

    private static readonly Dictionary<int, float> _bank = new Dictionary<int, float>();        // $ held by each cart's vault
    private static readonly Dictionary<int, float> _cartSeen = new Dictionary<int, float>();   // box in a cart: time of first sight (veto window before it is taken)
    private static readonly Dictionary<int, List<GameObject>> _parked = new Dictionary<int, List<GameObject>>();
    private static readonly Dictionary<int, ValuableObject> _vault = new Dictionary<int, ValuableObject>();
    private static readonly HashSet<int> _present = new HashSet<int>();
    private static readonly HashSet<int> _diagBox = new HashSet<int>();                         // cosmetic boxes logged once

    // ---------------------------------------------------------------- monster respawns
    /// <summary>Puts the monster respawn timers back to the game's own values.</summary>
    internal static void ResetDirector()
    {
        try
        {
            var d = EnemyDirector.instance;
            if (d == null) return;
            Game.Set(d, "despawnedDecreaseMultiplier", 1f);
            // Example: 5 minutes gives a 300 s timer. 5 is used when the field cannot be read.
            Game.Set(d, "despawnedDecreaseTimer", 60f * Game.Get<float>(d, "despawnedDecreaseMinutes", 5f));
            Rules.RespawnSpeed.Value = 1f;
            Plugin.Log.LogInfo("[ROUND] monster timers refreshed");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[ROUND] director: " + e.Message); }
    }

    /// <summary>How fast monsters come back: 1 is the game's own pace, 10 is ten times the game's own pace.</summary>
    internal static void DirectorTick()
    {
        try
        {
            var d = EnemyDirector.instance;
            if (d == null) return;
            // The respawn speed divides the game's despawn multiplier
            float r = Rules.RespawnSpeed.Value;
            // Speeds of 1 or less change nothing here; ResetDirector puts the multiplier back to
            // 1.
            if (r <= 1.01f) return;
            // Example: speed 4 sets the multiplier to 0.25.
            Game.Set(d, "despawnedDecreaseMultiplier", 1f / r);
        }
        catch { }
    }
}
