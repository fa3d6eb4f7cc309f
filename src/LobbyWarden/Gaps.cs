using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LobbyWarden
{
    // The collision pairs the cart runner switched off between its cart and a lying body are switched
    // back on later: each once the two no longer overlap, all of them after GiveUp seconds. A body still
    // lying in the cart when the job ends is first held at its spot in the cart for Settle seconds.
    internal static class PinRestore
    {
        private const float Settle = 0.5f, GiveUp = 3f;
        private class Pending
        {
            internal List<KeyValuePair<Collider, Collider>> Pairs;
            internal float At;
            internal PlayerTumble Tum;
            internal Transform Cart;
            internal Vector3 Local;
            internal Quaternion Turn;
        }
        private static readonly List<Pending> _pending = new List<Pending>();

        internal static void Later(List<KeyValuePair<Collider, Collider>> pairs)
        { SettleInCart(pairs, null, null, Vector3.zero, Quaternion.identity); }

        internal static void SettleInCart(List<KeyValuePair<Collider, Collider>> pairs, PlayerTumble tum, Transform cart, Vector3 local, Quaternion turn)
        {
            if (pairs == null || pairs.Count == 0) return;
            _pending.Add(new Pending { Pairs = new List<KeyValuePair<Collider, Collider>>(pairs), At = Time.time, Tum = tum, Cart = cart, Local = local, Turn = turn });
        }

        // A pair that a new trip switches off again is that trip's from then on: no earlier restore switches it back on.
        internal static void Retake(Collider a, Collider b)
        { foreach (Pending p in _pending) p.Pairs.RemoveAll(kv => kv.Key == a && kv.Value == b); }

        // every frame
        internal static void Tick()
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Pending p = _pending[i];
                float age = Time.time - p.At;
                try
                {
                    PlayerTumble t = p.Tum;
                    bool taken = t != null && t.physGrabObject != null && t.physGrabObject.playerGrabbing != null && t.physGrabObject.playerGrabbing.Count > 0;
                    if (age < Settle && t != null && p.Cart != null && t.rb != null && t.isTumbling && !taken)
                    {
                        t.rb.position = p.Cart.TransformPoint(p.Local);
                        t.rb.rotation = p.Cart.rotation * p.Turn;
                        continue;
                    }
                    p.Pairs.RemoveAll(kv =>
                    {
                        bool gone = kv.Key == null || kv.Value == null;
                        bool apart = gone || age > GiveUp || !kv.Key.bounds.Intersects(kv.Value.bounds);
                        if (apart && !gone) Physics.IgnoreCollision(kv.Key, kv.Value, false);
                        return apart;
                    });
                }
                catch { p.Pairs.Clear(); }
                if (p.Pairs.Count == 0) _pending.RemoveAt(i);
            }
        }
    }

    // A cart the runner has a job for, also while it waits to drive on, is kept dynamic.
    internal static class RideCart
    {
        internal static void Tick()
        {
            try
            {
                if (!Game.IsHost() || !Game.InLevel()) return;
                foreach (PhysGrabCart c in Autopilot.Carts())
                {
                    if (c == null || !(AutopilotFleet.Driven(c, out _) || (c == Autopilot.CurrentCart && Busy()))) continue;
                    Rigidbody rb = c.GetComponent<Rigidbody>();
                    if (rb != null && rb.isKinematic) rb.isKinematic = false;
                }
            }
            catch { }
        }

        private static bool Busy()
        {
            foreach (Autopilot.Job j in Enum.GetValues(typeof(Autopilot.Job)))
                if (j != Autopilot.Job.None && Autopilot.IsActive(j)) return true;
            return false;
        }
    }

    // Hauler / Scout caps (Cfg.HaulerUnlimited, HaulerMaxK), host, once a second: while the option is on,
    // every load limit of a vehicle (a number field named max or limit of its size, items, fill or value;
    // not its speed) is opened; a value limit becomes HaulerMaxK thousand, none at 0. Switched off, each
    // vehicle gets its own back.
    internal static class Hauler
    {
        private static readonly Dictionary<ItemVehicle, Dictionary<FieldInfo, object>> _own = new Dictionary<ItemVehicle, Dictionary<FieldInfo, object>>();
        private static bool _errLogged;
        private static readonly string[] Load = { "size", "item", "fill", "full", "capacity", "count", "value" };

        internal static void Tick()
        {
            try
            {
                if (Cfg.HaulerUnlimited == null || !Cfg.HaulerUnlimited.Value || !Game.InLevel()) { GiveBack(); return; }
                foreach (ItemVehicle v in UnityEngine.Object.FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None))
                {
                    if (v == null) continue;
                    if (!_own.TryGetValue(v, out var own))
                    {
                        _own[v] = own = new Dictionary<FieldInfo, object>();
                        Plugin.Log.LogInfo("[HAULER] '" + v.name + "': no size, fill or value cap while 'Hauler: no cap' is on");
                    }
                    foreach (FieldInfo f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        string n = f.Name.ToLowerInvariant();
                        if ((f.FieldType != typeof(int) && f.FieldType != typeof(float)) || !(n.Contains("max") || n.Contains("limit"))
                            || !Load.Any(n.Contains)) continue;
                        if (!own.ContainsKey(f)) own[f] = f.GetValue(v);
                        double want = n.Contains("value") && Cfg.HaulerMaxK.Value > 0 ? Cfg.HaulerMaxK.Value * 1000.0 : 1e8;
                        f.SetValue(v, Convert.ChangeType(want, f.FieldType));
                    }
                }
            }
            catch (Exception e) { if (!_errLogged) { _errLogged = true; Plugin.Log.LogWarning("[HAULER] " + e.Message); } }
        }

        private static void GiveBack()
        {
            int n = 0;
            foreach (var kv in _own)
                if (kv.Key != null) { n++; foreach (var f in kv.Value) f.Key.SetValue(kv.Key, f.Value); }
            if (n > 0) Plugin.Log.LogInfo("[HAULER] " + n + " vehicle(s) have their own caps back");
            _own.Clear();
        }

        // a new level: its vehicles are new, nothing is held over
        internal static void OnLeaveLevel() { _own.Clear(); }
    }

    // Team upgrades kept in step (Rules.SharedUpgrades), host, once a second: each player is brought up
    // once to every team level of a shared upgrade he has not had yet (a late joiner, a lost copy, the
    // rule switched on). The team level leaves out what this client gave one player from the menu, and
    // a player the host took levels from is not raised again until the team's level rises.
    internal static class ShareSync
    {
        private static readonly Dictionary<string, int> _done = new Dictionary<string, int>();   // id|upgrade -> team level given
        private static bool _menu, _errLogged;

        internal static void Tick()
        {
            try
            {
                // The main menu loads a save file and with it the levels: the old counters no longer fit.
                bool menu = SemiFunc.MenuLevel();
                if (menu && !_menu) Extras.ForgetPrivate();
                _menu = menu;
                if (menu || !Game.IsHost() || Rules.SharedUpgrades == null || !Rules.SharedUpgrades.Value) { _done.Clear(); return; }
                var all = Game.Players().Where(p => p != null).Select(p => new { P = p, Id = Extras.SteamId(p) })
                    .Where(x => !string.IsNullOrEmpty(x.Id)).ToList();
                foreach (string u in Extras.UpgradeNames)
                {
                    if (Cfg.ShareExcluded(u)) continue;
                    int team = all.Count == 0 ? 0 : all.Max(x => Extras.TeamLevelById(x.Id, u));
                    foreach (var x in all)
                    {
                        string k = x.Id + "|" + u;
                        if (_done.TryGetValue(k, out int had) && had >= team) continue;
                        _done[k] = team;
                        int gap = team - Extras.TeamLevelById(x.Id, u);
                        if (gap > 0 && Extras.Upgrade(x.P, u, gap))
                            Plugin.Log.LogInfo("[SHARE] " + Game.NameOf(x.P) + ": " + Extras.Pretty(u) + " brought up to the team's " + team);
                    }
                }
            }
            catch (Exception e) { if (!_errLogged) { _errLogged = true; Plugin.Log.LogWarning("[SHARE] sync: " + e.Message); } }
        }
    }
}
