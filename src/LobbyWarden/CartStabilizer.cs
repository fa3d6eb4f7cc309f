using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace LobbyWarden
{
    /// Keeps a cart's load with the cart, on the host while in a level:
    /// (1) weight: the load's mass is counted into the cart's mass, LoadFactor times over (Heavier).
    /// (2) hold: while a player holds a loaded cart, an upward force matching the weight of its load
    ///     and riders is applied to it.
    /// (3) follow: loose items in a slowly moving cart are steered toward the cart's velocity at their
    ///     position, spin included; they are never lifted by this.
    /// Tick uses the fixed time step.
    internal static class CartStabilizer
    {
        /// <summary>
        /// Off when the config entry is missing.
        /// </summary>
        internal static bool On { get { return Cfg.CartStabilizer != null && Cfg.CartStabilizer.Value; } }
        internal const float LoadFactor = 2f;            /// how many times its own mass the load adds to the cart
        private const float Follow = 12f;                /// how quickly an item's velocity is drawn toward the cart's
        private const float LooseRiderMass = 1.5f;       /// counted for a rider whose body is not found

        private class Info
        {
            public PhysGrabCart Cart;
            public UnityEngine.Rigidbody Body;
            public PhysGrabObject Grab;
            public BoxCollider Inside;
            public readonly List<Rigidbody> Items = new List<Rigidbody>();
            public readonly List<PhysGrabObject> ItemGrabs = new List<PhysGrabObject>();
            public float Load, Riders;
            /// <summary>
            /// The -99 start forces a measurement on the first lookup.
            /// </summary>
            public float At = -99f;
            public Vector3 LastPos;
            public bool HasLast;
        }
        /// <summary>
        /// Keyed by instance id. Entries are cleared outside a level and dropped once their cart is
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<int, Info> _carts = new Dictionary<int, Info>();

        private static Info Of(PhysGrabCart cart)
        {
            int id = cart.GetInstanceID();
            Info i;
            if (!_carts.TryGetValue(id, out i))
            {
                i = new Info { Cart = cart, Body = cart.GetComponent<Rigidbody>(), Grab = cart.GetComponent<PhysGrabObject>(), At = -99f };
                // Without an "In Cart" box, no riders are ever counted.
                try { var t = cart.transform.Find("In Cart"); if (t != null) i.Inside = t.GetComponent<BoxCollider>(); } catch { }
                _carts[id] = i;
            }
            // Measures at most every 0.25 s, so Load and Items can lag by that much.
            if (Time.time - i.At > 0.25f) Measure(i);   /// the load changes, so it is re-read rather than kept
            return i;
        }

        /// Refills the load's own lists in place: this runs every cart every fixed step, so no per-call garbage.
        private static void Measure(Info i)
        {
            i.At = Time.time;
            i.Items.Clear();
            i.ItemGrabs.Clear();
            float load = 0f, riders = 0f;
            try
            {
                /// the objects the game lists as inside the cart; players among them add weight but are not steered
                var items = Game.Get<List<PhysGrabObject>>(i.Cart, "itemsInCart");
                if (items != null) foreach (var item in items) if (item != null)
                {
                    var itemRb = item.GetComponent<Rigidbody>();
                    if (itemRb == null || itemRb == i.Body) continue;   /// never count the cart's own body as its own load
                    // massOriginal is used when positive, otherwise the body's mass.
                    load += item.massOriginal > 0f ? item.massOriginal : itemRb.mass;
                    if (item.GetComponent<PlayerTumble>() == null) { i.Items.Add(itemRb); i.ItemGrabs.Add(item); }
                }
                if (i.Inside != null)
                    foreach (var p in Game.Players())   /// living, upright players standing inside the cart count as riders
                    {
                        if (p == null || Game.IsDead(p) || Game.Get<bool>(p, "isTumbling")) continue;
                        var body = p.transform.position + Vector3.up * 0.25f;
                        // A player counts only when the point 0.25 m above their feet lies inside
                        // the box; ClosestPoint returns that same point when it is inside.
                        if ((i.Inside.ClosestPoint(body) - body).sqrMagnitude > 0.0001f) continue;
                        var r = Game.Get<Rigidbody>(p, "rb");
                        riders += r != null ? Mathf.Max(0.5f, r.mass) : LooseRiderMass;
                    }
            }
            catch { }
            i.Load = load;
            i.Riders = riders;
        }

        /// The cart's mass with its load counted in.
        internal static float Heavier(PhysGrabCart cart, float mass)
        {
            // With mass 10 and load 3, this gives 10 + 3 × 2 = 16.
            try { return mass + Of(cart).Load * LoadFactor; }
            catch { return mass; }
        }

        /// Leaves the mass as it is.
        internal static void MassPre(PhysGrabCart cart, ref float mass)
        {
            try { }
            catch { }
        }

        /// Per fixed step: supports a held loaded cart and steers the loose items of a slowly moving cart
        /// that is not being driven.
        internal static void Tick()
        {
            try
            {
                // Leaving the level, losing host or turning the option off clears the table, so a
                // later start measures afresh.
                if (!On || !Game.IsHost() || !Game.InLevel()) { if (_carts.Count > 0) _carts.Clear(); return; }
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogInfo("[STAB] cart stabilizer is on: a loaded cart counts heavier than its load, the load is carried while a player holds the cart");
                }
                if (Time.time - _listAt > 5f)   /// carts that are gone are dropped every few seconds
                {
                    _listAt = Time.time;
                    // Iterates over a copy of the keys, so entries can be removed inside the loop.
                    foreach (var d in new List<int>(_carts.Keys)) if (_carts[d].Cart == null) _carts.Remove(d);
                }
                float dt = Time.fixedDeltaTime;
                foreach (var cart in Autopilot.Carts())
                {
                    if (cart == null) continue;
                    var info = Of(cart);
                    var body = info.Body;
                    // Resetting HasLast keeps the next velocity from spanning the steps the cart
                    // was skipped.
                    if (body == null || body.isKinematic) { info.HasLast = false; continue; }
                    var pos = body.position;
                    // Velocity comes from the position change over one fixed step. On the first
                    // step the body's own velocity is used.
                    Vector3 target = info.HasLast ? (pos - info.LastPos) / dt : body.linearVelocity;
                    info.LastPos = pos;
                    info.HasLast = true;
                    // LastPos is already updated, so a driven cart has a fresh previous position
                    // once it is no longer driven.
                    if (AutopilotFleet.Driven(cart, out _)) continue;
                    bool held = info.Grab != null && Game.IsHeld(info.Grab);
                    float weight = info.Load + info.Riders;
                    if (held && weight > 0f)
                    {
                        // gravity.y is negative, so this pushes up with mass times g: 5 kg gives
                        // about 49 N.
                        body.AddForce(Vector3.up * weight * -Physics.gravity.y, ForceMode.Force);
                    }
                    // Items follow only while the cart moves between 0.02 m/s and 1 m/s.
                    if (target.sqrMagnitude > 1f || target.sqrMagnitude < 0.0004f) continue;
                    var av = body.angularVelocity;
                    var com = body.worldCenterOfMass;
                    for (int k = 0; k < info.Items.Count; k++)
                    {
                        /// an item is drawn toward the cart's velocity at its own position, spin included
                        var irb = info.Items[k];
                        if (irb == null || irb.isKinematic || Game.IsHeld(info.ItemGrabs[k])) continue;
                        // The cart's velocity at the item's point is v + ω × r, with r measured
                        // from the cart's centre of mass.
                        var want = target + Vector3.Cross(av, irb.worldCenterOfMass - com);
                        var cur = irb.linearVelocity;
                        var diff = want - cur;
                        // 2.25 is 1.5 squared, so items more than 1.5 m/s off are skipped.
                        if (diff.sqrMagnitude > 2.25f) continue;   /// an item moving far from the cart's speed is left alone
                        // At a 0.02 s step, an item moves 0.24 of the way toward want per step.
                        var nv = Vector3.Lerp(cur, want, Follow * dt);
                        if (nv.y > cur.y) nv.y = cur.y;   /// never lifted
                        irb.linearVelocity = nv;
                    }
                }
            }
            catch (System.Exception e) { if (!_err) { _err = true; Plugin.Log.LogWarning("[STAB] " + e); } }   /// the first error only
        }
        private static float _listAt;
        private static bool _said, _err;
    }
}
