/*
 * Takes game objects out of play without destroying them. Hold records each child renderer, light
 * and collider with its current state, switches them off, freezes the rigidbody and teleports the
 * object to its own slot in a row far from the level. While the object is held, LateUpdate
 * re-applies that state every frame and re-scans the children every two seconds, so parts that
 * other code adds or re-enables are switched off again. Dock pins a held object to a point
 * relative to another transform, and Undock sends it back to the row. Free restores the recorded
 * states and can teleport the object back. MapSweep removes map icons whose parent lies in the
 * parked region.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    internal sealed class ParkedBox : MonoBehaviour
    {
        /// <summary>
        /// Start of the parking row. Each Hold or Undock places the object at Origin plus 4 units
        /// of x per slot already handed out, so each call gets a distinct position.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(-6000, 2500, -6000);
        /// <summary>
        /// Slot counter shared by all instances. It only grows and is never reset by Free, so slots
        /// are not reused.
        /// </summary>
        private static int _next;

        /// <summary>
        /// Each entry pairs a component with the state it had when first recorded, so Free can put
        /// it back. Enforce only uses the keys.
        /// </summary>
        private readonly List<KeyValuePair<Renderer, bool>> _renderers = new List<KeyValuePair<Renderer, bool>>();
        private readonly List<KeyValuePair<Light, bool>> _lights = new List<KeyValuePair<Light, bool>>();
        private readonly List<KeyValuePair<Collider, bool>> _colliders = new List<KeyValuePair<Collider, bool>>();
        /// <summary>
        /// Instance ids already recorded, shared by all three lists. A rescan therefore adds only
        /// new components and never overwrites a saved state with the forced-off one.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        private Rigidbody _rb;
        /// <summary>
        /// Rigidbody settings from before Hold, which Free puts back.
        /// </summary>
        private bool _wasKinematic;
        private RigidbodyInterpolation _interp;
        /// <summary>
        /// True between Hold and Free. Dock, IsParked, IsDocked and LateUpdate act only while it is
        /// set.
        /// </summary>
        private bool _on;
        /// <summary>
        /// Time.time at which LateUpdate next calls Record.
        /// </summary>
        private float _rescan;

        /// <summary>
        /// Target transform and an offset in its local space. The world point is recomputed from
        /// them every LateUpdate, so the object follows the target as it moves.
        /// </summary>
        private Transform _dockIn;
        private Vector3 _dockOffset;
        private bool _docked;

        internal static bool IsParked(GameObject go)
        {
            ParkedBox b = go != null ? go.GetComponent<ParkedBox>() : null;
            return b != null && b._on;
        }

        internal static bool IsDocked(GameObject go)
        {
            ParkedBox b = go != null ? go.GetComponent<ParkedBox>() : null;
            return b != null && b._on && b._docked;
        }

        /// <summary>
        /// Works only on a held object and a non-null target. If the object is already docked, only
        /// the target and offset change, and the next LateUpdate moves it there.
        /// </summary>
        internal static void Dock(GameObject go, Transform inCart, Vector3 offset)
        {
            ParkedBox b = go != null ? go.GetComponent<ParkedBox>() : null;
            if (b == null || !b._on || inCart == null)
            {
                return;
            }
            b._dockIn = inCart;
            b._dockOffset = offset;
            if (b._docked)
            {
                return; // moved in the world; LateUpdate makes it follow
            }
            b._docked = true;
            // A first dock teleports the object to the target point and re-applies the hidden
            // state. A docked object stays invisible and without colliders; only its position
            // follows.
            Move(go, go.GetComponent<PhysGrabObject>(), inCart.TransformPoint(offset), go.transform.rotation);
            b.Enforce();
            try
            {
                // Any exception from the room check is swallowed, so docking itself never throws
                // from here.
                RoomVolumeCheck room = go.GetComponent<RoomVolumeCheck>();
                if (room != null)
                {
                    room.CheckSet();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The object stays held, and therefore hidden. It only stops following its target and goes
        /// back to the row.
        /// </summary>
        internal static void Undock(GameObject go)
        {
            ParkedBox b = go != null ? go.GetComponent<ParkedBox>() : null;
            if (b == null || !b._docked)
            {
                return;
            }
            b._docked = false;
            b._dockIn = null;
            b.Enforce();
            // The object gets a new slot, not its old one. For example, with _next at 5 it goes to
            // x = -6000 + 20 = -5980.
            Move(go, go.GetComponent<PhysGrabObject>(), Origin + new Vector3(_next++ * 4f, 0, 0), go.transform.rotation);
        }

        /// <summary>
        /// Adds the component on first use. If the object is already held, the call returns early,
        /// so repeated calls neither record again nor take another slot.
        /// </summary>
        internal static void Hold(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            ParkedBox b = go.GetComponent<ParkedBox>();
            if (b == null)
            {
                b = go.AddComponent<ParkedBox>();
            }
            if (b._on)
            {
                return;
            }
            b._on = true;
            // Record runs before Enforce so the saved states are the ones from before hiding.
            b.Record();
            b._rescan = Time.time + 2f;

            PhysGrabObject pgo = go.GetComponent<PhysGrabObject>();
            // Prefers the rigidbody held by PhysGrabObject and falls back to one on the object
            // itself. With neither, only components and position are handled.
            b._rb = pgo != null ? pgo.rb : go.GetComponent<Rigidbody>();
            if (b._rb != null)
            {
                b._wasKinematic = b._rb.isKinematic;
                b._interp = b._rb.interpolation;
            }
            b.Enforce();

            // The first Hold goes to (-6000, 2500, -6000), the next to (-5996, 2500, -6000), and
            // so on.
            Move(go, pgo, Origin + new Vector3(_next++ * 4f, 0, 0), go.transform.rotation);
            try
            {
                SuppressMapIcon(go);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null back leaves the object where it is, which is still in the parked row.
        /// </summary>
        internal static void Free(GameObject go, Vector3? back)
        {
            if (go == null)
            {
                return;
            }
            ParkedBox b = go.GetComponent<ParkedBox>();
            if (b == null || !b._on)
            {
                // An object that was never held, or was already freed, is only made active again.
                if (!go.activeSelf)
                {
                    go.SetActive(true);
                }
                return;
            }
            b._on = false;
            b._docked = false;
            b._dockIn = null;
            // Null keys are skipped, because a component may have been destroyed while the object
            // was parked.
            foreach (KeyValuePair<Renderer, bool> kv in b._renderers)
            {
                if (kv.Key != null)
                {
                    kv.Key.forceRenderingOff = kv.Value;
                }
            }
            foreach (KeyValuePair<Light, bool> kv in b._lights)
            {
                if (kv.Key != null)
                {
                    kv.Key.enabled = kv.Value;
                }
            }
            foreach (KeyValuePair<Collider, bool> kv in b._colliders)
            {
                if (kv.Key != null)
                {
                    kv.Key.enabled = kv.Value;
                }
            }
            // Emptying the lists and the id set lets a later Hold record fresh states instead of
            // skipping every component as already seen.
            b._renderers.Clear();
            b._lights.Clear();
            b._colliders.Clear();
            b._seen.Clear();

            PhysGrabObject pgo = go.GetComponent<PhysGrabObject>();
            if (b._rb != null)
            {
                // If the body is dynamic again, its velocities are cleared and it is woken so it
                // starts from rest at its new place.
                b._rb.isKinematic = b._wasKinematic;
                b._rb.interpolation = b._interp;
                if (!b._rb.isKinematic)
                {
                    b._rb.linearVelocity = Vector3.zero;
                    b._rb.angularVelocity = Vector3.zero;
                    b._rb.WakeUp();
                }
            }
            // The teleport comes after the physics settings are restored.
            if (back.HasValue)
            {
                Move(go, pgo, back.Value, go.transform.rotation);
            }
            if (!go.activeSelf)
            {
                go.SetActive(true); // it may have been off when it was detached
            }
            try
            {
                RoomVolumeCheck room = go.GetComponent<RoomVolumeCheck>();
                // The room check runs only when the object was moved back.
                if (room != null && back.HasValue)
                {
                    room.CheckSet();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses PhysGrabObject.Teleport when present and otherwise the transform. If either throws,
        /// only the position is set and the rotation is left as it is.
        /// </summary>
        private static void Move(GameObject go, PhysGrabObject pgo, Vector3 at, Quaternion rot)
        {
            try
            {
                if (pgo != null)
                {
                    pgo.Teleport(at, rot);
                }
                else
                {
                    go.transform.SetPositionAndRotation(at, rot);
                }
            }
            catch
            {
                go.transform.position = at;
            }
        }

        /// <summary>
        /// Includes inactive children. Each component is added once, with the state it has at the
        /// moment it is first seen.
        /// </summary>
        private void Record()
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (_seen.Add(r.GetInstanceID()))
                {
                    _renderers.Add(new KeyValuePair<Renderer, bool>(r, r.forceRenderingOff));
                }
            }
            foreach (Light l in GetComponentsInChildren<Light>(true))
            {
                if (_seen.Add(l.GetInstanceID()))
                {
                    _lights.Add(new KeyValuePair<Light, bool>(l, l.enabled));
                }
            }
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (_seen.Add(c.GetInstanceID()))
                {
                    _colliders.Add(new KeyValuePair<Collider, bool>(c, c.enabled));
                }
            }
        }

        /// <summary>
        /// Writes only values that differ, so running every frame touches only what something else
        /// switched back on. Velocities are cleared before the body turns kinematic, and
        /// interpolation is set to None on every call.
        /// </summary>
        private void Enforce()
        {
            foreach (KeyValuePair<Renderer, bool> kv in _renderers)
            {
                if (kv.Key != null && !kv.Key.forceRenderingOff)
                {
                    kv.Key.forceRenderingOff = true;
                }
            }
            foreach (KeyValuePair<Light, bool> kv in _lights)
            {
                if (kv.Key != null && kv.Key.enabled)
                {
                    kv.Key.enabled = false;
                }
            }
            foreach (KeyValuePair<Collider, bool> kv in _colliders)
            {
                if (kv.Key != null && kv.Key.enabled)
                {
                    kv.Key.enabled = false;
                }
            }
            if (_rb != null && !_rb.isKinematic)
            {
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.isKinematic = true;
            }
            if (_rb != null)
            {
                _rb.interpolation = RigidbodyInterpolation.None;
            }
        }

        /// <summary>
        /// Order per frame: rescan when due, re-hide, then follow the dock target.
        /// </summary>
        private void LateUpdate()
        {
            if (!_on)
            {
                return;
            }
            if (Time.time >= _rescan)
            {
                _rescan = Time.time + 2f;
                Record();
            }
            Enforce();

            if (_docked && _dockIn != null)
            {
                Vector3 want = _dockIn.TransformPoint(_dockOffset);
                // 0.0004 is a squared distance, so the object snaps only when it is more than 0.02
                // units off. Both the transform and the rigidbody position are set.
                if ((transform.position - want).sqrMagnitude > 0.0004f)
                {
                    transform.position = want;
                    if (_rb != null)
                    {
                        _rb.position = want;
                    }
                }
            }
        }

        /// <summary>
        /// Runs at most once per second of unscaled time, so a changed time scale does not hold it
        /// back. It does nothing without a Map or outside a level. The cut-off is x &lt; -3000
        /// (Origin.x + 3000). Slots grow by 4 from -6000, so it covers the first 750 slots.
        /// </summary>
        internal static void MapSweep()
        {
            try
            {
                if (Time.unscaledTime < _sweepAt)
                {
                    return;
                }
                _sweepAt = Time.unscaledTime + 1f;
                if (Map.Instance == null || !Game.InLevel())
                {
                    return;
                }
                foreach (MapCustomEntity e in Object.FindObjectsByType<MapCustomEntity>(FindObjectsSortMode.None))
                {
                    if (e != null && e.Parent != null && e.Parent.position.x < ParkedBox.Origin.x + 3000f)
                    {
                        Object.Destroy(e.gameObject);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unscaled time before which MapSweep returns at once.
        /// </summary>
        private static float _sweepAt;

        /// <summary>
        /// For each MapCustom under the object, clears autoAdd, destroys the entity already stored
        /// in its 'mapCustomEntity' field (read by name through Game.Get), then sets that field to
        /// null.
        /// </summary>
        private static void SuppressMapIcon(GameObject go)
        {
            foreach (MapCustom mc in go.GetComponentsInChildren<MapCustom>(true))
            {
                mc.autoAdd = false;
                MapCustomEntity e = Game.Get<MapCustomEntity>(mc, "mapCustomEntity", null);
                if (e != null)
                {
                    Object.Destroy(e.gameObject);
                }
                Game.Set(mc, "mapCustomEntity", null);
            }
        }
    }
}
