/*
 * Changes monster soul orbs for the host: it can lift the per-monster drop ceiling, take away
 * their explosion, and merge touching orbs into one orb worth the sum of both. Harmony postfixes
 * on EnemyHealth.Awake and EnemyValuable.Start record ceilings, clear explosions and register
 * orbs, while a prefix on the impact detector's OnCollisionStay turns orb-to-orb contacts into
 * queued pairs instead of normal impact handling. Tick has to be called over and over; it owns the
 * shared static state, rescans orbs each second, drains a few queued pairs per cooldown step and
 * runs a slower all-pairs touch test. Each call ends after the first pair that is merged or
 * refused. Until Bind has created the config entries, the null checks leave every feature off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LobbyWarden
{
    /// <summary>
    /// Monster soul orbs.
    ///
    /// UnlimitedOrbs takes away the ceiling on how many orbs a single monster may drop
    /// (EnemyHealth.spawnValuableMax). The original value is kept per health component so it can be
    /// set back when the option is switched off.
    ///
    /// OrbMerge lets two soul orbs that touch become one; the remaining orb carries the sum of both
    /// dollar values.
    /// - Contacts are caught by a Harmony prefix on PhysGrabObjectImpactDetector.OnCollisionStay and
    ///   queued; they are evaluated on the next tick. A slower fallback scan checks all tracked orbs
    ///   for touching colliders.
    /// - The survivor is a shielded orb, else a held orb, else the one with the higher value, else the
    ///   one with the lower id. Its value becomes the sum, locally and through DollarValueSetRPC.
    ///   The other orb is removed from the haul list and destroyed.
    /// - The survivor is made indestructible for five seconds and shows death pit sparks meanwhile.
    /// - A merge is refused if the configured value or merge count limit would be passed.
    ///
    /// OrbsDontExplode clears EnemyValuable.hasExplosion on soul orbs.
    /// </summary>
    internal static class OrbTools
    {
        /// <summary>
        /// Tracking record for one soul orb, stored in _orbs under Id; it caches the orb's
        /// components and colliders and holds the timers that gate merging and sparks.
        /// </summary>
        private sealed class Orb
        {
            public EnemyValuable Ev;
            public ValuableObject Vo;
            public PhysGrabObject Pgo;
            public PhysGrabObjectImpactDetector Imp;
            public PhotonView Pv;
            public GameObject Go;
            /// <summary>
            /// Only colliders that pass Usable at the last ReadCols; Valid re-reads them when the
            /// list is empty, and Touching, BoundsOf and Mid check each one again because a
            /// collider can be disabled later.
            /// </summary>
            public readonly List<Collider> Cols = new List<Collider>();
            /// <summary>
            /// Same key as in _orbs and in the queued pairs: the Photon view id when positive,
            /// otherwise the GameObject instance id.
            /// </summary>
            public int Id;
            /// <summary>
            /// Time of first tracking; Ready blocks merging until ArmDelay has passed since then,
            /// and a repeat Track call never resets it.
            /// </summary>
            public float Since;
            /// <summary>
            /// Earliest time this orb may take part in Join again; set after both a merge and a
            /// refusal.
            /// </summary>
            public float NextMerge;
            /// <summary>
            /// End of the spark window set by Shield; Sparks emits effects only while Time.time is
            /// below it.
            /// </summary>
            public float SparkUntil;
            public float SparkNext;
            /// <summary>
            /// How many merges this orb's value already carries; a survivor takes the higher count
            /// of the pair plus one.
            /// </summary>
            public int Merges;

            /// <summary>
            /// Rebuilds Cols from this object and all its children; inactive children are searched
            /// but Usable drops them, so only colliders active in the hierarchy stay.
            /// </summary>
            public void ReadCols()
            {
                Cols.Clear();
                if (Go != null)
                {
                    foreach (Collider c in Go.GetComponentsInChildren<Collider>(true))
                    {
                        if (Usable(c))
                        {
                            Cols.Add(c);
                        }
                    }
                }
            }
        }

        internal static ConfigEntry<bool> Unlimited;
        internal static ConfigEntry<bool> Merge;
        internal static ConfigEntry<bool> NoExplode;
        internal static ConfigEntry<int> MaxValue;
        internal static ConfigEntry<int> MaxMerges;

        /// <summary>
        /// Original spawnValuableMax per EnemyHealth instance id, written on Awake and filled
        /// lazily by ApplyCeilingToAll, so switching UnlimitedOrbs off can put the old ceiling
        /// back.
        /// </summary>
        private static readonly Dictionary<int, int> _origMax = new Dictionary<int, int>();

        private static readonly Dictionary<int, Orb> _orbs = new Dictionary<int, Orb>();
        /// <summary>
        /// Contacts waiting for Tick, stored as orb ids; _pairKeys holds the same pairs as
        /// order-independent keys so a contact reported every physics step is queued only once.
        /// </summary>
        private static readonly Queue<KeyValuePair<int, int>> _pairs = new Queue<KeyValuePair<int, int>>();
        private static readonly HashSet<ulong> _pairKeys = new HashSet<ulong>();
        /// <summary>
        /// Physics objects protected by an active orb or drone item, rebuilt at most every half
        /// second by RefreshShielded and read by Winner.
        /// </summary>
        private static readonly HashSet<PhysGrabObject> _shielded = new HashSet<PhysGrabObject>();
        /// <summary>
        /// Name of the scene Tick last saw; a different name clears all tracked orbs and pending
        /// pairs.
        /// </summary>
        private static string _scene = "";
        private static float _nextMerge;
        private static float _nextScan;
        private static float _nextFallback;
        private static float _nextShield;

        private const float Every = 0.05f;
        /// <summary>
        /// Seconds an orb must have been tracked before it can merge.
        /// </summary>
        private const float ArmDelay = 0.2f;
        /// <summary>
        /// Used both as the gap between merge passes in Tick and as each orb's pause after a merge
        /// or refusal.
        /// </summary>
        private const float Cooldown = 0.05f;
        /// <summary>
        /// Largest gap, in world units, at which two colliders still count as touching.
        /// </summary>
        private const float Skin = 0.02f;
        private const float FallbackEvery = 0.5f;
        /// <summary>
        /// Upper bound on queued pairs tested in one merge pass; the rest wait for the next pass.
        /// </summary>
        private const int PairsPerTick = 8;

        internal static void Bind(ConfigFile c)
        {
            Unlimited = c.Bind("Orbs", "UnlimitedOrbs", false,
                "Host: monsters have no ceiling on how many monster soul orbs they drop.");
            Merge = c.Bind("Orbs", "OrbMerge", false,
                "Host: monster soul orbs that touch become one with both values. Also switches "
                + "Unlimited monster soul orbs on.");
            MaxValue = c.Bind("Orbs", "MergeMaxValue", 0,
                new ConfigDescription("Highest value a merged orb may reach. 0 = no limit.",
                    new AcceptableValueRange<int>(0, 1000000)));
            MaxMerges = c.Bind("Orbs", "MergeMaxCount", 0,
                new ConfigDescription("How often one orb may merge. 0 = no limit.",
                    new AcceptableValueRange<int>(0, 1000)));
            NoExplode = c.Bind("Orbs", "OrbsDontExplode", false,
                "Monster soul orbs never explode. From deeper levels on the game gives every soul "
                + "orb an explosion (EnemyValuable.hasExplosion, set when SemiFunc.MoonLevel() is 4 "
                + "or higher); this takes that away again.");
            // Merging implies unlimited orbs: turning Merge on also sets Unlimited, which fires
            // Unlimited's own handler and reapplies the ceiling; turning Merge off later leaves
            // Unlimited set.
            Merge.SettingChanged += delegate
            {
                if (Merge.Value && !Unlimited.Value)
                {
                    Unlimited.Value = true;
                }
            };
            Unlimited.SettingChanged += delegate { ApplyCeilingToAll(); };
            NoExplode.SettingChanged += delegate { ApplyExplodeToAll(); };
            // Same rule for values loaded from the config file, where no SettingChanged event
            // fires.
            if (Merge.Value && !Unlimited.Value)
            {
                Unlimited.Value = true;
            }
        }

        internal static void Apply(Harmony h)
        {
            // Each patch is tried on its own, so a missing or failing target is logged and the
            // other two still go in.
            Try(h, typeof(EnemyHealth), "Awake", null, "HealthAwakePost");
            Try(h, typeof(EnemyValuable), "Start", null, "OrbStartPost");
            Try(h, typeof(PhysGrabObjectImpactDetector), "OnCollisionStay", "ContactPre", null);
        }

        /// <summary>
        /// Patches method m of type t with the OrbTools methods named by pre and post; a null name
        /// means no patch of that kind.
        /// </summary>
        private static void Try(Harmony h, Type t, string m, string pre, string post)
        {
            try
            {
                MethodInfo orig = AccessTools.Method(t, m);
                if (orig == null)
                {
                    Plugin.Log.LogWarning("[ORBS] not found: " + t.Name + "." + m);
                    return;
                }
                h.Patch(orig,
                    pre == null ? null : new HarmonyMethod(typeof(OrbTools), pre),
                    post == null ? null : new HarmonyMethod(typeof(OrbTools), post));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ORBS] patch " + t.Name + "." + m + ": " + e.Message);
            }
        }

        /// <summary>
        /// Any exception while asking the game counts as not host, which keeps merging switched
        /// off.
        /// </summary>
        private static bool Host
        {
            get
            {
                try
                {
                    // Singleplayer counts as host too.
                    return GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer();
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True when either option is set; unlike MergeOn it does not require host, so the ceiling
        /// is also lifted on clients.
        /// </summary>
        private static bool UnlimitedOn
        {
            get { return Unlimited != null && (Unlimited.Value || (Merge != null && Merge.Value)); }
        }

        private static bool MergeOn
        {
            get { return Merge != null && Merge.Value && Host; }
        }

        // -------------------------------------------------------------------------------- unlimited

        internal static void HealthAwakePost(EnemyHealth __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                _origMax[__instance.GetInstanceID()] = __instance.spawnValuableMax;
                if (UnlimitedOn)
                {
                    __instance.spawnValuableMax = int.MaxValue;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the ceiling of every EnemyHealth in the scene, inactive ones included, to
        /// int.MaxValue or to its recorded original, depending on the current options.
        /// </summary>
        private static void ApplyCeilingToAll()
        {
            try
            {
                int n = 0;
                foreach (EnemyHealth comp in Object.FindObjectsByType<EnemyHealth>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (comp == null)
                    {
                        continue;
                    }
                    int o;
                    if (!_origMax.TryGetValue(comp.GetInstanceID(), out o))
                    {
                        // A monster with no record already at int.MaxValue gets 3 as its original;
                        // any other value is taken as the original, e.g. 5 is recorded and later
                        // restored as 5.
                        o = comp.spawnValuableMax == int.MaxValue ? 3 : comp.spawnValuableMax;
                        _origMax[comp.GetInstanceID()] = o;
                    }
                    comp.spawnValuableMax = UnlimitedOn ? int.MaxValue : o;
                    n++;
                }
                Plugin.Log.LogInfo("[ORBS] unlimited orbs " + (UnlimitedOn ? "on" : "off") +
                    " for " + n + " monster(s) in the scene");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ORBS] ceiling: " + e.Message);
            }
        }

        // ------------------------------------------------------------------------------- contact

        private static bool Usable(Collider c)
        {
            return c != null && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Returns the record for an orb, creating it on first sight; null for objects outside a
        /// loaded scene or lacking ValuableObject or PhysGrabObject, so callers must check.
        /// </summary>
        private static Orb Track(EnemyValuable ev)
        {
            if (ev == null || ev.gameObject == null || !ev.gameObject.scene.IsValid())
            {
                return null;
            }
            ValuableObject vo = ev.GetComponent<ValuableObject>();
            PhysGrabObject pgo = ev.GetComponent<PhysGrabObject>();
            if (vo == null || pgo == null)
            {
                return null;
            }
            PhotonView pv = ev.GetComponent<PhotonView>();
            // The Photon view id where there is one, otherwise the instance id.
            int id = pv != null && pv.ViewID > 0 ? pv.ViewID : ev.gameObject.GetInstanceID();
            Orb existing;
            // A known id returns the existing record unchanged, so calling Track again each
            // contact or scan keeps Since and the cached components.
            if (_orbs.TryGetValue(id, out existing))
            {
                return existing;
            }
            Orb o = new Orb();
            o.Ev = ev;
            o.Vo = vo;
            o.Pgo = pgo;
            o.Imp = ev.GetComponent<PhysGrabObjectImpactDetector>();
            o.Pv = pv;
            o.Go = ev.gameObject;
            o.Id = id;
            o.Since = Time.time;
            o.ReadCols();
            _orbs[id] = o;
            return o;
        }

        /// <summary>
        /// Runs after EnemyValuable.Start, so clearing hasExplosion here overrides whatever Start
        /// assigned for the level.
        /// </summary>
        internal static void OrbStartPost(EnemyValuable __instance)
        {
            try
            {
                if (__instance != null && NoExplode != null && NoExplode.Value)
                {
                    __instance.hasExplosion = false;
                }
                if (MergeOn)
                {
                    Track(__instance);
                }
            }
            catch
            {
            }
        }

        // Applies to every soul orb already in the scene. Switched off, the orbs get the explosion
        // back that the game gives them from moon level 4 on.
        private static void ApplyExplodeToAll()
        {
            try
            {
                // With the option on, every orb loses its explosion; with it off, every orb gets
                // it only if the moon level is 4 or more, and a failing MoonLevel call counts as
                // not deep, which leaves them without.
                bool drop = NoExplode != null && NoExplode.Value;
                bool deep = false;
                try { deep = SemiFunc.MoonLevel() >= 4; } catch { }
                int n = 0;
                foreach (EnemyValuable ev in Object.FindObjectsByType<EnemyValuable>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (ev == null)
                    {
                        continue;
                    }
                    ev.hasExplosion = !drop && deep;
                    n++;
                }
                Plugin.Log.LogInfo("[ORBS] soul orbs don't explode " + (drop ? "on" : "off") +
                    " for " + n + " soul orb(s) in the scene");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ORBS] explosion: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the game's OnCollisionStay for contacts between
        /// two soul orbs; any other contact, a disabled merge or an exception returns true and the
        /// original runs.
        /// </summary>
        internal static bool ContactPre(PhysGrabObjectImpactDetector __instance, Collision collision)
        {
            try
            {
                if (!MergeOn || __instance == null || collision == null)
                {
                    return true;
                }
                EnemyValuable orb = __instance.GetComponent<EnemyValuable>()
                                     ?? __instance.GetComponentInParent<EnemyValuable>();
                if (orb == null)
                {
                    return true;
                }
                // The other detector is looked up on the hit object, then up from its transform,
                // then up from the hit collider, since the collider may sit on a child of the orb.
                PhysGrabObjectImpactDetector other = null;
                if (collision.gameObject != null)
                {
                    other = collision.gameObject.GetComponent<PhysGrabObjectImpactDetector>();
                }
                if (other == null && collision.transform != null)
                {
                    other = collision.transform.GetComponentInParent<PhysGrabObjectImpactDetector>();
                }
                if (other == null && collision.collider != null)
                {
                    other = collision.collider.GetComponentInParent<PhysGrabObjectImpactDetector>();
                }
                if (other == null)
                {
                    return true;
                }
                EnemyValuable peer = other.GetComponent<EnemyValuable>()
                                      ?? other.GetComponentInParent<EnemyValuable>();
                // Contacts between colliders of the same orb are ignored.
                if (peer == null || peer == orb)
                {
                    return true;
                }
                Orb a = Track(orb);
                Orb b = Track(peer);
                if (a == null || b == null)
                {
                    return true;
                }
                // The verdict is taken at the next tick.
                ulong key = ((ulong)(uint)Mathf.Min(a.Id, b.Id) << 32) | (uint)Mathf.Max(a.Id, b.Id);
                // The smaller id goes into the upper 32 bits, so both orders give one key; e.g.
                // ids 7 and 3 both give (3 << 32) | 7. Ids are cast through uint, so negative
                // instance ids map cleanly.
                if (_pairKeys.Add(key))
                {
                    _pairs.Enqueue(new KeyValuePair<int, int>(a.Id, b.Id));
                }
                // Orb contacts skip the original handler even when the pair was already queued.
                return false;
            }
            catch
            {
                return true;
            }
        }

        // -------------------------------------------------------------------------------- merging

        private static bool Valid(Orb o)
        {
            if (o == null || o.Ev == null || o.Go == null || o.Vo == null || o.Pgo == null)
            {
                return false;
            }
            if (!o.Go.scene.IsValid() || !o.Go.activeInHierarchy || o.Pgo.dead)
            {
                return false;
            }
            if (o.Cols.Count == 0)
            {
                o.ReadCols();
            }
            return o.Cols.Count > 0;
        }

        /// <summary>
        /// E.g. an orb first tracked at t = 10.0 becomes ready at 10.2, and after a merge or
        /// refusal at 12.0 not before 12.05.
        /// </summary>
        private static bool Ready(Orb o)
        {
            return Valid(o) && Time.time >= o.Since + ArmDelay && Time.time >= o.NextMerge;
        }

        internal static void Tick()
        {
            try
            {
                // With merging off the orb records and queued pairs are dropped, so switching it
                // on later starts from a fresh scan.
                if (!MergeOn)
                {
                    if (_orbs.Count > 0)
                    {
                        _orbs.Clear();
                        _pairs.Clear();
                        _pairKeys.Clear();
                    }
                    return;
                }
                string scene = SceneManager.GetActiveScene().name;
                if (scene != _scene)
                {
                    _scene = scene;
                    _orbs.Clear();
                    _pairs.Clear();
                    _pairKeys.Clear();
                    _shielded.Clear();
                }
                // Outside a level or while the run restarts nothing is scanned, merged or sparked.
                if (!Game.InLevel() ||
                    (RunManager.instance != null && RunManager.instance.restarting))
                {
                    return;
                }
                // Runs on its own rate, so the sparks of a merged orb carry on past the cooldown.
                Sparks();

                // Register new orbs and drop the ones no longer valid.
                if (Time.time >= _nextScan)
                {
                    _nextScan = Time.time + 1f;
                    // Inactive orbs get tracked here too but are removed in the next loop, because
                    // Valid requires an active object.
                    foreach (EnemyValuable comp in Object.FindObjectsByType<EnemyValuable>(
                        FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        Track(comp);
                    }
                    // The ids are copied into a list first because removing entries while
                    // enumerating the dictionary would throw.
                    foreach (int id in _orbs.Where(kv => !Valid(kv.Value)).Select(kv => kv.Key).ToList())
                    {
                        _orbs.Remove(id);
                    }
                }

                if (Time.time < _nextMerge)
                {
                    return;
                }
                // Merge passes run at most once per Cooldown, whatever the frame rate.
                _nextMerge = Time.time + Cooldown;

                RefreshShielded();

                // Primary check: contacts the detector caught since the last tick.
                int tested = 0;
                // A pair whose orbs are gone or not ready is dropped here, not re-queued; a
                // contact that lasts is queued again by the next OnCollisionStay.
                while (_pairs.Count > 0 && tested < PairsPerTick)
                {
                    KeyValuePair<int, int> p = _pairs.Dequeue();
                    _pairKeys.Remove(((ulong)(uint)Mathf.Min(p.Key, p.Value) << 32) |
                                     (uint)Mathf.Max(p.Key, p.Value));
                    tested++;
                    Orb x, y;
                    if (_orbs.TryGetValue(p.Key, out x) && _orbs.TryGetValue(p.Value, out y) &&
                        Ready(x) && Ready(y) && Join(x, y))
                    {
                        // A pair that was merged or refused ends the tick, so at most one merge
                        // happens per pass and the rest of the queue waits.
                        return;
                    }
                }

                // Collision detection can miss a contact, so every ready pair is tested as well.
                if (Time.time < _nextFallback)
                {
                    return;
                }
                _nextFallback = Time.time + FallbackEvery;
                // Every ready pair is tested, so cost grows with the square of the orb count;
                // Ready is checked again per pair because a Join that failed may have left an orb
                // invalid.
                List<Orb> ready = _orbs.Values.Where(Ready).ToList();
                for (int i = 0; i < ready.Count; i++)
                {
                    for (int j = i + 1; j < ready.Count; j++)
                    {
                        if (Ready(ready[i]) && Ready(ready[j]) &&
                            Touching(ready[i], ready[j]) && Join(ready[i], ready[j]))
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Once("tick", "[ORBS] " + e.Message);
            }
        }

        // A quick bounds test first, then the closest points between the colliders must lie within
        // the skin.
        private static bool Touching(Orb a, Orb b)
        {
            Bounds ba, bb;
            if (!BoundsOf(a, out ba) || !BoundsOf(b, out bb))
            {
                return false;
            }
            float reach = ba.extents.magnitude + bb.extents.magnitude + Skin;
            if ((ba.center - bb.center).sqrMagnitude > reach * reach)
            {
                return false;
            }
            // Bounds.Expand grows the size by 0.04, i.e. 0.02 per side, the same as Skin, so boxes
            // that are only a skin apart still intersect.
            ba.Expand(0.04f);
            bb.Expand(0.04f);
            if (!ba.Intersects(bb))
            {
                return false;
            }
            foreach (Collider ca in a.Cols)
            {
                foreach (Collider cb in b.Cols)
                {
                    if (!Usable(ca) || !Usable(cb))
                    {
                        continue;
                    }
                    // Approximates the gap with the point of ca nearest cb's centre and the point
                    // of cb nearest that point; one collider pair within the skin is enough.
                    Vector3 pa = ca.ClosestPoint(cb.bounds.center);
                    Vector3 pb = cb.ClosestPoint(pa);
                    if ((pa - pb).sqrMagnitude <= Skin * Skin)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Union of the bounds of all usable colliders; it starts from the first real bound rather
        /// than the empty default, which would drag the world origin in. Returns false when no
        /// collider is usable.
        /// </summary>
        private static bool BoundsOf(Orb o, out Bounds b)
        {
            b = new Bounds();
            bool first = false;
            foreach (Collider c in o.Cols)
            {
                if (!Usable(c))
                {
                    continue;
                }
                if (!first)
                {
                    b = c.bounds;
                    first = true;
                }
                else
                {
                    b.Encapsulate(c.bounds);
                }
            }
            return first;
        }

        /// <summary>
        /// Current dollar value of the orb, with 0 as the fallback passed to Game.Get.
        /// </summary>
        private static float ValueOf(Orb o)
        {
            return Game.Get<float>(o.Vo, "dollarValueCurrent", 0f);
        }

        /// <summary>
        /// Writes this client only; Join sends the network update itself.
        /// </summary>
        private static void SetValueLocal(ValuableObject vo, float v)
        {
            // Original, Current and the Set flag.
            Game.Set(vo, "dollarValueOriginal", v);
            Game.Set(vo, "dollarValueCurrent", v);
            Game.Set(vo, "dollarValueSet", true);
        }

        // Returns true if the pair was handled, merged or refused.
        private static bool Join(Orb a, Orb b)
        {
            if (!Valid(a) || !Valid(b))
            {
                return false;
            }
            // Values are floored and clamped at 0 before summing, e.g. 120.7 and 80 give 120 + 80
            // = 200.
            int va = Mathf.Max(0, Mathf.FloorToInt(ValueOf(a)));
            int vb = Mathf.Max(0, Mathf.FloorToInt(ValueOf(b)));
            int sum = va + vb;
            int mergeCount = Mathf.Max(a.Merges, b.Merges) + 1;
            int ceiling = MaxValue != null ? MaxValue.Value : 0;
            int merges = MaxMerges != null ? MaxMerges.Value : 0;
            // A limit of 0 disables that check. E.g. with MergeMaxValue 150, 120 + 80 = 200 is
            // refused; with MergeMaxCount 3, counts 2 and 0 give merge 3 and pass, and the
            // survivor then at 3 refuses any further merge.
            if ((ceiling > 0 && (va >= ceiling || vb >= ceiling || sum > ceiling)) ||
                (merges > 0 && (a.Merges >= merges || b.Merges >= merges || mergeCount > merges)))
            {
                // Refused: both are shielded without sparks and wait for the cooldown.
                Shield(a, false);
                // Shielding without sparks also cancels any spark window still running on either
                // orb.
                Shield(b, false);
                a.NextMerge = b.NextMerge = Time.time + Cooldown;
                return true;
            }

            Orb w = Winner(a, b);
            Orb l = w == a ? b : a;
            try
            {
                // The effect point is taken while both orbs still exist, since it needs the
                // colliders of both.
                Vector3 at = Mid(w, l);
                SetValueLocal(w.Vo, sum);
                // The other clients get the new value too.
                if (SemiFunc.IsMultiplayer() && w.Pv != null)
                {
                    // AllBuffered also delivers the new value to players who join later.
                    w.Pv.RPC("DollarValueSetRPC", RpcTarget.AllBuffered, (float)sum);
                }
                // Survivor shielding, with sparks, comes before the loser is removed, so the
                // merged orb is protected from the moment it holds the sum.
                Shield(w, true);
                try
                {
                    if (SemiFunc.IsMultiplayer() && w.Pv != null)
                    {
                        w.Pv.RPC("ImpactEffectRPC", RpcTarget.All, at);
                    }
                    else if (AssetManager.instance != null)
                    {
                        AssetManager.instance.PhysImpactEffect(at);
                    }
                }
                catch
                {
                }

                // The loser's value is cleared before it is taken out of the haul and destroyed.
                SetValueLocal(l.Vo, 0f);

                try
                {
                    if (RoundDirector.instance != null && RoundDirector.instance.dollarHaulList != null)
                    {
                        RoundDirector.instance.dollarHaulList.Remove(l.Go);
                    }
                }
                catch
                {
                }
                // Destroying through Photon removes the loser on all clients in multiplayer;
                // singleplayer only needs the local destroy.
                if (SemiFunc.IsMultiplayer())
                {
                    PhotonNetwork.Destroy(l.Go);
                }
                else
                {
                    Object.Destroy(l.Go);
                }
                // The loser leaves tracking and the shield set at once, so no queued pair or later
                // scan can use it again.
                _orbs.Remove(l.Id);
                _shielded.Remove(l.Pgo);
                // Taking the higher count keeps the merge limit cumulative, e.g. counts 2 and 1
                // give the survivor 3.
                w.Merges = mergeCount;
                w.NextMerge = Time.time + Cooldown;
                Plugin.Log.LogInfo("[ORBS] merged: $" + va + " + $" + vb + " = $" + sum +
                    " (merge " + mergeCount + ")");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ORBS] merge failed: " + e.Message);
                return false;
            }
        }

        // A held orb is never consumed.
        private static Orb Winner(Orb a, Orb b)
        {
            // An orb protected by an item keeps that protection; the other one is consumed first.
            bool sa = Shielded(a);
            bool sb = Shielded(b);
            if (sa != sb)
            {
                return sa ? a : b;
            }
            bool ha = Held(a);
            bool hb = Held(b);
            if (ha != hb)
            {
                return ha ? a : b;
            }
            float va = ValueOf(a);
            float vb = ValueOf(b);
            if (va != vb)
            {
                return va > vb ? a : b;
            }
            return a.Id <= b.Id ? a : b;
        }

        /// <summary>
        /// Counts as held if any player is in the grabbing list or either grab flag is set.
        /// </summary>
        private static bool Held(Orb o)
        {
            PhysGrabObject pgo = o.Pgo;
            if (pgo == null)
            {
                return false;
            }
            return (pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) ||
                   pgo.grabbed || pgo.grabbedLocal;
        }

        /// <summary>
        /// Protected either by an active item found by RefreshShielded or by the detector's own
        /// isIndestructible field.
        /// </summary>
        private static bool Shielded(Orb o)
        {
            if (o.Pgo != null && _shielded.Contains(o.Pgo))
            {
                return true;
            }
            return o.Imp != null && Game.Get<bool>(o.Imp, "isIndestructible", false);
        }

        // Collects the objects currently kept indestructible by active orb and drone items.
        private static void RefreshShielded()
        {
            if (Time.time < _nextShield)
            {
                return;
            }
            _nextShield = Time.time + 0.5f;
            _shielded.Clear();
            // The set is still cleared first; with fewer than two orbs no merge can happen, so the
            // item scans are skipped.
            if (_orbs.Count < 2)
            {
                return;
            }
            try
            {
                // Only active item objects are found; an orb item counts only while it is switched
                // on, and then every object in its affected list is protected.
                foreach (ItemOrbIndestructible iio in Object.FindObjectsByType<ItemOrbIndestructible>(
                    FindObjectsSortMode.None))
                {
                    if (iio == null || !iio.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    object orb = Game.Get<object>(iio, "itemOrb", null) ?? iio.GetComponent<ItemOrb>();
                    if (orb == null || !Game.Get<bool>(orb, "itemActive", false))
                    {
                        continue;
                    }
                    IEnumerable affected = Game.Get<IEnumerable>(orb, "objectAffected", null);
                    if (affected == null)
                    {
                        continue;
                    }
                    foreach (object o in affected)
                    {
                        PhysGrabObject pgo = o as PhysGrabObject;
                        if (pgo != null)
                        {
                            _shielded.Add(pgo);
                        }
                    }
                }
            }
            catch
            {
            }
            // Separate try blocks, so a failure reading orb items does not stop the drone scan.
            try
            {
                foreach (ItemDroneIndestructible idi in Object.FindObjectsByType<ItemDroneIndestructible>(
                    FindObjectsSortMode.None))
                {
                    if (idi == null || !idi.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    object drone = Game.Get<object>(idi, "itemDrone", null) ?? idi.GetComponent<ItemDrone>();
                    if (drone == null || !Game.Get<bool>(drone, "itemActivated", false))
                    {
                        continue;
                    }
                    // A drone protects only the single object its magnet targets, and only while
                    // both the item and its magnet are active.
                    if (!Game.Get<bool>(drone, "magnetActive", false))
                    {
                        continue;
                    }
                    PhysGrabObject pgo = Game.Get<PhysGrabObject>(drone, "magnetTargetPhysGrabObject", null);
                    if (pgo != null)
                    {
                        _shielded.Add(pgo);
                    }
                }
            }
            catch
            {
            }
        }

        // Makes the orb indestructible for a while and gives it the indestructible fresnel look.
        private static void Shield(Orb o, bool sparks)
        {
            try
            {
                if (o == null || o.Ev == null || o.Imp == null)
                {
                    return;
                }

                // The 0.1 second spawn timer and override are short; the lasting protection is the
                // orb's own five second indestructibleTimer below, with the lerp restarted at 0.
                o.Imp.destroyDisable = true;
                Game.Set(o.Imp, "indestructibleSpawnTimer", 0.1f);
                if (o.Pgo != null)
                {
                    o.Pgo.OverrideIndestructible(0.1f);
                }

                Game.Set(o.Ev, "indestructibleTimer", 5f);
                Game.Set(o.Ev, "indestructibleLerp", 0f);

                // The game's own material instance where there is one, otherwise the renderer's.
                Material outer = Game.Get<Material>(o.Ev, "outerMaterial", null);
                // A material created here is stored back on the orb so later calls reuse the same
                // instance.
                if (outer == null && o.Ev.outerMeshRenderer != null)
                {
                    outer = o.Ev.outerMeshRenderer.material;
                    Game.Set(o.Ev, "outerMaterial", outer);
                }
                if (outer != null)
                {
                    outer.SetFloat(Shader.PropertyToID("_FresnelPower"), o.Ev.fresnelPowerIndestructible);
                    outer.SetColor(Shader.PropertyToID("_FresnelColor"), o.Ev.fresnelColorIndestructible);
                }

                // SparkNext 0 makes the first spark fire now; Spark then waits 2.4 seconds, so a
                // five second window at t gives sparks at t, t + 2.4 and t + 4.8.
                if (sparks)
                {
                    o.SparkUntil = Time.time + 5f;
                    o.SparkNext = 0f;
                    Spark(o);
                }
                else
                {
                    o.SparkUntil = 0f;
                }
            }
            catch (Exception e)
            {
                Once("shield", "[ORBS] shield: " + e.Message);
            }
        }

        /// <summary>
        /// Called on every Tick, before the merge cooldown check, so spark timing does not depend
        /// on how often merges are tested.
        /// </summary>
        private static void Sparks()
        {
            foreach (Orb o in _orbs.Values)
            {
                if (o.SparkUntil > Time.time && o.SparkNext <= Time.time)
                {
                    Spark(o);
                }
            }
        }

        private static void Spark(Orb o)
        {
            try
            {
                if (!Valid(o))
                {
                    return;
                }
                // SparkNext only advances after a valid orb sparks, so an orb that is briefly
                // invalid is retried on each tick until its window ends.
                o.Pgo.DeathPitEffectCreate();
                o.SparkNext = Time.time + 2.4f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Midpoint of the closest collider point pair between the two orbs; without usable
        /// colliders it takes the centre between both objects, and on an exception the first orb's
        /// position.
        /// </summary>
        private static Vector3 Mid(Orb a, Orb b)
        {
            try
            {
                float best = float.MaxValue;
                Vector3 pa = Vector3.zero;
                Vector3 pb = Vector3.zero;
                bool any = false;
                foreach (Collider ca in a.Cols)
                {
                    foreach (Collider cb in b.Cols)
                    {
                        if (!Usable(ca) || !Usable(cb))
                        {
                            continue;
                        }
                        Vector3 va = ca.ClosestPoint(cb.bounds.center);
                        Vector3 vb = cb.ClosestPoint(va);
                        float dm = (va - vb).sqrMagnitude;
                        if (!any || dm < best)
                        {
                            best = dm;
                            pa = va;
                            pb = vb;
                            any = true;
                        }
                    }
                }
                return any
                    ? (pa + pb) * 0.5f
                    : (a.Pgo.centerPoint + b.Pgo.centerPoint) * 0.5f;
            }
            catch
            {
                return a.Go != null ? a.Go.transform.position : Vector3.zero;
            }
        }

        /// <summary>
        /// Keys already logged; each key warns once for as long as the class stays loaded, so a
        /// fault that repeats every tick does not flood the log.
        /// </summary>
        private static readonly HashSet<string> _once = new HashSet<string>();

        private static void Once(string k, string m)
        {
            if (_once.Add(k))
            {
                Plugin.Log.LogWarning(m);
            }
        }
    }
}
