/*
 * Runs the plugin's live rules from Unity's frame and physics callbacks. Update handles per-frame
 * ticks and keys, then uses three accumulators to call Fast every quarter second, Second every
 * second and Slow every five seconds; FixedUpdate drives the autopilot and cart physics. Second
 * spots a level start from the change in InLevel and runs the host-only punishment, revive, crown
 * and spawn ticks. Per-player revive timers, the protected object list, saved physics settings and
 * the sleep trickle all live in fields of this one component and carry over between calls. Each
 * tick is wrapped, so an exception is logged once instead of every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    // Everything that runs while the game is running. Its own object, so it can never be left
    // over when a level is switched. Every action is wrapped: a missing method in one game
    // version must never break the rest of the rules or the game.
    internal class RuleRunner : MonoBehaviour
    {
        /// <summary>
        /// Seconds collected toward the 0.25 s, 1 s and 5 s loops. Each is reset to zero rather
        /// than reduced, so time past the threshold is dropped and one long frame fires a loop at
        /// most once.
        /// </summary>
        float _t025, _t1, _t5;
        /// <summary>
        /// InLevel as seen by the previous Second call, so OnLevelStart fires once on the change
        /// from false to true and not every second of the level.
        /// </summary>
        bool _wasLevel;
        /// <summary>
        /// Set by the first Update exception; every later Update exception is swallowed without a
        /// log for the life of this component.
        /// </summary>
        bool _errLogged;
        /// <summary>
        /// unscaledTime of the last rebuild of _prot. It starts at 0, so the first Protect call
        /// rebuilds as soon as more than 1.5 s of unscaled time has passed.
        /// </summary>
        float _protRefresh;
        /// <summary>
        /// True only while this plugin is the one holding the game's dead check; the hand-back in
        /// Second acts only when it is set.
        /// </summary>
        bool _heldDeadCheck;
        /// <summary>
        /// unscaledTime when KillLoopTick last ran, measured against Cfg.PunishInterval.
        /// </summary>
        float _lastKillLoop;
        /// <summary>
        /// The same one-shot logging flag as _errLogged, kept apart so an Update error does not
        /// silence the first FixedUpdate error.
        /// </summary>
        bool _driveErr;

        void Update()
        {
            // The start stamp goes to Perf.End in the finally block, so a frame is measured even
            // when a tick throws.
            long sw = Perf.Begin();
            try
            {
                // Unscaled time, so these timers keep running when the game's time scale is slowed
                // or set to zero.
                float dt = Time.unscaledDeltaTime;
                Perf.Frame(dt);
                // The parts that run every frame.
                long psw = Perf.Begin();
                Powers.Tick();
                ExtraShop.Tick();
                OrbTools.Tick();
                PinRestore.Tick();
                MoreTools.Tick();
                Keys();
                if (Game.IsHost()) Round.CartStorageTick();
                Perf.Sec(Perf.SRulesFrame, psw);
                // Example: at 60 fps dt is about 0.0167, so _t025 passes 0.25 on roughly the
                // fifteenth frame and Fast runs about four times a second.
                _t025 += dt; _t1 += dt; _t5 += dt;
                // Each loop is timed into its own Perf section. If Fast throws, Second and Slow
                // are skipped for this frame only; their timers were not reset, so they run on the
                // next frame.
                if (_t025 >= 0.25f) { _t025 = 0f; { long _p = Perf.Begin(); Fast(); Perf.Sec(Perf.SRulesFast, _p); } }
                if (_t1 >= 1f) { _t1 = 0f; { long _p = Perf.Begin(); Second(); Perf.Sec(Perf.SRulesSecond, _p); } }
                if (_t5 >= 5f) { _t5 = 0f; { long _p = Perf.Begin(); Slow(); Perf.Sec(Perf.SRulesSlow, _p); } }
            }
            catch (Exception e)
            {
                // Never let an error in a rule turn into a console message every frame.
                if (!_errLogged)
                {
                    _errLogged = true;
                    Plugin.Log.LogWarning("RuleRunner: " + e);
                }
            }
            finally
            {
                Perf.End(sw);
            }
        }

        /// <summary>
        /// Runs at the physics rate, which PhysicsTune can change through Time.fixedDeltaTime.
        /// </summary>
        void FixedUpdate()
        {
            long sw = Perf.Begin();
            // The autopilot drive is caught on its own, so RideCart and CartStabilizer still run
            // after it fails.
            try { AutopilotFleet.DriveAll(); }
            catch (Exception e)
            {
                // A bot's physics error must never spam the console - log the first one, hold the rest.
                if (!_driveErr)
                {
                    _driveErr = true;
                    Plugin.Log.LogWarning("[AUTO] fixed update: " + e);
                }
            }
            // Before CartStabilizer: CartStabilizer resets a cart to kinematic when it falls quiet,
            // and a cart waiting to be driven on must not be left kinematic - the drive switches it
            // to dynamic itself, but must not count on being first.
            RideCart.Tick();
            CartStabilizer.Tick();
            // The cart physics section is recorded first, then the overall FixedUpdate timing is
            // closed.
            Perf.Sec(Perf.SCartPhysics, sw);
            Perf.End(sw);
        }

        void Keys()
        {
            if (InputCompat.GetKeyDown(Rules.FlyKey.Value))
            {
                // The new state is the opposite of the current Fly state. Noclip follows it both
                // ways, so turning fly off also turns off noclip that was switched on separately.
                bool on = !Powers.Fly;
                Powers.SetFly(on);
                if (Powers.Noclip != on) Powers.SetNoclip(on);   // flying means passing through walls
            }
            // Guests get only the guest autopilot keys and return here; the autopilot keys and the
            // delete key are host-only.
            if (!Game.IsHost()) { Autopilot.GuestKeys(); return; }
            Autopilot.Keys();
            // Whatever DeleteLookedAt returns is logged as is.
            if (InputCompat.GetKeyDown(Rules.DeleteKey.Value)) Plugin.Log.LogInfo("[SPAWN] " + Spawner.DeleteLookedAt());
        }

        /// <summary>
        /// The quarter-second loop. Protect runs first and SleepSome last.
        /// </summary>
        void Fast()
        {
            Protect();
            PlayerPowers.SafetyTick();
            Lobby.Tick();
            LobbyStatus.Tick();
            Wings.Tick();
            Actions.GodTick();
            Round.DirectorTick();
            Round.ChargeTick();
            CartFeatures.CrushTick();
            CartFeatures.RescueTick();
            CartFeatures.PitTick();
            // At most 30 list entries per call, so this spreads across many Fast calls.
            SleepSome();
        }

        void Second()
        {
            bool level = Game.InLevel();
            // The level start is handled before the host ticks, so per-level state is reset before
            // this second's revive and spawn work.
            if (level && !_wasLevel) OnLevelStart();
            _wasLevel = level;
            if (Game.IsHost())
            {
                // Every repeating punishment runs here, on its own timer, never in the fast loop.
                if (Time.unscaledTime - _lastKillLoop > Cfg.PunishInterval.Value)
                {
                    // Stamped before the call, so even when KillLoopTick throws, the next attempt
                    // waits a full interval.
                    _lastKillLoop = Time.unscaledTime;
                    Actions.KillLoopTick();
                }
                // The game's own "everybody is dead" check is left to the game; if it was ever held
                // back, it is handed back here.
                try { RunManager rm = RunManager.instance; bool want = false; if (rm != null && (want || _heldDeadCheck) && rm.allPlayersDeadCheckDisabled != want) { rm.allPlayersDeadCheckDisabled = want; _heldDeadCheck = want; Plugin.Log.LogInfo("[RULES] auto-revive: the game's 'everybody is dead' restart is " + (want ? "held back" : "given back to the game")); } } catch { }
                // With everybody dead there is nobody to revive: the game ends the level its own way.
                bool ended = level && !SemiFunc.RunIsShop() && Game.AllPlayersDead();
                // The all-dead message is limited to one every 10 s; _allDeadLog starts at -99, so
                // the first one logs at once.
                if (ended && Time.unscaledTime - _allDeadLog > 10f)
                {
                    _allDeadLog = Time.unscaledTime;
                    Plugin.Log.LogInfo("[RULES] everybody is dead: no auto-revive, the game ends the level (game over)");
                }
                // Auto-revive has no level check and runs anywhere but the shop; revive on
                // location also needs a level. Neither runs once everybody is dead.
                if (Rules.AutoRevive.Value && !SemiFunc.RunIsShop() && !ended) AutoReviveTick();
                if (Rules.ReviveOnLocation.Value && level && !SemiFunc.RunIsShop() && !ended) ReviveOnLocationTick();
                // Defends the crown holder against the game's own random pick, which on an edited
                // name list can load a name with no matching avatar. Costs nothing without a holder.
                CrownKeepTick();
                Round.ChargeHealTick();
                ExtractionCommander.Button.Attach();   // the Commander on each extraction point
                Hauler.Tick();
                Spawner.KeepEnemies();
            }
            // The rest follow the rule's own switches and cost nothing when they are off.
            PhysicsTune();
            MentalistGuard.Tick();
            ParkedBox.MapSweep();
            ShareSync.Tick();
            LateSync.Tick();
            // the plugin's own speed and invincibility are not the game's rule, but every client
            // must end up holding the same numbers - checked once a second
            RulePatches.OwnCapTick();
            RulePatches.HostOwnCapTick();
        }

        /// <summary>
        /// The five-second loop. The lobby size is set again only on the host, in a room, with
        /// LobbySize above zero and different from Lobby.Max; errors there are ignored.
        /// </summary>
        void Slow()
        {
            // If the live lobby size no longer matches the configured one, set it again.
            try { if (Game.IsHost() && Rules.LobbySize.Value > 0 && Photon.Pun.PhotonNetwork.InRoom && Lobby.Max != Rules.LobbySize.Value) Round.SetLobbySize(Rules.LobbySize.Value); } catch { }
            Mods.PublishIfNeeded();
            Fixes.KeepHiddenOn();
        }

        // A level has just loaded.
        void OnLevelStart()
        {
            // The banked amount and the per-level lists start empty for each new level.
            Round.Banked = 0;
            // Per-level diagnostics reset - so a test that looks at the log finds this level's numbers alone.
            CatchUp.GoneIds.Clear();
            KeepInventory.OnLevelStart();
            Hauler.OnLeaveLevel();              // a new level is a new level - nothing is held over
            // Upgrades are scattered only by the host and only when SemiFunc.RunIsLevel holds. The
            // coroutine runs on this object.
            if (Game.IsHost() && Rules.UpgradesOnMap.Value && SemiFunc.RunIsLevel())
                StartCoroutine(ScatterLater());
        }

        IEnumerator ScatterLater()
        {
            // Give the level time to fill, and time for everybody to arrive before the drops reach them.
            yield return new WaitForSeconds(6f);
            int n = Rules.UpgradesPerLevel.Value;
            // The integer Random.Range leaves out its upper bound, so n + 1 gives 0 to n
            // inclusive; with UpgradesPerLevel 3 the result is 0, 1, 2 or 3.
            if (Cfg.MapUpgradesRandom.Value) n = UnityEngine.Random.Range(0, n + 1);
            // The count logged is what ScatterUpgrades reports making, which may differ from n.
            int made = Spawner.ScatterUpgrades(n);
            Plugin.Log.LogInfo("[RULES] upgrades on the map: " + made);
        }

        // The list may hold objects that were since deleted from the scene; those are skipped.
        readonly List<PhysGrabObject> _prot = new List<PhysGrabObject>();

        /// <summary>
        /// Host-only, in a level, and only when at least one unbreakable switch is on. The list is
        /// rebuilt every 1.5 s, but the override is applied on every Fast call, about four times a
        /// second.
        /// </summary>
        void Protect()
        {
            if (!Rules.Unbreakables.Any(c => c.Value) || !Game.InLevel() || !Game.IsHost()) return;
            if (Time.unscaledTime - _protRefresh > 1.5f)
            {
                _protRefresh = Time.unscaledTime;
                // Cleared and refilled in place from the enabled categories, so an object whose
                // category was switched off drops out at the next rebuild.
                _prot.Clear();
                if (Rules.UnbValuables.Value) _prot.AddRange(Game.FindValuables(0));
                if (Rules.UnbCrates.Value) _prot.AddRange(Extras.FindCrates());
                if (Rules.UnbCash.Value) _prot.AddRange(Extras.FindCashBags());
                if (Rules.UnbOrbs.Value) _prot.AddRange(Game.FindSoulOrbs());
                if (Rules.UnbItems.Value) { _prot.AddRange(Extras.FindItems("ShopOrbs")); _prot.AddRange(Extras.FindItems("Other")); }
                if (Rules.UnbWeapons.Value) _prot.AddRange(Extras.FindItems("Weapons"));
                if (Rules.UnbCarts.Value) _prot.AddRange(Extras.FindItems("Carts"));
            }
            foreach (var v in _prot)
                if (v != null) v.OverrideIndestructible(0.6f);
        }

        // A full revive sets the health to 100 and nothing else. So after a revive the health is
        // raised again after one second and once more after another second and a half. Shared by
        // the host's own revive button and the auto-revive.
        internal static IEnumerator ReviveHealLater(PlayerAvatar p, int want)
        {
            // The health is checked 1 s after the revive and again 1.5 s later, 2.5 s in all; the
            // outcome is logged another second later, 3.5 s after the start.
            foreach (float t in new[] { 1f, 1.5f })
            {
                yield return new WaitForSeconds(t);
                try
                {
                    // Stops early if the player or their health is gone or they have died again;
                    // yield break is allowed inside this try.
                    if (p == null || p.playerHealth == null) yield break;
                    if (Game.IsDead(p)) yield break;
                    int cur = Game.Get<int>(p.playerHealth, "health", 0);
                    int max = Game.Get<int>(p.playerHealth, "maxHealth", 100);
                    // percent-based: the slider value tracks the maximum, so a 200 HP run revives at 200
                    if (Cfg.AutoReviveByPercent.Value) want = Mathf.Max(1, Mathf.RoundToInt(max * Cfg.AutoRevivePercent.Value / 100f));
                    // Example: want 150 with maxHealth 100 gives heal 100. Max(1, max) keeps the
                    // cap at least 1 if maxHealth reads as 0.
                    int heal = Mathf.Min(want, Mathf.Max(1, max));   // the game never gives more than the maximum
                    // Only heals upward: a player already above the target is left alone.
                    if (heal > cur)
                    {
                        p.playerHealth.HealOther(heal - cur, false);     // sends the hurt RPC - the whole team sees it
                        Plugin.Log.LogInfo("[RULES] revive: " + Game.NameOf(p) + " healed from " + cur + " to " + heal + " HP (maximum " + max + (want > max ? "; the game never gives more than the maximum" : "") + ")");
                    }
                }
                catch { }
            }
            // The outcome of the revive, in the same log as everything else.
            yield return new WaitForSeconds(1f);
            try { if (p != null && p.playerHealth != null && !Game.IsDead(p)) Plugin.Log.LogInfo("[RULES] revive: " + Game.NameOf(p) + " has " + Game.Get<int>(p.playerHealth, "health", 0) + " / " + Game.Get<int>(p.playerHealth, "maxHealth", 100) + " HP now"); } catch { }
        }

        /// <summary>
        /// An entry is added the first time a player is seen dead and removed when a revive is
        /// tried or the player is seen alive.
        /// </summary>
        readonly Dictionary<string, float> _deadAt = new Dictionary<string, float>();   // SteamID -> when they went down
        float _allDeadLog = -99f;

        /// <summary>
        /// Runs once a second from Second, so the delay is honoured to about a second. Players with
        /// no SteamID are skipped entirely.
        /// </summary>
        void AutoReviveTick()
        {
            foreach (var p in Game.Players())
            {
                if (p == null) continue;
                string id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id)) continue;
                if (Game.IsDead(p))
                {
                    // Example: AutoReviveDelay 5 and first seen dead at 100 s. The checks at 101 s
                    // to 105 s skip (105 minus 100 is not above 5); the one at 106 s revives.
                    if (!_deadAt.TryGetValue(id, out float t0)) { _deadAt[id] = Time.unscaledTime; continue; }
                    if (Time.unscaledTime - t0 <= Cfg.AutoReviveDelay.Value) continue;
                    // Removed before the attempt, so a failed revive starts a new delay on the
                    // next tick.
                    _deadAt.Remove(id);
                    if (Actions.Revive(p))
                    {
                        Guard.Ignore(p, 4f);
                        // where they end up, so they are not buried where they died
                        string place = Cfg.AutoReviveWhere.Value;
                        PlayerAvatar me = Game.Me();
                        // Any place value other than the three below leaves the player where
                        // Revive put them. "Me" never moves the host onto themself.
                        if (place == "Truck") Actions.ToTruck(p, 0);
                        else if (place == "Extraction") Actions.ToExtraction(p, null, 0f);
                        else if (place == "Me" && me != null && p != me) Game.TeleportPlayer(p, me.transform.position + me.transform.forward * 1.5f, me.transform.rotation, "revive at me", false);
                        Plugin.Log.LogInfo("[RULES] auto-revived " + Game.NameOf(p) + " (" + place + ")");
                    }
                }
                else _deadAt.Remove(id);
            }
        }

        // Keeps the crown with its holder. The game's own repeating check "crown all players if there
        // is none" picks a RANDOM steam id and moves the crown to it - and on an edited name list it
        // can pick a name that has NO avatar yet, so the crown is not even visible while that name
        // loads. Cheap: nothing happens unless the holder is on the team.
        void CrownKeepTick()
        {
            try
            {
                string h = Cfg.CrownHolder != null ? Cfg.CrownHolder.Value : "";
                // An empty holder id turns this off, as does any of the three managers being
                // missing.
                if (string.IsNullOrEmpty(h) || SessionManager.instance == null || PunManager.instance == null || StatsManager.instance == null) return;
                if (SemiFunc.RunIsArena()) return;       // playing, not practicing - the build gives the crown to the winner
                bool here = false;
                foreach (var p in Game.Players()) if (p != null && Extras.SteamId(p) == h) { here = true; break; }
                // From here the stats record is rewritten through UpdateCrown unless it holds
                // exactly one entry, the holder's, with the value 1.
                if (!here) return;
                // The holder's own avatar is the only place that ever SHOWS the crown - so a stats
                // record that is out of step, or of the wrong shape, must be repaired too or the
                // holder is carrying it with nobody able to see that.
                if (!StatsManager.instance.playerHasCrown.TryGetValue(h, out int c) || c != 1 || StatsManager.instance.playerHasCrown.Count != 1) StatsManager.instance.UpdateCrown(h);
                // Only a mismatch sends CrownPlayerSync and logs, so while the crown stays put
                // nothing is sent. Any error is logged by message only.
                if (SessionManager.instance.crownedPlayerSteamID != h)
                {
                    PunManager.instance.CrownPlayerSync(h);
                    Plugin.Log.LogInfo("[CROWN] the game had taken the crown away: put back on its holder");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CROWN] keep: " + e.Message); }
        }

        /// <summary>
        /// Each head gets a 5 s rest after a place matched, whether the revive then ran, failed or
        /// was held back by the loop guard.
        /// </summary>
        readonly Dictionary<int, float> _headRest = new Dictionary<int, float>();   // head instance id -> no check before this
        readonly Dictionary<string, List<float>> _locRevives = new Dictionary<string, List<float>>();   // SteamID -> when we revived them, for the 3-in-60-s loop guard
        readonly Dictionary<string, float> _locLoopLog = new Dictionary<string, float>();   // SteamID -> when we last logged the loop-guard warning, per player
        // Revive somebody whose head has rolled onto a place the rules already bring people from.
        // Only with revive on, and judged by the head's own spot through the game's own room checks.
        void ReviveOnLocationTick()
        {
            try
            {
                PhysGrabCart[] carts = null;   // checked once per tick, not once per body
                PlayerAvatar me = Game.Me();
                foreach (var p in Game.Players())
                {
                    if (p == null || !Game.IsDead(p)) continue;
                    var head = Game.Get<PlayerDeathHead>(p, "playerDeathHead", null);
                    var pgo = head == null ? null : Game.Get<PhysGrabObject>(head, "physGrabObject", null);
                    if (pgo == null) continue;
                    int hid = pgo.GetInstanceID();
                    // Heads still resting are skipped before anything else is looked up.
                    if (_headRest.TryGetValue(hid, out float rest) && Time.unscaledTime < rest) continue;
                    if (BackCarry.IsCarried(pgo)) continue;     // somebody is carrying the body - do not move it under them
                    // An error reading the grab list is ignored and the head is treated as not
                    // held.
                    try { if (pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) continue; } catch { }
                    string place = null;
                    var room = Game.Get<RoomVolumeCheck>(head, "roomVolumeCheck", null);
                    if (room != null)
                    {
                        // Places are tried in order: truck, extraction point, cart, host. The
                        // first that matches wins.
                        if (Cfg.ReviveAtTruck.Value && Game.Get<bool>(room, "inTruck", false)) place = "the truck";
                        else if (Cfg.ReviveAtExtraction.Value && Game.Get<bool>(room, "inExtractionPoint", false)) place = "an extraction point";
                    }
                    var at = pgo.centerPoint;
                    if (place == null && Cfg.ReviveAtCart.Value)
                    {
                        // The carts are looked up only when a head gets this far, then reused by
                        // later bodies in the same tick.
                        if (carts == null) carts = UnityEngine.Object.FindObjectsOfType<PhysGrabCart>();
                        // Measured from the head's centerPoint to the cart's transform position.
                        foreach (var c in carts) if (c != null && Vector3.Distance(at, c.transform.position) <= 0.8f) { place = "a cart"; break; }   // within the grab range
                    }
                    // The host counts only while alive and only for somebody else, within 2 m.
                    if (place == null && Cfg.ReviveAtHost.Value && me != null && p != me && !Game.IsDead(me) && Vector3.Distance(at, me.transform.position) <= 2f) place = "the host";
                    if (place == null) continue;
                    _headRest[hid] = Time.unscaledTime + 5f;
                    // The loop guard belongs to the PERSON, not to one head: the edges fool a body that is
                    // still outside them after a revive, so a new head on the same spot is how it recurs -
                    // and every new head used to start from zero. And the stop itself is logged ONCE per
                    // player and then not again until the loop really stops.
                    string personKey = Extras.SteamId(p) ?? Game.NameOf(p);
                    if (!_locRevives.TryGetValue(personKey, out var rv)) { rv = new List<float>(); _locRevives[personKey] = rv; }
                    // Example: revives at 10 s, 30 s and 50 s; at 65 s all three are within 60 s,
                    // so it waits; at 71 s the 10 s entry is dropped, two remain, and a revive is
                    // allowed.
                    rv.RemoveAll(t => Time.unscaledTime - t > 60f);
                    if (rv.Count >= 3)
                    {
                        // The warning repeats at most once every 30 s per person while the guard
                        // holds.
                        if (!_locLoopLog.TryGetValue(personKey, out float tLog) || Time.unscaledTime - tLog > 30f)
                        {
                            _locLoopLog[personKey] = Time.unscaledTime;
                            Plugin.Log.LogWarning("[RULES] revive on location: " + Game.NameOf(p) + " was revived 3 times in 60 s and died again each time - waiting before the next one");
                        }
                        continue;
                    }
                    if (Actions.Revive(p))
                    {
                        // Only successful revives count toward the guard.
                        rv.Add(Time.unscaledTime);
                        Guard.Ignore(p, 4f);
                        Plugin.Log.LogInfo("[RULES] revive on location: " + Game.NameOf(p) + "'s head is at " + place);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] revive on location: " + e.Message); }
        }

        // ---- physics: cheaper, steadier carts and trailers ----
        // Sleeping is the single biggest win - a sleeping cart costs nothing in the solver.

        bool _physApplied;
        /// <summary>
        /// The game's own values from before tuning, put back when tuning is turned off.
        /// </summary>
        float _sleepOld, _fixedOld, _maxDeltaOld;
        int _iterOld, _velIterOld;

        void PhysicsTune()
        {
            try
            {
                // Values are saved only on the change from off to on, so what is restored is
                // always the untuned state.
                if (Rules.PhysicsTuning.Value && !_physApplied)
                {
                    _sleepOld = Physics.sleepThreshold; _iterOld = Physics.defaultSolverIterations;
                    _velIterOld = Physics.defaultSolverVelocityIterations;
                    _fixedOld = Time.fixedDeltaTime; _maxDeltaOld = Time.maximumDeltaTime;
                    Physics.sleepThreshold = Cfg.PhysSleepThreshold.Value;
                    Physics.defaultSolverIterations = Cfg.PhysSolverIterations.Value;
                    Physics.defaultSolverVelocityIterations = Cfg.PhysSolverVelocityIterations.Value;
                    Time.maximumDeltaTime = Cfg.PhysMaxDeltaTime.Value;
                    // Example: a tick rate of 50 gives 0.02 s. Anything below 20, including 0, is
                    // raised to 20, which gives 0.05 s.
                    Time.fixedDeltaTime = 1f / Mathf.Max(20f, Cfg.PhysTickRate.Value);
                    _physApplied = true;
                    Plugin.Log.LogInfo("[RULES] physics tuning on");
                }
                else if (!Rules.PhysicsTuning.Value && _physApplied)
                {
                    Physics.sleepThreshold = _sleepOld; Physics.defaultSolverIterations = _iterOld;
                    Physics.defaultSolverVelocityIterations = _velIterOld;
                    Time.fixedDeltaTime = _fixedOld; Time.maximumDeltaTime = _maxDeltaOld;
                    _physApplied = false;
                    Plugin.Log.LogInfo("[RULES] physics tuning off");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] physics tuning: " + e.Message); }
        }

        // A trickle, spread over the tick, so a big level never goes through every item at once.
        List<PhysGrabObject> _sleepList = new List<PhysGrabObject>();
        /// <summary>
        /// Position in _sleepList. It resets to 0 on each refresh and otherwise only moves forward.
        /// </summary>
        int _sleepIdx;
        float _sleepRefresh;

        /// <summary>
        /// Host-only, in a level, with SleepDistant on. Each call checks up to 30 list entries,
        /// skipped ones included, and puts to sleep only loose rigidbodies far from every living
        /// player.
        /// </summary>
        void SleepSome()
        {
            try
            {
                if (!Rules.SleepDistant.Value || !Game.InLevel() || !Game.IsHost()) return;
                // Every 4 s the list is replaced and the walk restarts. Example: at four calls a
                // second about 16 calls run between refreshes, so at most about 480 entries are
                // reached.
                if (Time.unscaledTime - _sleepRefresh > 4f)
                {
                    _sleepRefresh = Time.unscaledTime;
                    _sleepList = Game.FindValuables(0, true);
                    _sleepList.AddRange(Extras.FindItems("Other"));
                    _sleepIdx = 0;
                }
                var alive = Game.Players().Where(p => p != null && !Game.IsDead(p)).Select(p => p.transform.position).ToList();
                // With nobody alive nothing sleeps and the index stays put.
                if (alive.Count == 0) return;
                int budget = 30;
                while (budget-- > 0 && _sleepIdx < _sleepList.Count)
                {
                    var v = _sleepList[_sleepIdx++];
                    if (v == null || Game.IsHeld(v)) continue;        // never sleep something in somebody's hand
                    var pos = v.transform.position; bool near = false;
                    float r = Cfg.PhysSleepDistance.Value;
                    // Compares squared distances, so no square root is taken; a distance of 20
                    // becomes 400.
                    foreach (var a in alive) if ((a - pos).sqrMagnitude < r * r) { near = true; break; }
                    if (near) continue;
                    var rb = v.GetComponent<Rigidbody>();
                    if (rb != null && !rb.isKinematic && !rb.IsSleeping()) rb.Sleep();   // not kinematic: carts and trailers need to move when somebody pushes them
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] sleep distant: " + e.Message); }
        }
    }
}
