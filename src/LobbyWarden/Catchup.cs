/*
 * Brings a player who joins a running game up to date by re-sending the host's current state as
 * RPCs addressed to that player alone. A caller makes a Plan with NewPlan and calls Advance again
 * and again with the current time. Advance walks a fixed table of steps, skips those whose option
 * is off or that need a level, and runs one chunk per call, with 0.4 seconds between chunks. Each
 * step keeps its progress in the Plan's Cursor and Cache, so long object lists are worked off over
 * many calls. Game fields are read by name through helpers that fall back to defaults, and
 * failures are logged rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LobbyWarden
{
    // When a player joins a running game the host tells him what happened before:
    // awake monsters, torn-off doors, dead players, discovered loot, the haul list,
    // the run statistics, item values, item names and battery charges. All with the
    // game's own messages, to the new player only, and a step at a time.
    internal static class CatchUp
    {
        /// <summary>
        /// The steps' On delegates read these on every Advance call. Until Bind has run they are
        /// null, and every step they gate counts as switched off.
        /// </summary>
        internal static ConfigEntry<bool> LevelState;
        internal static ConfigEntry<bool> RunStats;
        internal static ConfigEntry<bool> ItemState;

        // Objects looked at per step before yielding, so a level with many of them doesn't freeze.
        private const int Budget = 60;
        /// <summary>
        /// Shared by all plans and players and never reset here: once it passes 6, the per-object
        /// warnings stop for good.
        /// </summary>
        private static int _errors;
        /// <summary>
        /// Built once by Steps and then reused. The order of the array is the order in which the
        /// new player receives the steps.
        /// </summary>
        private static StepDef[] _steps;

        /// <summary>
        /// All three options default to true. The "map rooms" step doesn't read any of them, so it
        /// runs whenever the plan is for a level.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            LevelState = c.Bind("LateJoin", "SendLevelStateToNewPlayers", true,
                "When a player joins during a level, the host tells them what already happened: awake monsters, torn-off doors, dead players, discovered loot, the haul. With the game's own messages, to the new player only.");
            RunStats = c.Bind("LateJoin", "SendRunStatsToNewPlayers", true,
                "When a player joins, the host sends them the run totals: upgrades of everybody, the haul total and the shop cart total.");
            ItemState = c.Bind("LateJoin", "SendItemStateToNewPlayers", true,
                "When a player joins, the host sends them the real values of items and loot, the item names and the battery charges.");
        }

        /// <summary>
        /// With Next set to now, the first Advance call at or after now does work at once. Level is
        /// fixed for the plan's life and decides whether the level-only steps run.
        /// </summary>
        internal static Plan NewPlan(bool level, float now)
        {
            return new Plan { Level = level, Next = now };
        }

        // The parts of the catch-up, to be sent one by one. A step's On is re-read on
        // every frame, so an option switched off midway stops at once.
        private static StepDef[] Steps()
        {
            if (_steps != null) return _steps;
            Func<bool> level = () => LevelState != null && LevelState.Value;
            Func<bool> stats = () => RunStats != null && RunStats.Value;
            Func<bool> items = () => ItemState != null && ItemState.Value;
            // The level-only steps come first. The last four also run outside a level, for example
            // in the shop, since their OnlyLevel is false.
            _steps = new[]
            {
                new StepDef { Name = "prop switches", OnlyLevel = true, On = level, Run = PropSwitches },
                new StepDef { Name = "removed objects", OnlyLevel = true, On = level, Run = RemovedObjects },
                new StepDef { Name = "map rooms", OnlyLevel = true, On = () => true, Run = MapRooms },
                new StepDef { Name = "doors", OnlyLevel = true, On = level, Run = Hinges },
                new StepDef { Name = "monsters", OnlyLevel = true, On = level, Run = Enemies },
                new StepDef { Name = "balloons", OnlyLevel = true, On = level, Run = Balloons },
                new StepDef { Name = "discovered loot", OnlyLevel = true, On = level, Run = Discovered },
                new StepDef { Name = "cosmetic damage", OnlyLevel = true, On = level, Run = CosmeticHealth },
                new StepDef { Name = "death heads", OnlyLevel = true, On = level, Run = DeathHeads },
                new StepDef { Name = "players", OnlyLevel = true, On = level, Run = Players },
                new StepDef { Name = "haul list", OnlyLevel = true, On = level, Run = HaulList },
                new StepDef { Name = "run statistics", OnlyLevel = false, On = stats, Run = Stats },
                new StepDef { Name = "item values", OnlyLevel = false, On = items, Run = Values },
                new StepDef { Name = "item names", OnlyLevel = false, On = items, Run = ItemNames },
                new StepDef { Name = "batteries", OnlyLevel = false, On = items, Run = Batteries },
            };
            return _steps;
        }

        // True when he has everything.
        internal static bool Advance(Player to, Plan p, string who, float now)
        {
            if (p.Done) return true;
            // Between chunks, calls made before Next return false without doing anything.
            if (now < p.Next) return false;
            StepDef[] steps = Steps();
            while (p.Step < steps.Length)
            {
                StepDef s = steps[p.Step];
                // A skipped step costs no time: the loop goes straight on to the next step in the
                // same call. Cursor and Cache belong to one step, so they are cleared on every
                // step change.
                if ((s.OnlyLevel && !p.Level) || !s.On())
                {
                    p.Step++; p.Cursor = 0; p.Cache = null;
                    continue;
                }
                bool done;
                // A step that throws is treated as finished, so it can't stall the plan forever.
                try { done = s.Run(to, p); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[CATCHUP] " + s.Name + " for " + who + ": " + e.Message);
                    done = true;
                }
                if (done)
                {
                    Plugin.Log.LogInfo("[CATCHUP] to " + who + ": " + s.Name + " - " + p.Sent + " message(s)");
                    // Sent counts the messages of the current step only. It is added into
                    // TotalSent when the step finishes.
                    p.TotalSent += p.Sent; p.Sent = 0;
                    p.Step++; p.Cursor = 0; p.Cache = null;
                }
                // Only one chunk is run per call, finished or not. A step with 150 quiet objects
                // and a budget of 60 runs at t, t+0.4 and t+0.8, and the next step starts at
                // t+1.2.
                p.Next = now + 0.4f;
                return false;
            }
            // Reached on the first due call after the last step has finished or been skipped, so
            // the final true comes one spacing after the last chunk.
            p.Done = true;
            Plugin.Log.LogInfo("[CATCHUP] " + who + " is up to date (" + p.TotalSent + " message(s) in total)");
            return true;
        }

        /// <summary>
        /// Looks for a view on the component's own object first, then in its parents. Any exception
        /// from Unity gives null.
        /// </summary>
        private static PhotonView ViewOf(Component c)
        {
            try
            {
                if (c == null) return null;
                PhotonView v = c.GetComponent<PhotonView>();
                if (v == null) v = c.GetComponentInParent<PhotonView>();
                return v;
            }
            catch { return null; }
        }

        // An RPC from the object's view, to the one player only.
        private static bool Send(Component c, string method, Player to, params object[] args)
        {
            PhotonView view = ViewOf(c);
            // A view id of 0 means the view has no id, so nothing is sent and the caller counts no
            // message.
            if (view == null || view.ViewID == 0) return false;
            try { view.RPC(method, to, args); return true; }
            catch (Exception e)
            {
                _errors++;
                // The warning cap keeps a level full of broken objects from flooding the log.
                if (_errors <= 6) Plugin.Log.LogWarning("[CATCHUP] " + method + " on " + c.name + ": " + e.Message);
                return false;
            }
        }

        private static float F(object o, string field, float def)
        {
            try { FieldInfo fi = Game.FieldOf(o.GetType(), field); return fi == null ? def : Convert.ToSingle(fi.GetValue(o)); }
            catch { return def; }
        }

        private static int I(object o, string field, int def)
        {
            try { FieldInfo fi = Game.FieldOf(o.GetType(), field); return fi == null ? def : Convert.ToInt32(fi.GetValue(o)); }
            catch { return def; }
        }

        private static bool B(object o, string field, bool def)
        {
            try { FieldInfo fi = Game.FieldOf(o.GetType(), field); return fi == null ? def : Convert.ToBoolean(fi.GetValue(o)); }
            catch { return def; }
        }

        // All objects of a type, listed once per step and worked off in chunks.
        private static List<object> Take<T>(Plan p) where T : UnityEngine.Object
        {
            // The list is filled once per step, since Advance clears Cache between steps, and it
            // includes inactive objects. Objects that appear after the first chunk aren't picked
            // up.
            if (p.Cache == null)
                p.Cache = UnityEngine.Object.FindObjectsOfType<T>(true).Cast<object>().ToList();
            return p.Cache;
        }

        // Works (and may send) off objects of one type within a budget per frame;
        // true when the whole list has been worked off.
        private static bool Each<T>(Plan p, Func<T, int> work) where T : UnityEngine.Object
        {
            List<object> li = Take<T>(p);
            int spent = 0;
            while (p.Cursor < li.Count && spent < Budget)
            {
                T o = li[p.Cursor++] as T;
                if (o == null) continue;  // gone meanwhile
                // When work throws, sent stays 0 and the object still costs one unit of budget.
                int sent = 0;
                try { sent = work(o); }
                catch (Exception e)
                {
                    _errors++;
                    if (_errors <= 6) Plugin.Log.LogWarning("[CATCHUP] " + e.Message);
                }
                p.Sent += sent;
                // Every object costs at least 1, and one that sent more costs what it sent. With a
                // budget of 60, a chunk covers 60 objects that send nothing, or 20 objects that
                // send 3 each.
                spent += Math.Max(1, sent);
            }
            return p.Cursor >= li.Count;
        }

        private static int ActorOf(PlayerAvatar a)
        {
            // Gives -1 when the view can't be read.
            try { return a.photonView.OwnerActorNr; } catch { return -1; }
        }

        // The level's volumes and switches.
        private static bool PropSwitches(Player to, Plan p)
        {
            ValuableDirector vd = ValuableDirector.instance;
            // A single message, so this step always finishes in one chunk.
            if (vd != null && Send(vd, "VolumesAndSwitchSetupRPC", to)) p.Sent++;
            return true;
        }

        // Host only - the ids of scene objects removed during the level, for RemovedObjects.
        internal static readonly List<int> GoneIds = new List<int>();

        /// <summary>
        /// Records the view id of a scene object that the host is removing, so RemovedObjects can
        /// replay the removal later.
        /// </summary>
        internal static void NoteGone(object inst)
        {
            try
            {
                if (!Game.IsHost()) return;
                Component c = inst as Component;
                if (c == null) return;
                PhotonView v = ViewOf(c);
                if (v == null) return;
                int id = v.ViewID;
                // Only ids from 1 to 999 are kept, the range PUN gives to scene-owned views. A
                // repeated id is stored once.
                if (id <= 0 || id >= 1000) return;
                if (!GoneIds.Contains(id)) GoneIds.Add(id);
            }
            catch { }
        }

        /// <summary>
        /// Walks GoneIds directly instead of Cache. Ids that are skipped still cost one unit of
        /// budget each.
        /// </summary>
        private static bool RemovedObjects(Player to, Plan p)
        {
            int spent = 0;
            while (p.Cursor < GoneIds.Count && spent < Budget)
            {
                int id = GoneIds[p.Cursor++];
                spent++;
                try
                {
                    if (PhotonView.Find(id) != null) continue;  // still there, nothing to remove
                    // The view of what's gone is removed on the host, so the message must
                    // come from a stand-in with the same id.
                    GameObject go = new GameObject("lw_gone_" + id);
                    // A temporary object whose PhotonView carries the removed id sends the RPC, so
                    // the new player's object with that id receives it. The finally block destroys
                    // the temporary object even when the RPC throws.
                    try
                    {
                        PhotonView stand = go.AddComponent<PhotonView>();
                        stand.ViewID = id;
                        stand.RPC("DestroyPhysGrabObjectRPC", to);
                        p.Sent++;
                    }
                    finally { UnityEngine.Object.Destroy(go); }
                }
                catch (Exception e)
                {
                    _errors++;
                    if (_errors <= 6) Plugin.Log.LogWarning("[CATCHUP] removed object " + id + ": " + e.Message);
                }
            }
            // The cursor indexes the shared list, so ids added while the step is running are still
            // reached in a later chunk.
            return p.Cursor >= GoneIds.Count;
        }

        // The map opens the rooms where a character has been. The host's character is
        // shown to the new player in every explored room, one per step, so his map
        // opens them too.
        //
        // His character goes back where it was afterwards.
        private static bool MapRooms(Player to, Plan p)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            // Uses the host's own avatar, so the step is skipped when the host's avatar is missing
            // or dead.
            if (me == null || me.photonView == null || Game.IsDead(me)) return true;
            // Cache holds boxed Vector3 positions, one for each explored room. It is built once,
            // on the step's first chunk.
            if (p.Cache == null)
            {
                List<object> li = new List<object>();
                foreach (RoomVolume r in UnityEngine.Object.FindObjectsOfType<RoomVolume>(true))
                {
                    if (r == null || !Game.Get<bool>(r, "Explored", false)) continue;
                    // Explored truck and extraction rooms are left out.
                    if (Game.Get<bool>(r, "Truck", false) || Game.Get<bool>(r, "Extraction", false)) continue;
                    Vector3? at = null;
                    // The position is the world-space centre of the room's first BoxCollider, or
                    // else the bounds centre of any collider. A room with no collider is skipped.
                    BoxCollider box = r.GetComponentInChildren<BoxCollider>(true);
                    if (box != null) at = box.transform.TransformPoint(box.center);
                    else
                    {
                        Collider col = r.GetComponentInChildren<Collider>(true);
                        if (col != null) at = col.bounds.center;
                    }
                    if (at.HasValue) li.Add(at.Value);
                }
                p.Cache = li;
                // With no rooms, the step ends and no return spawn is sent.
                if (li.Count == 0) return true;
                Plugin.Log.LogInfo("[MAP] showing my character in " + li.Count + " explored room(s) to the new player, so his map opens them");
            }
            List<object> rooms = p.Cache;
            // One room per chunk: 10 explored rooms take 10 chunks, plus one more that sends the
            // avatar back to its real position.
            if (p.Cursor < rooms.Count)
            {
                Vector3 pos = (Vector3)rooms[p.Cursor++];
                try
                {
                    // Sent with the host avatar's current rotation and false as the third
                    // argument.
                    me.photonView.RPC("SpawnRPC", to, pos, me.transform.rotation, false);
                    p.Sent++;
                }
                catch (Exception e)
                {
                    _errors++;
                    if (_errors <= 6) Plugin.Log.LogWarning("[MAP] " + e.Message);
                    // A failed spawn ends the step at once.
                    return true;
                }
                return false;
            }
            // And back where he really is.
            try { me.photonView.RPC("SpawnRPC", to, me.transform.position, me.transform.rotation, false); p.Sent++; }
            catch (Exception e) { Plugin.Log.LogWarning("[MAP] put back: " + e.Message); }
            return true;
        }

        // Doors broken or torn off.
        private static bool Hinges(Player to, Plan p)
        {
            // A broken or dead hinge gets the break message, and a dead one also gets the destroy
            // message, so a dead hinge costs 2 messages and a broken one 1.
            return Each<PhysGrabHinge>(p, h =>
            {
                bool dead = B(h, "dead", false);
                bool broken = B(h, "broken", false);
                int sent = 0;
                if (broken || dead) { if (Send(h, "HingeBreakRPC", to)) sent++; }
                if (dead) { if (Send(h, "DestroyHingeRPC", to)) sent++; }
                return sent;
            });
        }

        // Monsters - spawned or not, where the game has set them up.
        private static bool Enemies(Player to, Plan p)
        {
            return Each<EnemyParent>(p, e =>
            {
                // If SetupDone can't be read, the monster counts as set up.
                if (!B(e, "SetupDone", true)) return 0;
                bool spawned = B(e, "Spawned", false);
                // Every monster that is set up gets exactly one of the two RPCs, matching its
                // Spawned flag.
                return Send(e, spawned ? "SpawnRPC" : "DespawnRPC", to) ? 1 : 0;
            });
        }

        // The balloons that aren't popped, with the position, size and speed of each.
        private static bool Balloons(Player to, Plan p)
        {
            return Each<EnemyBirthdayBoy>(p, b =>
            {
                // The dictionary is keyed by Vector3 positions. An entry with another key type, no
                // GameObject, a popped balloon or no moveTransform is skipped. A failing entry is
                // dropped silently and doesn't count toward _errors.
                IDictionary dict = Game.Get<IDictionary>(b, "balloons", null);
                if (dict == null) return 0;
                int sent = 0;
                foreach (DictionaryEntry de in dict)
                {
                    try
                    {
                        GameObject bal = de.Value as GameObject;
                        if (bal == null || !(de.Key is Vector3)) continue;
                        BirthdayBoyBalloon balloon = bal.GetComponent<BirthdayBoyBalloon>();
                        if (balloon == null || B(balloon, "popped", false)) continue;
                        Transform tr = Game.Get<Transform>(balloon, "moveTransform", null);
                        if (tr == null) continue;
                        // Sent from the monster's view with the key position, the balloon's
                        // current position and scale, and its randomSpeed, which defaults to 1.
                        if (Send(b, "SpawnBalloonRPC", to, (Vector3)de.Key, tr.position, tr.localScale,
                                 F(balloon, "randomSpeed", 1f)))
                            sent++;
                    }
                    catch { }
                }
                return sent;
            });
        }

        // Loot already discovered.
        private static bool Discovered(Player to, Plan p)
        {
            // Undiscovered loot sends nothing but still costs one unit of budget.
            return Each<ValuableObject>(p, v => !B(v, "discovered", false)
                ? 0
                : (Send(v, "DiscoverRPC", to) ? 1 : 0));
        }

        // The health of cosmetic world objects, so their damage shows.
        private static bool CosmeticHealth(Player to, Plan p)
        {
            // Every cosmetic object gets its health, undamaged ones included. The health defaults
            // to 100 when it can't be read.
            return Each<CosmeticWorldObject>(p, c => Send(c, "HealthUpdateRPC", to,
                F(c, "health", 100f)) ? 1 : 0);
        }

        // Death heads of the other dead players.
        private static bool DeathHeads(Player to, Plan p)
        {
            return Each<PlayerDeathHead>(p, h =>
            {
                PlayerAvatar a = Game.Get<PlayerAvatar>(h, "playerAvatar", null);
                // Leaves out the new player's own head and the heads of living players.
                if (a == null || ActorOf(a) == to.ActorNumber || !Game.IsDead(a) || a.photonView == null) return 0;
                // The argument is the dead player's view id.
                return Send(h, "SetupRPC", to, a.photonView.ViewID) ? 1 : 0;
            });
        }

        // The other players - dead ones and their health - to the new player alone.
        private static bool Players(Player to, Plan p)
        {
            // Not chunked: all players are handled in a single call.
            foreach (PlayerAvatar pl in Game.Players())
            {
                try
                {
                    if (pl == null || pl.photonView == null || ActorOf(pl) == to.ActorNumber) continue;
                    if (Game.IsDead(pl) && Send(pl, "PlayerDeathRPC", to, -1)) p.Sent++;
                    PlayerHealth ph = Game.Get<PlayerHealth>(pl, "playerHealth", null);
                    // Health and maxHealth default to 100 and are sent for living and dead players
                    // alike.
                    if (ph != null && Send(ph, "UpdateHealthRPC", to,
                            I(ph, "health", 100), I(ph, "maxHealth", 100), false, false))
                        p.Sent++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[CATCHUP] player: " + e.Message); }
            }
            return true;
        }

        // The haul list, entry by entry.
        private static bool HaulList(Player to, Plan p)
        {
            // Without a list there is nothing to send, and the step ends.
            IList list = Game.Get<IList>(RoundDirector.instance, "dollarHaulList", null);
            if (list == null) return true;
            // A copy of the list, so changes to the live list while sending don't shift the
            // cursor.
            if (p.Cache == null) p.Cache = list.Cast<object>().ToList();
            int spent = 0;
            while (p.Cursor < p.Cache.Count && spent < Budget)
            {
                GameObject go = p.Cache[p.Cursor++] as GameObject;
                if (go == null) continue;
                ValuableObject v = go.GetComponent<ValuableObject>();
                // Only entries that were actually sent use up budget, so entries that are skipped
                // cost nothing here.
                if (v != null && Send(v, "AddToDollarHaulListRPC", to)) { p.Sent++; spent++; }
            }
            return p.Cursor >= p.Cache.Count;
        }

        // The view of the game's network manager.
        private static PhotonView PunView()
        {
            // Prefers the manager's photonView field and falls back to the component on its
            // object.
            PunManager pm = PunManager.instance;
            if (pm == null) return null;
            PhotonView v = Game.Get<PhotonView>(pm, "photonView", null);
            if (v == null) return pm.GetComponent<PhotonView>();
            return v;
        }

        // The host's stat dictionaries: every entry whose value is a number, text or flag
        // goes out, in packs of up to three groups, the last one closing the sync. Then
        // the haul total and, in the shop, the cart total.
        private static bool Stats(Player to, Plan p)
        {
            // Runs in one chunk. Without a usable network view, none of the three parts is sent.
            PhotonView pv = PunView();
            if (pv == null || pv.ViewID == 0) return true;
            try
            {
                IDictionary all = Game.Get<IDictionary>(StatsManager.instance, "dictionaryOfDictionaries", null);
                if (all != null)
                {
                    // Packs of up to three groups, to keep each message small.
                    List<Hashtable> packs = new List<Hashtable>();
                    Hashtable cur = new Hashtable();
                    foreach (DictionaryEntry o in all)
                    {
                        IDictionary inner = o.Value as IDictionary;
                        // Only groups with a string key and a dictionary value are taken.
                        if (inner == null || !(o.Key is string)) continue;
                        Hashtable group = new Hashtable();
                        foreach (DictionaryEntry i in inner)
                        {
                            if (!(i.Key is string)) continue;
                            // Entries of any other value type, such as nested dictionaries, are
                            // dropped.
                            if (i.Value is int || i.Value is string || i.Value is float || i.Value is bool)
                                group[i.Key] = i.Value;
                        }
                        cur[o.Key] = group;  // even an empty one - it marks the group as existing
                        // With 7 groups, the packs hold 3, 3 and 1 groups, and only the third RPC
                        // carries true.
                        if (cur.Count >= 3) { packs.Add(cur); cur = new Hashtable(); }
                    }
                    if (cur.Count > 0) packs.Add(cur);
                    for (int i = 0; i < packs.Count; i++)
                    {
                        pv.RPC("ReceiveSyncData", to, packs[i], i == packs.Count - 1);
                        p.Sent++;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CATCHUP] stat dictionaries: " + e.Message); }
            // Each part has its own try block, so the haul total and the cart total still go out
            // when the dictionaries fail.
            try
            {
                RoundDirector rd = RoundDirector.instance;
                if (rd != null) { pv.RPC("SyncHaul", to, I(rd, "totalHaul", 0)); p.Sent++; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CATCHUP] haul total: " + e.Message); }
            try
            {
                ShopManager sm = ShopManager.instance;
                // The cart total is sent only while the run is in the shop.
                if (sm != null && SemiFunc.RunIsShop()) { pv.RPC("UpdateShoppingCostRPC", to, I(sm, "totalCost", 0)); p.Sent++; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CATCHUP] cart total: " + e.Message); }
            return true;
        }

        // The values of items and loot, the way the host has them now: items with a
        // value above zero through GetValueRPC, loot whose dollar value is set through
        // DollarValueSetRPC.
        private static bool Values(Player to, Plan p)
        {
            // One list with the items first and the loot after, walked by a single Cursor across
            // both.
            if (p.Cache == null)
            {
                // Items before the loot.
                List<object> li = new List<object>();
                li.AddRange(UnityEngine.Object.FindObjectsOfType<ItemAttributes>(true).Cast<object>());
                li.AddRange(UnityEngine.Object.FindObjectsOfType<ValuableObject>(true).Cast<object>());
                p.Cache = li;
            }
            int spent = 0;
            while (p.Cursor < p.Cache.Count && spent < Budget)
            {
                object o = p.Cache[p.Cursor++];
                ItemAttributes a = o as ItemAttributes;
                if (a != null)
                {
                    int value = I(a, "value", 0);
                    // Items with a value of zero or less are skipped and cost no budget.
                    if (value > 0 && Send(a, "GetValueRPC", to, value)) { p.Sent++; spent++; }
                }
                else
                {
                    ValuableObject v = o as ValuableObject;
                    // Only loot whose dollar value has been set is sent. The value defaults to 0.
                    if (v != null && B(v, "dollarValueSet", false) &&
                        Send(v, "DollarValueSetRPC", to, F(v, "dollarValueCurrent", 0f))) { p.Sent++; spent++; }
                }
            }
            return p.Cursor >= p.Cache.Count;
        }

        // The item names, from ItemAttributes.instanceName, sent through the network
        // manager's SetItemNameRPC with the item's view id.
        private static bool ItemNames(Player to, Plan p)
        {
            // The name goes out through the network manager's view, with the item's view id as an
            // argument, not through the item's own view.
            PhotonView pv = PunView();
            if (pv == null || pv.ViewID == 0) return true;
            return Each<ItemAttributes>(p, a =>
            {
                string name = Game.Get<string>(a, "instanceName", null);
                PhotonView iv = ViewOf(a);
                // An item with no name or no usable view sends nothing and costs one unit of
                // budget.
                if (string.IsNullOrEmpty(name) || iv == null || iv.ViewID == 0) return 0;
                try { pv.RPC("SetItemNameRPC", to, name, iv.ViewID); return 1; }
                catch { return 0; }
            });
        }

        // The batteries: switched off, given the bars for their charge, then switched
        // back to their real state.
        private static bool Batteries(Player to, Plan p)
        {
            return Each<ItemBattery>(p, b =>
            {
                int bars = I(b, "batteryBars", 0);
                float life = Mathf.Clamp(F(b, "batteryLife", 100f), 0f, 100f);
                bool active = B(b, "batteryActive", false);
                // For example, 5 bars at a life of 47 give RoundToInt(2.35) = 2 full bars. With 0
                // bars the result is 0, and the clamps keep it between 0 and bars.
                int fullBars = bars <= 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt(life / 100f * bars), 0, bars);
                int sent = 0;
                // Three RPCs per battery, so a chunk covers 20 batteries when every send succeeds.
                if (Send(b, "BatteryToggleRPC", to, false)) sent++;
                if (Send(b, "BatteryFullPercentChangeRPC", to, fullBars, false, life, false)) sent++;
                if (Send(b, "BatteryToggleRPC", to, active)) sent++;
                return sent;
            });
        }

        /// <summary>
        /// The progress of one new player. Step indexes the steps array, and Cursor, Cache and Sent
        /// belong to the current step. Next is the earliest time at which Advance does work again.
        /// </summary>
        internal sealed class Plan
        {
            internal int Step;
            internal int Cursor;
            internal float Next;
            internal int Sent;
            internal int TotalSent;
            internal List<object> Cache;
            internal bool Done;
            internal bool Level;
        }

        /// <summary>
        /// One row of the step table. On is re-read on every Advance call, and OnlyLevel skips the
        /// step when the plan isn't for a level.
        /// </summary>
        private struct StepDef
        {
            internal string Name;
            internal bool OnlyLevel;
            internal Func<bool> On;
            internal StepRun Run;
        }

        /// <summary>
        /// Returns true when the step is finished. False means Advance runs it again for the next
        /// chunk.
        /// </summary>
        private delegate bool StepRun(Player to, Plan p);
    }
}
