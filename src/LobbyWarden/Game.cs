/*
 * Static helpers through which the rest of the mod reads and changes game state, with most game
 * calls wrapped in try/catch so that a failure becomes false, null, an empty list or a fallback
 * value instead of an exception. Private game members are read through cached reflection (FieldOf,
 * PropOf, Get, Set). Host teleports send living players through the SpawnRPC path and dead players
 * through their death head's PhysGrabObject, then a coroutine checks arrival, retries once and can
 * stand the player up. Location helpers compute floor positions, truck slots and extraction spots,
 * while item and level helpers gather valuables, lay them out in a grid and switch levels. Shared
 * state is the per-player activity memory, the reflection caches and LastError, which failing
 * calls fill in.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Holds no instance state; the static dictionaries below live for the whole session and are
    /// never cleared.
    /// </summary>
    internal static class Game
    {
        // All members declared on one type, public or not, static or instance.
        const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        // --- Activity memory (for the admin panel) -------------------------
        // Every teleport or move notes what happened, so the panel can explain
        // "why did this player move" a few seconds later in the log.
        static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<float, string>> _lastAct =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<float, string>>();

        /// <summary>
        /// Keyed by the avatar's Unity instance ID, so a newer note for the same player overwrites
        /// the older one. It is stamped with unscaled time so that pauses and time scale do not
        /// change its age. Entries are never removed.
        /// </summary>
        internal static void NoteAct(PlayerAvatar p, string what)
        {
            try
            {
                if (p != null) _lastAct[p.GetInstanceID()] = new System.Collections.Generic.KeyValuePair<float, string>(Time.unscaledTime, what);
            }
            catch { }
        }

        /// <summary>
        /// Reports the stored note only while it is no older than "within" seconds. For example, a
        /// note made at 10.0 s and read at 12.5 s with within 5 gives "teleport 'tp' 2.5 s before".
        /// With no note, or one older than 5 s, it gives "nothing in the last 5 s".
        /// </summary>
        internal static string LastAct(PlayerAvatar p, float within)
        {
            try
            {
                System.Collections.Generic.KeyValuePair<float, string> a;
                if (p != null && _lastAct.TryGetValue(p.GetInstanceID(), out a) && Time.unscaledTime - a.Key <= within)
                    return a.Value + " " + (Time.unscaledTime - a.Key).ToString("0.0") + " s before";
            }
            catch { }
            return "nothing in the last " + within.ToString("0") + " s";
        }

        /// <summary>
        /// Only true once a LevelGenerator exists and reports Generated. Any exception gives false.
        /// </summary>
        internal static bool InLevel()
        {
            try
            {
                return LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
            }
            catch { return false; }
        }

        // --- Cached reflection lookups -------------------------------------
        static readonly System.Collections.Generic.Dictionary<Type, System.Collections.Generic.Dictionary<string, FieldInfo>> _fields =
            new System.Collections.Generic.Dictionary<Type, System.Collections.Generic.Dictionary<string, FieldInfo>>();
        /// <summary>
        /// Same scheme as _fields, for properties. Both caches also store null results, so a
        /// missing member is searched for only once per type and name.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Type, System.Collections.Generic.Dictionary<string, PropertyInfo>> _props =
            new System.Collections.Generic.Dictionary<Type, System.Collections.Generic.Dictionary<string, PropertyInfo>>();

        /// <summary>
        /// Looks up the per-type map first, then the name inside it, and stores whatever QuietField
        /// returns, including null. A null type or name returns null and is not cached.
        /// </summary>
        internal static FieldInfo FieldOf(Type t, string name)
        {
            if (t == null || name == null) return null;
            System.Collections.Generic.Dictionary<string, FieldInfo> m;
            if (!_fields.TryGetValue(t, out m))
            { m = new System.Collections.Generic.Dictionary<string, FieldInfo>(); _fields[t] = m; }
            FieldInfo f;
            if (!m.TryGetValue(name, out f))
            { f = QuietField(t, name); m[name] = f; }
            return f;
        }

        /// <summary>
        /// AnyMember includes DeclaredOnly, so each base type has to be asked in turn. The walk
        /// starts at the most derived type, so a field that hides a base field with the same name
        /// wins.
        /// </summary>
        static FieldInfo QuietField(Type t, string name)
        {
            for (Type c = t; c != null; c = c.BaseType)
            {
                FieldInfo f = c.GetField(name, AnyMember);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Accepts only non-indexed properties that have a getter, public or not. The search stops
        /// at the first match up the base-type chain. There is no null check on t; Get only calls
        /// this after checking that its object is not null.
        /// </summary>
        static PropertyInfo PropOf(Type t, string name)
        {
            System.Collections.Generic.Dictionary<string, PropertyInfo> m;
            if (!_props.TryGetValue(t, out m))
            { m = new System.Collections.Generic.Dictionary<string, PropertyInfo>(); _props[t] = m; }
            PropertyInfo p;
            if (!m.TryGetValue(name, out p))
            {
                p = null;
                for (Type c = t; c != null && p == null; c = c.BaseType)
                {
                    PropertyInfo pi = c.GetProperty(name, AnyMember);
                    if (pi != null && pi.GetIndexParameters().Length == 0 && pi.GetGetMethod(true) != null) p = pi;
                }
                m[name] = p;
            }
            return p;
        }

        /// <summary>
        /// Tries a field first and a property second, so a field wins when both share the name. Any
        /// failure, including an unboxing cast to the wrong T (a boxed int read as float throws),
        /// returns the fallback. For example, if chatActive cannot be read, Get&lt;bool&gt;(cm,
        /// "chatActive") returns false.
        /// </summary>
        internal static T Get<T>(object o, string field, T fallback = default)
        {
            try
            {
                if (o == null) return fallback;
                FieldInfo f = FieldOf(o.GetType(), field);
                if (f != null) return (T)f.GetValue(o);
                PropertyInfo p = PropOf(o.GetType(), field);
                return p == null ? fallback : (T)p.GetValue(o, null);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Writes fields only, never properties. A null object, a missing field or a value of the
        /// wrong type all end silently in the catch.
        /// </summary>
        internal static void Set(object o, string field, object value)
        {
            try
            {
                FieldInfo f = FieldOf(o.GetType(), field);
                if (f != null) f.SetValue(o, value);
            }
            catch { }
        }

        // --- Game state helpers ----------------------------------------------
        internal static bool IsHost()
        {
            // True for the master client and for singleplayer, where the local player holds host
            // rights.
            try { return SemiFunc.IsMasterClientOrSingleplayer(); }
            catch { return false; }
        }

        internal static bool IsArena()
        {
            try { return SemiFunc.RunIsArena(); }
            catch { return false; }
        }

        internal static bool InVehicle(PlayerAvatar p)
        {
            try { return p != null && ItemVehicle.GetVehicleForPlayer(p) != null; }
            catch { return false; }
        }

        /// <summary>
        /// Reads the private chatActive flag, so a closed chat and an unreadable flag both give
        /// false.
        /// </summary>
        internal static bool ChatOpen()
        {
            try
            {
                ChatManager cm = ChatManager.instance;
                return cm != null && Get<bool>(cm, "chatActive");
            }
            catch { return false; }
        }

        /// <summary>
        /// Falls back to the GameObject name when playerName is empty or cannot be read.
        /// </summary>
        internal static string NameOf(PlayerAvatar p)
        {
            string n = Get<string>(p, "playerName");
            return string.IsNullOrEmpty(n) ? p.name : n;
        }

        /// <summary>
        /// The comparison with PlayerAvatar.instance is only the fallback, used when isLocal cannot
        /// be read.
        /// </summary>
        internal static bool IsLocal(PlayerAvatar p)
        {
            return Get(p, "isLocal", p == PlayerAvatar.instance);
        }

        /// <summary>
        /// Reads deadSet and gives false when the flag cannot be read.
        /// </summary>
        internal static bool IsDead(PlayerAvatar p)
        {
            return Get<bool>(p, "deadSet");
        }

        // Every player is gone - dead or disabled.
        internal static bool AllPlayersDead()
        {
            // A missing or empty list gives false, so having no players is never reported as
            // everyone gone. Null entries are skipped, and any entry that is not disabled ends the
            // check with false.
            try
            {
                var list = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
                if (list == null || list.Count == 0) return false;
                foreach (PlayerAvatar a in list)
                {
                    if (a == null) continue;
                    if (!a.isDisabled) return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns a new list without null entries, so callers may change it freely. Any failure,
        /// such as a missing GameDirector, gives an empty list.
        /// </summary>
        internal static System.Collections.Generic.List<PlayerAvatar> Players()
        {
            try { return GameDirector.instance.PlayerList.Where((PlayerAvatar p) => p != null).ToList(); }
            catch { return new System.Collections.Generic.List<PlayerAvatar>(); }
        }

        internal static PlayerAvatar Me()
        {
            // Prefers the static instance and asks SemiFunc only when that is null.
            try { return PlayerAvatar.instance ?? SemiFunc.PlayerAvatarLocal(); }
            catch { return null; }
        }

        /// <summary>
        /// Shared by every caller. The teleport and location helpers set it on failure and
        /// TeleportPlayer and GuestMoveMe clear it on success, so it only describes the most recent
        /// call that touched it.
        /// </summary>
        internal static string LastError = "";

        // --- Teleport ---------------------------------------------------------
        // Host only. Living players move through the game's spawn message,
        // dead players move their death head. "exact" = the position is used
        // as given, no floor search.
        internal static bool TeleportPlayer(PlayerAvatar p, Vector3 pos, Quaternion rot, string why = "tp", bool exact = false)
        {
            // Each early exit sets LastError and returns false, so the caller can show why the
            // move did not happen.
            try
            {
                if (p == null) { LastError = "player missing"; Plugin.Log.LogWarning("[TP] " + why + ": no player"); return false; }
                // Only the host can move players.
                if (!IsHost())
                {
                    LastError = "not the host";
                    Plugin.Log.LogWarning("[TP] " + why + ": not the host");
                    return false;
                }
                // The requested position is kept only for the log line, because pos may be
                // replaced by the floor search.
                Vector3 asked = pos;
                // Calls made with why "tow" skip the info log, the activity note and the
                // arrival-check coroutine.
                bool automatic = why == "tow";
                if (!exact) pos = SafePosition(pos);
                // Guard.Ignore is called before the move is sent, so it is already in place when
                // the spawn message or body move goes out.
                Guard.Ignore(p, 5f);
                if (!automatic) Plugin.Log.LogInfo("[TP] " + why + " " + NameOf(p) + " -> " + pos + " (asked " + asked + ")");
                // NaN or infinite coordinates are rejected here, after the floor search and the
                // log line.
                if (!float.IsFinite(pos.x) || !float.IsFinite(pos.y) || !float.IsFinite(pos.z)) { LastError = "bad position"; return false; }

                // The dead state read now also goes to AfterTeleport, so the later retry uses the
                // same path as the first move.
                bool dead = IsDead(p);
                bool done;
                if (dead)
                {
                    bool made;
                    done = MoveBody(p, pos, rot, true, out made);
                }
                else
                {
                    done = SendSpawn(p, pos, rot);
                }
                if (!done)
                {
                    LastError = "unable to move " + NameOf(p);
                    Plugin.Log.LogWarning("[TP] " + why + ": nothing could be moved for " + NameOf(p));
                    return false;
                }
                if (!automatic) NoteAct(p, "teleport '" + why + "'");
                // The arrival check runs as a coroutine on the plugin object; without a plugin
                // instance, no check or retry happens.
                if (!automatic && Plugin.Instance != null) Plugin.Instance.StartCoroutine(AfterTeleport(p, pos, rot, why, dead));
                LastError = "";
                return true;
            }
            catch (Exception e) { LastError = e.Message; Plugin.Log.LogWarning("Teleport player failed: " + e); return false; }
        }

        // --- Guest: move your own character, used when the host seat is free ---
        // No host rights needed for this: the local player's controller is
        // moved, so the other players see the movement as normal.
        internal static bool GuestMoveMe(Vector3 pos, Quaternion rot, string why)
        {
            try
            {
                // A host is sent to TeleportPlayer, and a guest must have the GuestSelfTeleport
                // option turned on.
                if (IsHost()) { LastError = "you are the host - use the normal teleport"; return false; }
                if (!Cfg.GuestSelfTeleport.Value) { LastError = "Turn Allow me to teleport myself ON"; return false; }
                PlayerAvatar me = Me();
                PlayerController ctrl = PlayerController.instance;
                if (me == null || ctrl == null) { LastError = "no local player"; return false; }
                if (!float.IsFinite(pos.x) || !float.IsFinite(pos.y) || !float.IsFinite(pos.z)) { LastError = "bad position"; return false; }
                Plugin.Log.LogInfo("[TP] guest (self only) " + why + " -> " + pos);
                // Both the transform and a non-kinematic rigidbody are moved, and the velocity is
                // zeroed so the old momentum does not carry the player away from the new spot.
                ctrl.transform.position = pos;
                if (ctrl.rb != null && !ctrl.rb.isKinematic) { ctrl.rb.position = pos; ctrl.rb.linearVelocity = Vector3.zero; }
                // rot is not applied to the controller here; it only reaches AfterTeleport, where
                // a retry passes it to MoveBody.
                if (Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(AfterTeleport(me, pos, rot, why, false));
                LastError = "";
                return true;
            }
            catch (Exception e) { LastError = e.Message; Plugin.Log.LogWarning("[TP] guest move failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Slot 0 is the safety point when the scene has one, otherwise the first spawn point
        /// found.
        /// </summary>
        internal static bool GuestToTruck()
        {
            var slots = TruckSlots();
            if (slots.Count == 0) { LastError = "no truck in this scene"; return false; }
            return GuestMoveMe(slots[0].Pos, slots[0].Rot, "to truck");
        }
        /// <summary>
        /// Places the local player 1 m to the target's right and 0.3 m up, facing the same way as
        /// the target.
        /// </summary>
        internal static bool GuestToPlayer(PlayerAvatar target)
        {
            if (target == null || IsLocal(target)) { LastError = "pick another player"; return false; }
            return GuestMoveMe(target.transform.position + target.transform.right * 1.0f + Vector3.up * 0.3f,
                target.transform.rotation, "to " + NameOf(target));
        }

        // Living players move through the game's own SpawnRPC, sent to every
        // client.
        static bool SendSpawn(PlayerAvatar p, Vector3 pos, Quaternion rot)
        {
            // If the multiplayer check throws, the call is treated as singleplayer and goes
            // through the direct call below.
            try
            {
                bool multi = false;
                try { multi = SemiFunc.IsMultiplayer(); } catch { }
                if (multi && p.photonView != null)
                {
                    // RpcTarget.All includes the sender, so the host moves the player on its own
                    // side as well. The arguments are position, rotation and false.
                    p.photonView.RPC("SpawnRPC", Photon.Pun.RpcTarget.All, new object[] { pos, rot, false });
                    return true;
                }
                // A singleplayer run has no RPC to send through - call the
                // spawn logic directly.
                MethodInfo m = AccessTools.Method(typeof(PlayerAvatar), "SpawnRPC");
                if (m != null) { m.Invoke(p, new object[] { pos, rot, false, default(Photon.Pun.PhotonMessageInfo) }); return true; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TP] spawn message failed: " + e.Message); }
            return false;
        }

        // Moves the death head of a dead player, or the tumble body of a
        // living one (starting the tumble if needed). "madeTumble": set when
        // this call started that tumble.
        static bool MoveBody(PlayerAvatar p, Vector3 pos, Quaternion rot, bool dead, out bool madeTumble)
        {
            // madeTumble is set before the try so the out value is defined on every return path,
            // including exceptions.
            madeTumble = false;
            try
            {
                PhysGrabObject obj = null;
                if (dead)
                {
                    // The death head is read reflectively and its PhysGrabObject is what gets
                    // moved; with no head or no such component, the call returns false.
                    Component d = Get<Component>(p, "playerDeathHead");
                    if (d != null) obj = d.GetComponent<PhysGrabObject>();
                    if (obj == null) return false;
                    // The head is placed 0.4 m above the target; the tumble body below is placed
                    // 0.3 m above it.
                    obj.Teleport(pos + Vector3.up * 0.4f, rot);
                }
                else
                {
                    // The PhysGrabObject is looked for on the tumble object first and through its
                    // physGrabObject field second.
                    PlayerTumble pt = Get<PlayerTumble>(p, "tumble");
                    if (pt == null) return false;
                    obj = pt.GetComponent<PhysGrabObject>();
                    if (obj == null) obj = Get<PhysGrabObject>(pt, "physGrabObject");
                    if (obj == null) return false;
                    // A tumble is only started when none is running, and madeTumble reports
                    // whether this call started it.
                    if (!Get<bool>(pt, "isTumbling"))
                    {
                        pt.TumbleSet(true, false, false);
                        madeTumble = true;
                    }
                    obj.Teleport(pos + Vector3.up * 0.3f, rot);
                }
                // Velocities are only cleared on non-kinematic bodies.
                if (obj.rb != null && !obj.rb.isKinematic)
                {
                    obj.rb.linearVelocity = Vector3.zero;
                    obj.rb.angularVelocity = Vector3.zero;
                }
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TP] body step failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Timeline: at 0.8 s the distance is checked, and within 4 m counts as arrived. Otherwise
        /// one rescue move is made and the distance is checked again 0.8 s later. Then, if
        /// auto-stand is on and the player was alive, a stand-up check follows 0.6 s after that, so
        /// the longest run is about 2.2 s.
        /// </summary>
        static IEnumerator AfterTeleport(PlayerAvatar p, Vector3 pos, Quaternion rot, string why, bool dead)
        {
            yield return new WaitForSeconds(0.8f);
            if (p == null) yield break;
            // Starting at MaxValue means a position that cannot be read counts as not arrived.
            float d = float.MaxValue;
            try { d = Vector3.Distance(p.transform.position, pos); } catch { }
            bool made = false;
            // For example, 3.2 m from the target counts as arrived; 6.0 m triggers the rescue.
            if (d <= 4.0f)
            {
                if (Cfg.TeleportLog.Value) Plugin.Log.LogInfo("[TP] arrived: " + NameOf(p) + " (" + d.ToString("0.0") + " m from the target)");
            }
            else
            {
                Plugin.Log.LogWarning("[TP] " + why + ": " + NameOf(p) + " is " + d.ToString("0.0") + " m from the target after 0.8 s - trying the rescue way");
                // The rescue: if it is the local player and not dead, move its
                // own character too; for the body the body move is done again.
                try
                {
                    // Only the local player's controller can be moved directly from here. For
                    // remote living players, only the body step below runs, and it starts a tumble
                    // if none is active.
                    if (IsLocal(p) && !dead && PlayerController.instance != null)
                    {
                        PlayerController.instance.transform.position = pos;
                        if (PlayerController.instance.rb != null && !PlayerController.instance.rb.isKinematic) PlayerController.instance.rb.linearVelocity = Vector3.zero;
                    }
                    // A rescue on a living player can knock them into a tumble, which is what the
                    // auto-stand step afterwards undoes.
                    MoveBody(p, pos, rot, dead, out made);
                    NoteAct(p, "teleport '" + why + "' (rescue way: body moved)");
                }
                catch (Exception e) { Plugin.Log.LogWarning("[TP] second try failed: " + e.Message); }
                yield return new WaitForSeconds(0.8f);
                if (p != null)
                {
                    // If the position cannot be read, d keeps its earlier value.
                    try { d = Vector3.Distance(p.transform.position, pos); } catch { }
                    if (d <= 4.0f) Plugin.Log.LogInfo("[TP] arrived after the second try: " + NameOf(p));
                    else Plugin.Log.LogWarning("[TP] " + NameOf(p) + " is still " + d.ToString("0.0") + " m away - another mod may be moving this player back");
                }
            }
            // Back on their feet after being dropped where they were
            if (Cfg.TeleportAutoStand.Value && !dead)
            {
                // Skipped for players who were dead at teleport time; the player is checked again
                // for being dead or in a vehicle before standing up.
                yield return new WaitForSeconds(0.6f);
                if (p == null) yield break;
                try
                {
                    var pt = Get<PlayerTumble>(p, "tumble");
                    // Standing up only happens while a tumble is running.
                    if (pt != null && Get<bool>(pt, "isTumbling") && !IsDead(p) && !InVehicle(p))
                    {
                        pt.TumbleSet(false, false, false);
                        NoteAct(p, "stood up after teleport '" + why + "'");
                        Plugin.Log.LogInfo("[TP] " + NameOf(p) + " was knocked over by the teleport and is put back on his feet");
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[TP] stand up: " + e.Message); }
            }
        }

        // Nudges a target position down onto the floor (a short ray from a
        // little above, so it does not catch the ceiling). If nothing is found
        // the position is kept as it is.
        internal static Vector3 SafePosition(Vector3 pos)
        {
            // The first ray starts 0.6 m above and reaches 4.4 m below the target; the second
            // starts 3 m above and reaches 7 m below. The result sits 0.25 m above the hit. For
            // example, a target at y 10 over a floor at y 8 is hit by the first ray and becomes y
            // 8.25. Rays cover all layers and ignore triggers.
            try
            {
                RaycastHit h;
                if (Physics.Raycast(pos + Vector3.up * 0.6f, Vector3.down, out h, 5.0f, ~0, QueryTriggerInteraction.Ignore))
                    return h.point + Vector3.up * 0.25f;
                if (Physics.Raycast(pos + Vector3.up * 3.0f, Vector3.down, out h, 10.0f, ~0, QueryTriggerInteraction.Ignore))
                    return h.point + Vector3.up * 0.25f;
                Plugin.Log.LogWarning("[TP] no floor under " + pos + " - using the spot as it is");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TP] SafePosition: " + e.Message); }
            return pos;
        }

        // --- Locations --------------------------------------------------------
        internal static Vector3 FloorAt(Vector3 p)
        {
            // The ray starts 1.5 m above and reaches 4.5 m below. Unlike SafePosition, a miss
            // still lifts the point 0.5 m instead of keeping it unchanged.
            try
            {
                RaycastHit h;
                if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out h, 6f, ~0, QueryTriggerInteraction.Ignore))
                    return h.point + Vector3.up * 0.3f;
            }
            catch { }
            return p + Vector3.up * 0.5f;
        }

        /// <summary>
        /// A position and facing pair, used for truck slots.
        /// </summary>
        internal struct Spot { public Vector3 Pos; public Quaternion Rot; }

        // Start-wagon slots: the safety point first, then every other start
        // point within 10 m of it, nearest first.
        internal static System.Collections.Generic.List<Spot> TruckSlots()
        {
            // Any failure leaves the list with whatever was added before the exception.
            System.Collections.Generic.List<Spot> res = new System.Collections.Generic.List<Spot>();
            try
            {
                var safety = TruckSafetySpawnPoint.instance;
                // Spawn points marked debug are left out in both branches.
                var points = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None)
                    .Where((SpawnPoint sp) => sp != null && !sp.debug).ToList();
                if (safety != null)
                {
                    Vector3 c = safety.transform.position;
                    res.Add(new Spot { Pos = c + Vector3.up * 0.3f, Rot = safety.transform.rotation });
                    // sqrMagnitude below 100 means closer than 10 m. The safety slot is raised 0.3
                    // m and spawn slots 0.15 m.
                    foreach (SpawnPoint sp in points.Where((SpawnPoint x) => (x.transform.position - c).sqrMagnitude < 100f)
                        .OrderBy((SpawnPoint x) => (x.transform.position - c).sqrMagnitude))
                        res.Add(new Spot { Pos = sp.transform.position + Vector3.up * 0.15f, Rot = sp.transform.rotation });
                    Plugin.Log.LogInfo("[TP] truck: safety point " + c + ", " + (res.Count - 1) + " start slot(s) within 10 m");
                }
                else
                {
                    // Without a safety point, every non-debug spawn point is used in the unsorted
                    // order the search returns.
                    foreach (SpawnPoint sp in points)
                        res.Add(new Spot { Pos = sp.transform.position + Vector3.up * 0.15f, Rot = sp.transform.rotation });
                    Plugin.Log.LogInfo("[TP] truck: no safety point in this scene, using " + res.Count + " start slot(s)");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Truck lookup failed: " + e.Message); }
            // LastError is only set when the list is empty; a non-empty result does not clear it.
            if (res.Count == 0) LastError = "no truck found here (only works inside a level)";
            return res;
        }

        // First truck spot - kept for callers that need one place.
        internal static bool TruckSpot(out Vector3 pos, out Quaternion rot)
        {
            // On failure the outputs stay at zero and identity.
            pos = Vector3.zero; rot = Quaternion.identity;
            var slots = TruckSlots();
            if (slots.Count == 0) { Plugin.Log.LogWarning("[TP] no truck spawn point in this scene"); return false; }
            pos = slots[0].Pos; rot = slots[0].Rot;
            return true;
        }

        // Kept older name, some callers use it.
        internal static bool TryGetTruckSpot(out Vector3 pos, out Quaternion rot)
        {
            // Same result as TruckSpot.
            return TruckSpot(out pos, out rot);
        }

        // Every extraction point of this map: the game keeps its own list.
        internal static System.Collections.Generic.List<ExtractionPoint> ExtractionPoints()
        {
            // Reads RoundDirector's private extractionPointList and keeps only objects that carry
            // an ExtractionPoint. There is no RoundDirector outside a level, so the list is then
            // empty.
            var res = new System.Collections.Generic.List<ExtractionPoint>();
            try
            {
                RoundDirector rd = RoundDirector.instance;
                if (rd == null) return res;
                var list = Get<System.Collections.Generic.List<GameObject>>(rd, "extractionPointList");
                if (list != null)
                    foreach (GameObject o in list)
                    {
                        if (o == null) continue;
                        ExtractionPoint ep = o.GetComponent<ExtractionPoint>();
                        if (ep != null) res.Add(ep);
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Extraction list: " + e.Message); }
            return res;
        }

        // The active extraction point in this level.
        internal static ExtractionPoint ActiveExtraction()
        {
            // Get returns null when RoundDirector.instance is null, so no separate check is
            // needed.
            try { return Get<ExtractionPoint>(RoundDirector.instance, "extractionPointCurrent"); }
            catch { return null; }
        }

        internal static ExtractionPoint.State StateOfExtraction(ExtractionPoint ep)
        {
            // An unreadable state gives default(ExtractionPoint.State).
            return Get<ExtractionPoint.State>(ep, "currentState");
        }

        // Where a player is dropped at the extraction point, with the near
        // floor under it (the capsule must not hang in the air). The bottom of
        // the extraction area is used, or the point itself when the area is
        // missing or far away.
        internal static bool ExtractionSpot(ExtractionPoint ep, out Vector3 pos, out Quaternion rot)
        {
            // The point is chosen in order: the one passed in, then the active one, then the first
            // in the game's list.
            pos = Vector3.zero; rot = Quaternion.identity;
            try
            {
                if (ep == null) ep = ActiveExtraction();
                if (ep == null) ep = ExtractionPoints().FirstOrDefault();
                if (ep == null) { Plugin.Log.LogWarning("[TP] no extraction point found"); LastError = "no extraction point"; return false; }
                Vector3 target = ep.transform.position;
                try
                {
                    // With an enabled, active collider, the bottom centre of its bounds is used;
                    // otherwise the area's transform is used. A target more than 20 m from the
                    // point is replaced by the point itself, so an area 25 m away would not be
                    // used.
                    if (ep.extractionArea != null)
                    {
                        var c = ep.extractionArea.GetComponentInChildren<Collider>(true);
                        if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                            target = new Vector3(c.bounds.center.x, c.bounds.min.y, c.bounds.center.z);
                        else
                            target = ep.extractionArea.transform.position;
                    }
                    // The area is composed next to the point - if it landed far
                    // away, the point itself is used
                    if ((target - ep.transform.position).sqrMagnitude > 20f * 20f) target = ep.transform.position;
                }
                catch { }
                // FloorAt puts the spot 0.3 m above the floor, or 0.5 m above the target when no
                // floor is hit.
                pos = FloorAt(target);
                rot = ep.transform.rotation;
                // Wrapped in its own try so that a failure while building the log line cannot turn
                // a spot that was found into a failure.
                try { Plugin.Log.LogInfo("[TP] extraction point '" + ep.name + "': point " + ep.transform.position + ", area " + target + (ep.safetySpawn != null ? ", safety marker " + ep.safetySpawn.position : "") + " -> standing at " + pos); }
                catch { }
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TP] ExtractionSpot: " + e.Message); return false; }
        }

        // The game's own drop-off spot (RoundDirector's extractionPointCurrent).
        internal static bool ExtractionSpot(out Vector3 pos, out Quaternion rot)
        {
            // Passing null starts the fallback chain at the active extraction point.
            return ExtractionSpot(null, out pos, out rot);
        }

        // A floor spot beside the extraction platform: the platform bounds in
        // X/Z, then 16 directions round it, starting at the given slot. Falls
        // back to the centre if no candidate is free.
        internal static bool ExtractionOutside(ExtractionPoint ep, int slot, out Vector3 pos, out Quaternion rot)
        {
            // Returns false only when ExtractionSpot fails. After that, pos and rot already hold
            // the centre spot, so every later exit returns true with at least that spot.
            if (!ExtractionSpot(ep, out pos, out rot)) return false;
            try
            {
                // Runs the same chain as ExtractionSpot so the same point is found, because
                // ExtractionSpot does not return which point it chose.
                if (ep == null) ep = ActiveExtraction();
                if (ep == null) ep = ExtractionPoints().FirstOrDefault();
                if (ep == null) return true;
                Vector3 centre = pos;
                // The default footprint is a 2 m cube around the centre. It is replaced outright,
                // not merged, by the area collider's bounds when one exists.
                Bounds platform = new Bounds(centre, Vector3.one * 2f);
                try
                {
                    Collider eac = (ep.extractionArea != null) ? ep.extractionArea.GetComponentInChildren<Collider>(true) : null;
                    if (eac != null) platform = eac.bounds;
                }
                catch { }
                // Only enabled static colliders are merged, meaning those with no attached
                // rigidbody. A piece is left out when it is wider than 8 m in X or Z, or when its
                // centre is more than 7 m from the spot.
                foreach (Collider c in ep.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || !c.enabled || c.attachedRigidbody != null) continue;
                    Bounds b = c.bounds;
                    // Large walls and far pieces are not part of the platform.
                    if (Mathf.Max(b.size.x, b.size.z) > 8f) continue;
                    if ((b.center - centre).sqrMagnitude > 7f * 7f) continue;
                    platform.Encapsulate(b);
                }
                // The capsule and line checks use only the Default layer, while FloorAt's ray hits
                // every layer.
                int mask = LayerMask.GetMask("Default");
                // The point's forward is flattened; if it points almost straight up or down, world
                // forward is used instead.
                Vector3 forward = new Vector3(ep.transform.forward.x, 0f, ep.transform.forward.z);
                if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
                forward.Normalize();

                // The 16 directions are 22.5 degrees apart and the start is rotated by slot. For
                // example, slot 3 tries 67.5 degrees first, and 0 degrees at k 13, so different
                // slots spread players round the platform.
                for (int k = 0; k < 16; k++)
                {
                    float ang = ((k + slot) % 16) * 22.5f;
                    Vector3 dir = Quaternion.Euler(0f, ang, 0f) * forward;
                    // margin is the distance from the centre to the footprint edge along dir,
                    // taken on whichever axis reaches the edge first. For example, extents of 2 in
                    // X and 3 in Z with dir along +Z give 3, so the candidate is 3.9 m out.
                    float sx = Mathf.Abs(dir.x) > 0.001f ? platform.extents.x / Mathf.Abs(dir.x) : float.MaxValue;
                    float sz = Mathf.Abs(dir.z) > 0.001f ? platform.extents.z / Mathf.Abs(dir.z) : float.MaxValue;
                    float margin = Mathf.Min(sx, sz);
                    if (margin == float.MaxValue) margin = 1f;
                    // The platform centre is used in X and Z, and the height of the centre spot is
                    // kept.
                    Vector3 start = new Vector3(platform.center.x, centre.y, platform.center.z);
                    Vector3 candidate = FloorAt(start + dir * (margin + 0.9f));
                    // A floor more than 1.5 m above or below the centre spot is rejected.
                    if (Mathf.Abs(candidate.y - centre.y) > 1.5f) continue;
                    // A candidate still inside the footprint in X and Z is rejected.
                    if (candidate.x > platform.min.x && candidate.x < platform.max.x &&
                        candidate.z > platform.min.z && candidate.z < platform.max.z) continue;
                    // A 0.35 m capsule from 0.45 m to 1.6 m above the floor must be free.
                    if (Physics.CheckCapsule(candidate + Vector3.up * 0.45f, candidate + Vector3.up * 1.6f,
                        0.35f, mask, QueryTriggerInteraction.Ignore)) continue;
                    RaycastHit hit;
                    // Line of sight is tested 1 m above the floor, and hits on this extraction
                    // point's own colliders are allowed.
                    if (Physics.Linecast(start + Vector3.up * 1f, candidate + Vector3.up * 1f, out hit, mask, QueryTriggerInteraction.Ignore) &&
                        hit.collider.GetComponentInParent<ExtractionPoint>() != ep) continue;

                    pos = candidate;
                    Vector3 to = start - candidate;
                    to.y = 0f;
                    // The player is turned to face the platform centre, and the incoming rotation
                    // is kept when the two are almost on top of each other.
                    rot = to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to) : rot;
                    Plugin.Log.LogInfo("[TP] extraction '" + ep.name + "': standing next to the platform at " +
                        pos.ToString("0.0") + " (outside, " + ang.ToString("0") + " deg round)");
                    return true;
                }
                Plugin.Log.LogInfo("[TP] extraction '" + ep.name + "': no free floor next to the platform, standing in the middle");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TP] ExtractionOutside: " + e.Message); }
            return true;
        }

        /// <summary>
        /// Shield is applied before and after the move. The call returns true even when shielding
        /// is turned off.
        /// </summary>
        internal static bool TeleportItem(PhysGrabObject o, Vector3 pos)
        {
            try
            {
                Shield(o);
                o.Teleport(pos, o.transform.rotation);
                Shield(o);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Teleport item failed: " + e.Message); return false; }
        }

        // Enemy soul and camera orbs are moved only when the admin asks -
        // they are never part of the "all items" gathering.
        internal static bool IsSoulOrb(UnityEngine.Component c)
        {
            // Checks for an EnemyValuable on the component itself and on its parents.
            try { return c != null && (c.GetComponent<EnemyValuable>() != null || c.GetComponentInParent<EnemyValuable>() != null); }
            catch { return false; }
        }

        // Every physical enemy soul (camera/orb) in the level.
        internal static System.Collections.Generic.List<PhysGrabObject> FindSoulOrbs()
        {
            var res = new System.Collections.Generic.List<PhysGrabObject>();
            // The Contains check keeps one entry per PhysGrabObject when several EnemyValuable
            // components resolve to the same object.
            foreach (EnemyValuable e in UnityEngine.Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None))
            {
                if (e == null) continue;
                PhysGrabObject g = e.GetComponent<PhysGrabObject>() ?? e.GetComponentInParent<PhysGrabObject>();
                if (g != null && !res.Contains(g)) res.Add(g);
            }
            return res;
        }

        /// <summary>
        /// Any filter value other than 1 or 2 acts like 0. The size split relies on the enum order
        /// of ValuableVolume.Type, with Medium and everything before it counted as small. Valuables
        /// without a PhysGrabObject on the same object are skipped.
        /// </summary>
        internal static System.Collections.Generic.List<PhysGrabObject> FindValuables(int filter, bool soulOrbs = false)
        {
            // filter: 0 = all, 1 = medium and smaller, 2 = bigger than medium
            var res = new System.Collections.Generic.List<PhysGrabObject>();
            foreach (ValuableObject v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (v == null) continue;
                if (!soulOrbs && IsSoulOrb(v)) continue;
                bool small = v.volumeType <= ValuableVolume.Type.Medium;
                if (filter == 1 && !small) continue;
                if (filter == 2 && small) continue;
                PhysGrabObject po = v.GetComponent<PhysGrabObject>();
                if (po != null) res.Add(po);
            }
            return res;
        }

        internal static bool IsHeld(PhysGrabObject o)
        {
            // Either the grabbed flag or a non-empty list of grabbing players counts as held.
            try { return o.grabbed || (o.playerGrabbing != null && o.playerGrabbing.Count > 0); }
            catch { return false; }
        }

        // Already in the truck or in a finished extraction zone - not worth
        // collecting again
        internal static bool IsPutAway(PhysGrabObject o)
        {
            // An item counts as put away when it sits in a cart, or when its room volume check
            // reports it inside an extraction point.
            try
            {
                if (o == null) return false;
                if (o.impactDetector != null && o.impactDetector.inCart) return true;
                RoomVolumeCheck r = Get<RoomVolumeCheck>(o, "roomVolumeCheck");
                return r != null && Get<bool>(r, "inExtractionPoint");
            }
            catch { return false; }
        }

        // A flat heading: the camera's forward with the height dropped,
        // falling back to the player's own forward.
        internal static Vector3 AimForward(PlayerAvatar me)
        {
            // The result always has zero height and unit length, with world forward as the last
            // fallback.
            Vector3 f = me.transform.forward;
            try
            {
                Camera cam = Camera.main;
                if (cam != null) f = cam.transform.forward;
            }
            catch { }
            f.y = 0f;
            if (f.sqrMagnitude < 0.01f) { f = me.transform.forward; f.y = 0f; }
            return (f.sqrMagnitude < 0.01f) ? Vector3.forward : f.normalized;
        }

        /// <summary>
        /// For example, with i 13: column 1, row 2, layer 0, so the slot is 2 + 2 spacing ahead and
        /// 1.5 spacing left of centre, then snapped to the floor. With i 50: column 2, row 0, layer
        /// 1, so the slot is 2 ahead, 0.5 spacing left and 1.4 m up with no floor snap. Cross(up,
        /// fwd) points to the right of fwd.
        /// </summary>
        internal static Vector3 GridSlot(Vector3 origin, Vector3 fwd, int i, float spacing)
        {
            // 6 columns, 8 rows in front of the player, then layers above
            int col = i % 6, row = (i / 6) % 8, layer = i / 48;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 p = origin + fwd * (2f + row * spacing) + right * ((col - 2.5f) * spacing);
            if (layer == 0) return SafePosition(p + Vector3.up * 0.2f);
            // upper layers stay in the air, spaced apart
            return p + Vector3.up * (0.6f + layer * 0.8f);
        }

        /// <summary>
        /// Does nothing for a null object or when shielding is off; the duration comes from the
        /// config.
        /// </summary>
        internal static void Shield(PhysGrabObject o)
        {
            if (o == null || !Cfg.TeleportShield.Value) return;
            try { o.OverrideIndestructible(Cfg.TeleportShieldSeconds.Value); }
            catch { }
        }

        // Reloads the current level through GoToLevel.
        internal static bool ReloadScene()
        {
            // Returns false when there is no current level, and otherwise passes on GoToLevel's
            // result.
            try
            {
                Level cur = RunManager.instance.levelCurrent;
                if (cur == null) return false;
                Plugin.Log.LogInfo("[LEVEL] reloading " + cur.name);
                return GoToLevel(cur);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] reload: " + e.Message); return false; }
        }

        /// <summary>
        /// One selectable level with its display label and group name.
        /// </summary>
        internal class LevelEntry
        {
            public Level Level;
            public string Label;
            public string Group;
        }

        /// <summary>
        /// The order is Maps, Shops, Arena, then the lobby under Other. An exception part-way keeps
        /// the entries already added.
        /// </summary>
        internal static System.Collections.Generic.List<LevelEntry> Levels()
        {
            var res = new System.Collections.Generic.List<LevelEntry>();
            try
            {
                var run = RunManager.instance;
                Add(run.levels, "Maps", res);
                Add(run.levelShop, "Shops", res);
                Add(run.levelArena, "Arena", res);
                if (run.levelLobby != null) Add(new[] { run.levelLobby }, "Other", res);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Level list failed: " + e.Message); }
            return res;
        }

        static void Add(System.Collections.Generic.IEnumerable<Level> src, string group, System.Collections.Generic.List<LevelEntry> dest)
        {
            if (src == null) return;
            foreach (Level lv in src)
            {
                if (lv == null) continue;
                // Only a leading "Level - " is removed; other names are kept as they are.
                string label = System.Text.RegularExpressions.Regex.Replace(lv.name, "^Level - ", "");
                dest.Add(new LevelEntry { Level = lv, Label = label, Group = group });
            }
        }

        // Sends all players to one level through the game's own debugLevel
        // path, then puts debugLevel back.
        internal static bool GoToLevel(Level level)
        {
            // debugLevel is set only for the duration of ChangeLevel. The finally clears it to
            // null even when ChangeLevel throws, so the field is never left set for later level
            // changes.
            try
            {
                var run = RunManager.instance;
                var field = AccessTools.Field(typeof(RunManager), "debugLevel");
                if (field == null) return false;
                field.SetValue(run, level);
                try { run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal); }
                finally { field.SetValue(run, null); }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Level change failed: " + e);
                return false;
            }
        }
    }
}
