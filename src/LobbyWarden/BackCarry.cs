/*
 * Lets players carry other players, or a dead player's head, on their backs. The host is the only
 * one that decides: it keeps a list of carry entries, checks each one and pushes it toward its
 * seat every physics step, and publishes the list as a room property that guests read every 0.1 s
 * into _seen. Guests snap the published bodies onto the same seats in LateUpdate and switch off
 * collisions with their own colliders. They ask for a carry, ride, drop or get-off by writing a
 * server-timestamped string into their player properties, which the host's Update polls through
 * ReadAsks. Every key action must be held for CarryHoldSeconds before it fires, and each collision
 * switched off during a carry is switched back on 1.5 s after the carry ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;

namespace LobbyWarden
{
    /// <summary>
    /// All state is static, so there is one carry table per running game. Host-only paths work on
    /// _host, and both roles read _seen, which the host rebuilds from _host every tick.
    /// </summary>
    internal static class BackCarry
    {
        /// <summary>
        /// The host's rule switch. On the host RuleOn reads it directly, and it is also published
        /// as the first field of the room string, which guests read into _roomOn.
        /// </summary>
        internal static ConfigEntry<bool> On;
        /// <summary>
        /// Limits how many entries one carrier may have in HostRequest and is published as the
        /// second room field. Bind must run before HostRequest or Publish, because both read
        /// Max.Value without a null check.
        /// </summary>
        internal static ConfigEntry<int> Max;
        /// <summary>
        /// The seat height in metres, used by the host's Drive; guests use the published copy,
        /// _roomHeight.
        /// </summary>
        internal static ConfigEntry<float> Height;
        /// <summary>
        /// Read through HoldSeconds, which falls back to 0.6 when unbound and never goes below 0.
        /// </summary>
        internal static ConfigEntry<float> Hold;
        internal static ConfigEntry<KeyCode> Key;
        internal static ConfigEntry<KeyCode> RideKey;
        internal static ConfigEntry<KeyCode> LockKey;
        /// <summary>
        /// When true, HostRequest marks every new carry as locked, whatever op it received.
        /// </summary>
        internal static ConfigEntry<bool> Lock;

        /// <summary>
        /// Room custom property holding "on|max|height|carrier:target:kind,...", written by Publish
        /// and parsed by ReadRoom.
        /// </summary>
        private const string RoomKey = "lw_carry";
        /// <summary>
        /// Player property a guest writes as "serverTimestamp:op:target"; the host picks it up in
        /// ReadAsks.
        /// </summary>
        private const string AskKey = "lw.cq";

        // ---------------------------------------------------------------
        //  ROOM TABLE (every client)
        // ---------------------------------------------------------------
        // Room property: on|max|height|carrierView:targetView:kind,...

        private class Entry
        {
            /// <summary>
            /// Tumble is set only for kind 'p'. Locked keeps the passenger forced into tumbling.
            /// Ride marks entries made with the ride key, which HostRideOff lets the passenger end
            /// even when the host is the carrier.
            /// </summary>
            public PlayerAvatar Carrier;   public PhysGrabObject Pgo;   public PlayerTumble Tumble;   public bool Locked;   public bool Ride;
            /// <summary>
            /// Head is set only for kind 'h'. A view id of 0 means no PhotonView, and Publish
            /// leaves such entries out. CfTarget 0 keeps an entry out of CfList. Since holds the
            /// Time.time of pickup and drives the start guard and the distance grace.
            /// </summary>
            public PlayerDeathHead Head;   public char Kind;   public int CarrierView;  public int TargetView;  public int CfTarget;   public float Since;
            public string Name; // for the log / status
            /// <summary>
            /// The collider pairs this entry switched off. End copies the list into _restore so the
            /// pairs are re-enabled later.
            /// </summary>
            public readonly List<KeyValuePair<Collider, Collider>> Ignored = new List<KeyValuePair<Collider, Collider>>();
        }

        /// <summary>
        /// A pending check, made 0.6 s after a passenger was stood up, that he really ended next to
        /// his carrier.
        /// </summary>
        private class PutDown
        {
            public PlayerAvatar P;
            public Vector3 Spot;
            public Quaternion Rot;
            public float At;
        }

        /// <summary>
        /// One carry as this client knows it. The host rebuilds these from _host; a guest parses
        /// them from the room string. LateUpdate skips Foreign entries when placing bodies, and
        /// KeyPress routes their get-off through CarryBridge.AskOffMe.
        /// </summary>
        internal struct Seen
        {
            public int Carrier; public int Target; public char Kind;
            public bool Foreign; // the human's own game already carries him
        }
        /// <summary>
        /// Shared by both roles for IsCarried on guests, the key handling, the collision handling
        /// and the on-screen status.
        /// </summary>
        private static readonly List<Seen> _seen = new List<Seen>();
        /// <summary>
        /// Makes the wings-suppression log line appear once per session, not every physics step.
        /// </summary>
        private static bool _wingsSkipLogged;

        /// <summary>True while the host knocks a standing player over to carry him.</summary>
        internal static bool Knocking;
        /// <summary>
        /// A guest's copy of the host's rule flag. It is reset at the start of each ReadRoom and
        /// cleared when out of a room.
        /// </summary>
        private static bool _roomOn;

        /// <summary>
        /// Check calls this every physics step while a locked passenger is found not tumbling. It
        /// sets tumbleOverride and then calls TumbleRequest by reflection, handling the overloads
        /// that take zero, one or two parameters. Any exception is swallowed so the physics loop
        /// keeps running.
        /// </summary>
        private static void ReTumble(PlayerTumble t)
        {
            try
            {
                // He cannot stand up from the back but must look around: with tumbleOverride
                // set he gets neither the standing move nor the standing camera, and his
                // inputs drive only the camera. A plain "re-tumble" would hand him the
                // game's standing move for a moment and keep override switched off for good.
                t.tumbleOverride = true;
                // Looked up by name, including non-public members, so the call works whether the
                // method is public or not.
                var m = typeof(PlayerTumble).GetMethod("TumbleRequest",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // If the method is missing, only tumbleOverride has been set. The lock still holds
                // through Drive, which keeps renewing the override.
                if (m != null)
                {
                    var ps = m.GetParameters();
                    if (ps.Length == 1)
                    {
                        m.Invoke(t, new object[] { true });
                    }
                    else if (ps.Length == 2)
                    {
                        m.Invoke(t, new object[] { true, false });
                    }
                    else if (ps.Length == 0)
                    {
                        m.Invoke(t, null);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Registers every option under the "Players" section. It must run before any other member
        /// here, because Max, Height and Key are dereferenced without null checks in several
        /// places.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Players", "CarryOnBack", false,
                "Host: players can put another player (standing or lying) or a dead player's head on their back: look at it (or grab it) and press the carry key. Only the carrier needs Lobby Warden (or CarryFriend).");
            Max = c.Bind("Players", "CarryMax", 20, new ConfigDescription(
                "Host: how many players / heads fit on one back.",
                new AcceptableValueRange<int>(1, 20)));
            Height = c.Bind("Players", "CarryHeight", 1.25f, new ConfigDescription(
                "Host: how high the carried player sits on the back (metres above the carrier's feet).",
                new AcceptableValueRange<float>(0.6f, 3f)));
            // A stored CarryMax of exactly 2 is rewritten to 20 every time the config is bound, so
            // 2 never survives a restart.
            if (Max.Value == 2)
            {
                Max.Value = 20;
            }
            Hold = c.Bind("Players", "CarryHoldSeconds", 0.6f, new ConfigDescription(
                "Your key: how long it must be held down to pick up / put down (seconds, 0 = at once).",
                new AcceptableValueRange<float>(0f, 3f)));
            Key = c.Bind("Players", "CarryKey", KeyCode.X,
                "Your key: put what you hold on your back / put everything down again. Works in every lobby whose host runs Lobby Warden with the rule on.");
            Lock = c.Bind("Players", "CarryLock", false,
                "Host: a player on a back is locked there. He cannot jump off, cannot hold anything and cannot climb - he can only look around. Off: he gets off whenever he wants (the normal way).");
            LockKey = c.Bind("Players", "CarryLockKey", KeyCode.C,
                "Your key: pick somebody up LOCKED on your back. He cannot jump off, hold anything or climb; he can only look around. The normal carry key lets him get off whenever he wants.");
            RideKey = c.Bind("Players", "CarryRideKey", KeyCode.R,
                "Your key: get on the back of the player you look at (hold it). You are locked there; hold this key again to get off. Works for the host and for guests in a lobby whose host runs Lobby Warden with the rule on.");
        }

        /// <summary>
        /// Guest copies of the host's published max and height, filled by ReadRoom; LateUpdate
        /// seats bodies at _roomHeight.
        /// </summary>
        private static int _roomMax = 2;
        private static float _roomHeight = 1.25f;

        // ---------------------------------------------------------------
        //  HOST
        // ---------------------------------------------------------------

        private static readonly List<Entry> _host = new List<Entry>();
        /// <summary>
        /// A queue of (due time, collider pairs). RestoreDue re-enables the collisions for each
        /// item once Time.time reaches its due time.
        /// </summary>
        private static readonly List<KeyValuePair<float, List<KeyValuePair<Collider, Collider>>>> _restore =
            new List<KeyValuePair<float, List<KeyValuePair<Collider, Collider>>>>();
        private const float CollideRefresh = 1.0f; // re-read the carrier's colliders
        private const float CollideRestore = 1.5f; // a collision stays off this long after the last fix
        /// <summary>
        /// The next refresh times for the guest's own collision ignores (_collideAt) and the host's
        /// per-entry ignores (_hostCollideAt), each spaced CollideRefresh apart.
        /// </summary>
        private static float _collideAt;
        private static float _hostCollideAt;

        /// <summary>
        /// Keyed by Photon actor number. An ask left unchanged in a guest's properties has the same
        /// stamp on every poll, so it is handled only once.
        /// </summary>
        private static readonly Dictionary<int, int> _askSeen = new Dictionary<int, int>(); // request id per actor
        private static readonly List<PutDown> _putDown = new List<PutDown>();
        private static readonly Dictionary<int, List<KeyValuePair<Collider, Collider>>> _myIgnored =
            new Dictionary<int, List<KeyValuePair<Collider, Collider>>>();

        /// <summary>
        /// For 1.5 s after a pickup, the carrier's own grab on the body does not end the carry in
        /// Check, and JustGotPassenger and JustPickedUp report true.
        /// </summary>
        internal const float CarryStartGuard = 1.5f;

        /// <summary>Host: a player asked (over their player properties) to be put on another
        /// player's back - the ride key aims at the player, the carrier needs no carry permission.</summary>
        internal static void HostRide(PlayerAvatar rider, int carrierView)
        {
            // A null rider is ignored silently; every other refusal below is logged.
            if (rider == null)
            {
                return;
            }
            string who = Game.NameOf(rider);
            PlayerAvatar carrier = null;
            // The carrier is found by view id among the current players, skipping the rider
            // himself, so a player cannot ride his own back.
            foreach (PlayerAvatar a in Game.Players())
            {
                if (a != null && a != rider && a.photonView != null && a.photonView.ViewID == carrierView)
                {
                    carrier = a;
                    break;
                }
            }
            if (carrier == null)
            {
                Plugin.Log.LogInfo("[CARRY] " + who + " asked for a ride, but that player is gone");
                return;
            }
            // Riding needs a living player with a tumble body, because that body is what goes onto
            // the back.
            if (Disabled(rider) || rider.tumble == null || rider.tumble.physGrabObject == null)
            {
                Plugin.Log.LogInfo("[CARRY] " + who + " is dead, can't ride");
                return;
            }
            // Someone who is already carrying cannot ride, so a carrier never becomes a passenger.
            if (_host.Any(e => e.Carrier == rider))
            {
                Plugin.Log.LogInfo("[CARRY] " + who + " carries somebody himself, can't ride");
                return;
            }
            Plugin.Log.LogInfo("[CARRY] " + who + " gets on the back of " + Game.NameOf(carrier)
                + " (ride key)");
            // Passing ride=true makes the entry locked and marks it as a ride. HostRequest still
            // applies the rule switch, the distance limit and the other checks.
            HostRequest(carrier, 'p', ViewOf(rider.tumble.physGrabObject), true);
        }

        /// <summary>Every carry entry that has this player on a back: "get off" takes him
        /// off again.</summary>
        internal static void HostPassengerOff(PlayerAvatar passenger, string how)
        {
            // The loop runs backwards because End removes the entry from _host.
            for (int i = _host.Count - 1; i >= 0; i--)
            {
                Entry e = _host[i];
                // Every matching entry is ended, although HostRequest normally allows only one
                // entry per body.
                if (e.Kind == 'p' && e.Tumble != null && e.Tumble.playerAvatar == passenger)
                {
                    End(e, Game.NameOf(passenger) + " " + how);
                }
            }
        }

        /// <summary>HOLDING THE RIDE KEY ELSEWHERE takes him off again - the same key he gets
        /// on with. Entries the host himself put on his back without a ride are untouched.</summary>
        internal static void HostRideOff(PlayerAvatar rider)
        {
            // Used to tell apart passengers that the host carries himself.
            PlayerAvatar me = Game.Me();
            for (int i = _host.Count - 1; i >= 0; i--)
            {
                Entry e = _host[i];
                if (e.Kind != 'p' || e.Tumble == null || e.Tumble.playerAvatar != rider)
                {
                    continue;
                }
                // A passenger the host picked up with the carry or lock key cannot end that carry
                // through a guest 'q' ask. Ride entries and entries with other carriers always
                // end.
                if (!e.Ride && e.Carrier == me)
                {
                    Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(rider)
                        + " held his key to get off, but the host carries him");
                    continue;
                }
                End(e, Game.NameOf(rider) + " held his key");
            }
        }

        /// <summary>Host: a carrier asks to put a player / head on his back ('p', 'l' locked)
        /// or to put everything down ('d').</summary>
        internal static void HostRequest(PlayerAvatar carrier, char op, int targetView, bool ride = false)
        {
            if (carrier == null)
            {
                return;
            }
            // A ride is always locked, whatever op was sent, and so is every carry with CarryLock on.
            bool locked = op == 'l' || ride || (Lock != null && Lock.Value);
            string who = Game.NameOf(carrier);
            // Putting down skips the rule check, so bodies can still be put down after the host
            // turns the rule off.
            if (op == 'd')
            {
                if (DropAllOf(carrier, "put down by " + who) == 0)
                {
                    Plugin.Log.LogInfo("[CARRY] " + who + " pressed the key, nothing on the back");
                }
                return;
            }
            if (On == null || !On.Value)
            {
                Plugin.Log.LogInfo("[CARRY] " + who + " asked to carry, but the rule is off");
                return;
            }
            // A missing view gives a null pgo, which Carriable refuses; it also fills in the kind,
            // 'p' or 'h'.
            PhysGrabObject pgo = PgoByView(targetView);
            char kind;
            if (!Carriable(pgo, carrier, out kind))
            {
                Plugin.Log.LogInfo("[CARRY] " + who + ": that can't go on a back (only a player lying down or a dead player's head)");
                return;
            }
            // A carrier who is dead, disabled or tumbling cannot pick anything up.
            if (Disabled(carrier) || Game.Get<bool>(carrier, "isTumbling", false))
            {
                Plugin.Log.LogInfo("[CARRY] " + who + " is down or dead, can't carry");
                return;
            }
            // A body can sit on only one back at a time.
            if (_host.Any(e => e.Pgo == pgo))
            {
                Plugin.Log.LogInfo("[CARRY] " + who + ": somebody already carries that");
                return;
            }
            // A carried player cannot carry, which together with HostRide's check prevents chains
            // of backs.
            if (_host.Any(e => e.Tumble != null && e.Tumble.playerAvatar == carrier))
            {
                Plugin.Log.LogInfo("[CARRY] " + who + " is carried himself, can't carry");
                return;
            }
            // Counts only this carrier's entries. With Max at 20, the 21st pickup is refused.
            int count = _host.Count(e => e.Carrier == carrier);
            if (count >= Max.Value)
            {
                Plugin.Log.LogInfo("[CARRY] " + who + " already carries " + count + " (most: " + Max.Value + ")");
                return;
            }
            // Measured between transforms when the request arrives; once the carry runs, Check
            // allows up to 12 m.
            float dist = Vector3.Distance(carrier.transform.position, pgo.transform.position);
            if (dist > 5f)
            {
                Plugin.Log.LogInfo("[CARRY] " + who + ": too far away (" + dist.ToString("0.0") + " m)");
                return;
            }
            // Since is taken now, which starts both the 1.5 s grab guard and the 2 s distance
            // grace.
            Entry en = new Entry
            {
                Carrier = carrier,
                Pgo = pgo,
                Kind = kind,
                Tumble = kind == 'p' ? pgo.GetComponent<PlayerTumble>() : null,
                Locked = locked,
                Ride = ride && kind == 'p',
                Head = kind == 'h' ? pgo.GetComponent<PlayerDeathHead>() : null,
                CarrierView = carrier.photonView != null ? carrier.photonView.ViewID : 0,
                TargetView = ViewOf(pgo),
                Since = Time.time,
                Name = NameOfTarget(pgo, kind),
                CfTarget = CarryBridge.CfId(pgo, kind)
            };
            // Collisions are switched off before the entry joins _host, so IgnoreHost's loop over
            // the carrier's other entries does not meet the new entry itself.
            IgnoreHost(en);
            _host.Add(en);
            if (kind == 'p')
            {
                PlayerTumble t = en.Tumble;
                if (t != null && !t.isTumbling)
                {
                    // Knocking is visible to other code while TumbleSet runs, and the finally
                    // resets it even if TumbleSet throws.
                    Knocking = true;
                    try
                    {
                        t.TumbleSet(true, false, false);
                    }
                    finally
                    {
                        Knocking = false;
                    }
                    // The collider pairs are read again after the knock-over, so colliders as they
                    // are in the tumbling state are covered too.
                    IgnoreHost(en);
                    Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(t.playerAvatar) + " was standing: knocked over to be carried");
                }
            }
            Plugin.Log.LogInfo("[CARRY] " + who + " carries " + en.Name + " on the back ("
                + (count + 1) + " of at most " + Max.Value + ")");
            if (kind == 'p' && en.Tumble != null)
            {
                Game.NoteAct(en.Tumble.playerAvatar, "put on " + who + "'s back");
            }
            // The room string is updated at once instead of waiting for Update's next 0.1 s tick.
            Publish(true);
            // The third argument codes the kind (1 player, 2 head) and the last one the event; 1
            // here at the start, 2 in End.
            CarryBridge.Tell(en.CarrierView, en.CfTarget, kind == 'p' ? 1 : 2, 1);
        }

        /// <summary>
        /// The first entry whose target matches decides the result: true only if it is locked and
        /// the local player is the carrier.
        /// </summary>
        internal static bool IsLockedTarget(int pgoView)
        {
            PlayerAvatar me = Game.Me();
            foreach (Entry e in _host)
            {
                if (e.TargetView == pgoView)
                {
                    return e.Locked && e.Carrier == me;
                }
            }
            return false;
        }

        /// <summary>
        /// Ends at most one entry, the newest matching one, and tells the caller whether any
        /// matched.
        /// </summary>
        internal static bool HostEnd(int pgoView, string why)
        {
            for (int i = _host.Count - 1; i >= 0; i--)
            {
                if (_host[i].TargetView == pgoView)
                {
                    End(_host[i], why);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns how many entries ended; HostRequest logs when the count is zero.
        /// </summary>
        internal static int DropAllOf(PlayerAvatar carrier, string why)
        {
            int n = 0;
            for (int i = _host.Count - 1; i >= 0; i--)
            {
                if (_host[i].Carrier == carrier)
                {
                    End(_host[i], why);
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The entry leaves _host first, so IsCarried is already false while the rest of End runs.
        /// Then the body gets a capped throw, its collisions are queued for restore, a living
        /// passenger is stood up, and the new list is published.
        /// </summary>
        private static void End(Entry e, string why)
        {
            _host.Remove(e);
            try
            {
                // A kinematic body keeps its motion. Otherwise it inherits half the carrier's
                // velocity, capped at 3 m/s: a carrier moving at 8 m/s gives 4, which is clamped
                // to 3.
                if (e.Pgo != null && e.Pgo.rb != null && !e.Pgo.rb.isKinematic)
                {
                    Vector3 v = e.Carrier != null
                        ? Game.Get<Vector3>(e.Carrier, "rbVelocityRaw", Vector3.zero)
                        : Vector3.zero;
                    e.Pgo.rb.linearVelocity = Vector3.ClampMagnitude(v * 0.5f, 3f);
                    e.Pgo.rb.angularVelocity = Vector3.zero;
                }
            }
            catch
            {
            }
            // The pairs are copied, so the queued list stays as it is even if the entry's own list
            // changes later.
            if (e.Ignored.Count > 0)
            {
                _restore.Add(new KeyValuePair<float, List<KeyValuePair<Collider, Collider>>>(
                    Time.time + CollideRestore, new List<KeyValuePair<Collider, Collider>>(e.Ignored)));
            }
            Plugin.Log.LogInfo("[CARRY] " + (e.Name ?? "?") + " is off the back: " + why);
            try
            {
                // Only a living passenger who is still tumbling is stood up. Zeroing the override
                // timer comes first so the override does not keep him down.
                if (e.Kind == 'p' && e.Tumble != null && e.Tumble.playerAvatar != null
                    && !Disabled(e.Tumble.playerAvatar) && e.Tumble.isTumbling)
                {
                    e.Tumble.tumbleOverrideTimer = 0f;
                    e.Tumble.TumbleSet(false, true, false);
                    Plugin.Log.LogInfo("[CARRY] " + (e.Name ?? "?") + " stands up again");
                    Game.NoteAct(e.Tumble.playerAvatar, "taken off a back (" + why + ") and stood up");
                    if (e.Carrier != null)
                    {
                        // PutDownTick checks 0.6 s later whether he stood up close to where the
                        // carrier dropped him.
                        _putDown.Add(new PutDown
                        {
                            P = e.Tumble.playerAvatar,
                            Spot = DropSpot(e.Carrier),
                            Rot = Quaternion.Euler(0f, e.Carrier.transform.eulerAngles.y, 0f),
                            At = Time.time + 0.6f
                        });
                    }
                }
            }
            catch
            {
            }
            Publish(true);
            try
            {
                CarryBridge.Tell(e.CarrierView, e.CfTarget, e.Kind == 'p' ? 1 : 2, 2);
            }
            catch
            {
            }
        }

        /// <summary>Just behind the carrier, on the ground below if there is one.</summary>
        private static Vector3 DropSpot(PlayerAvatar carrier)
        {
            // Only the carrier's yaw is used, so looking up or down does not tilt the drop
            // direction.
            Transform tr = carrier.transform;
            Vector3 forward = Quaternion.Euler(0f, tr.eulerAngles.y, 0f) * Vector3.forward;
            // For a carrier at the origin facing +z, the spot is (0, 0.15, -0.8).
            Vector3 spot = tr.position - forward * 0.8f + Vector3.up * 0.15f;
            RaycastHit hit;
            // The ray starts 1 m above the spot and reaches 3 m down on the Default layer. With no
            // hit, the raw spot is used.
            if (Physics.Raycast(spot + Vector3.up, Vector3.down, out hit, 3f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                spot = hit.point + Vector3.up * 0.05f;
            }
            return spot;
        }

        /// <summary>A player put down who stood up far away from the carrier (his own game kept
        /// him at the old place) is moved next to the carrier.</summary>
        private static void PutDownTick()
        {
            // Due entries are removed before the move is tried, so each put-down is checked
            // exactly once.
            for (int i = _putDown.Count - 1; i >= 0; i--)
            {
                PutDown pd = _putDown[i];
                if (Time.time < pd.At)
                {
                    continue;
                }
                _putDown.RemoveAt(i);
                try
                {
                    PlayerAvatar p = pd.P;
                    // Players who are gone, dead, disabled or tumbling again are left alone.
                    if (p == null || Disabled(p) || Game.Get<bool>(p, "isTumbling", false))
                    {
                        continue;
                    }
                    float dist = Vector3.Distance(p.transform.position, pd.Spot);
                    // Within 3 m of the drop spot counts as placed correctly, and nothing is
                    // moved.
                    if (dist <= 3f)
                    {
                        continue;
                    }
                    bool moved = Game.TeleportPlayer(p, pd.Spot, pd.Rot, "put down", true);
                    Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(p) + " stood up " + dist.ToString("0.0")
                        + " m away from the carrier (his game kept him at the old place): "
                        + (moved ? "put next to the carrier" : "could not be moved: " + Game.LastError));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Gathers the carrier's avatar colliders, the local PlayerController colliders when the
        /// carrier is this client's player, and his tumble body. Nulls and duplicates are removed.
        /// </summary>
        private static Collider[] CarrierColliders(PlayerAvatar carrier)
        {
            List<Collider> list = new List<Collider>();
            try
            {
                list.AddRange(carrier.GetComponentsInChildren<Collider>(true));
            }
            catch
            {
            }
            try
            {
                // The local controller is a separate object from the avatar, so its colliders
                // would not be found under the avatar.
                if (Game.IsLocal(carrier) && PlayerController.instance != null)
                {
                    list.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
                }
            }
            catch
            {
            }
            try
            {
                if (carrier.tumble != null)
                {
                    list.AddRange(carrier.tumble.GetComponentsInChildren<Collider>(true));
                }
            }
            catch
            {
            }
            return list.Where(c => c != null).Distinct().ToArray();
        }

        /// <summary>
        /// Switches off every pair across the two arrays, skipping nulls and identical colliders,
        /// and records each pair in into so it can be switched back on. Ten colliders on each side
        /// make up to 100 pairs.
        /// </summary>
        private static void IgnorePairs(Collider[] a, Collider[] b, List<KeyValuePair<Collider, Collider>> into)
        {
            foreach (Collider x in a)
            {
                foreach (Collider y in b)
                {
                    if (x == null || y == null || x == y)
                    {
                        continue;
                    }
                    try
                    {
                        Physics.IgnoreCollision(x, y, true);
                        into.Add(new KeyValuePair<Collider, Collider>(x, y));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// For a player body this gathers the tumble colliders, the colliders listed on the tumble,
        /// the avatar's colliders and, for the local player, the controller's. For anything else it
        /// gathers only the colliders under the object.
        /// </summary>
        private static Collider[] PassengerColliders(PhysGrabObject pgo)
        {
            List<Collider> list = new List<Collider>();
            try
            {
                if (pgo != null)
                {
                    list.AddRange(pgo.GetComponentsInChildren<Collider>(true));
                }
            }
            catch
            {
            }
            try
            {
                // A head has no PlayerTumble, so for a head only the colliders gathered above are
                // used.
                PlayerTumble t = pgo != null ? pgo.GetComponent<PlayerTumble>() : null;
                PlayerAvatar p = t != null ? t.playerAvatar : null;
                if (t != null)
                {
                    list.AddRange(t.GetComponentsInChildren<Collider>(true));
                    if (t.colliders != null)
                    {
                        list.AddRange(t.colliders);
                    }
                }
                if (p != null)
                {
                    list.AddRange(p.GetComponentsInChildren<Collider>(true));
                    if (Game.IsLocal(p) && PlayerController.instance != null)
                    {
                        list.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
                    }
                }
            }
            catch
            {
            }
            return list.Where(c => c != null).Distinct().ToArray();
        }

        /// <summary>Host: the carried body does not collide with its carrier nor with the
        /// other bodies on the same back.</summary>
        private static void IgnoreHost(Entry en)
        {
            // The entry's list is cleared first, so the refresh in Update every CollideRefresh
            // seconds records only the current pairs.
            try
            {
                en.Ignored.Clear();
                // A head contributes only the colliders under its own object.
                Collider[] mine = en.Kind == 'p'
                    ? PassengerColliders(en.Pgo)
                    : en.Pgo.GetComponentsInChildren<Collider>(true);
                IgnorePairs(mine, CarrierColliders(en.Carrier), en.Ignored);
                // Also pairs the body with every other body on the same back, so passengers do not
                // push one another out of their seats.
                foreach (Entry other in _host)
                {
                    if (other.Carrier == en.Carrier && other.Pgo != null)
                    {
                        IgnorePairs(mine, other.Pgo.GetComponentsInChildren<Collider>(true), en.Ignored);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[CARRY] collisions: " + ex.Message);
            }
        }

        /// <summary>
        /// Called every frame from Update. Items are removed once restored; a destroyed collider in
        /// a pair is skipped.
        /// </summary>
        private static void RestoreDue()
        {
            for (int i = _restore.Count - 1; i >= 0; i--)
            {
                if (Time.time < _restore[i].Key)
                {
                    continue;
                }
                foreach (KeyValuePair<Collider, Collider> pair in _restore[i].Value)
                {
                    try
                    {
                        if (pair.Key != null && pair.Value != null)
                        {
                            Physics.IgnoreCollision(pair.Key, pair.Value, false);
                        }
                    }
                    catch
                    {
                    }
                }
                _restore.RemoveAt(i);
            }
        }

        /// <summary>Host, every physics step: check each carried body and drive it to its seat.</summary>
        internal static void HostFixed()
        {
            // Put-downs are processed before the empty check, so they still run after the last
            // carry has ended.
            if (_putDown.Count > 0)
            {
                PutDownTick();
            }
            if (_host.Count == 0)
            {
                return;
            }
            // A client that is no longer host drops its table without End, so nothing is thrown,
            // stood up or published from it.
            if (!Game.IsHost())
            {
                _host.Clear();
                return;
            }
            // The floor of 0.005 s keeps Drive's correction gain, 0.3 / dt, bounded.
            float dt = Mathf.Max(0.005f, Time.fixedDeltaTime);
            for (int i = _host.Count - 1; i >= 0; i--)
            {
                // Guards the index in case entries disappeared from _host while the loop was
                // running.
                if (i >= _host.Count)
                {
                    continue;
                }
                Entry e = _host[i];
                string why = Check(e);
                if (why != null)
                {
                    End(e, why);
                    continue;
                }
                // Finds this entry's position among the same carrier's entries in _host order,
                // oldest first, and that carrier's total. For the third of three passengers this
                // gives index 2 and n 3, which Pose turns into a seat.
                int index = 0;
                int n = 0;
                foreach (Entry o in _host)
                {
                    if (o.Carrier == e.Carrier)
                    {
                        if (o == e)
                        {
                            index = n;
                        }
                        n++;
                    }
                }
                try
                {
                    Drive(e, index, n, dt);
                }
                catch (Exception ex)
                {
                    // A failure while driving ends this carry instead of breaking the whole loop.
                    End(e, "error " + ex.Message);
                }
            }
        }

        /// <summary>Why the carry has to end, or null while it may go on.</summary>
        private static string Check(Entry e)
        {
            // The reasons are checked in order, and the first that applies ends the carry: carrier
            // gone, carrier dead, body gone, then checks that depend on the kind.
            if (e.Carrier == null || !e.Carrier.gameObject.activeInHierarchy)
            {
                return "the carrier left";
            }
            if (Disabled(e.Carrier))
            {
                return "the carrier died";
            }
            if (e.Pgo == null || !e.Pgo.gameObject.activeInHierarchy || e.Pgo.rb == null)
            {
                return "it is gone";
            }
            if (e.Kind == 'p')
            {
                if (e.Tumble == null || e.Tumble.playerAvatar == null)
                {
                    return "the player left";
                }
                if (Disabled(e.Tumble.playerAvatar))
                {
                    return "the player died";
                }
                // A passenger who stands up ends an unlocked carry. A locked one is pushed back
                // into tumbling and stays.
                if (!e.Tumble.isTumbling)
                {
                    if (!e.Locked)
                    {
                        return "the player got down (stood up)";
                    }
                    ReTumble(e.Tumble);
                }
            }
            else
            {
                if (e.Head == null || e.Head.playerAvatar == null)
                {
                    return "the head is gone";
                }
                PlayerAvatar owner = e.Head.playerAvatar;
                // A head may only be carried while its owner is dead or disabled, so a revival
                // ends the carry.
                if (!Game.IsDead(owner) && !Game.Get<bool>(owner, "isDisabled", false))
                {
                    return "the player is alive again";
                }
            }
            try
            {
                // Another player grabbing the body ends the carry at once. The carrier's own grab
                // ends it only after the 1.5 s start guard.
                if (e.Pgo.playerGrabbing != null && e.Pgo.playerGrabbing.Count > 0)
                {
                    if (e.Pgo.playerGrabbing.Any(g => g != null && g.playerAvatar != e.Carrier)
                        || Time.time - e.Since > CarryStartGuard)
                    {
                        return "somebody took it off the back";
                    }
                }
            }
            catch
            {
            }
            // More than 12 m apart ends the carry, but only after the first 2 s, so the body has
            // time to reach the seat.
            if (Vector3.Distance(e.Carrier.transform.position, e.Pgo.transform.position) > 12f
                && Time.time - e.Since > 2f)
            {
                return "too far from the carrier";
            }
            return null;
        }

        /// <summary>
        /// Pulls the body toward its seat each physics step. A gap over 3 m is closed by teleport;
        /// smaller gaps are closed by setting the velocity and angular velocity directly.
        /// </summary>
        private static void Drive(Entry e, int i, int n, float dt)
        {
            PhysGrabObject pgo = e.Pgo;
            Rigidbody rb = pgo.rb;
            // A kinematic body is moved by something else and is left alone.
            if (rb.isKinematic)
            {
                return;
            }
            Vector3 center;
            Quaternion rot;
            Pose(e.Carrier, e.Kind == 'h', i, n, Height.Value, out center, out rot);
            Vector3 root = RootFor(pgo, center, rot);
            // The zero-gravity override and the timers below last 0.2 to 0.25 s. They are renewed
            // every step, so they lapse soon after the carry ends.
            pgo.OverrideZeroGravity(0.2f);
            try
            {
                if (pgo.impactDetector != null)
                {
                    pgo.impactDetector.ImpactDisable(0.25f);
                }
            }
            catch
            {
            }
            // For a locked passenger: release whatever he holds every step, and keep
            // tumbleOverride on with at least 0.3 s left on its timer.
            if (e.Kind == 'p' && e.Locked && e.Tumble != null && e.Tumble.playerAvatar != null)
            {
                // a locked passenger holds nothing
                try
                {
                    Component grabber = Game.Get<Component>(e.Tumble.playerAvatar, "physGrabber", null);
                    if (grabber != null)
                    {
                        // Only a ReleaseObject overload with no parameters is accepted.
                        MethodInfo release = grabber.GetType().GetMethod("ReleaseObject",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null, Type.EmptyTypes, null);
                        if (release != null)
                        {
                            release.Invoke(grabber, null);
                        }
                    }
                }
                catch
                {
                }
                e.Tumble.tumbleOverride = true;
                e.Tumble.tumbleOverrideTimer = Mathf.Max(e.Tumble.tumbleOverrideTimer, 0.3f);
            }
            // Stops the tumble body from using its own gravity, from hurting enemies and others,
            // from turning toward the camera and from making tumble-move sounds while on the back.
            if (e.Tumble != null)
            {
                e.Tumble.DisableCustomGravity(0.2f);
                e.Tumble.OverrideEnemyHurt(0.25f);
                e.Tumble.hurtColliderPauseTimer = 0.25f;
                e.Tumble.overrideDisableLookAtCamera = 0.25f;
                e.Tumble.OverrideDisableTumbleMoveSound(0.25f);
            }
            // Checked a second time because the calls above run between the two checks.
            if (rb.isKinematic)
            {
                return;
            }
            Vector3 off = root - rb.position;
            if (off.magnitude > 3f)
            {
                pgo.Teleport(root, rot);
                return;
            }
            // The carrier's velocity is added so the body keeps up with him. A NaN or infinite x,
            // or a speed over 30 m/s, is replaced by zero.
            Vector3 carrierVel = Game.Get<Vector3>(e.Carrier, "rbVelocityRaw", Vector3.zero);
            if (!float.IsFinite(carrierVel.x) || carrierVel.magnitude > 30f)
            {
                carrierVel = Vector3.zero;
            }
            // The correction is the gap times 0.3/dt, capped at 14 m/s. At dt 0.02 a 0.1 m gap
            // adds 1.5 m/s, so about 30 % of the gap closes each step.
            rb.linearVelocity = carrierVel + Vector3.ClampMagnitude(off * (0.3f / dt), 14f);
            Quaternion delta = rot * Quaternion.Inverse(rb.rotation);
            float angle;
            Vector3 axis;
            delta.ToAngleAxis(out angle, out axis);
            // Wraps the angle into -180..180 so the body turns the short way round.
            if (angle > 180f)
            {
                angle -= 360f;
            }
            if (float.IsFinite(axis.x) && axis.sqrMagnitude > 0.0001f)
            {
                // The angle in radians is scaled by 8 and capped at 12 rad/s: a 30° error gives
                // about 4.2 rad/s.
                rb.angularVelocity = Vector3.ClampMagnitude(axis.normalized * (angle * Mathf.Deg2Rad * 8f), 12f);
                return;
            }
            // A degenerate axis means no usable rotation error, so spinning is stopped.
            rb.angularVelocity = Vector3.zero;
        }

        // ---------------------------------------------------------------
        //  PATCHES
        // ---------------------------------------------------------------

        internal static void Apply(Harmony h)
        {
            // Each patch is tried on its own, so a failure only logs and leaves the other patch in
            // place.
            try
            {
                // A carried body must not hurt anybody with its hurt colliders.
                MethodInfo pm = AccessTools.Method(typeof(HurtCollider), "PlayerHurt");
                if (pm != null)
                {
                    h.Patch(pm, prefix: new HarmonyMethod(typeof(BackCarry), "HurtPre"));
                }
                else
                {
                    Plugin.Log.LogWarning("[CARRY] HurtCollider.PlayerHurt not found - a carried body may still bump its carrier");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[CARRY] could not patch: " + e.Message);
            }
            // Tumble Wings: while somebody is carried, the game's own FixedUpdate would fly
            // him around, which fights the carry pose - it is held off on the host.
            try
            {
                // Skipped silently if the wings class has no FixedUpdate.
                MethodInfo fm = AccessTools.Method(typeof(ItemUpgradePlayerTumbleWingsLogic), "FixedUpdate");
                if (fm != null)
                {
                    h.Patch(fm, prefix: new HarmonyMethod(typeof(BackCarry), "WingsFlyPre"));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[CARRY] wings hook: " + e.Message);
            }
        }

        /// <summary>
        /// Returning false skips the game's wings FixedUpdate. That happens only on the host, only
        /// while the avatar's tumble body is in _host; every other case and any exception run the
        /// original.
        /// </summary>
        private static bool WingsFlyPre(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            try
            {
                if (_host.Count == 0 || __instance == null || __instance.playerAvatar == null || !Game.IsHost())
                {
                    return true;
                }
                PlayerTumble pt = __instance.playerAvatar.tumble;
                if (pt == null || pt.physGrabObject == null || !IsCarried(pt.physGrabObject))
                {
                    return true;
                }
                if (!_wingsSkipLogged)
                {
                    _wingsSkipLogged = true;
                    Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(__instance.playerAvatar)
                        + " is on a back: the game's Tumble Wings flight is held off while carried");
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Cheap exit when nothing is carried. Otherwise a hurt collider belonging to a carried
        /// PhysGrabObject is cancelled, and any error lets the original run.
        /// </summary>
        internal static bool HurtPre(HurtCollider __instance)
        {
            try
            {
                if (_seen.Count == 0 && _host.Count == 0)
                {
                    return true;
                }
                PhysGrabObject pgo = __instance == null ? null : __instance.GetComponentInParent<PhysGrabObject>();
                if (pgo != null && IsCarried(pgo))
                {
                    return false;
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Host only, since _host is empty on guests: true while any of this carrier's entries is
        /// less than 1.5 s old.
        /// </summary>
        internal static bool JustGotPassenger(PlayerAvatar carrier)
        {
            try
            {
                if (carrier == null || _host.Count == 0)
                {
                    return false;
                }
                foreach (Entry e in _host)
                {
                    if (e.Carrier == carrier && Time.time - e.Since < CarryStartGuard)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Host only: true for 1.5 s after this tumble body was put on a back.
        /// </summary>
        internal static bool JustPickedUp(PlayerTumble t)
        {
            try
            {
                if (t == null || _host.Count == 0)
                {
                    return false;
                }
                foreach (Entry e in _host)
                {
                    if (e.Tumble == t && Time.time - e.Since < CarryStartGuard)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        // ---------------------------------------------------------------
        //  POSES
        // ---------------------------------------------------------------

        /// <summary>Where one carried body (i of n, oldest first) belongs: on the back, spread
        /// from the neck down towards the middle, all facing the same way. The spread grows
        /// with the number of passengers - 70 deg with two (the original look), up to a full
        /// half circle once twenty bodies ride - while every seat keeps its distance from the
        /// next one (arc-wise it lands right on the old angles while few sit).</summary>
        private static void Pose(PlayerAvatar carrier, bool head, int i, int n, float height,
            out Vector3 center, out Quaternion rot)
        {
            // Only yaw is taken from the carrier, so seats do not tilt when he leans.
            Quaternion y = Quaternion.Euler(0f, carrier.transform.eulerAngles.y, 0f);
            Vector3 forward = y * Vector3.forward;   // carrier's facing
            Vector3 right = y * Vector3.right;
            float ox;
            float oz;
            float yaw;
            // A single body sits 0.8 m straight behind, turned round to face the same way as the
            // carrier.
            if (n <= 1)
            {
                ox = 0f;
                oz = 0.8f;
                yaw = 180f;
            }
            else
            {
                // The seat radius stays 0.85 m up to five bodies, then grows linearly to 2.2 m at
                // 20. At n = 12 it is lerp(0.85, 2.2, 7/15), about 1.48 m.
                float rad = Mathf.Lerp(0.85f, 2.2f, Mathf.Clamp01((n - 5) / 15f));
                // The spread is 70, 100, 120 and 135 degrees for 2 to 5 bodies, then 3° more per
                // body, capped at 180. Twenty bodies reach 180.
                float spread = n >= 6 ? Mathf.Min(180f, 135f + (n - 5) * 3f)
                    : n == 5 ? 135f
                    : n == 4 ? 120f
                    : n == 3 ? 100f
                    : 70f;
                // Spreads the angles evenly across the arc. With n = 2 and spread 70, body 0 gets
                // -35° and body 1 gets +35°.
                float a = (i / (float)(n - 1) - 0.5f) * spread;
                ox = Mathf.Sin(a * Mathf.Deg2Rad) * rad;
                oz = Mathf.Cos(a * Mathf.Deg2Rad) * rad;
                // Each body is turned slightly toward its side of the arc. For a = -35 the yaw is
                // 180 + 19.25 = 199.25°.
                yaw = 180f - a * 0.55f;
            }
            // Positive oz moves the seat behind the carrier and ox moves it sideways. For n = 2, i
            // = 0: ox = sin(-35°)·0.85 ≈ -0.49 m and oz ≈ 0.70 m.
            center = carrier.transform.position - forward * oz
                + Vector3.up * (height + (head ? 0.30f : 0f)) + right * ox;
            // Heads sit 0.30 m higher with no pitch; player bodies are pitched 15°.
            rot = y * Quaternion.Euler(head ? 0f : 15f, yaw, 0f);
        }

        /// <summary>Where a body's main point (its pgo transform) belongs for a given pose: the
        /// pose applies to its middle, the transform may stand somewhere else inside.</summary>
        private static Vector3 RootFor(PhysGrabObject pgo, Vector3 center, Quaternion rot)
        {
            try
            {
                // The body's midpoint offset, scaled by its world scale and turned by the seat
                // rotation, is subtracted so that the midpoint, not the transform, lands on the
                // seat. If this throws, the seat is used as it is.
                return center - rot * Vector3.Scale(pgo.midPointOffset, pgo.transform.lossyScale);
            }
            catch
            {
                return center;
            }
        }

        // ---- view ids ------------------------------------------------

        private static PlayerAvatar AvatarByView(int id)
        {
            try
            {
                // Each of these lookups returns null, or 0 for ViewOf, when the view or component
                // is missing or the lookup throws.
                PhotonView v = PhotonView.Find(id);
                return v == null ? null : v.GetComponent<PlayerAvatar>();
            }
            catch
            {
                return null;
            }
        }

        private static PhysGrabObject PgoByView(int id)
        {
            try
            {
                PhotonView v = PhotonView.Find(id);
                return v == null ? null : v.GetComponent<PhysGrabObject>();
            }
            catch
            {
                return null;
            }
        }

        private static int ViewOf(Component c)
        {
            try
            {
                PhotonView v = c == null ? null : c.GetComponent<PhotonView>();
                return v == null ? 0 : v.ViewID;
            }
            catch
            {
                return 0;
            }
        }

        private static int MyView()
        {
            PlayerAvatar me = Game.Me();
            if (me == null || me.photonView == null)
            {
                // Publish leaves out entries with view 0, so a missing local avatar never matches
                // a published carrier.
                return 0;
            }
            return me.photonView.ViewID;
        }

        /// <summary>The player whose body lies behind that view, or null for a head / thing.</summary>
        private static PlayerAvatar Owner(int pgoView)
        {
            // Returns null for heads and other objects; only tumble bodies have an owner here.
            PhysGrabObject pgo = PgoByView(pgoView);
            PlayerTumble t = pgo == null ? null : pgo.GetComponent<PlayerTumble>();
            if (t != null)
            {
                return t.playerAvatar;
            }
            return null;
        }

        internal static bool IsCarriedPlayer(PlayerTumble t)
        {
            try
            {
                return t != null && t.physGrabObject != null && IsCarried(t.physGrabObject);
            }
            catch
            {
                return false;
            }
        }

        private static bool Disabled(PlayerAvatar p)
        {
            // A null avatar counts as disabled, so callers treat missing players like dead ones.
            return p == null || Game.IsDead(p) || Game.Get<bool>(p, "isDisabled", false);
        }

        private static bool Carriable(PhysGrabObject pgo, PlayerAvatar carrier, out char kind)
        {
            // kind stays ' ' whenever the result is false.
            kind = ' ';
            if (pgo == null)
            {
                return false;
            }
            PlayerTumble t = pgo.GetComponent<PlayerTumble>();
            if (t != null)
            {
                PlayerAvatar a = t.playerAvatar;
                // A living player other than the carrier qualifies, whether standing or lying.
                if (a == null || a == carrier || Disabled(a))
                {
                    return false; // dead bodies are heads, see below
                }
                kind = 'p';
                return true;
            }
            PlayerDeathHead h = pgo.GetComponent<PlayerDeathHead>();
            if (h != null)
            {
                PlayerAvatar a = h.playerAvatar;
                // A head qualifies only while its owner is dead or disabled.
                if (a == null || (!Game.IsDead(a) && !Game.Get<bool>(a, "isDisabled", false)))
                {
                    return false; // a head alone: only of somebody already gone
                }
                kind = 'h';
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        //  ROOM: publish (host) / read (guest)
        // ---------------------------------------------------------------

        /// <summary>The carry table as CarryFriend sees it: carrier view -> (its target id,
        /// 1 = player, 2 = head). Only entries it knows of.</summary>
        internal static List<KeyValuePair<int, KeyValuePair<int, int>>> CfList()
        {
            // Only entries with a CarryFriend id; the kind is coded 1 for a player and 2 for a
            // head.
            return _host.Where(e => e.CfTarget != 0)
                .Select(e => new KeyValuePair<int, KeyValuePair<int, int>>(e.CarrierView,
                    new KeyValuePair<int, int>(e.CfTarget, e.Kind == 'p' ? 1 : 2))).ToList();
        }

        /// <summary>
        /// "?" means nothing has been published in the current room. The stamp includes the room
        /// name, so a new room publishes again even with the same data.
        /// </summary>
        private static string _published = "?";

        private static void Publish(bool force = false)
        {
            try
            {
                // Only the host in a room publishes; anyone else resets the stamp, so publishing
                // starts afresh after becoming host.
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || !Game.IsHost())
                {
                    _published = "?";
                    return;
                }
                bool on = On != null && On.Value;
                // With two entries the list reads like "1001:2003:p,1001:4005:h", one carrier
                // view, target view and kind per entry.
                string list = string.Join(",", _host.Where(e => e.CarrierView != 0 && e.TargetView != 0)
                    .Select(e => e.CarrierView + ":" + e.TargetView + ":" + e.Kind).ToArray());
                // Invariant culture keeps the height's decimal point as "." on every machine,
                // which ReadRoom parses with the same culture.
                string data = (on ? "1" : "0") + "|" + Max.Value + "|"
                    + Height.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "|" + list;
                string stamp = room.Name + "#" + data;
                // An unchanged stamp skips the network write, so calling this every 0.1 s costs
                // nothing while the data stays the same.
                if (stamp == _published)
                {
                    return;
                }
                // A host whose rule is off and who carries nothing writes no property at first;
                // the stamp is only remembered.
                if (!on && list.Length == 0 && _published == "?")
                {
                    _published = stamp;
                    return;
                }
                _published = stamp;
                ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
                props.Add(RoomKey, data);
                room.SetCustomProperties(props);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[CARRY] publish: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds _seen and the rule flag from the room property. Both are reset first, so a
        /// missing or empty property means the rule is off and nothing is carried.
        /// </summary>
        private static void ReadRoom()
        {
            _seen.Clear();
            _roomOn = false;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || room.CustomProperties == null
                    || !room.CustomProperties.ContainsKey(RoomKey))
                {
                    return;
                }
                string raw = room.CustomProperties[RoomKey] as string;
                if (string.IsNullOrEmpty(raw))
                {
                    return;
                }
                string[] parts = raw.Split('|');
                _roomOn = parts.Length > 0 && parts[0] == "1";
                if (parts.Length > 1)
                {
                    // A field that does not parse leaves the target at 0, because TryParse sets
                    // its out value to 0 on failure.
                    int.TryParse(parts[1], out _roomMax);
                }
                if (parts.Length > 2)
                {
                    float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _roomHeight);
                }
                if (parts.Length > 3 && parts[3].Length > 0)
                {
                    foreach (string e in parts[3].Split(','))
                    {
                        string[] f = e.Split(':');
                        int carrier, target;
                        // An entry needs exactly three fields, numeric view ids and a
                        // one-character kind; anything else is skipped.
                        if (f.Length == 3 && int.TryParse(f[0], out carrier)
                            && int.TryParse(f[1], out target) && f[2].Length == 1)
                        {
                            _seen.Add(new Seen { Carrier = carrier, Target = target, Kind = f[2][0] });
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The host uses its own setting and a guest the flag read from the room.
        /// </summary>
        internal static bool RuleOn => Game.IsHost() ? (On != null && On.Value) : _roomOn;

        /// <summary>True while that physgrabobject rides somebody's back.</summary>
        internal static bool IsCarried(PhysGrabObject pgo)
        {
            if (pgo == null)
            {
                return false;
            }
            int view = ViewOf(pgo);
            // The host compares object references in _host; a guest matches the view id against
            // _seen, which also holds entries added by CarryBridge.
            if (Game.IsHost())
            {
                foreach (Entry e in _host)
                {
                    if (e.Pgo == pgo)
                    {
                        return true;
                    }
                }
                return false;
            }
            foreach (Seen s in _seen)
            {
                if (s.Target == view)
                {
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------
        //  ASKS + CALLS
        // ---------------------------------------------------------------

        /// <summary>Host: reads the guests' asks ("timestamp:op:target") from their player
        /// properties; each ask is handled once and only while it is fresh.</summary>
        private static void ReadAsks()
        {
            // Only remote players with a Photon owner are polled; the host's own actions go
            // straight to HostRequest.
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || Game.IsLocal(p) || p.photonView == null || p.photonView.Owner == null)
                {
                    continue;
                }
                try
                {
                    IDictionary props = Mods.PropsOf(p.photonView.Owner);
                    string ask = props != null && props.Contains(AskKey) ? props[AskKey] as string : null;
                    if (string.IsNullOrEmpty(ask))
                    {
                        continue;
                    }
                    string[] f = ask.Split(':');
                    int stamp, target;
                    if (f.Length != 3 || f[1].Length != 1 || !int.TryParse(f[0], out stamp)
                        || !int.TryParse(f[2], out target))
                    {
                        continue;
                    }
                    int actor = p.photonView.Owner.ActorNumber;
                    int last;
                    // A stamp equal to the last one handled is the same ask again.
                    if (_askSeen.TryGetValue(actor, out last) && last == stamp)
                    {
                        continue;
                    }
                    // The stamp is recorded before the age check, so a stale ask is also marked as
                    // handled and never retried.
                    _askSeen[actor] = stamp;
                    int age = PhotonNetwork.ServerTimestamp - stamp;
                    // An ask is acted on only within 5 s either side of the current server time. A
                    // stamp 7000 ms old is dropped.
                    if (age > 5000 || age < -5000)
                    {
                        continue;
                    }
                    char op = f[1][0];
                    // 'r' (ride) and 'q' (get off) need no carry permission.
                    if (op == 'r')
                    {
                        HostRide(p, target);
                        continue;
                    }
                    if (op == 'q')
                    {
                        HostRideOff(p);
                        continue;
                    }
                    // Putting down ('d') is always allowed; pickups need the host's permission for
                    // that Steam id. Any other op character reaches HostRequest as a carry, locked
                    // only when it is 'l'.
                    if (op != 'd' && !Perms.CanCarry(Extras.SteamId(p)))
                    {
                        Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(p)
                            + " asked to carry, but you have not ticked 'Allow carry players' for him");
                        continue;
                    }
                    HostRequest(p, op, target);
                }
                catch
                {
                }
            }
        }

        private static float _tick;

        /// <summary>
        /// The block below runs at most every 0.1 s of unscaled time. RestoreDue and KeyPress run
        /// every frame.
        /// </summary>
        internal static void Update()
        {
            try
            {
                if (Time.unscaledTime >= _tick)
                {
                    _tick = Time.unscaledTime + 0.1f;
                    // Out of a room on a client that is not host, all knowledge of carries is
                    // dropped.
                    if (!PhotonNetwork.InRoom && !Game.IsHost())
                    {
                        _seen.Clear();
                        _roomOn = false;
                    }
                    else if (Game.IsHost())
                    {
                        // Leaving the level ends every carry, so bodies are stood up and
                        // collisions restored.
                        if (!Game.InLevel() && _host.Count > 0)
                        {
                            for (int i = _host.Count - 1; i >= 0; i--)
                            {
                                End(_host[i], "the level ended");
                            }
                        }
                        ReadAsks();
                        // Colliders are re-read once per CollideRefresh second, which picks up
                        // colliders that appeared after the pickup.
                        if (_host.Count > 0 && Time.time >= _hostCollideAt)
                        {
                            _hostCollideAt = Time.time + CollideRefresh;
                            foreach (Entry e in _host)
                            {
                                if (e.Pgo != null && e.Carrier != null)
                                {
                                    IgnoreHost(e);
                                }
                            }
                        }
                        Publish();
                        // The host mirrors _host into _seen, so the shared code that reads _seen
                        // gives the same answers on the host.
                        _seen.Clear();
                        foreach (Entry e in _host)
                        {
                            _seen.Add(new Seen { Carrier = e.CarrierView, Target = e.TargetView, Kind = e.Kind });
                        }
                    }
                    else
                    {
                        ReadRoom();
                        // With the host's rule off, entries from CarryBridge are added to _seen
                        // instead.
                        if (!_roomOn)
                        {
                            CarryBridge.AddSeen(_seen);
                        }
                    }
                    // The host switches off collisions through IgnoreHost, so only guests manage
                    // their own.
                    if (!Game.IsHost())
                    {
                        OwnCollisions();
                    }
                    try
                    {
                        PlayerAvatar meNow = Game.Me();
                        // Being carried forces the third-person view. _iRide is cleared if 6 s
                        // pass after the ride key fired without a carry showing up.
                        bool carried = meNow != null
                            && _seen.Any(s => s.Kind == 'p' && Owner(s.Target) == meNow);
                        if (!carried && _iRide && Time.unscaledTime - _rideAt > 6f)
                        {
                            _iRide = false;
                        }
                        if (carried != ThirdPerson.Forced)
                        {
                            ThirdPerson.Forced = carried;
                            Plugin.Log.LogInfo("[CARRY] " + (carried
                                ? "you are carried: view from behind"
                                : "you are off the back: your own view again"));
                        }
                    }
                    catch
                    {
                    }
                    // The aimed target is refreshed each tick only while carrying is possible and
                    // the menu is closed; OnGUI trusts it for 0.3 s.
                    _aim = null;
                    PlayerAvatar me = Game.Me();
                    if (me != null && (RuleOn || CarryBridge.HostHasCarryFriend) && !HostMenu.IsOpen)
                    {
                        _aim = Target(me, out _aimKind);
                        _aimAt = Time.unscaledTime;
                    }
                    CarryBridge.Tick();
                }
                RestoreDue();
                KeyPress();
            }
            catch (Exception ex)
            {
                Once("upd", "[CARRY] " + ex.Message);
            }
        }

        /// <summary>Guest: no collisions between the bodies on my back and me, nor between me
        /// and whoever carries me.</summary>
        private static void OwnCollisions()
        {
            // Wanted maps target view to carrier view for every body on my back and every carry
            // that has me as the passenger.
            int my = MyView();
            PlayerAvatar me = Game.Me();
            Dictionary<int, int> wanted = new Dictionary<int, int>();
            if (my != 0 && me != null)
            {
                foreach (Seen s in _seen)
                {
                    if (s.Carrier == my || (s.Kind == 'p' && Owner(s.Target) == me))
                    {
                        wanted[s.Target] = s.Carrier;
                    }
                }
            }
            // Targets no longer wanted hand their pairs to _restore, so those collisions come back
            // 1.5 s later.
            foreach (int target in _myIgnored.Keys.ToList())
            {
                if (!wanted.ContainsKey(target))
                {
                    _restore.Add(new KeyValuePair<float, List<KeyValuePair<Collider, Collider>>>(
                        Time.time + CollideRestore, _myIgnored[target]));
                    _myIgnored.Remove(target);
                }
            }
            // Known targets are re-paired only once per CollideRefresh; new targets are paired at
            // once.
            bool refresh = Time.time >= _collideAt;
            if (refresh)
            {
                _collideAt = Time.time + CollideRefresh;
            }
            foreach (KeyValuePair<int, int> w in wanted)
            {
                if (_myIgnored.ContainsKey(w.Key) && !refresh)
                {
                    continue;
                }
                PhysGrabObject pgo = PgoByView(w.Key);
                PlayerAvatar carrier = w.Value == my ? me : AvatarByView(w.Value);
                if (pgo == null || carrier == null)
                {
                    continue;
                }
                // A fresh list replaces the old one for this target, so the dictionary holds only
                // the latest pairs.
                List<KeyValuePair<Collider, Collider>> pairs = new List<KeyValuePair<Collider, Collider>>();
                IgnorePairs(PassengerColliders(pgo), CarrierColliders(carrier), pairs);
                _myIgnored[w.Key] = pairs;
            }
        }

        /// <summary>Guest: shows the carried bodies on their seats every frame, as the host
        /// places them.</summary>
        internal static void LateUpdate()
        {
            // The host's bodies are driven by physics in HostFixed, so only guests place them
            // here.
            if (Game.IsHost() || _seen.Count == 0)
            {
                return;
            }
            try
            {
                // Grouped by carrier in _seen order. That order comes from the host's list, so
                // seat indices match the ones the host's Pose uses.
                Dictionary<int, List<Seen>> byCarrier = new Dictionary<int, List<Seen>>();
                foreach (Seen s in _seen)
                {
                    if (s.Foreign)
                    {
                        continue;
                    }
                    List<Seen> list;
                    if (!byCarrier.TryGetValue(s.Carrier, out list))
                    {
                        list = new List<Seen>();
                        byCarrier[s.Carrier] = list;
                    }
                    list.Add(s);
                }
                foreach (KeyValuePair<int, List<Seen>> kv in byCarrier)
                {
                    PlayerAvatar carrier = AvatarByView(kv.Key);
                    if (carrier == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        PhysGrabObject pgo = PgoByView(kv.Value[i].Target);
                        if (pgo == null)
                        {
                            continue;
                        }
                        Vector3 center;
                        Quaternion rot;
                        // Uses the published height, so guest seats match the host's.
                        Pose(carrier, kv.Value[i].Kind == 'h', i, kv.Value.Count, _roomHeight, out center, out rot);
                        Vector3 root = RootFor(pgo, center, rot);
                        // A body more than 2 m (squared distance 4) from its seat is left where
                        // the network puts it, not snapped.
                        if ((pgo.transform.position - root).sqrMagnitude > 4f)
                        {
                            continue;
                        }
                        pgo.transform.SetPositionAndRotation(root, rot);
                        PlayerTumble t = kv.Value[i].Kind == 'p' ? pgo.GetComponent<PlayerTumble>() : null;
                        if (t != null)
                        {
                            t.hurtColliderPauseTimer = 0.25f;
                        }
                        if (t != null && t.playerAvatar != null && Game.IsLocal(t.playerAvatar)
                            && PlayerController.instance != null)
                        {
                            PlayerController pc = PlayerController.instance;
                            Vector3 pos = t.transform.position + Vector3.down * 0.3f;
                            pc.transform.position = pos;
                            if (pc.rb != null && pc.rb.isKinematic)
                            {
                                pc.rb.position = pos;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Once("late", "[CARRY] view: " + ex.Message);
            }
        }

        // ---- keys ----------------------------------------------------

        private static char _holdMode;
        /// <summary>
        /// The hold state: mode ' ' idle, 'p' pick up, 'd' put down, 'r' ride, 'o' get off, with
        /// the target, kind and lock choice captured at key-down. _holdT counts the seconds held.
        /// </summary>
        private static PhysGrabObject _holdTarget;
        private static char _holdKind;
        private static bool _holdLocked;
        private static float _holdT;
        /// <summary>
        /// _rideView is the carrier chosen at ride key-down. _iRide and _rideAt record that the
        /// ride key fired, which lets the ride key be used to get off.
        /// </summary>
        private static int _rideView;
        private static bool _iRide;
        private static float _rideAt;
        /// <summary>
        /// The last target found by Update, with the unscaled time it was found at.
        /// </summary>
        private static PhysGrabObject _aim;
        private static char _aimKind;
        private static float _aimAt;
        /// <summary>
        /// Which key started a get-off, so the hold is checked on that same key.
        /// </summary>
        private static KeyCode _offKey = KeyCode.None;
        /// <summary>
        /// A shared hit buffer for Target; RaycastNonAlloc keeps at most 16 hits.
        /// </summary>
        private static readonly RaycastHit[] _rays = new RaycastHit[16];

        internal static float HoldProgress
        {
            get
            {
                // Holding for 0.3 s of a 0.6 s hold gives 0.5. A hold time of 0 always reports 0.
                if (_holdMode != ' ' && HoldSeconds > 0f)
                {
                    return Mathf.Clamp01(_holdT / HoldSeconds);
                }
                return 0f;
            }
        }

        private static float HoldSeconds => Hold == null ? 0.6f : Mathf.Max(0f, Hold.Value);

        private static void GetOffMyself(PlayerAvatar me, string how)
        {
            // The host ends the carry directly; a guest asks with op 'q' and target 0, which
            // ReadAsks sends to HostRideOff.
            if (Game.IsHost())
            {
                HostPassengerOff(me, how);
                return;
            }
            try
            {
                IDictionary props = Mods.NewProps();
                if (props != null)
                {
                    props[AskKey] = PhotonNetwork.ServerTimestamp + ":q:0";
                    Mods.SetLocalProps(props);
                    Plugin.Log.LogInfo("[CARRY] asked the host: I " + how + ", get me off the back");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[CARRY] ask off: " + ex.Message);
            }
        }

        private static void KeyPress()
        {
            // With no carry key, or while typing in a menu or chat, any hold in progress is
            // cancelled.
            if (Key == null || Key.Value == KeyCode.None)
            {
                _holdMode = ' ';
                return;
            }
            if (HostMenu.IsOpen || HostMenu.Typing || Game.ChatOpen())
            {
                _holdMode = ' ';
                return;
            }
            PlayerAvatar me = Game.Me();
            if (me == null)
            {
                _holdMode = ' ';
                return;
            }

            // on a back myself: only getting off
            Seen onBack = _seen.FirstOrDefault(s => s.Kind == 'p' && Owner(s.Target) == me);
            if (onBack.Target != 0)
            {
                PlayerAvatar carrier = AvatarByView(onBack.Carrier);
                bool hostCarries = carrier != null && carrier.photonView != null
                    && carrier.photonView.Owner != null && carrier.photonView.Owner.IsMasterClient;
                bool rideOff = _iRide || Game.IsHost() || onBack.Foreign;
                bool lockOff = Game.IsHost() || !hostCarries || onBack.Foreign;
                KeyCode rideKey = RideKey != null && RideKey.Value != Key.Value ? RideKey.Value : KeyCode.None;
                KeyCode lockKey = LockKey != null && LockKey.Value != Key.Value ? LockKey.Value : KeyCode.None;
                if (rideOff && rideKey != KeyCode.None && InputCompat.GetKeyDown(rideKey))
                {
                    _holdT = 0f;
                    _holdMode = 'o';
                    _offKey = rideKey;
                }
                else if (lockOff && lockKey != KeyCode.None && InputCompat.GetKeyDown(lockKey))
                {
                    _holdT = 0f;
                    _holdMode = 'o';
                    _offKey = lockKey;
                }
                if (_holdMode == 'o')
                {
                    // Letting go before the hold completes cancels it.
                    if (!InputCompat.GetKey(_offKey))
                    {
                        _holdMode = ' ';
                        return;
                    }
                    _holdT += Time.unscaledDeltaTime;
                    if (_holdT < HoldSeconds)
                    {
                        return;
                    }
                    _holdMode = ' ';
                    // Foreign carries are ended through CarryBridge, not the host's carry table.
                    if (onBack.Foreign)
                    {
                        CarryBridge.AskOffMe(onBack.Carrier, me);
                        return;
                    }
                    GetOffMyself(me, "held " + _offKey);
                    return;
                }
                if (_holdMode != ' ')
                {
                    _holdMode = ' ';
                }
                return;
            }

            // ride key: get on somebody's back
            if (RideKey != null && RideKey.Value != KeyCode.None && RideKey.Value != Key.Value)
            {
                if (InputCompat.GetKeyDown(RideKey.Value))
                {
                    _holdT = 0f;
                    _holdMode = ' ';
                    char kind;
                    PhysGrabObject target = Target(me, out kind);
                    PlayerTumble tumble = target != null && kind == 'p' ? target.GetComponent<PlayerTumble>() : null;
                    PlayerAvatar other = tumble != null ? tumble.playerAvatar : null;
                    // Only a standing player can be ridden; lying players are aimed at with the
                    // carry key instead.
                    if (other != null && other != me && !Game.Get<bool>(other, "isTumbling", false)
                        && other.photonView != null)
                    {
                        if (!RuleOn)
                        {
                            Note(Lang.T(CarryBridge.HostHasCarryFriend ? "Host needs LW" : "Carrying is off"));
                            return;
                        }
                        // Someone carrying bodies must put them down before riding.
                        if (_seen.Any(s => s.Carrier == MyView()))
                        {
                            Note(Lang.T("Put down first"));
                            return;
                        }
                        _holdMode = 'r';
                        _rideView = other.photonView.ViewID;
                    }
                    else if (RuleOn)
                    {
                        Note(Lang.T("Look at player"));
                        return;
                    }
                }
                if (_holdMode == 'r')
                {
                    if (!InputCompat.GetKey(RideKey.Value))
                    {
                        _holdMode = ' ';
                        return;
                    }
                    _holdT += Time.unscaledDeltaTime;
                    if (_holdT < HoldSeconds)
                    {
                        return;
                    }
                    _holdMode = ' ';
                    // _iRide is set before the host answers, so the ride key can get me off once
                    // the carry appears.
                    _iRide = true;
                    _rideAt = Time.unscaledTime;
                    if (Game.IsHost())
                    {
                        HostRide(me, _rideView);
                        return;
                    }
                    try
                    {
                        IDictionary props = Mods.NewProps();
                        if (props == null)
                        {
                            return;
                        }
                        props[AskKey] = PhotonNetwork.ServerTimestamp + ":r:" + _rideView;
                        Mods.SetLocalProps(props);
                        Plugin.Log.LogInfo("[CARRY] asked the host: put me on that player's back");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[CARRY] ask ride: " + ex.Message);
                    }
                    return;
                }
            }

            // carry / lock key: pick up, or put everything down
            bool lockDown = LockKey != null && LockKey.Value != KeyCode.None && LockKey.Value != Key.Value
                && InputCompat.GetKeyDown(LockKey.Value);
            if (InputCompat.GetKeyDown(Key.Value) || lockDown)
            {
                _holdT = 0f;
                _holdMode = ' ';
                _holdLocked = lockDown;
                char kind;
                PhysGrabObject target = Target(me, out kind);
                if (target != null)
                {
                    if (!RuleOn && !CarryBridge.HostHasCarryFriend)
                    {
                        Note(Lang.T("Carrying is off"));
                        return;
                    }
                    _holdMode = 'p';
                    _holdTarget = target;
                    _holdKind = kind;
                }
                else if (_seen.Any(s => s.Carrier == MyView()))
                {
                    _holdMode = 'd';
                }
                else
                {
                    if (RuleOn || CarryBridge.HostHasCarryFriend)
                    {
                        Note(Lang.T("Look at player"));
                    }
                    return;
                }
            }
            if (_holdMode == ' ')
            {
                return;
            }
            // The hold is checked on the key that started it.
            if (!InputCompat.GetKey(_holdLocked && LockKey != null ? LockKey.Value : Key.Value))
            {
                _holdMode = ' ';
                return;
            }
            _holdT += Time.unscaledDeltaTime;
            if (_holdT < HoldSeconds)
            {
                return;
            }
            char mode = _holdMode;
            _holdMode = ' ';
            if (mode == 'p')
            {
                PhysGrabObject target = _holdTarget;
                // Checked again when the hold completes, since the target may have been taken in
                // the meantime.
                if (target == null || IsCarried(target))
                {
                    return;
                }
                try
                {
                    PhysGrabber grabber = me.physGrabber;
                    if (grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject == target)
                    {
                        grabber.ReleaseObject(ViewOf(target), 0.5f);
                    }
                }
                catch
                {
                }
                Ask(_holdLocked ? 'l' : 'p', ViewOf(target), target, _holdKind);
                return;
            }
            // Put-down needs no target.
            Ask('d', 0, null, ' ');
        }

        /// <summary>What I would put on my back: what I hold, else what I look at, else the
        /// player nearest to my line of sight.</summary>
        private static PhysGrabObject Target(PlayerAvatar me, out char kind)
        {
            // kind is written by each Carriable call, so it matches the returned body.
            kind = ' ';
            try
            {
                PhysGrabber grabber = me.physGrabber;
                // A grabbed body wins when it is carriable and not already on a back.
                if (grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject != null
                    && Carriable(grabber.grabbedPhysGrabObject, me, out kind) && !IsCarried(grabber.grabbedPhysGrabObject))
                {
                    return grabber.grabbedPhysGrabObject;
                }
                Transform cam = me.localCamera != null ? me.localCamera.transform
                    : Camera.main != null ? Camera.main.transform : null;
                if (cam == null)
                {
                    return null;
                }
                int hits = Physics.RaycastNonAlloc(cam.position, cam.forward, _rays, 3.5f,
                    LayerMask.GetMask("Default", "Player", "PhysGrabObject"), QueryTriggerInteraction.Ignore);
                // Hits come unsorted from RaycastNonAlloc, so they are sorted nearest first.
                Array.Sort(_rays, 0, hits, Comparer<RaycastHit>.Create((x, y) => x.distance.CompareTo(y.distance)));
                for (int i = 0; i < hits; i++)
                {
                    Collider col = _rays[i].collider;
                    if (col == null)
                    {
                        continue;
                    }
                    PhysGrabObject pgo = col.GetComponentInParent<PhysGrabObject>();
                    // Carried bodies and my own colliders are looked through.
                    if (pgo != null && IsCarried(pgo))
                    {
                        continue;
                    }
                    if (col.transform.IsChildOf(me.transform))
                    {
                        continue;
                    }
                    PlayerDeathHead head = col.GetComponentInParent<PlayerDeathHead>();
                    // Heads are checked before players, since a head's collider has no
                    // PlayerAvatar parent.
                    if (head != null && head.physGrabObject != null && Carriable(head.physGrabObject, me, out kind))
                    {
                        return head.physGrabObject;
                    }
                    PlayerAvatar other = col.GetComponentInParent<PlayerAvatar>();
                    if (other == null)
                    {
                        PlayerTumble t = col.GetComponentInParent<PlayerTumble>();
                        if (t != null)
                        {
                            other = t.playerAvatar;
                        }
                    }
                    if (other == me)
                    {
                        continue;
                    }
                    if (other == null || other.tumble == null || other.tumble.physGrabObject == null
                        || IsCarried(other.tumble.physGrabObject) || !Carriable(other.tumble.physGrabObject, me, out kind))
                    {
                        // The first hit that is neither skipped nor carriable blocks the ray, so
                        // walls and items stop the search.
                        break;
                    }
                    return other.tumble.physGrabObject;
                }
                PlayerAvatar best = null;
                // The fallback takes the player whose chest point, 0.8 m above the feet, is within
                // 3.5 m and nearest the view direction, under 20°.
                float bestAngle = 20f;
                foreach (PlayerAvatar p in Game.Players())
                {
                    if (p == null || p == me || Disabled(p) || p.tumble == null || p.tumble.physGrabObject == null
                        || IsCarried(p.tumble.physGrabObject))
                    {
                        continue;
                    }
                    Vector3 to = p.transform.position + Vector3.up * 0.8f - cam.position;
                    if (to.magnitude > 3.5f)
                    {
                        continue;
                    }
                    float angle = Vector3.Angle(cam.forward, to);
                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        best = p;
                    }
                }
                if (best != null)
                {
                    kind = 'p';
                    return best.tumble.physGrabObject;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Sends a carry ask to the host: directly on the host, over CarryFriend when
        /// only that runs there, else over my player properties.</summary>
        private static void Ask(char op, int target, PhysGrabObject pgo, char kind)
        {
            PlayerAvatar me = Game.Me();
            if (Game.IsHost())
            {
                HostRequest(me, op, target);
                return;
            }
            // The permission check runs only when the room rule is on; on a CarryFriend host the
            // bridge handles it.
            if (op == 'p' || op == 'l')
            {
                if (_roomOn && !Perms.AmAllowedCarry())
                {
                    Note(Lang.T("Not allowed"));
                    return;
                }
            }
            // Ask routing: the host handles the ask directly, CarryBridge is used when the host
            // runs only that, and player properties are written otherwise.
            if (!_roomOn && CarryBridge.HostHasCarryFriend)
            {
                if (op == 'p' || op == 'l')
                {
                    CarryBridge.AskCarry(me, pgo, kind);
                    return;
                }
                CarryBridge.AskDropAll(me);
                return;
            }
            try
            {
                IDictionary props = Mods.NewProps();
                if (props == null)
                {
                    return;
                }
                // A fresh server timestamp makes every ask unique for ReadAsks' stamp check.
                props[AskKey] = PhotonNetwork.ServerTimestamp + ":" + op + ":" + target;
                Mods.SetLocalProps(props);
                Plugin.Log.LogInfo("[CARRY] asked the host: " + (op == 'l' ? "put it LOCKED on my back"
                    : op == 'd' ? "put everything down"
                    : "put it on my back"));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[CARRY] ask: " + ex.Message);
            }
        }

        /// <summary>A stable per-player key for the on-screen carry hint:
        /// the Steam id, falling back on the object's instance id.</summary>
        private static string HintKey(PhysGrabObject pgo, char kind)
        {
            try
            {
                PlayerAvatar a = null;
                if (kind == 'p')
                {
                    PlayerTumble t = pgo.GetComponent<PlayerTumble>();
                    if (t != null)
                    {
                        a = t.playerAvatar;
                    }
                }
                else
                {
                    PlayerDeathHead t = pgo.GetComponent<PlayerDeathHead>();
                    if (t != null)
                    {
                        a = t.playerAvatar;
                    }
                }
                string sid = a != null ? Extras.SteamId(a) : null;
                // Gives "p:" or "h:" followed by the owner's Steam id, or by the object's instance
                // id when no id is known. An error gives kind plus ":?".
                return kind + ":" + ((string.IsNullOrEmpty(sid) ? pgo.GetInstanceID().ToString() : sid));
            }
            catch
            {
                return kind + ":?";
            }
        }

        private static string NameOfTarget(PhysGrabObject pgo, char kind)
        {
            try
            {
                if (kind == 'p')
                {
                    PlayerTumble t = pgo.GetComponent<PlayerTumble>();
                    // Player bodies give the player's name; heads give the owner's name with "
                    // (head)", or "a head" if the owner is unknown.
                    return t != null && t.playerAvatar != null ? Game.NameOf(t.playerAvatar) : "?";
                }
                PlayerDeathHead h = pgo.GetComponent<PlayerDeathHead>();
                return h != null && h.playerAvatar != null
                    ? Game.NameOf(h.playerAvatar) + " (head)"
                    : "a head";
            }
            catch
            {
                return "?";
            }
        }

        // ---------------------------------------------------------------
        //  ON SCREEN
        // ---------------------------------------------------------------

        private static float _noteUntil;
        private static string _note = "";
        private static string _statusKey = "";
        private static GUIStyle _style;
        private static GUIStyle _shadow;
        private const float HintSeconds = 4f;
        /// <summary>
        /// The time each target was first hinted. Entries are only ever added here, so each
        /// target's hint shows just for its first 4 s of aiming in a session.
        /// </summary>
        private static readonly Dictionary<string, float> _hintFirst = new Dictionary<string, float>();
        /// <summary>
        /// Keys of warnings already logged by Once.
        /// </summary>
        private static readonly HashSet<string> _once = new HashSet<string>();

        /// <summary>A status line shows for a few seconds after it changed.</summary>
        private static string StatusFor(string key, string text)
        {
            // A new key restarts the 4 s timer. Gaining a passenger changes the key and shows the
            // status line again.
            if (key != _statusKey)
            {
                _statusKey = key;
                _statusSince = Time.unscaledTime;
            }
            if (Time.unscaledTime - _statusSince >= HintSeconds)
            {
                return null;
            }
            return text;
        }

        private static void Note(string s)
        {
            _note = s;
            // A note replaces the status text for 3 s.
            _noteUntil = Time.unscaledTime + 3f;
        }

        internal static void OnGUI()
        {
            try
            {
                if (HostMenu.IsOpen)
                {
                    return;
                }
                // Nothing to draw when nothing is carried, nothing is aimed at, no hold is running
                // and no note is showing.
                if (_seen.Count == 0 && _aim == null && _holdMode == ' ' && Time.unscaledTime >= _noteUntil)
                {
                    return;
                }
                PlayerAvatar me = Game.Me();
                if (me == null)
                {
                    return;
                }
                string text = null;
                float progress = -1f;
                // Priority order: a running hold with its progress bar, then a note, then my
                // carried or carrying status, then the aim hint.
                if (_holdMode != ' ' && HoldSeconds > 0f)
                {
                    text = _holdMode == 'p'
                        ? Lang.T(_holdLocked ? "Lock" : "Carry") + " " + (_holdTarget != null ? NameOfTarget(_holdTarget, _holdKind) : "?")
                        : _holdMode == 'r'
                            ? Lang.T("Ride") + " " + (AvatarByView(_rideView) != null ? Game.NameOf(AvatarByView(_rideView)) : "?")
                            : _holdMode == 'o' ? Lang.T("Getting off") : Lang.T("Put down");
                    progress = HoldProgress;
                }
                else if (Time.unscaledTime < _noteUntil)
                {
                    text = _note;
                }
                else
                {
                    int my = MyView();
                    string keyTag = Key == null || Key.Value == KeyCode.None ? "" : "[" + Key.Value + "] ";
                    List<Seen> mine = _seen.Where(s => s.Carrier == my).ToList();
                    Seen onBack = _seen.FirstOrDefault(s => s.Kind == 'p' && Owner(s.Target) == me);
                    if (onBack.Target != 0)
                    {
                        PlayerAvatar carrier = AvatarByView(onBack.Carrier);
                        bool locked = false;
                        try
                        {
                            // The lock shows up as tumbleOverride on my own tumble body.
                            locked = me.tumble != null && me.tumble.tumbleOverride;
                        }
                        catch
                        {
                        }
                        bool hostCarries = carrier != null && carrier.photonView != null
                            && carrier.photonView.Owner != null && carrier.photonView.Owner.IsMasterClient;
                        bool rideOff = _iRide || Game.IsHost() || onBack.Foreign;
                        bool lockOff = Game.IsHost() || !hostCarries || onBack.Foreign;
                        string keys = (rideOff && RideKey != null && RideKey.Value != KeyCode.None ? "[" + RideKey.Value + "] " : "")
                            + (lockOff && LockKey != null && LockKey.Value != KeyCode.None ? "[" + LockKey.Value + "] " : "");
                        // Shows the get-off keys when they work for this carry; otherwise
                        // "Locked", or the jump hint for an unlocked carry.
                        text = (carrier != null ? Game.NameOf(carrier) : "?") + "   "
                            + (keys.Length > 0 && (rideOff || (lockOff && locked))
                                ? keys + Lang.T("get off")
                                : locked ? Lang.T("Locked") : "[" + Lang.T("Jump") + "] " + Lang.T("get off"));
                        text = StatusFor("c" + onBack.Carrier + (locked ? "L" : ""), text);
                    }
                    else if (mine.Count > 0)
                    {
                        string[] names = mine.Select(s =>
                        {
                            PhysGrabObject pgo = PgoByView(s.Target);
                            return pgo != null ? NameOfTarget(pgo, s.Kind) : "?";
                        }).ToArray();
                        // Up to two names are listed, and more are shown as a count.
                        string who = names.Length <= 2 ? string.Join(", ", names) : names.Length + " " + Lang.T("players");
                        text = StatusFor("m" + string.Join(",", mine.Select(s => s.Target.ToString()).ToArray()),
                            who + "   " + keyTag + Lang.T("put down"));
                    }
                    else
                    {
                        // Clearing the key makes the next carry status show again for its full 4
                        // s.
                        _statusKey = "";
                        if ((RuleOn || CarryBridge.HostHasCarryFriend) && keyTag.Length > 0 && _aim != null
                            && Time.unscaledTime - _aimAt < 0.3f)
                        {
                            string hintKey = HintKey(_aim, _aimKind);
                            float first;
                            if (!_hintFirst.TryGetValue(hintKey, out first))
                            {
                                first = Time.unscaledTime;
                                _hintFirst[hintKey] = first;
                            }
                            if (Time.unscaledTime - first < HintSeconds)
                            {
                                text = keyTag + Lang.T("Carry") + " " + NameOfTarget(_aim, _aimKind);
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                if (_style == null)
                {
                    _style = new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold,
                        wordWrap = false,
                        richText = false
                    };
                    _style.normal.textColor = new Color(0.97f, 0.97f, 1f, 1f);
                }
                // The font follows screen height, clamped to 14..34: at 1080 px it is 21.6,
                // rounded to 22.
                int fontSize = Mathf.RoundToInt(Mathf.Clamp(Screen.height / 50f, 14f, 34f));
                _style.fontSize = fontSize;
                Vector2 size = _style.CalcSize(new GUIContent(text));
                float padX = fontSize * 1.2f;
                float padY = fontSize * 0.55f;
                float barH = progress >= 0f ? Mathf.Max(6f, fontSize * 0.38f) : 0f;
                float barGap = progress >= 0f ? fontSize * 0.45f : 0f;
                float w = Mathf.Min(Screen.width * 0.9f, size.x + 2f * padX);
                float h = size.y + 2f * padY + barH + barGap;
                // The box is centred horizontally at 74 % of the screen height and never wider
                // than 90 % of the screen.
                Rect box = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.74f, w, h);
                int radius = Mathf.RoundToInt(Mathf.Min(h * 0.5f, fontSize * 1.4f));
                // The theme accent is re-read at most once per second.
                if (Time.unscaledTime >= _accentAt)
                {
                    _accentAt = Time.unscaledTime + 1f;
                    _accent = HostMenu.ThemeAccent();
                }
                HostMenu.RFill(new Rect(box.x - 1f, box.y - 1f, box.width + 2f, box.height + 2f),
                    new Color(_accent.r, _accent.g, _accent.b, 0.55f), radius + 1);
                HostMenu.RFill(box, new Color(0.11f, 0.11f, 0.125f, 0.82f), radius);
                GUI.Label(new Rect(box.x, box.y + padY * 0.6f, box.width, size.y + padY * 0.8f), text, _style);
                if (progress >= 0f)
                {
                    Rect bar = new Rect(box.x + padX, box.yMax - padY * 0.9f - barH, box.width - 2f * padX, barH);
                    int barRadius = Mathf.RoundToInt(barH * 0.5f);
                    HostMenu.RFill(bar, new Color(1f, 1f, 1f, 0.18f), barRadius);
                    // The fill is never narrower than the bar's height, so its rounded ends keep
                    // their shape at small progress.
                    float filled = Mathf.Max(barH, bar.width * Mathf.Clamp01(progress));
                    if (progress > 0f)
                    {
                        HostMenu.RFill(new Rect(bar.x, bar.y, filled, bar.height),
                            new Color(_accent.r, _accent.g, _accent.b, 1f), barRadius);
                    }
                }
            }
            catch
            {
            }
        }

        internal static string Status()
        {
            // One entry per carry, each "carrier -> target", joined by three spaces; "?" stands in
            // for a missing view.
            if (_seen.Count == 0)
            {
                return Lang.T("Nobody carries anything right now.");
            }
            List<string> lines = new List<string>();
            foreach (Seen s in _seen)
            {
                PlayerAvatar carrier = AvatarByView(s.Carrier);
                PhysGrabObject pgo = PgoByView(s.Target);
                lines.Add((carrier != null ? Game.NameOf(carrier) : "?") + " -> "
                    + (pgo != null ? NameOfTarget(pgo, s.Kind) : "?"));
            }
            return string.Join("   ", lines.ToArray());
        }

        private static void Once(string k, string msg)
        {
            // Each key is logged once per session, which keeps per-frame errors from flooding the
            // log.
            if (_once.Add(k))
            {
                Plugin.Log.LogWarning(msg);
            }
        }

        private static float _statusSince;
        private static float _accentAt;
        /// <summary>
        /// The default accent is used until OnGUI first reads the theme.
        /// </summary>
        private static Color _accent = new Color(0.04f, 0.52f, 1f, 1f);
    }
}
