using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LobbyWarden
{
    /* ============================================================
       Cleanup of the lobby room.

       A game that stays open for hours leaves objects in the room cache:
       spawns and buffered messages that the server remembers and gives to
       every new arrival. A new level creates many of those at once.

       With "Keep the lobby open" on, when the host changes level the mod
       removes the old level's stored spawns and buffered messages from the
       room. Objects the game destroys during play have their stored spawn
       removed too. So a player who joins later does not receive them.

       The Photon members used for this are private and are read once. If a
       build of the game no longer has them, the mod logs that and leaves the
       room alone.
       ============================================================ */
    internal static class RoomCache
    {
        private const System.Reflection.BindingFlags All =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;

        /// <summary>
        /// Filled once by Setup; when any member ClearSpawn needs is missing, _ready stays false
        /// and every cleanup path returns without touching the room.
        /// </summary>
        private static FieldInfo _removeFilter, _keySeven, _cleanOptions, _runtimeInst, _removedLocal;
        private static MethodInfo _raise;
        private static bool _ready, _warned;
        private static float _quietUntil;
        private static int _destroyedClears;
        private static int _destroyedLogged;

        // Time at which the message queue started running again; -1 while it is paused.
        private static float _queueSince = -1f;
        /// <summary>
        /// The instantiation IDs whose stored spawn was removed at the last level change;
        /// DestroyPre and ClearLate skip these so no ID is sent for removal twice.
        /// </summary>
        private static HashSet<int> _clearedLast = new HashSet<int>();
        /// <summary>
        /// Instantiation IDs destroyed while the message queue was paused; Tick or the next
        /// ChangePre removes them, and ClearLate always empties the set.
        /// </summary>
        private static readonly HashSet<int> _lateDestroyed = new HashSet<int>();

        // At most this many objects have their buffered messages removed per level change.
        private const int MaxBufferedClears = 900;

        /// <summary>
        /// Other code can read this to tell whether the room cleanup is working in this build.
        /// </summary>
        internal static bool Available { get { return _ready; } }

        internal static void Apply(Harmony h)
        {
            try
            {
                // Setup must run before any patch goes on, because every prefix checks _ready.
                Setup();
                if (!_ready)
                {
                    Plugin.Log.LogWarning("[CACHE] this Photon build has no room-cache calls: the room is not cleaned");
                    return;
                }
                int any = 0;

                // The stored data is about the level we are leaving, so it is cleaned
                // before the level changes.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(RunManager))
                    .Where(x => x.Name == "ChangeLevel"))
                {
                    // Every overload named ChangeLevel gets the prefix, so the cleanup runs
                    // whichever overload the game calls.
                    h.Patch(m, prefix: new HarmonyMethod(typeof(RoomCache), "ChangePre"));
                    any++;
                }
                if (any == 0)
                {
                    Plugin.Log.LogWarning("[CACHE] RunManager.ChangeLevel not found: old levels are not removed from the room");
                }

                // The level generator keeps its view between levels; its old buffered
                // messages are removed when it starts building the new level.
                MethodInfo gen = AccessTools.Method(typeof(LevelGenerator), "Start");
                if (gen != null)
                {
                    h.Patch(gen, prefix: new HarmonyMethod(typeof(RoomCache), "GeneratorPre"));
                }
                else
                {
                    Plugin.Log.LogWarning("[CACHE] LevelGenerator.Start not found");
                }

                // Between level changes, an object that the game destroys leaves its
                // stored spawn behind, and a new player would get it.
                MethodInfo destroy = AccessTools.Method(typeof(PhotonView), "OnDestroy");
                // Without removedFromLocalViewList, DestroyPre could not tell PUN's own removal
                // from a game destroy, so the hook is left off.
                if (destroy != null && _removedLocal != null)
                {
                    h.Patch(destroy, prefix: new HarmonyMethod(typeof(RoomCache), "DestroyPre"));
                }
                else
                {
                    Plugin.Log.LogWarning("[CACHE] PhotonView.OnDestroy not found: objects destroyed in play stay in the room");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[CACHE] could not hook: " + e.Message);
            }
        }

        private static void Setup()
        {
            System.Type photon = typeof(PhotonNetwork);
            _removeFilter = photon.GetField("removeFilter", All);
            _keySeven = photon.GetField("keyByteSeven", All);
            _cleanOptions = photon.GetField("ServerCleanOptions", All);
            foreach (MethodInfo m in photon.GetMethods(All))
            {
                if (m.Name != "RaiseEventInternal") { continue; }
                ParameterInfo[] pi = m.GetParameters();
                // Only the four-parameter overload whose first argument is a byte event code is
                // taken; ClearSpawn calls it with exactly that argument order.
                if (pi.Length == 4 && pi[0].ParameterType == typeof(byte))
                {
                    _raise = m; break;
                }
            }
            _runtimeInst = typeof(PhotonView).GetField("isRuntimeInstantiated", All);
            _removedLocal = typeof(PhotonView).GetField("removedFromLocalViewList", All);
            // removedFromLocalViewList is not required here; only the destroy hook depends on it.
            _ready = _removeFilter != null && _keySeven != null
                && _cleanOptions != null && _raise != null && _runtimeInst != null;
            if (!_ready)
            {
                Plugin.Log.LogInfo("[CACHE] missing Photon members: filter=" + (_removeFilter != null) + " key=" + (_keySeven != null)
                    + " options=" + (_cleanOptions != null) + " raise=" + (_raise != null) + " runtime=" + (_runtimeInst != null));
            }
        }

        private static bool On()
        {
            try
            {
                // Only the master client in a room cleans, because only it may remove room-cache
                // events for other players. Any exception, such as config not bound yet, counts as
                // off.
                return _ready && Cfg.LobbyKeepOpen != null && Cfg.LobbyKeepOpen.Value
                    && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            }
            catch { return false; }
        }

        /* Removes the stored spawn from the room: the event that put it there is
         * looked for and removed. The object in this client is not touched. */
        private static bool ClearSpawn(int instantiationId)
        {
            // Instantiation IDs below 1 never have a stored spawn, so nothing is sent.
            if (!_ready || instantiationId < 1) { return false; }
            try
            {
                Hashtable filter = _removeFilter.GetValue(null) as Hashtable;
                object key = _keySeven.GetValue(null);
                RaiseEventOptions opt = _cleanOptions.GetValue(null) as RaiseEventOptions;
                if (filter == null || key == null || opt == null) { return false; }
                // The shared filter and option objects are filled in on each call and passed to
                // the event raise; event code 202 together with RemoveFromRoomCache removes the
                // cached spawn event that has this ID.
                filter[key] = instantiationId;
                opt.CachingOption = EventCaching.RemoveFromRoomCache;
                _raise.Invoke(null, new object[] { (byte)202, filter, opt, SendOptions.SendReliable });
                return true;
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged, so a failing call during a level change with
                // hundreds of objects does not flood the log.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[CACHE] could not remove a stored spawn: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
                }
                return false;
            }
        }

        /* Removes the stored remote calls of one object: the messages the room is
         * holding for it and would replay to a new player. With a method name, only
         * the calls of that method are removed. */
        private static void ClearBuffered(int viewId, string method)
        {
            // View ID 0 means no network ID has been given, so there is nothing to remove.
            if (viewId == 0) { return; }
            try
            {
                PhotonNetwork.RemoveBufferedRPCs(viewId, method, null);
            }
            catch (System.Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[CACHE] could not remove stored messages: " + e.Message);
                }
            }
        }

        private static PhotonView RunManagerView()
        {
            try
            {
                RunManager rm = RunManager.instance;
                if (rm == null) { return null; }
                FieldInfo f = AccessTools.Field(typeof(RunManager), "runManagerPUN");
                Component c = f == null ? null : f.GetValue(rm) as Component;
                return c == null ? null : c.GetComponent<PhotonView>();
            }
            catch { return null; }
        }

        private static bool IsRuntime(PhotonView v)
        {
            try { return _runtimeInst != null && (bool)_runtimeInst.GetValue(v); }
            catch { return false; }
        }

        private static void ChangePre()
        {
            try
            {
                if (!On()) { return; }
                // The main menu and a restart are not leaving a level that stays in play, so the
                // cache is left as it is.
                if (SemiFunc.MenuLevel() || Game.Get<bool>(RunManager.instance, "restarting", false)) { return; }

                PhotonView keep = RunManagerView();
                // The argument true also gathers inactive objects, whose stored data would still
                // be replayed.
                PhotonView[] all = Object.FindObjectsOfType<PhotonView>(true);

                List<PhotonView> scene = new List<PhotonView>(), runtime = new List<PhotonView>();
                foreach (PhotonView v in all)
                {
                    if (v == null) { continue; }
                    Scene s = v.gameObject.scene;
                    // A buildIndex of -1 means a scene that is not built, such as
                    // DontDestroyOnLoad. Objects there outlive the level change and must keep
                    // their data.
                    if (s.buildIndex == -1) { continue; }
                    if (keep != null && v == keep) { continue; }
                    if (IsRuntime(v)) { runtime.Add(v); }
                    else { scene.Add(v); }
                }

                int cleared = 0, buffered = 0, late = 0;
                HashSet<int> spawned = new HashSet<int>();

                foreach (PhotonView v in runtime)
                {
                    // A view whose ViewID differs from its InstantiationId is a child view of a
                    // spawn; removing the root's spawn event already covers it.
                    if (v.InstantiationId >= 1 && v.ViewID == v.InstantiationId && ClearSpawn(v.InstantiationId))
                    {
                        cleared++;
                        spawned.Add(v.InstantiationId);
                    }
                }
                // This runs after the spawn loop so that IDs just removed are passed in and not
                // sent a second time.
                late = ClearLate(spawned);

                foreach (PhotonView v in scene)
                {
                    // Scene views come first, so when the 900 cap is reached the cap falls on
                    // runtime objects. For example, 850 scene views leave room for only 50 runtime
                    // views.
                    if (buffered >= MaxBufferedClears) { break; }
                    ClearBuffered(v.ViewID, null);
                    buffered++;
                }
                foreach (PhotonView v in runtime)
                {
                    if (buffered >= MaxBufferedClears) { break; }
                    ClearBuffered(v.ViewID, null);
                    buffered++;
                }

                // the run manager's view stays; only its level messages are removed
                if (keep != null)
                {
                    // Only these two methods are removed, so the run manager's other buffered
                    // calls stay in the room for players who join later.
                    ClearBuffered(keep.ViewID, "UpdateLevelRPC");
                    ClearBuffered(keep.ViewID, "AllPlayersDeadRPC");
                }

                _clearedLast = spawned;
                // For 8 seconds after the change, game destroys are not cleaned one by one; the
                // change itself has just handled the old level.
                _quietUntil = Time.unscaledTime + 8f;
                Plugin.Log.LogInfo("[CACHE] level change: removed " + cleared + " stored spawn(s) and the stored messages of "
                    + buffered + " object(s) of the old level"
                    + (buffered >= MaxBufferedClears ? " (capped)" : "")
                    + "; " + _destroyedClears + " object(s) destroyed during play were removed earlier"
                    + (late > 0 ? "; " + late + " destroyed while loading" : ""));
                // The per-level counters restart, so the cap of 6 destroy log lines applies to
                // each level.
                _destroyedClears = 0;
                _destroyedLogged = 0;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[CACHE] level change: " + e.Message);
            }
        }

        /* When the generator starts building a level that is not generated yet,
         * the buffered messages its view still holds from the old level are removed. */
        private static void GeneratorPre(LevelGenerator __instance)
        {
            try
            {
                // Generated is already true on a level that was built, so a second Start call does
                // not wipe messages that belong to the new level.
                if (!On() || __instance == null || __instance.Generated) { return; }
                PhotonView v = __instance.GetComponent<PhotonView>();
                if (v == null || v.ViewID == 0) { return; }
                ClearBuffered(v.ViewID, null);
                Plugin.Log.LogInfo("[CACHE] new level: the generator's old stored messages were removed");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[CACHE] generator: " + e.Message);
            }
        }

        // objects that were destroyed while the message queue was not running.
        private static int ClearLate(HashSet<int> skip)
        {
            int n = 0;
            try
            {
                foreach (int id in _lateDestroyed)
                {
                    if (skip != null && skip.Contains(id)) { continue; }
                    if (_clearedLast.Contains(id)) { continue; }
                    // A view that can still be found was not really destroyed, so its spawn must
                    // stay in the room.
                    if (PhotonView.Find(id) != null) { continue; }   // not actually destroyed
                    if (ClearSpawn(id))
                    {
                        // Buffered messages are removed only when the spawn removal was sent.
                        ClearBuffered(id, null);
                        n++;
                    }
                }
            }
            catch { }
            // Cleared even after an exception, so a bad entry cannot make this retry forever.
            _lateDestroyed.Clear();
            return n;
        }

        // Watches the message queue: once it has been running again for two seconds,
        // the objects destroyed while it was paused are removed from the room.
        internal static void Tick()
        {
            try
            {
                if (!_ready) { return; }
                if (!PhotonNetwork.IsMessageQueueRunning)
                {
                    _queueSince = -1f;
                    return;
                }
                // This records the first frame on which the queue is running again after a pause.
                if (_queueSince < 0f) { _queueSince = Time.unscaledTime; }
                if (_lateDestroyed.Count == 0) { return; }

                // Two seconds of a running queue give the load time to settle before the late
                // destroys are removed.
                bool ran = Time.unscaledTime - _queueSince >= 2f;
                if (!ran) { return; }
                // When the option is off or this client is not the master, the pending IDs are
                // dropped, not kept for later.
                if (!On()) { _lateDestroyed.Clear(); return; }

                int n = ClearLate(null);
                if (n > 0)
                {
                    Plugin.Log.LogInfo("[CACHE] " + n + " object(s) destroyed while the level was loading were removed from the room");
                }
            }
            catch { }
        }

        /* Runs when a room object is destroyed. In a staying room an object that the
         * game destroys leaves a stored spawn behind, so a player who joins later
         * gets it. Objects that PUN itself is removing are left alone. */
        private static void DestroyPre(PhotonView __instance)
        {
            try
            {
                PhotonView v = __instance;
                if (v == null || !_ready || !On()) { return; }
                if (v.InstantiationId < 1 || v.ViewID != v.InstantiationId) { return; }
                if (!IsRuntime(v)) { return; }
                // The field is true while PUN removes its own copy after the owner's destroy;
                // removing the room event again would then repeat that work.
                if ((bool)_removedLocal.GetValue(v)) { return; }          // PUN is removing its own copy
                if (v.gameObject.scene.buildIndex == -1) { return; }      // not in a level scene
                if (_clearedLast.Contains(v.InstantiationId)) { return; } // already removed at the level change

                if (!PhotonNetwork.IsMessageQueueRunning)
                {
                    // The message queue is paused while a level loads: the spawn is
                    // removed once the queue runs again.
                    _lateDestroyed.Add(v.InstantiationId);
                    return;
                }
                // During the quiet time after a level change nothing is removed here, and nothing
                // is queued either.
                if (Time.unscaledTime < _quietUntil) { return; }
                // Objects in a scene that is loaded but not active are left alone.
                if (v.gameObject.scene != SceneManager.GetActiveScene()) { return; }

                if (ClearSpawn(v.InstantiationId))
                {
                    _destroyedClears++;
                    ClearBuffered(v.ViewID, null);
                    // Only the first 6 destroys of each level are logged; the count still covers
                    // all of them.
                    if (++_destroyedLogged <= 6)
                    {
                        Plugin.Log.LogInfo("[CACHE] '" + v.gameObject.name + "' (view " + v.ViewID
                            + ") was destroyed by the game: its stored spawn is removed, so a new player does not get it");
                    }
                }
            }
            catch { }
        }
    }
}
