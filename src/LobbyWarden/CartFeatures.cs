/*
 * Runs host-side cart features on timed ticks and on patched game events. CrushTick kills spawned
 * enemies that sit in a cart's bin box or that a fast or driven cart runs into. ShouldRescue and
 * SendToTruck let the destroy hook in CartPatches move a cart or vehicle back to the truck instead
 * of losing it. RescueTick catches carts that fell below y = -40, and PitTick catches carts and
 * vehicles that stay inside a death pit. ReturnItemsOf returns a departed player's equipped items
 * to the truck. Each tick throttles itself against Time.unscaledTime, and per-object state is kept
 * in dictionaries keyed by Unity instance ID.
 */
using System;
using BepInEx;
using UnityEngine;

namespace LobbyWarden;

internal static class CartFeatures
{
    /// <summary>Monsters crushed in the cart bin, or run over by a moving cart.
    /// Batched to ~10 scans/sec, host only.</summary>
    private static float _lastCrush;
    /// <summary>
    /// The position each cart had at the previous crush scan, keyed by instance ID, from which the
    /// next scan derives its speed. It is cleared whenever the host and level check fails, so a new
    /// level starts with no old positions.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Vector3> _lastCartPos = new();

    /// <summary>
    /// Builds one axis-aligned box around all the cart's solid colliders, pads it, and tests the
    /// body against that box. An axis-aligned box around a rotated cart is larger than the cart
    /// itself. Any exception counts as no contact.
    /// </summary>
    private static bool Touching(PhysGrabCart cart, Transform body)
    {
        try
        {
            if (cart == null || body == null)
            {
                return false;
            }
            // The box is seeded from the first collider rather than grown from this default box,
            // which would stretch it out to include the world origin.
            var bounds = new Bounds();
            var any = false;
            foreach (var c in cart.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger)
                {
                    continue;
                }
                if (!any)
                {
                    bounds = c.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }
            }
            // A cart with no solid colliders has no box and touches nothing.
            if (!any)
            {
                return false;
            }
            // Expand adds 0.3 to the box's size, so each face moves out by 0.15 m and near misses
            // count as contact.
            bounds.Expand(0.3f);
            foreach (var c in body.GetComponentsInChildren<Collider>())
            {
                if (c != null && !c.isTrigger && bounds.Intersects(c.bounds))
                {
                    return true;
                }
            }
            // Fallback when no solid collider of the body meets the box, including a body with no
            // solid colliders at all: its pivot inside the padded box still counts.
            return bounds.Contains(body.position);
        }
        catch { return false; }
    }
    private const float RamSpeed = 2.5f;           // m/s — a cart this fast squashes what it hits;
                                                   // a driven cart counts as always fast

    internal static void CrushTick()
    {
        // A full scan runs at most once per 0.1 s. For each cart it estimates speed, optionally
        // gathers what overlaps its inCart box, then checks every spawned enemy against the bin
        // and the ram rules. A hit goes through the enemy's own EnemyHealth.Hurt.
        try
        {
            // A missing config entry counts as off, for bin crushing here and for ram crushing
            // below.
            var bin = Cfg.CartCrushInside != null && Cfg.CartCrushInside.Value;
            if (!Game.IsHost() || !Game.InLevel())
            {
                if (_lastCartPos.Count > 0)
                {
                    _lastCartPos.Clear();
                }
                return;
            }
            // dt is the time since the last full scan, and it is also the interval that the stored
            // cart positions span.
            var dt = Time.unscaledTime - _lastCrush;
            if (dt < 0.1f)
            {
                return;
            }
            // The timestamp is taken before the checks below, so a scan that finds no carts or no
            // EnemyDirector still uses up its 0.1 s slot.
            _lastCrush = Time.unscaledTime;
            var carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
            if (carts == null || carts.Length == 0)
            {
                return;
            }
            var ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null)
            {
                return;
            }
            foreach (var cart in carts)
            {
                if (cart == null)
                {
                    continue;
                }
                // Speed from the cart's measured movement since the last scan.
                var cid = cart.GetInstanceID();
                var pos = cart.transform.position;
                // A cart seen for the first time has no stored position, so its measured speed
                // stays 0 on that scan.
                float speed = 0f;
                if (_lastCartPos.TryGetValue(cid, out var last))
                {
                    // Distance over time, with the time clamped to between 0.05 and 1 s. Example:
                    // 0.4 m moved with dt = 0.1 gives 4 m/s, which is above RamSpeed. A 3 m move
                    // with dt = 3 is divided by 1 and gives 3 m/s.
                    speed = (pos - last).magnitude / Mathf.Max(0.05f, Mathf.Min(dt, 1f));
                }
                // Stored on every scan, whether or not the cart hits anything.
                _lastCartPos[cid] = pos;
                // A driven cart reports its own speed; the higher reading counts.
                float drivenSpeed;
                var driven = AutopilotFleet.Driven(cart, out drivenSpeed);
                if (driven)
                {
                    speed = Mathf.Max(speed, drivenSpeed);
                }
                // Bin contents: whatever overlaps the cart's inCart box.
                System.Collections.Generic.HashSet<int> inBin = null;
                if (bin)
                {
                    // The cart's inCart transform is read through Game.Get. If it is missing,
                    // inBin stays null and no enemy counts as in this cart's bin.
                    var tr = Game.Get<Transform>(cart, "inCart");
                    if (tr != null)
                    {
                        inBin = new System.Collections.Generic.HashSet<int>();
                        try
                        {
                            // OverlapBox takes half extents, so the transform's local scale is
                            // used as the box's full size and halved, at the transform's world
                            // position and rotation.
                            foreach (var c in Physics.OverlapBox(tr.position,
                                tr.localScale / 2f, tr.rotation))
                            {
                                if (c == null)
                                {
                                    continue;
                                }
                                // EnemyParent AND its child Enemy — one whole, two
                                // instance ids.
                                var ep = c.GetComponentInParent<EnemyParent>();
                                if (ep != null)
                                {
                                    inBin.Add(ep.GetInstanceID());
                                }
                                var en = c.GetComponentInParent<Enemy>();
                                if (en != null)
                                {
                                    inBin.Add(en.GetInstanceID());
                                }
                            }
                        }
                        catch { }
                    }
                }
                // The loop walks a copy of enemiesSpawned, so it is unaffected if the list changes
                // while enemies are being hurt.
                foreach (var ep in new System.Collections.Generic.List<EnemyParent>(
                    ed.enemiesSpawned))
                {
                    if (ep == null)
                    {
                        continue;
                    }
                    Enemy en = null;
                    // Inactive children are included. An EnemyParent with no Enemy below it is
                    // skipped.
                    try { en = ep.GetComponentInChildren<Enemy>(true); } catch { }
                    if (en == null)
                    {
                        continue;
                    }
                    var ept = en.transform;
                    if (ept == null)
                    {
                        continue;
                    }
                    bool hit = false;
                    var inCart = false;
                    // Either ID matches, because the overlap may have found colliders under the
                    // parent, under the Enemy, or under both.
                    if (bin && inBin != null && (inBin.Contains(ep.GetInstanceID())
                        || inBin.Contains(en.GetInstanceID())))
                    {
                        hit = true;
                        inCart = true;
                    }
                    bool impact = Cfg.CartCrushImpact != null && Cfg.CartCrushImpact.Value;
                    // This reduces to driven || (impact && speed > RamSpeed). A driven cart rams
                    // even when CartCrushImpact is off.
                    if (!hit && (driven || impact) && (driven || speed > RamSpeed))
                    {
                        // Ram: the monster is within 1.5 m of the cart (2.2 m when driven).
                        float touch = driven ? 2.2f : 1.5f;
                        // Squared distance from the enemy's transform to the cart's pivot,
                        // compared with touch squared: for a driven cart, 2.2² = 4.84.
                        if ((ept.position - pos).sqrMagnitude < touch * touch)
                        {
                            hit = true;
                        }
                        // Or it touches the cart's colliders.
                        if (!hit && Touching(cart, en.transform))
                        {
                            hit = true;
                        }
                    }
                    if (!hit)
                    {
                        continue;
                    }
                    // Through the game's own EnemyHealth path.
                    try
                    {
                        // EnemyHealth is searched under the Enemy, inactive objects included. An
                        // enemy without one is left alone, and nothing is logged.
                        var h = en.GetComponentInChildren<EnemyHealth>(true);
                        if (h != null)
                        {
                            // The damage of 99999 is meant to kill outright, with no hurt
                            // direction.
                            h.Hurt(99999, Vector3.zero);
                            Plugin.Log.LogInfo("[CART] crushed a monster ("
                                + (inCart ? "in the bin" : "run over") + ")");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one enemy is logged, and the loop goes on to the rest.
                        Plugin.Log.LogWarning("[CART] crush: " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[CART] crush tick: " + ex.Message);
        }
    }

    // --- rescue: carts that get lost --------------------------------------

    private static float _lastRescue;

    /// <summary>When a cart or vehicle would be destroyed, put it back at the truck
    /// instead. Host only; not in the shop or the arena. Items those carry keep their
    /// normal destruction.</summary>
    internal static bool ShouldRescue(PhysGrabObject pgo)
    {
        // The checks run cheapest first. Every false answer, including one caused by an exception,
        // lets the caller's destruction go ahead.
        try
        {
            if (Cfg.CartRescue == null || !Cfg.CartRescue.Value || !Game.IsHost())
            {
                return false;
            }
            if (pgo == null)
            {
                return false;
            }
            if (SemiFunc.RunIsShop())
            {
                return false;
            }
            // Never in the arena.
            if (Game.IsArena())
            {
                return false;
            }
            // A cart is recognised by its PhysGrabCart component. Anything else has to pass the
            // name test in IsVehicle.
            return pgo.GetComponent<PhysGrabCart>() != null || IsVehicle(pgo.gameObject);
        }
        catch { return false; }
    }

    /// <summary>
    /// A case-insensitive substring test on the GameObject name: any name that contains, say,
    /// "Scout" in any casing matches.
    /// </summary>
    private static bool IsVehicle(UnityEngine.GameObject go)
    {
        if (go == null)
        {
            return false;
        }
        var n = go.name.ToLowerInvariant();
        return n.Contains("hauler") || n.Contains("scout") || n.Contains("semiscooter")
            || n.Contains("vehicle");
    }

    /// <summary>Teleport the object to the truck spot and clear its motion.
    /// True when a spot exists.</summary>
    internal static bool SendToTruck(PhysGrabObject pgo)
    {
        try
        {
            if (pgo == null)
            {
                return false;
            }
            // Without a truck spot nothing is moved and the method returns false. DestroyPre takes
            // that as not handled, so the object is destroyed as usual.
            if (!Game.TruckSpot(out var spot, out _))
            {
                return false;
            }
            // A random point within 0.6 m of the spot, lifted 0.6 m, so the height ends up between
            // spot.y and spot.y + 1.2. This keeps repeated rescues from stacking on one point.
            var p = spot + UnityEngine.Random.insideUnitSphere * 0.6f;
            p.y += 0.6f;
            var rb = pgo.GetComponent<UnityEngine.Rigidbody>();
            if (rb != null)
            {
                // Both velocities are zeroed before the teleport, so the object arrives at rest
                // instead of keeping its fall speed.
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            pgo.Teleport(p, UnityEngine.Quaternion.identity);
            // Short grace period so the landing doesn't break it.
            try
            {
                // A failure here is ignored. The teleport stands, and the method still returns
                // true.
                pgo.OverrideIndestructible(4f);
            }
            catch
            {
            }
            Plugin.Log.LogInfo("[CART] rescued '" + pgo.name + "' back to the truck");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[CART] rescue: " + ex.Message);
            // Any exception reports no rescue, so a destroy that called this goes ahead.
            return false;
        }
    }

    /// <summary>Safety net, once a second: carts below y = -40 go back to the
    /// truck.</summary>
    internal static void RescueTick()
    {
        try
        {
            // The gating comes before the throttle, so _lastRescue only advances on ticks where a
            // scan actually runs.
            if (Cfg.CartRescue == null || !Cfg.CartRescue.Value || !Game.IsHost()
                || !Game.InLevel())
            {
                return;
            }
            if (SemiFunc.RunIsShop() || Game.IsArena())
            {
                return;
            }
            var now = Time.unscaledTime;
            if (now - _lastRescue < 1f)
            {
                return;
            }
            _lastRescue = now;
            foreach (var cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(
                FindObjectsSortMode.None))
            {
                if (cart == null)
                {
                    continue;
                }
                // A cart without a PhysGrabObject can't be teleported, so it is skipped.
                var pgo = cart.GetComponent<PhysGrabObject>();
                if (pgo == null)
                {
                    continue;
                }
                // The test uses the cart's pivot height. The result of SendToTruck is ignored, so
                // with no truck spot the cart stays put and is checked again a second later.
                if (cart.transform.position.y < -40f)
                {
                    SendToTruck(pgo);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[CART] rescue tick: " + ex.Message);
        }
    }

    // --- hauler protection: death pits ------------------------------------

    private static bool _pitsLoaded;
    /// <summary>
    /// The throttle stamp for PitTick, which scans every 0.25 s.
    /// </summary>
    private static float _lastPit;
    /// <summary>
    /// Starting at -99 makes the 10 s retry test in PitTick pass from the very first tick.
    /// </summary>
    private static float _pitsTriedAt = -99f;
    /// <summary>Death-pit areas: colliders of HurtColliders with deathPit set.
    /// Cached once per level and re-tried after a cool-off only while empty.</summary>
    private static readonly System.Collections.Generic.List<UnityEngine.Collider> _pits = new();
    // Carts and vehicles are re-listed on a slow cadence too.
    private static float _pitCartsAt = -99f;
    /// <summary>
    /// Carts and vehicles to test for pits. The list is rebuilt every 2 s rather than on every
    /// scan.
    /// </summary>
    private static readonly System.Collections.Generic.List<PhysGrabObject> _pitCarts = new();
    /// <summary>
    /// How many pit scans in a row each object has been found inside a pit, keyed by instance ID.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, int> _inPit = new();
    /// <summary>
    /// The unscaled time until which an object that was just sent back is skipped, keyed by
    /// instance ID.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> _pitCool = new();

    private static void LoadPits()
    {
        // The flag and the timestamp are set before scanning, so a level with no pits is not
        // searched again until PitTick's 10 s retry.
        _pitsLoaded = true;
        _pitsTriedAt = Time.unscaledTime;
        _pits.Clear();
        foreach (var hc in UnityEngine.Object.FindObjectsByType<HurtCollider>(
            FindObjectsSortMode.None))
        {
            if (hc == null || !Game.Get<bool>(hc, "deathPit"))
            {
                continue;
            }
            // The collider stored in the HurtCollider's Collider member is preferred, with the
            // component's own collider as a fallback. A HurtCollider with neither adds no pit.
            var cc = Game.Get<Collider>(hc, "Collider")
                ?? hc.GetComponent<Collider>();
            if (cc != null)
            {
                _pits.Add(cc);
            }
        }
        Plugin.Log.LogInfo("[CART] hauler protection: " + _pits.Count
            + " death pit area(s) in this level");
    }

    // A non-convex MeshCollider gets the bounds test only; any other collider
    // also needs the position on or inside it.
    private static bool InsidePit(Vector3 pos)
    {
        // Returns true at the first enabled, active pit that contains the position. Disabled or
        // inactive pits are skipped without being removed from the cache.
        for (var i = 0; i < _pits.Count; i++)
        {
            var c = _pits[i];
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy)
            {
                continue;
            }
            // Bounds first: the closest-point test is only worth its cost near the pit.
            if (!c.bounds.Contains(pos))
            {
                continue;
            }
            var mc = c as MeshCollider;
            // Physics.ClosestPoint does not work on non-convex mesh colliders, so for those the
            // bounds test alone decides.
            if (mc != null && !mc.convex)
            {
                return true;
            }
            try
            {
                // ClosestPoint returns the point itself when it lies inside the collider, and
                // 0.0004 is 0.02 squared, so a point inside or within 2 cm of the surface counts.
                if ((Physics.ClosestPoint(pos, c, c.transform.position,
                    c.transform.rotation) - pos).sqrMagnitude < 0.0004f)
                {
                    return true;
                }
            }
            catch
            {
                // The point is already inside the pit's bounds, so a test that throws counts as
                // inside.
                return true;
            }
        }
        return false;
    }

    internal static void PitTick()
    {
        try
        {
            // When the feature is off or there is no level, the per-level caches are emptied and
            // _pitsLoaded is reset, so the next level reloads its pits.
            if (Cfg.HaulerPit == null || !Cfg.HaulerPit.Value || !Game.IsHost()
                || !Game.InLevel() || SemiFunc.RunIsShop() || Game.IsArena())
            {
                _inPit.Clear();
                _pitsLoaded = false;
                _pits.Clear();
                _pitCarts.Clear();
                return;
            }
            var now = Time.unscaledTime;
            if (now - _lastPit < 0.25f)
            {
                return;
            }
            _lastPit = now;
            // Pits load on the first active tick, and again every 10 s as long as none have been
            // found.
            if (!_pitsLoaded || (_pits.Count == 0
                && now - _pitsTriedAt > 10f))
            {
                LoadPits();
            }
            if (_pits.Count == 0)
            {
                return;
            }
            // Carts and vehicles are re-listed every ~2s.
            if (now - _pitCartsAt > 2f)
            {
                _pitCartsAt = now;
                _pitCarts.Clear();
                foreach (var cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(
                    FindObjectsSortMode.None))
                {
                    var pgo = cart == null ? null : cart.GetComponent<PhysGrabObject>();
                    if (pgo != null)
                    {
                        _pitCarts.Add(pgo);
                    }
                }
                foreach (var iv in UnityEngine.Object.FindObjectsByType<ItemVehicle>(
                    FindObjectsSortMode.None))
                {
                    // A vehicle's PhysGrabObject may sit on the ItemVehicle object itself or on a
                    // parent. The Contains check keeps an object that is both a cart and a vehicle
                    // from being listed twice.
                    var vehicleGrab = iv == null ? null
                        : iv.GetComponent<PhysGrabObject>()
                          ?? iv.GetComponentInParent<PhysGrabObject>();
                    if (vehicleGrab != null && !_pitCarts.Contains(vehicleGrab))
                    {
                        _pitCarts.Add(vehicleGrab);
                    }
                }
            }
            foreach (var pgo in _pitCarts)
            {
                if (pgo == null)
                {
                    continue;
                }
                var id = pgo.GetInstanceID();
                if (_pitCool.TryGetValue(id, out var coolUntil) && now < coolUntil)
                {
                    continue;                        // recently sent back
                }
                if (Game.IsHeld(pgo))
                {
                    _inPit.Remove(id);               // a player is carrying it out — let them
                    continue;
                }
                var rb = pgo.GetComponent<Rigidbody>();
                // With a Rigidbody, the pit test uses its centre of mass rather than the pivot.
                var pos = rb != null ? rb.worldCenterOfMass : pgo.transform.position;
                if (!InsidePit(pos))
                {
                    _inPit.Remove(id);
                    continue;
                }
                // n is 0 when there is no entry. Example: the first scan in a pit stores 1; the
                // next consecutive scan reaches 2 and sends the object back. Leaving the pit or
                // being held in between clears the count.
                _inPit.TryGetValue(id, out var n);
                n++;
                if (n < 2)                           // ~0.5s sustained — past a hover/bounce
                {
                    _inPit[id] = n;
                    continue;
                }
                _inPit.Remove(id);
                // The count is cleared and the 3 s cooldown starts before SendToTruck runs, so
                // even with no truck spot the object is not retried during that time.
                _pitCool[id] = now + 3f;
                if (SendToTruck(pgo))
                {
                    Plugin.Log.LogInfo("[CART] hauler protection: '" + pgo.name
                        + "' was in a death pit and is back at the truck");
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[CART] hauler protection: " + ex.Message);
        }
    }

    /// <summary>Host-side cleanup when a player leaves: items equipped by the
    /// leaver's avatar are returned to the truck.</summary>
    internal static void ReturnItemsOf(Photon.Realtime.Player leaver)
    {
        // Equipped items whose owner avatar's PhotonView belongs to the leaver are teleported to
        // the truck and made indestructible for 4 s. Their velocity is not cleared.
        try
        {
            if (Cfg.CartReturnLeaver == null || !Cfg.CartReturnLeaver.Value || !Game.IsHost())
            {
                return;
            }
            // Not in the shop.
            if (SemiFunc.RunIsShop())
            {
                return;
            }
            if (leaver == null)
            {
                return;
            }
            // With no truck spot there is nowhere to send items, so no scan is done.
            if (!Game.TruckSpot(out var spot, out _))
            {
                return;
            }
            var returned = 0;
            foreach (var eq in UnityEngine.Object.FindObjectsByType<ItemEquippable>(
                FindObjectsSortMode.None))
            {
                if (eq == null || !eq.IsEquipped())
                {
                    continue;
                }
                PlayerAvatar avatar = null;
                try
                {
                    // An exception from the owner lookup counts as no owner, and the item is
                    // skipped.
                    avatar = eq.GetOwnerPlayerAvatar();
                }
                catch { }
                if (avatar == null)
                {
                    continue;
                }
                var pv = avatar.GetComponent<Photon.Pun.PhotonView>();
                // The owner is matched by ActorNumber, so the departing player is recognised by
                // the number carried in the leave event (he is no longer in the room to look up).
                if (pv == null || pv.OwnerActorNr != leaver.ActorNumber)
                {
                    continue;
                }
                // The PhysGrabObject may be on the item itself or on a parent.
                var pgo = eq.GetComponent<PhysGrabObject>() ?? eq.GetComponentInParent<PhysGrabObject>();
                if (pgo == null)
                {
                    continue;
                }
                var p = spot + UnityEngine.Random.insideUnitSphere * 0.8f;
                // The sideways offset is up to 0.8 m, but the height is fixed at 0.8 m above the
                // spot.
                p.y = spot.y + 0.8f;
                try
                {
                    pgo.Teleport(p, UnityEngine.Quaternion.identity);
                    pgo.OverrideIndestructible(4f);
                    // An item is counted only when both the teleport and the indestructible call
                    // succeed.
                    returned++;
                }
                catch { }
            }
            if (returned > 0)
            {
                Plugin.Log.LogInfo("[CART] returned " + returned + " item(s) of a player who left, at the truck");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[CART] leaver items: " + ex.Message);
        }
    }
}
