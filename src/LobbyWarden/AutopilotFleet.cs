using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// One cart among several. The trip state is the static fields of Autopilot, so each cart
    /// keeps its own copy of them here, keyed by the cart's instance id, and that copy is put
    /// back into the fields around each of its drives. The Shared set below names the fields
    /// that are not swapped.
    /// </summary>
    internal static class AutopilotFleet
    {
        /// <summary>
        /// Autopilot's static fields that are not readonly, not const, not in Shared and have no
        /// '&lt;' in the name. They are swapped by value, so a collection in one of them moves as
        /// the same object.
        /// </summary>
        private static FieldInfo[] _vals;
        /// <summary>
        /// Readonly HashSet&lt;int&gt; fields cannot be reassigned, so their contents are copied
        /// out and back. All other readonly fields are never swapped and are common to all carts.
        /// </summary>
        private static FieldInfo[] _sets;
        /// <summary>
        /// These are the values the fields held when Init first succeeded. Fresh starts every new
        /// cart from them, so Init has to run (Prepare) before any trip changes them.
        /// </summary>
        private static object[] _defaults;
        private static bool _ready;
        /// <summary>
        /// Once set, Init never tries again and the fleet stays off.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Only the first DriveAll failure is logged.
        /// </summary>
        private static bool _err;

        internal static bool On
        {
            get
            {
                // Init runs only when the option is on. A missing setting counts as off.
                return Cfg.ApSeveralCarts != null && Cfg.ApSeveralCarts.Value && Init();
            }
        }

        internal static void Prepare()
        {
            Init();
        }

        private static bool Init()
        {
            if (_ready)
            {
                return true;
            }
            if (_failed)
            {
                return false;
            }
            try
            {
                var fields = typeof(Autopilot)
                    .GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                    .Where(f => !f.IsLiteral && !Shared.Contains(f.Name) && !f.Name.Contains("<"))
                    .ToList();
                _vals = fields.Where(f => !f.IsInitOnly).ToArray();
                _sets = fields.Where(f => f.IsInitOnly && f.FieldType == typeof(HashSet<int>)).ToArray();
                _defaults = _vals.Select(f => f.GetValue(null)).ToArray();
                for (int i = 0; i < _vals.Length; i++)
                {
                    string name = _vals[i].Name;
                    if (name == "_job")
                    {
                        _jobIdx = i;
                    }
                    else if (name == "_st")
                    {
                        _stIdx = i;
                    }
                    else if (name == "_cmdSpeed")
                    {
                        _cmdIdx = i;
                    }
                    else if (name == "_number")
                    {
                        _numIdx = i;
                    }
                }
                // _job, _st and _cart are required. _cmdSpeed and _number may be missing, and
                // their index then stays -1.
                if (_jobIdx < 0 || _stIdx < 0 || CartIdx() < 0)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("[AUTO] fleet: the cart runner's fields were not found - one cart at a time");
                    return false;
                }
                _ready = true;
                Plugin.Log.LogInfo("[AUTO] fleet ready: " + _vals.Length + " trip fields per cart (+" + _sets.Length + " lists)");
                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogWarning("[AUTO] fleet: " + ex.Message + " - one cart at a time");
                return false;
            }
        }

        private static int CartIdx()
        {
            // -2 means not looked for yet; -1 means looked for and not found.
            if (_cartIdx == -2)
            {
                _cartIdx = -1;
                for (int i = 0; i < _vals.Length; i++)
                {
                    if (_vals[i].Name == "_cart")
                    {
                        _cartIdx = i;
                    }
                }
            }
            return _cartIdx;
        }

        private static int Id(PhysGrabCart c)
        {
            // A null cart maps to 0, and DriveAll never stores a slot under 0.
            return c != null ? c.GetInstanceID() : 0;
        }

        /// <summary>
        /// Values are copied as they are, so a collection field and the slot hold the same object.
        /// Sets are snapshotted into new lists.
        /// </summary>
        private static void Save(Slot s)
        {
            if (s.Vals == null)
            {
                s.Vals = new object[_vals.Length];
            }
            for (int i = 0; i < _vals.Length; i++)
            {
                s.Vals[i] = _vals[i].GetValue(null);
            }
            if (s.Sets == null)
            {
                s.Sets = new List<int>[_sets.Length];
            }
            for (int i = 0; i < _sets.Length; i++)
            {
                var set = _sets[i].GetValue(null) as HashSet<int>;
                s.Sets[i] = set == null ? new List<int>() : set.ToList();
            }
        }

        /// <summary>
        /// s.Vals must already be filled, by Save or Fresh. A set with no saved list is left empty.
        /// </summary>
        private static void Load(Slot s)
        {
            for (int i = 0; i < _vals.Length; i++)
            {
                _vals[i].SetValue(null, s.Vals[i]);
            }
            for (int i = 0; i < _sets.Length; i++)
            {
                var set = _sets[i].GetValue(null) as HashSet<int>;
                if (set == null)
                {
                    continue;
                }
                set.Clear();
                if (s.Sets != null && i < s.Sets.Length && s.Sets[i] != null)
                {
                    set.UnionWith(s.Sets[i]);
                }
            }
        }

        private static Slot Fresh(PhysGrabCart cart)
        {
            var s = new Slot { Cart = cart, Vals = new object[_vals.Length], Sets = new List<int>[_sets.Length] };
            for (int i = 0; i < _vals.Length; i++)
            {
                object v = _defaults[i];
                // A collection default is one shared instance: every cart gets its own empty one.
                if (v is IList || v is IDictionary || v is ICollection)
                {
                    // If the type cannot be built with a parameterless constructor, the shared
                    // default instance is kept.
                    try
                    {
                        v = Activator.CreateInstance(v.GetType());
                    }
                    catch
                    {
                    }
                }
                s.Vals[i] = v;
            }
            for (int i = 0; i < _sets.Length; i++)
            {
                s.Sets[i] = new List<int>();
            }
            // The cart field is set last, so the loaded state drives this cart rather than the
            // default one.
            s.Vals[CartIdx()] = cart;
            return s;
        }

        private static bool Busy(Slot s)
        {
            try
            {
                // Busy means the job is not Job.None (0). Any failure to convert counts as idle.
                return s != null && s.Vals != null && s.Cart != null && Convert.ToInt32(s.Vals[_jobIdx]) != 0;
            }
            catch
            {
                return false;
            }
        }

        internal static void SwitchTo(PhysGrabCart next)
        {
            if (!Init())
            {
                return;
            }
            try
            {
                var cur = Autopilot.CurrentCart;
                Slot s;
                // The outgoing cart is saved before the next one is loaded. With no next cart, the
                // fields are left as they are.
                if (cur != null)
                {
                    if (!_slots.TryGetValue(Id(cur), out s))
                    {
                        s = new Slot { Cart = cur };
                        _slots[Id(cur)] = s;
                    }
                    Save(s);
                    if (Busy(s))
                    {
                        Plugin.Log.LogInfo("[AUTO] fleet: cart " + Num(s) + " keeps driving on its own");
                    }
                }
                if (next != null && _slots.TryGetValue(Id(next), out s) && s.Vals != null)
                {
                    Load(s);
                }
                else if (next != null)
                {
                    // The first drive of this cart: its own trip state, nothing assumed.
                    s = Fresh(next);
                    _slots[Id(next)] = s;
                    Load(s);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AUTO] fleet switch: " + ex.Message);
            }
        }

        private static string Num(Slot s)
        {
            try
            {
                return _numIdx >= 0 ? Convert.ToString(s.Vals[_numIdx]) : "?";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// One step for every cart that has a trip: each other busy cart is loaded, driven and
        /// saved back, then the current cart's own copy is loaded and driven last.
        /// </summary>
        internal static void DriveAll()
        {
            if (!On)
            {
                Autopilot.Drive();
                return;
            }
            try
            {
                var driven = Autopilot.CurrentCart;
                int curId = Id(driven);
                // Carts that have left the world drop out of the record; and a cart whose
                // record still says it is mid-plan (Busy) keeps its seat and keeps driving.
                foreach (int k in _slots.Keys.ToList())
                {
                    var s = _slots[k];
                    // Unity's == also treats a destroyed cart as null.
                    if (s.Cart == null || (k != curId && !Busy(s) && s.Vals == null))
                    {
                        _slots.Remove(k);
                    }
                }
                // Nothing to share with: drive the current cart the ordinary single-cart way,
                // and leave its own copy loaded for everything that runs outside the fleet.
                if (!_slots.Any(kv => kv.Key != curId && Busy(kv.Value)))
                {
                    Autopilot.Drive();
                    return;
                }
                if (!_slots.TryGetValue(curId, out Slot mine))
                {
                    mine = new Slot { Cart = driven };
                    // With no current cart (id 0), its state lives only for this step and is not
                    // stored.
                    if (curId != 0)
                    {
                        _slots[curId] = mine;
                    }
                }
                // Saved first, because loading each other cart overwrites the fields.
                Save(mine);
                // Every other cart on its own schedule first - each one loaded, stepped and
                // saved back - and the current cart last.
                try
                {
                    foreach (var kv in _slots.ToList())
                    {
                        if (kv.Key == curId || !Busy(kv.Value))
                        {
                            continue;
                        }
                        // The finally saves even when Drive throws, so that cart's progress is kept
                        // before the outer catch turns the fleet off.
                        Load(kv.Value);
                        try
                        {
                            Autopilot.Drive();
                        }
                        finally
                        {
                            Save(kv.Value);
                        }
                    }
                }
                catch
                {
                    // The current cart's own copy goes back into the fields before the fleet is
                    // turned off.
                    Load(mine);
                    throw;
                }
                // Loading the current cart last leaves its state in the fields for code outside
                // the fleet.
                Load(mine);
                Autopilot.Drive();
            }
            catch (Exception ex)
            {
                if (!_err)
                {
                    _err = true;
                    Plugin.Log.LogWarning("[AUTO] fleet: " + ex + " - back to one cart at a time");
                }
                // With both flags set, On stays false and Init will not retry.
                _failed = true;
                _ready = false;
            }
        }

        /// <summary>
        /// Whether a cart is driving under its own schedule right now, and at what speed -
        /// for the speed the phrasing reads and for leaving that cart alone.
        /// </summary>
        internal static bool Driven(PhysGrabCart cart, out float speed)
        {
            speed = 0f;
            if (cart == null)
            {
                return false;
            }
            // For the cart the live fields are driving, the live speed is used.
            if (cart == Autopilot.DrivenCart)
            {
                speed = Autopilot.DrivenSpeed;
                return true;
            }
            // The current cart's slot may be older than its live fields, so it is not read here.
            if (!_ready || cart == Autopilot.CurrentCart)
            {
                return false;
            }
            if (!_slots.TryGetValue(Id(cart), out Slot s) || !Busy(s))
            {
                return false;
            }
            try
            {
                // St values are compared by member name, so renaming Driving or Flying makes this
                // return false.
                string st = Convert.ToString(s.Vals[_stIdx]);
                if (st != "Driving" && st != "Flying")
                {
                    return false;
                }
                if (_cmdIdx >= 0)
                {
                    speed = Convert.ToSingle(s.Vals[_cmdIdx]);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Whether a player is among the passengers of any cart that is being driven.
        /// </summary>
        internal static bool InDrivenCart(PlayerAvatar p)
        {
            try
            {
                if (p == null)
                {
                    return false;
                }
                foreach (var c in Autopilot.Carts())
                {
                    if (c == null || !Driven(c, out _))
                    {
                        continue;
                    }
                    var local = c.transform.InverseTransformPoint(p.transform.position);
                    // This is a box in the cart's local space: 0.95 m to each side and 1.5 m fore
                    // and aft (wider than the cart's own 0.62 by 1.13 half size), from 1 m below
                    // to 2.5 m above its origin.
                    if (Mathf.Abs(local.x) < 0.95f && Mathf.Abs(local.z) < 1.5f && local.y > -1.0f && local.y < 2.5f)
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

        private static int IdxOf(string name)
        {
            for (int i = 0; i < _vals.Length; i++)
            {
                if (_vals[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// What every other busy cart is on, as HUD rows.
        /// </summary>
        internal static List<Autopilot.HudRow> BackgroundHud()
        {
            var list = new List<Autopilot.HudRow>();
            if (!_ready)
            {
                return list;
            }
            try
            {
                // Looked up once. If any of the three fields is missing, no rows are returned.
                if (_hRemIdx == -2)
                {
                    _hRemIdx = IdxOf("_hudRemaining");
                    _hTotIdx = IdxOf("_hudTotal");
                    _hModeIdx = IdxOf("_hudMode");
                }
                if (_hRemIdx < 0 || _hTotIdx < 0 || _hModeIdx < 0)
                {
                    return list;
                }
                var cur = Autopilot.CurrentCart;
                foreach (var s in _slots.Values)
                {
                    if (s.Cart == null || s.Cart == cur || !Busy(s))
                    {
                        continue;
                    }
                    list.Add(new Autopilot.HudRow
                    {
                        Label = Autopilot.CartLabel(s.Cart),
                        Remaining = Convert.ToSingle(s.Vals[_hRemIdx]),
                        Total = Convert.ToSingle(s.Vals[_hTotIdx]),
                        Mode = Convert.ToInt32(s.Vals[_hModeIdx]),
                    });
                }
            }
            catch
            {
            }
            // Rows added before a failure are still returned.
            return list;
        }

        /// <summary>The fields that are not swapped between carts.</summary>
        private static readonly HashSet<string> Shared = new HashSet<string>
        {
            "_cartList", "_cartListAt", "_notice", "_noticeEnd", "_hudText", "_hudPub", "_hudPubAt",
            "_gRaw", "_gNotice", "_gMode", "_gRemaining", "_gTotal", "_gNoticeEnd", "_gReadAt",
            "_inLevelFrom", "_prebaked", "_prebakeTry", "_commandAs", "_movingMask", "_levelId",
            "_nextBig", "_nextSmall", "_labelLevelNo", "_labelGen",
        };

        /// <summary>The other busy carts, for the HUD.</summary>
        internal static string Others()
        {
            if (!_ready)
            {
                return "";
            }
            var cur = Autopilot.CurrentCart;
            var parts = _slots.Values
                .Where(s => s.Cart != null && s.Cart != cur && Busy(s))
                .Select(s => "cart " + Num(s))
                .ToArray();
            return string.Join(", ", parts);
        }

        /// <summary>Take the other carts off their own schedules.</summary>
        internal static void StopOthers(string why)
        {
            if (!_ready)
            {
                return;
            }
            var cur = Autopilot.CurrentCart;
            Slot mine = null;
            try
            {
                // The current cart is saved first and loaded back in the finally, even when a stop
                // throws.
                if (cur != null)
                {
                    if (!_slots.TryGetValue(Id(cur), out mine))
                    {
                        mine = new Slot { Cart = cur };
                        _slots[Id(cur)] = mine;
                    }
                    Save(mine);
                }
                foreach (var kv in _slots.ToList())
                {
                    // Compared by cart rather than by key, so the current cart is never stopped
                    // here.
                    if (kv.Value.Cart == cur || !Busy(kv.Value))
                    {
                        continue;
                    }
                    Load(kv.Value);
                    try
                    {
                        // Stop runs on the loaded copy, and the result goes back into that cart's
                        // slot.
                        Autopilot.Stop(why);
                    }
                    finally
                    {
                        Save(kv.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AUTO] fleet stop: " + ex.Message);
            }
            finally
            {
                if (mine != null && mine.Vals != null)
                {
                    Load(mine);
                }
            }
        }

        private static int _jobIdx = -1, _stIdx = -1, _cmdIdx = -1, _numIdx = -1;
        private static readonly Dictionary<int, Slot> _slots = new Dictionary<int, Slot>();
        private static int _cartIdx = -2;
        /// <summary>
        /// -2 means not looked up yet; -1 means the field was not found.
        /// </summary>
        private static int _hRemIdx = -2, _hTotIdx = -2, _hModeIdx = -2;

        /// <summary>
        /// Vals and Sets stay null until the first Save or Fresh. Cart is kept beside them so
        /// destroyed carts can be dropped.
        /// </summary>
        private class Slot
        {
            public PhysGrabCart Cart;
            public object[] Vals;
            public List<int>[] Sets;
        }
    }
}
