/*
 * Runs one coroutine at a time to teleport players, valuables or whole item groups to a chosen
 * place, with a static Instance so other code can reach the component. Each public entry point
 * starts its routine only when Busy is false, and each routine resets the shared progress fields
 * (Label, Status, Done, Total, the cancel flag) before checking its preconditions. A routine then
 * builds a target list, usually sorted nearest-first, and teleports it in batches of Step, waiting
 * Plugin.BatchDelay between batches so the work spreads over frames. Escape or Cancel sets a flag
 * that the loops check before each player or each batch, and the finally block clears Busy when
 * the routine ends, early yield break exits included.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden
{
    internal class Teleporter : MonoBehaviour
    {
        /// <summary>
        /// Destination codes that index DestNames, so the two must stay in the same order; callers
        /// that build labels clamp the code into 0..4 before indexing.
        /// </summary>
        internal const int ToMe = 0, ToCart = 1, ToExtraction = 2, ToScatter = 3, ToTruck = 4;
        internal static readonly string[] DestNames = { "Me", "Cart", "Extraction", "Scatter", "Truck" };

        /// <summary>
        /// Set in Awake, so if several components exist the last one awakened is the one reached.
        /// </summary>
        internal static Teleporter Instance;
        /// <summary>
        /// True from the first step of a routine until its finally block; calls made while it is
        /// true are dropped, not queued.
        /// </summary>
        internal bool Busy { get; private set; }
        /// <summary>
        /// Label, Status, Done and Total are shared by all routines. Done counts only successful
        /// teleports, so it can end below Total when targets vanish, get picked up or fail to move.
        /// </summary>
        internal string Label = "";
        internal string Status = "";
        internal int Done, Total;

        /// <summary>
        /// Cleared at the start of each routine, so a cancel can never carry over into the next
        /// run.
        /// </summary>
        private bool _cancel;

        void Awake() { Instance = this; }
        internal void Cancel() { if (Busy) _cancel = true; }
        void Update() { if (Busy && InputCompat.GetKeyDown(KeyCode.Escape)) _cancel = true; }

        /// <summary>
        /// Floored at 1 so a zero or negative setting still moves items and the step % Step check
        /// never divides by zero.
        /// </summary>
        int Step { get { return Mathf.Max(1, Plugin.ItemsPerBatch.Value); } }

        // ---------- players ----------
        internal void MovePlayers(int mode, ExtractionPoint point = null, List<PlayerAvatar> only = null)
        {
            // StartCoroutine runs the routine up to its first yield at once, so Busy is already
            // true before this returns and a second call in the same frame is ignored.
            if (!Busy) StartCoroutine(PlayersRoutine(mode, point, only));
        }
        /// <summary>
        /// Passes 1 for the truck, which PlayersRoutine treats as its truck mode; false maps to
        /// ToMe.
        /// </summary>
        internal void BringPlayers(bool toTruck) { MovePlayers(toTruck ? 1 : ToMe); }

        IEnumerator PlayersRoutine(int mode, ExtractionPoint point, List<PlayerAvatar> only)
        {
            Busy = true; _cancel = false; Done = 0; Total = 0; Status = "";
            // Mode 1 is the truck case here; any value other than 1 or ToExtraction is both
            // labelled and handled as bringing players to you.
            Label = mode == 1 ? "Sending players to the truck"
                  : mode == ToExtraction ? "Sending players to the extraction point"
                  : "Bringing players to you";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var me = Game.Me();
                if (me == null) { Status = "No local player found."; yield break; }
                // Bringing players to you also works outside a level; the other modes need one.
                if (mode != ToMe && !Game.InLevel()) { Status = "Only works inside a level."; yield break; }

                List<Game.Spot> slots = null;
                if (mode == 1)
                {
                    slots = Game.TruckSlots();
                    if (slots.Count == 0) { Status = "No truck in this scene."; yield break; }
                }
                // Only whether a spot exists matters here; the spot itself is resolved again for
                // each player inside Actions.ToExtraction.
                if (mode == ToExtraction && !Game.ExtractionSpot(point, out var ep, out var _))
                { Status = "There is no extraction point."; yield break; }

                List<PlayerAvatar> targets;
                if (only != null)
                {
                    var picked = only.Where(p => p != null).ToList();
                    // You are never a target when bringing, since you cannot be brought to
                    // yourself. For other modes you are appended once at the end if ticked:
                    // ticking [you, A] gives [A] for bring and [A, you] for the truck.
                    targets = picked.Where(p => !Game.IsLocal(p) && p != me).ToList();
                    if (mode != ToMe && picked.Any(p => Game.IsLocal(p) || p == me)) targets.Add(me);
                    if (targets.Count == 0)
                    { Status = mode == ToMe ? "Tick at least one other player first." : "Tick at least one player first."; yield break; }
                }
                else
                {
                    targets = Game.Players().Where(p => p != null && !Game.IsLocal(p) && p != me).ToList();
                    if (mode != ToMe) targets.Add(me);       // they all go too, and you last
                    // For modes other than bring, targets always holds you, so this check only
                    // fires when bringing.
                    if (targets.Count == 0) { Status = "No other players in the lobby."; yield break; }
                }
                // Total includes you in the modes that move you too.
                Total = targets.Count;

                int step = 0;
                foreach (var p in targets)
                {
                    if (_cancel) break;
                    if (p == null) continue;

                    bool ok;
                    if (mode == 1)
                    {
                        // Slots are reused round-robin: with 3 slots the fourth player (step 3)
                        // goes back to slot 0 and the fifth to slot 1.
                        var s = slots[step % slots.Count];
                        ok = Game.TeleportPlayer(p, s.Pos, s.Rot, "to truck");
                    }
                    else if (mode == ToExtraction)
                    {
                        // Spreads players evenly around the point: with 4 targets the angles are
                        // 0, 90, 180 and 270 degrees.
                        ok = Actions.ToExtraction(p, point, step * (360f / Mathf.Max(1, targets.Count)));
                    }
                    else
                    {
                        // bring: around you, each some way off. you stay yourself
                        float angle = (360f / Mathf.Max(1, targets.Count)) * step;
                        // Puts players on a 1.5 m ring around you, facing your direction; a null
                        // player skipped above does not advance step, so the players after it
                        // close the gap.
                        var offset = Quaternion.Euler(0, angle, 0) * Vector3.forward * 1.5f;
                        ok = Game.TeleportPlayer(p, me.transform.position + offset, me.transform.rotation, "bring");
                    }
                    // step counts attempts, not successes; it drives the slot, the angle and the
                    // batch pause. With Step 3 the routine waits after the 3rd, 6th and later
                    // players, but not after a final partial batch.
                    step++;
                    if (ok) Done++;
                    if (step % Step == 0) yield return new WaitForSeconds(Plugin.BatchDelay.Value);
                }

                string where = mode == 1 ? " to the truck." : mode == ToExtraction ? " to the extraction point." : " to you.";
                Status = (_cancel ? "Cancelled - " : "") + $"Moved {Done}/{Total} player(s)" + where;
                // LastError is appended only when at least one move failed.
                if (Done < Total && !string.IsNullOrEmpty(Game.LastError)) Status += " (" + Game.LastError + ")";
                // The elapsed time includes the batch waits.
                Plugin.Log.LogInfo($"[TP] players done {Done}/{Total} in {sw.ElapsedMilliseconds} ms");
            }
            finally { Busy = false; }
        }

        // ---------- valuables ----------
        internal void BringValuables()
        {
            if (!Busy) StartCoroutine(ValuablesRoutine());
        }

        IEnumerator ValuablesRoutine()
        {
            Busy = true; _cancel = false; Done = 0; Total = 0; Status = "";
            Label = "Teleporting valuables";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Longest time spent teleporting a single batch, waits excluded; it is only logged.
            long worstStep = 0;
            try
            {
                var me = Game.Me();
                if (me == null) { Status = "No local player found."; yield break; }
                if (!Game.InLevel()) { Status = "Only works inside a level."; yield break; }

                // Held and put-away items are filtered at scan time; held is checked again for
                // each item because a player can grab one during the waits.
                var items = Game.FindValuables(Plugin.ValuableFilter.Value).Where(o => o != null && !Game.IsHeld(o) && !Game.IsPutAway(o)).ToList();
                yield return null;                        // one frame on its own, the scan is the slow bit
                var mp = me.transform.position;
                // Nearest-first order means the limit below keeps the closest valuables.
                items = items.OrderBy(o => (o.transform.position - mp).sqrMagnitude).ToList();
                int limit = Plugin.ValuableAmount.Value;
                // A limit of 0 or less means no cap.
                if (limit > 0 && items.Count > limit) items = items.Take(limit).ToList();
                Total = items.Count;
                if (Total == 0) { Status = "No valuables of that size found."; yield break; }

                int i = 0;
                var fwd = Game.AimForward(me);                  // where your gun points
                // Aim and layout are taken once before the loop, so turning while items arrive
                // does not shift later slots; only your live position is read for each item.
                var lay = FrontLayout.For(me, 1.5f);            // the same line every time
                float spacing = Plugin.ValuableFilter.Value == 1 ? 0.6f : 1f;   // tiny things pack tighter
                var stepWatch = new System.Diagnostics.Stopwatch();
                while (i < items.Count && !_cancel)
                {
                    stepWatch.Restart();
                    // i advances even for skipped items, so each item keeps the slot index of its
                    // place in the sorted list and a skipped item leaves an empty slot.
                    for (int s = 0; s < Step && i < items.Count; s++, i++)
                    {
                        var pgo = items[i];
                        if (pgo == null || Game.IsHeld(pgo)) continue;
                        var at = FrontLayout.SlotFor(lay, pgo, me.transform.position, fwd, i, spacing);
                        if (Game.TeleportItem(pgo, at)) Done++;
                    }
                    worstStep = System.Math.Max(worstStep, stepWatch.ElapsedMilliseconds);
                    // a beat between steps so the game and the photon queue get a breather
                    yield return new WaitForSeconds(Plugin.BatchDelay.Value);
                }

                Status = (_cancel ? "Cancelled - " : "") + $"Brought {Done}/{Total} valuable(s) to you.";
                Plugin.Log.LogInfo($"[TP] valuables {Done}/{Total} in {sw.ElapsedMilliseconds} ms, slowest step {worstStep} ms ({Step} per step)");
            }
            finally { Busy = false; }
        }

        // Put valuables in front of one particular guest - for a host sending valuables to you from
        // outside a level (they have to be moved around inside one, where asset ids are known).
        internal void BringValuablesTo(PlayerAvatar dest, int filter, int amount)
        {
            // Filter and amount come from the arguments, not from config, and the layout is built
            // around dest instead of you.
            if (!Busy && dest != null) StartCoroutine(ValuablesToRoutine(dest, filter, amount));
        }

        IEnumerator ValuablesToRoutine(PlayerAvatar dest, int filter, int amount)
        {
            Busy = true; _cancel = false; Done = 0; Total = 0; Status = "";
            Label = "Bringing valuables to " + Game.NameOf(dest);
            try
            {
                if (dest == null || !Game.InLevel()) { Status = "Only works inside a level."; yield break; }

                var items = Game.FindValuables(filter).Where(o => o != null && !Game.IsHeld(o) && !Game.IsPutAway(o)).ToList();
                yield return null;
                var mp = dest.transform.position;
                items = items.OrderBy(o => (o.transform.position - mp).sqrMagnitude).ToList();
                // An amount of 0 or less takes every valuable found.
                if (amount > 0 && items.Count > amount) items = items.Take(amount).ToList();
                Total = items.Count;
                if (Total == 0) { Status = "No valuables of that size found."; yield break; }

                int i = 0;
                var fwd = Game.AimForward(dest);          // where their gun points, so it lands in front
                var lay = FrontLayout.For(dest, 1.5f);
                float spacing = filter == 1 ? 0.6f : 1f;
                while (i < items.Count && !_cancel)
                {
                    for (int s = 0; s < Step && i < items.Count; s++, i++)
                    {
                        var pgo = items[i];
                        if (pgo == null || Game.IsHeld(pgo)) continue;
                        var at = FrontLayout.SlotFor(lay, pgo, dest.transform.position, fwd, i, spacing);
                        if (Game.TeleportItem(pgo, at)) Done++;
                    }
                    yield return new WaitForSeconds(Plugin.BatchDelay.Value);
                }

                Status = (_cancel ? "Cancelled - " : "") + $"Brought {Done}/{Total} valuable(s) to {Game.NameOf(dest)}.";
                Plugin.Log.LogInfo($"[TP] valuables->guest {Done}/{Total}");
            }
            finally { Busy = false; }
        }

        // ---------- groups (valuables, extraction shop, medium/large items) ----------
        internal void BringCategories(IEnumerable<string> groups, int dest, bool sized = true)
        {
            // The groups are copied before the coroutine starts, so later changes to the caller's
            // sequence have no effect; null becomes an empty list, which the routine reports.
            var list = groups == null ? new List<string>() : groups.ToList();
            if (!Busy) StartCoroutine(CategoriesRoutine(list, dest, sized));
        }

        IEnumerator CategoriesRoutine(List<string> groups, int dest, bool sized)
        {
            Busy = true; _cancel = false; Done = 0; Total = 0; Status = "";
            string names = string.Join(", ", groups.Select(g => Extras.GroupLabel(g).ToLowerInvariant()).ToArray());
            // The clamp only protects the lookup into DestNames; dest itself is kept as is, and a
            // value that matches no branch below falls to the ring layout around basePos.
            Label = "Teleporting " + names + " to " + DestNames[Mathf.Clamp(dest, 0, DestNames.Length - 1)].ToLowerInvariant();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var me = Game.Me();
                if (me == null || !Game.InLevel()) { Status = "Only works inside a level."; yield break; }
                if (groups.Count == 0) { Status = "Pick at least one category first."; yield break; }

                // basePos starts at your position; the extraction and truck checks overwrite it
                // through their out parameters.
                Vector3 basePos = me.transform.position;
                Quaternion baseRot = Quaternion.identity;
                PhysGrabCart cart = null;
                List<Vector3> scatter = null;
                if (dest == ToExtraction && !Game.ExtractionSpot(out basePos, out baseRot))
                { Status = "There is no extraction point."; yield break; }
                if (dest == ToTruck && !Game.TruckSpot(out basePos, out baseRot))
                { Status = "No truck found."; yield break; }
                if (dest == ToCart)
                {
                    cart = NearestCart(me.transform.position);
                    if (cart == null) { Status = "No cart found in this level."; yield break; }
                }
                if (dest == ToScatter)
                {
                    scatter = new List<Vector3>();
                    // Any exception while reading level points leaves the list as collected so
                    // far, and an empty list ends the run with a message.
                    try { foreach (var p in SemiFunc.LevelPointsGetAll()) if (p != null) scatter.Add(p.transform.position); } catch { }
                    if (scatter.Count == 0) { Status = "No level points found to scatter on."; yield break; }
                }

                var items = new List<PhysGrabObject>();
                foreach (var g in groups)
                    foreach (var o in Extras.FindGroup(g, sized))
                        if (o != null && !items.Contains(o) && !Game.IsHeld(o)) items.Add(o);
                yield return null;

                // never move the cart itself
                if (cart != null)
                {
                    var cartPgo = cart.GetComponent<PhysGrabObject>();
                    // Compared by the cart's own PhysGrabObject; if the cart has none, cartPgo is
                    // null, and since no null items were added nothing is removed.
                    items.RemoveAll(o => o == cartPgo);
                }

                // drop anything that's already where it would end up anyway
                int before = items.Count;
                // Only destinations with a fixed place are checked; items brought to you or
                // scattered are never skipped.
                if (dest == ToCart || dest == ToExtraction || dest == ToTruck)
                {
                    // A zero-size placeholder; AlreadyThere uses it only when haveArea is true.
                    Bounds area = new Bounds(basePos, Vector3.zero);
                    bool haveArea = false;
                    if (dest == ToExtraction)
                    {
                        try
                        {
                            var ep = Game.ActiveExtraction() ?? Game.ExtractionPoints().FirstOrDefault();
                            var col = (ep != null && ep.extractionArea != null) ? ep.extractionArea.GetComponentInChildren<Collider>(true) : null;
                            // Grows the collider's box by 0.6 m in size on each axis, so items
                            // just over the edge still count as inside.
                            if (col != null) { area = col.bounds; area.Expand(0.6f); haveArea = true; }
                        }
                        catch { }
                    }
                    // The cart's own list of contents, read by name through Game.Get; when it is
                    // null the geometric check in AlreadyThere is used alone.
                    var inCartList = (cart != null) ? Game.Get<List<PhysGrabObject>>(cart, "itemsInCart") : null;
                    items.RemoveAll(o => AlreadyThere(o, dest, cart, inCartList, basePos, area, haveArea));
                }
                // skipped feeds the status text and shifts cart slots so new items stack after
                // those already inside.
                int skipped = before - items.Count;

                var mp = me.transform.position;
                items = items.OrderBy(o => (o.transform.position - mp).sqrMagnitude).ToList();
                Total = items.Count;
                if (Total == 0)
                {
                    Status = skipped > 0 ? "Everything is already there (" + skipped + ")." : "Nothing found in: " + names + ".";
                    yield break;
                }

                int i = 0;
                var rnd = new System.Random();
                var fwd = Game.AimForward(me);
                // A layout is built only when bringing to you; the other destinations compute
                // positions without one.
                var lay = dest == ToMe ? FrontLayout.For(me, 1.5f) : null;
                while (i < items.Count && !_cancel)
                {
                    for (int s = 0; s < Step && i < items.Count; s++, i++)
                    {
                        var pgo = items[i];
                        if (pgo == null || Game.IsHeld(pgo)) continue;

                        Vector3 at;
                        if (dest == ToCart)
                        {
                            // Shifting by skipped keeps new items off slots the skipped ones are
                            // counted in: with 4 skipped, the first new item uses slot 4, the
                            // middle of the second row on the bottom layer.
                            at = CartSlot(cart, i + skipped);
                        }
                        else if (dest == ToScatter)
                        {
                            // random spot on one of the level's own points, a little above it
                            at = scatter[rnd.Next(scatter.Count)] + Vector3.up * 0.6f;
                        }
                        else if (dest == ToMe)
                        {
                            // in a neat block in front of your gaze
                            at = FrontLayout.SlotFor(lay, pgo, me.transform.position, fwd, i, 0.8f);
                        }
                        else
                        {
                            // spread out in a ring so they don't all stack on one spot
                            var offset = Quaternion.Euler(0, 137.5f * i, 0) * Vector3.forward * (1.5f + (i % 5) * 0.3f);
                            // Each item turns 137.5 degrees further, its radius cycles from 1.5 to
                            // 2.7 m, and the height rises 0.5 m every 12 items; item 13 lands at
                            // 347.5 degrees, 2.4 m out and 1.1 m up.
                            at = basePos + offset + Vector3.up * (0.6f + (i / 12) * 0.5f);
                        }

                        // Items that fail to teleport still use up their index, so positions stay
                        // the same whether or not earlier moves succeed.
                        if (Game.TeleportItem(pgo, at)) Done++;
                    }
                    yield return new WaitForSeconds(Plugin.BatchDelay.Value);
                }

                // The skipped count is appended only when some items were already at the
                // destination.
                Status = (_cancel ? "Cancelled - " : "") + $"Moved {Done}/{Total} item(s) (" + names + ")." + (skipped > 0 ? " " + skipped + " already there." : "");
                Plugin.Log.LogInfo($"[TP] categories {names} -> {DestNames[Mathf.Clamp(dest, 0, DestNames.Length - 1)]} {Done}/{Total} in {sw.ElapsedMilliseconds} ms");
            }
            finally { Busy = false; }
        }

        /// <summary>
        /// Decides for each destination whether an item already counts as delivered; an exception
        /// or a destination with no check returns false, so the item gets moved.
        /// </summary>
        static bool AlreadyThere(PhysGrabObject o, int dest, PhysGrabCart cart,
                                 List<PhysGrabObject> inCartList, Vector3 basePos, Bounds area, bool haveArea)
        {
            try
            {
                if (o == null) return false;
                var p = o.transform.position;
                if (dest == ToCart && cart != null)
                {
                    // the game knows the real answer - it keeps its own list of what's inside
                    if (inCartList != null && inCartList.Contains(o)) return true;
                    var local = cart.transform.InverseTransformPoint(p);
                    // The fallback is a box in the cart's local space: within 0.8 m sideways, 1.3
                    // m along its length, and from 0.5 m below to 1.6 m above the cart's origin.
                    return Mathf.Abs(local.x) < 0.8f && Mathf.Abs(local.z) < 1.3f && local.y > -0.5f && local.y < 1.6f;
                }
                if (dest == ToExtraction)
                {
                    if (haveArea) return area.Contains(p);
                    // Without a collider, items within 3 m across the ground and 3 m in height of
                    // the spot count as delivered.
                    return Vector2.Distance(new Vector2(p.x, p.z), new Vector2(basePos.x, basePos.z)) < 3f && Mathf.Abs(p.y - basePos.y) < 3f;
                }
                if (dest == ToTruck)
                {
                    // Same 3 m radius as the extraction fallback, but with a tighter 2.5 m height
                    // limit.
                    return Vector2.Distance(new Vector2(p.x, p.z), new Vector2(basePos.x, basePos.z)) < 3f && Mathf.Abs(p.y - basePos.y) < 2.5f;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Picks the closest cart by squared distance; returns null when there is none or the
        /// lookup throws.
        /// </summary>
        internal static PhysGrabCart NearestCart(Vector3 from)
        {
            try
            {
                return Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)
                    .Where(c => c != null).OrderBy(c => (c.transform.position - from).sqrMagnitude).FirstOrDefault();
            }
            catch { return null; }
        }

        // Piles up inside the cart by filling the space above the cart bed, layer after layer.
        static Vector3 CartSlot(PhysGrabCart cart, int i)
        {
            // The cart's bed transform is read by name; without it the stack starts 0.8 m above
            // the cart's origin.
            var bed = Game.Get<Transform>(cart, "inCart");
            var basePos = bed != null ? bed.position : cart.transform.position + Vector3.up * 0.8f;

            // Nine slots per layer in a 3-by-3 grid: slot 10 lands at sideways 0, fore -0.30 and
            // up 0.55, the middle of the back row on the second layer.
            float sideways = ((i % 3) - 1) * 0.25f;            // -0.25, 0, 0.25 along the width
            float fore = (((i / 3) % 3) - 1) * 0.30f;          // along its length
            float up = 0.25f + 0.30f * (i / 9);                // and up a layer every nine

            // Width and length follow the cart's rotation, but layers always rise along world up.
            return basePos
                 + cart.transform.right * sideways
                 + cart.transform.forward * fore
                 + Vector3.up * up;
        }

    }
}
