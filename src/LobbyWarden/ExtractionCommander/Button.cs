using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden.ExtractionCommander
{
    // The Commander on one extraction point (host side). Once the haul reaches its goal the
    // extraction waits for a press on the point's box or button (a player grabbing it) instead of
    // going by itself: the game's step out of Haul is held back and taken again after the press.
    // A second press before it goes calls it off. Options (ECfg): only the host presses, send
    // early (filled up to the goal first), auto extract N s after the goal. BoxScreen shows it.
    internal sealed class Button : MonoBehaviour
    {
        // Until this unscaled time nothing is held (Round's Finish presses through it).
        internal static float BypassUntil;
        private const float CancelWindow = 3f;

        private ExtractionPoint _ep;
        private Component _box;                    // what players grab to press
        private BoxScreen _screen;
        private bool _tried, _sent, _grabbed, _shown = true;
        private float _sentAt, _readyAt = -1f;
        private ExtractionPoint.State? _want;      // the step the game wanted while it was held

        // Every second from RuleRunner: each extraction point of the level gets its Commander.
        internal static void Attach()
        {
            if (ECfg.Enabled == null || !Game.IsHost() || !Game.InLevel()) return;
            foreach (ExtractionPoint ep in Game.ExtractionPoints())
                if (ep != null && ep.GetComponent<Button>() == null) ep.gameObject.AddComponent<Button>();
        }

        // At the start: the game's step out of Haul goes through StateSetPre.
        internal static void Apply(Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(ExtractionPoint), "StateSet");
                if (m == null) { Plugin.Log.LogWarning("[COMMANDER] ExtractionPoint.StateSet not found: the haul is not held"); return; }
                h.Patch(m, prefix: new HarmonyMethod(typeof(Button), nameof(StateSetPre)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[COMMANDER] hold: " + e.Message); }
        }

        private static bool On => ECfg.Enabled != null && ECfg.Enabled.Value && Game.IsHost();
        private float Delay => ECfg.PressToCancel.Value ? CancelWindow : 0f;
        private bool Go => _sent && Time.unscaledTime - _sentAt >= Delay;
        private bool Ready => _ep.haulGoalFetched && Have() >= _ep.haulGoal;
        private static int Have() => (RoundDirector.instance != null ? RoundDirector.instance.currentHaul : 0) + Round.Surplus();
        private static bool HostDead() { PlayerAvatar me = Game.Me(); return me == null || Game.IsDead(me); }

        // The game leaves Haul (to extract) only once the press is in; stopping, cancelling and
        // going back always pass.
        private static bool StateSetPre(ExtractionPoint __instance, ExtractionPoint.State __0)
        {
            try
            {
                if (__0 == ExtractionPoint.State.Haul || __0 == ExtractionPoint.State.Cancel || __0 == ExtractionPoint.State.Idle
                    || __0 == ExtractionPoint.State.Active || __0 == ExtractionPoint.State.Inactive) return true;
                Button b = __instance != null ? __instance.GetComponent<Button>() : null;
                if (b == null || !On || b.Go || Time.unscaledTime < BypassUntil || Game.StateOfExtraction(__instance) != ExtractionPoint.State.Haul) return true;
                if (b._want == null) Plugin.Log.LogInfo("[COMMANDER] " + __instance.name + ": the haul waits for a press (the game wanted " + __0 + ")");
                b._want = __0;
                return false;
            }
            catch { return true; }
        }

        // Round's Finish: send at once, no cancel window. True when it was sent.
        internal bool ForceConfirm()
        {
            if (_ep == null || !On || Game.StateOfExtraction(_ep) != ExtractionPoint.State.Haul) return false;
            if (!_sent) Plugin.Log.LogInfo("[COMMANDER] " + _ep.name + ": sent by the host menu");
            _sent = true; _sentAt = -999f;
            Release();
            return true;
        }

        void Awake() { _ep = GetComponent<ExtractionPoint>(); }

        void Update()
        {
            if (_ep == null) { Destroy(this); return; }
            bool on = On;
            if (on && !_tried) Build();
            Visible(on);
            if (!on) { Clear(); Release(); return; }     // off: whatever was held goes on
            var st = Game.StateOfExtraction(_ep);
            if (st != ExtractionPoint.State.Haul)
            {
                Clear();
                if (_screen != null) _screen.Show(st != ExtractionPoint.State.Idle, st == ExtractionPoint.State.Idle ? "" : st.ToString().ToUpperInvariant(), "", "");
                return;
            }
            float now = Time.unscaledTime;
            bool ready = Ready;
            if (!ready) _readyAt = -1f;
            else if (_readyAt < 0f) { _readyAt = now; if (!_sent) Plugin.Log.LogInfo("[COMMANDER] " + _ep.name + ": goal reached, waiting for a press"); }
            bool g = Grabbed(out PlayerAvatar who);
            if (g && !_grabbed) Press(who, ready);
            _grabbed = g;
            int auto = ECfg.AutoExtractAfter.Value;
            if (!_sent && ready && auto > 0 && now - _readyAt >= auto)
            { _sent = true; _sentAt = -999f; Plugin.Log.LogInfo("[COMMANDER] " + _ep.name + ": nobody pressed for " + auto + " s, extracting"); }
            if (Go && ready) Release();
            if (_screen == null) return;
            string label = _sent ? (Go ? "EXTRACTING" : "SENDING IN " + Mathf.CeilToInt(Delay - (now - _sentAt)) + " - PRESS TO CANCEL")
                : ready ? "PRESS TO EXTRACT" + (auto > 0 ? " (AUTO IN " + Mathf.CeilToInt(auto - (now - _readyAt)) + " S)" : "")
                : ECfg.SendEarly.Value ? "PRESS TO SEND EARLY" : "REACH THE GOAL";
            _screen.Show(_sent, label, "$" + Have(), _ep.haulGoalFetched ? "GOAL $" + _ep.haulGoal : "");
        }

        private void Press(PlayerAvatar who, bool ready)
        {
            string name = who != null ? Game.NameOf(who) : "someone";
            if (ECfg.HostOnly.Value && (who == null || !Game.IsLocal(who)) && !HostDead())
            { Plugin.Log.LogInfo("[COMMANDER] " + name + " pressed, but only the host can"); return; }
            if (_sent)
            {
                if (!ECfg.PressToCancel.Value || Go) return;
                _sent = false;
                Plugin.Log.LogInfo("[COMMANDER] " + _ep.name + ": called off by " + name);
                return;
            }
            if (!ready)
            {
                if (!ECfg.SendEarly.Value) { Plugin.Log.LogInfo("[COMMANDER] " + name + " pressed before the goal was reached"); return; }
                if (Round.FillToGoal(_ep) < 0) { Plugin.Log.LogWarning("[COMMANDER] send early: the goal could not be filled"); return; }
            }
            _sent = true; _sentAt = Time.unscaledTime;
            Plugin.Log.LogInfo("[COMMANDER] " + _ep.name + ": sent by " + name + (ready ? "" : " (filled up to the goal)"));
        }

        // The step the game was held from is taken now.
        private void Release()
        {
            if (_want == null || _ep == null) return;
            ExtractionPoint.State w = _want.Value;
            _want = null;
            _ep.StateSet(w);
        }

        private void Clear() { _sent = false; _readyAt = -1f; _grabbed = false; }

        // Who grabs the box; the host first when he is among them.
        private bool Grabbed(out PlayerAvatar who)
        {
            who = null;
            List<PhysGrabber> l = _box is StaticGrabObject s ? s.playerGrabbing : _box is PhysGrabObject p ? p.playerGrabbing : null;
            if (l == null) return false;
            foreach (PhysGrabber g in l)
                if (g != null && (who == null || g.isLocal)) who = g.playerAvatar;
            return l.Exists(g => g != null);
        }

        // The screen goes on the point's own box (the grab object) or, without one, floats above the point.
        private void Build()
        {
            _tried = true;
            _box = GetComponentInChildren<StaticGrabObject>(true);
            if (_box == null) _box = GetComponentInChildren<PhysGrabObject>(true);
            _screen = _box != null ? BoxScreen.Add(_box.gameObject) : BoxScreen.AddFloating(transform, new Vector3(0f, 2.2f, 0f), 0.9f, 0.7f);
            Plugin.Log.LogInfo("[COMMANDER] on " + _ep.name + (_box != null ? ": press by grabbing " + _box.name : ": no box to grab (host menu and auto only)"));
        }

        // Off: the hand and its screen disappear.
        private void Visible(bool on)
        {
            if (_screen == null || on == _shown) return;
            _shown = on;
            if (_screen.name == "LW Stand Screen") _screen.gameObject.SetActive(on);
            else foreach (Transform t in _screen.transform) if (t.name.StartsWith("LW Screen", StringComparison.Ordinal)) t.gameObject.SetActive(on);
        }
    }
}
