using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityObject = UnityEngine.Object;

namespace LobbyWarden
{
    // Guards around the game's grab beams and grab points:
    //  * after PhysGrabBeam.LateUpdate: a beam line still drawn while its grabber is off, holds
    //    nothing, is missing a point, or stretches far past any real grab is switched off;
    //  * PhysGrabber.PhysGrabBeamDeactivateRPC throwing (a player leaving): the beam is still
    //    switched off;
    //  * StaticGrabObject.Update: grabbers that are gone are taken off the list first;
    //  * PhysGrabHinge.HingeBreakRPC throwing on a door broken before this player joined: the
    //    break is completed step by step so the hinge is still marked broken.
    internal static class BeamGuard
    {
        // beam instance -> when it was first seen in a suspect state. A remote beam is only cut
        // when it stays longer than max(12 m, grabRange * 3) for a second; a local beam whose
        // grabber holds nothing is cut after half a second.
        static readonly Dictionary<int, float> _since = new Dictionary<int, float>();

        /// <summary>
        /// Looked up once; when the game lacks the method it is null, and an idle local beam is
        /// then only hidden, not released.
        /// </summary>
        static readonly MethodInfo _deactivate = AccessTools.Method(typeof(PhysGrabber), "PhysGrabBeamDeactivate");
        /// <summary>
        /// At most 200 distinct keys are logged. Keys name a kind of event, not an instance, so
        /// each kind logs once per session.
        /// </summary>
        static readonly HashSet<string> _logged = new HashSet<string>();
        /// <summary>
        /// Null when the game lacks the method, in which case the wall-tag step of a hinge break
        /// does nothing.
        /// </summary>
        static readonly MethodInfo _wallTag = AccessTools.Method(typeof(PhysGrabHinge), "WallTagSet");

        static void Once(string key, string line) {
            if (_logged.Count < 200 && _logged.Add(key)) Plugin.Log.LogInfo("[FIX] " + line);
        }

        internal static void Apply(Harmony h) {
            // Arguments are prefix, postfix and finalizer names. A missing method or a failed
            // patch is only logged, so the other patches still go in.
            Patch(h, typeof(PhysGrabBeam), "LateUpdate", null, "BeamPost", null);
            Patch(h, typeof(PhysGrabber), "PhysGrabBeamDeactivateRPC", null, null, "BeamOffFin");
            Patch(h, typeof(StaticGrabObject), "Update", "StaticGrabPre", null, null);
            Patch(h, typeof(PhysGrabHinge), "HingeBreakRPC", null, null, "HingeBreakFin");
        }

        /// <summary>
        /// Each non-null name must be a static method of BeamGuard; a null name leaves that slot
        /// unpatched.
        /// </summary>
        static void Patch(Harmony h, Type t, string m, string pre, string post, string fin) {
            try {
                MethodInfo o = AccessTools.Method(t, m);
                if (o == null) { Plugin.Log.LogWarning("Patch skipped (method not found): " + t.Name + "." + m); return; }
                h.Patch(o,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(BeamGuard), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(BeamGuard), post),
                    finalizer: fin == null ? null : new HarmonyMethod(typeof(BeamGuard), fin));
            } catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: " + t.Name + "." + m + " -> " + e.Message); }
        }

        // runs after the game's own PhysGrabBeam.LateUpdate
        static void BeamPost(PhysGrabBeam __instance) {
            try {
                if (__instance == null || __instance.mirrorClient) return;
                LineRenderer line = __instance.lineRenderer;
                // A hidden line clears its timer, so a later suspect stretch starts counting from
                // zero.
                if (line == null || !line.enabled) {
                    _since.Remove(__instance.GetInstanceID());
                    return;
                }
                PlayerAvatar avatar = __instance.playerAvatar;
                PhysGrabber grabber = avatar != null ? avatar.physGrabber : null;
                if (grabber == null) return;
                int id = __instance.GetInstanceID();
                // Unscaled time, so the delays run the same whatever the time scale is.
                float now = Time.unscaledTime;
                bool mine = grabber.isLocal;
                string why = null;
                bool release = false;
                // Unity's null check also counts destroyed points as missing. This case and the
                // next cut the line at once, with no delay.
                if (!__instance.PhysGrabPoint || !__instance.PhysGrabPointOrigin || !__instance.PhysGrabPointPuller) {
                    why = "a point of the line is missing";
                } else if (!grabber.physGrabBeamActive) {
                    why = "the grabber says it is off";
                } else if (mine && !grabber.grabbed) {
                    float since;
                    // The first sighting only starts the timer. Seen at 10.0 s, the beam is cut on
                    // the first frame at or after 10.5 s.
                    if (!_since.TryGetValue(id, out since)) { _since[id] = now; return; }
                    if (now - since < 0.5f) return;
                    why = "I hold nothing";
                    release = true;
                } else if (!mine) {
                    float length = Vector3.Distance(__instance.PhysGrabPointOrigin.position, __instance.PhysGrabPoint.position);
                    float reach = Mathf.Max(12f, grabber.grabRange * 3f);
                    // Coming back within reach resets the timer, so the beam must stay too long
                    // for one unbroken second.
                    if (length <= reach) { _since.Remove(id); return; }
                    float since;
                    if (!_since.TryGetValue(id, out since)) { _since[id] = now; return; }
                    if (now - since < 1f) return;
                    why = "it was " + length.ToString("0") + " m long (a grab reaches " + grabber.grabRange.ToString("0.0") + " m)";
                } else {
                    // A local beam that holds something is normal, so its timer is dropped.
                    _since.Remove(id);
                    return;
                }
                line.enabled = false;
                if (__instance.lineRendererOverCharge != null) __instance.lineRendererOverCharge.enabled = false;
                _since.Remove(id);
                // Only the local idle case asks the game to end the grab; remote beams are only
                // hidden. An error there is ignored so the line stays hidden.
                if (release && grabber.physGrabBeamActive && _deactivate != null) {
                    try { _deactivate.Invoke(grabber, null); } catch { }
                }
                // The key is the first word of the reason plus whose beam, e.g. "beam-it-other",
                // so changing numbers do not log again.
                Once("beam-" + why.Split(' ')[0] + "-" + (mine ? "me" : "other"),
                    "a grab beam of " + Game.NameOf(avatar) + " was still showing (" + why + "): switched off");
            } catch { }
        }

        /// <summary>
        /// Returning null swallows the exception. When there was none, null keeps the call as it
        /// was.
        /// </summary>
        static Exception BeamOffFin(Exception __exception, PhysGrabber __instance) {
            if (__exception == null) return null;
            try {
                if (__instance != null) {
                    PhysGrabBeam beam = Game.Get<PhysGrabBeam>(__instance, "physGrabBeamScript", null);
                    if (beam != null && beam.lineRenderer != null) beam.lineRenderer.enabled = false;
                    if (beam != null && beam.lineRendererOverCharge != null) beam.lineRendererOverCharge.enabled = false;
                    // With the flag cleared, BeamPost hides the line again if it is shown while
                    // the grabber is off.
                    __instance.physGrabBeamActive = false;
                }
                Once("beamoff", "PhysGrabber.PhysGrabBeamDeactivateRPC threw '" + __exception.GetType().Name + "' (a player leaving): the beam was still switched off");
            } catch { }
            return null;
        }

        static void StaticGrabPre(StaticGrabObject __instance) {
            try {
                List<PhysGrabber> grabbing = __instance != null ? __instance.playerGrabbing : null;
                if (grabbing == null || grabbing.Count == 0) return;
                // Drops destroyed grabbers and those whose grab point is gone. This runs before
                // the game's Update reads the list.
                int removed = grabbing.RemoveAll(g => !g || !g.physGrabPoint);
                if (removed > 0)
                    Once("static-" + __instance.name, removed + " player(s) who left were taken off the grabbers of " + __instance.name);
            } catch { }
        }

        // Only a NullReferenceException from a break the master really sent is completed here;
        // every step is guarded on its own so one missing part cannot leave the rest undone.
        static Exception HingeBreakFin(Exception __exception, PhysGrabHinge __instance, PhotonMessageInfo _info) {
            // Any other exception, or none at all, is passed through unchanged.
            if (!(__exception is NullReferenceException) || __instance == null) return __exception;
            bool fromMaster;
            // If the master check itself throws, the break counts as not from the master and the
            // original exception is rethrown.
            try { fromMaster = SemiFunc.MasterOnlyRPC(_info); } catch { fromMaster = false; }
            if (!fromMaster) return __exception;
            Step(() => {
                PhysGrabObject obj = Game.Get<PhysGrabObject>(__instance, "physGrabObject", null);
                if (obj != null) obj.heavyBreakImpulse = true;
            });
            Step(() => {
                PhysGrabObjectImpactDetector detector = Game.Get<PhysGrabObjectImpactDetector>(__instance, "impactDetector", null);
                if (detector == null) return;
                Game.Set(detector, "isHinge", false);
                Game.Set(detector, "isBrokenHinge", true);
                detector.particleDisable = false;
            });
            Step(() => Game.Set(__instance, "broken", true));
            Step(() => {
                if (_wallTag != null) _wallTag.Invoke(__instance, null);
            });
            Step(() => {
                int layer = LayerMask.NameToLayer("PhysGrabObject");
                __instance.gameObject.layer = layer;
                // Iterating a Transform visits direct children only; grandchildren keep their
                // layer.
                foreach (Transform child in __instance.transform) child.gameObject.layer = layer;
            });
            Once("hinge", "a door broken before this player joined threw on the break message: still marked broken");
            return null;
        }

        /// <summary>
        /// Every failure is swallowed, so a later step still runs after an earlier one fails.
        /// </summary>
        static void Step(Action a) {
            try { a(); } catch { }
        }
    }
}
