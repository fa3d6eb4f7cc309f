using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using ExitGames.Client.Photon;
using Photon.Voice.Unity;
using UnityEngine;

namespace LobbyWarden
{
    // ════════════════════════════════════════════════════════════════════
    //  PER-PLAYER VOLUME, MUTE AND NOISE SUPPRESSION
    //
    //  Every mate's PlayerVoiceChat.voiceGain is set from the chosen
    //  percentage (0..200 % -> 0..1, muted = 0). When a mate no longer
    //  has an entry, his gain goes back to the game's own stored setting
    //  (GameManager.PlayerMicrophoneSettingGet).
    //
    //  SHARING:
    //   - the HOST publishes his list in the ROOM properties (low rate);
    //     every guest reads and applies it
    //   - each guest also has HIS OWN list (config, his PC only)
    //   - the effective setting for a mate = the guest's own entry, or
    //     the room entry when the guest keeps none. When both exist the
    //     guest's volume wins; mute and suppression = the stronger of
    //     the two.
    // ════════════════════════════════════════════════════════════════════
    internal static class VoiceMod
    {
        // the host's list (Steam id -> % 0..200, mute, suppress)
        internal static ConfigEntry<string> Saved;
        // MY OWN list as a guest — on my PC only
        internal static ConfigEntry<string> SavedLocal;
        internal class Entry { public int Pct = 100; public bool Mute; public bool Suppress; }
        private static readonly Dictionary<string, Entry> _host = new Dictionary<string, Entry>();
        private static readonly Dictionary<string, Entry> _room = new Dictionary<string, Entry>();
        private static readonly Dictionary<string, Entry> _local = new Dictionary<string, Entry>();
        private static readonly HashSet<string> _applied = new HashSet<string>();                 // whose gain I still hold
        private static readonly Dictionary<string, string> _appliedLog = new Dictionary<string, string>();  // merged value last logged
        private static string _published = null, _roomText = "";
        private const string RoomKey = "lw_vm";
        private static float _readAt, _applyAt, _pubAt;
        private static bool _dspLogged;                               // my mic's own processing — told once
        private static float _dspAt;

        // ── HISTORY (every Sample ~0.07 s) so the windows can draw the
        //    mate's voice level over time ──────────────────────────────
        internal const int Bars = 28;                                 // ~2 s of levels
        private static readonly Dictionary<string, float[]> _hist = new Dictionary<string, float[]>();
        private static readonly Dictionary<string, int> _histPos = new Dictionary<string, int>();
        private static float _histAt;

        internal static void Bind(ConfigFile c)
        {
            Saved = c.Bind("VoiceModeration", "PerPlayer", "", "Host: volume / mute / suppression per player (Steam id,percent,mute,suppress;...). Set in the menu.");
            Parse(Saved.Value, _host);
            SavedLocal = c.Bind("VoiceModeration", "MyChoiceAsGuest", "", "As a guest: volume / mute / suppression per player, only on this PC (Steam id,percent,mute,suppress;...). Set in the menu.");
            Parse(SavedLocal.Value, _local);
        }

        // MY list (host: the host's list; guest: his own PC's list) —
        // what the menu shows
        internal static Entry Of(string id)
        {
            // Which list is used depends on the host status at the time of the call.
            var dict = Game.IsHost() ? _host : _local;
            Entry e;
            return string.IsNullOrEmpty(id) || !dict.TryGetValue(id, out e) ? null : e;
        }

        // the entry the host put on this mate for the whole room (guest
        // only — null on the host's PC)
        internal static Entry ByHost(string id)
        {
            Entry e;
            // On the host's PC the room list is never used; his own list is the one shared.
            return Game.IsHost() || string.IsNullOrEmpty(id) || !_room.TryGetValue(id, out e) ? null : e;
        }

        // WHAT THIS PC PLAYS for this mate: the guest's own volume wins,
        // mute and suppression are the stronger of both lists
        private static Entry Effective(string id)
        {
            if (Game.IsHost())
            {
                Entry e;
                return _host.TryGetValue(id, out e) ? e : null;
            }
            Entry r, m;
            _room.TryGetValue(id, out r);
            _local.TryGetValue(id, out m);
            if (r == null) return m;                                 // host never touched this mate
            if (m == null) return r;                                 // host's entry only
            // A fresh object each call, so changes to the result never reach either list.
            return new Entry { Pct = m.Pct, Mute = m.Mute || r.Mute, Suppress = m.Suppress || r.Suppress }; // merged
        }

        // HOST: his own choice about everybody, shared with the whole room
        // GUEST: his own choice about everybody, on this PC only.
        // quiet = change the list without saving or logging
        internal static void Set(string id, int pct, bool mute, bool suppress, string name, bool quiet = false)
        {
            if (string.IsNullOrEmpty(id)) return;
            bool host = Game.IsHost();
            var dict = host ? _host : _local;
            pct = Mathf.Clamp(pct, 0, 200);
            Entry e;
            dict.TryGetValue(id, out e);
            // An entry equal to the defaults (100 %, not muted, not suppressed) is dropped rather
            // than stored. The next ApplyAll then finds no entry and hands the mate back to the
            // game's own volume.
            if (pct == 100 && !mute && !suppress) dict.Remove(id);
            else
            {
                if (e == null) dict[id] = e = new Entry();
                e.Pct = pct; e.Mute = mute; e.Suppress = suppress;
            }
            // A zero deadline makes the next Tick apply at once.
            _applyAt = 0f;                                           // apply now
            if (quiet) return;
            if (!host)
            {
                SavedLocal.Value = Text(_local);
                Plugin.Log.LogInfo("[VOICEMOD] " + name + ": " + (mute ? "muted" : pct + " %") + (suppress ? ", suppressed (voice kept natural)" : "") + " - only on this PC (guest)");
                return;
            }
            Saved.Value = Text(_host);
            // Publishes on the next Tick instead of waiting up to 5 s.
            _pubAt = 0f;
            Plugin.Log.LogInfo("[VOICEMOD] " + name + ": " + (mute ? "muted" : pct + " %") + (suppress ? ", suppressed (voice kept natural)" : "") + " - for everybody with Lobby Warden");
        }

        private static string Text(Dictionary<string, Entry> d)
        {
            // Each entry is "id,percent,mute,suppress" with 1/0 flags, joined by ';'. 150 % with
            // suppression reads "id,150,0,1".
            return string.Join(";", d.Select(kv => kv.Key + "," + kv.Value.Pct + "," + (kv.Value.Mute ? 1 : 0) + "," + (kv.Value.Suppress ? 1 : 0)).ToArray());
        }

        private static void Parse(string s, Dictionary<string, Entry> into)
        {
            // Cleared first so ids missing from the text do not survive.
            into.Clear();
            foreach (var item in (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = item.Split(',');
                int pct;
                // Entries need exactly four fields and an integer percent, or they are skipped.
                // Percent is clamped to 0..200, and only "1" counts as true. A repeated id keeps
                // its last entry.
                if (p.Length == 4 && p[0].Length > 0 && int.TryParse(p[1], out pct))
                    into[p[0]] = new Entry { Pct = Mathf.Clamp(pct, 0, 200), Mute = p[2] == "1", Suppress = p[3] == "1" };
            }
        }

        internal static void Tick()
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    // Leaving the room gives back every gain this PC still holds before the room
                    // list is cleared.
                    if (_applied.Count > 0) RestoreAll();
                    _room.Clear(); _published = null; _roomText = "";
                    return;
                }
                float now = Time.unscaledTime;
                if (Game.IsHost())
                {
                    if (now >= _pubAt)
                    {
                        // Room properties change at most every 5 s.
                        _pubAt = now + 5f;
                        string text = Text(_host);
                        // Room properties are sent only when the text differs from the last one
                        // sent. Leaving a room resets _published so the list is sent again in the
                        // next room.
                        if (text != _published)
                        {
                            var ch = new Hashtable();
                            ch.Add(RoomKey, text);
                            PhotonNetwork.CurrentRoom.SetCustomProperties(ch);
                            _published = text;
                        }
                    }
                }
                else if (now >= _readAt)                              // GUEST: read
                {
                    // Guests poll the room list every 0.5 s.
                    _readAt = now + 0.5f;
                    var v = PhotonNetwork.CurrentRoom.CustomProperties != null && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomKey) ? PhotonNetwork.CurrentRoom.CustomProperties[RoomKey] : null;
                    string t = v as string ?? "";
                    // Reparse only when the room text changed. Parse clears _room first, so mates
                    // the host dropped disappear. A missing property reads as "" and empties the
                    // list.
                    if (t != _roomText) { _roomText = t; Parse(t, _room); }
                }
                if (now >= _applyAt)
                {
                    _applyAt = now + 0.25f;
                    ApplyAll();
                }
                // my own mic and its processing — logged once
                if (!_dspLogged && now >= _dspAt)
                {
                    _dspAt = now + 5f;
                    LogMyMicDsp();
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[VOICEMOD] " + ex.Message); }
        }

        private static void ApplyAll()
        {
            var seen = new HashSet<string>();
            foreach (var p in Game.Players())
            {
                // The local player's own voice is never adjusted.
                if (p == null || Game.IsLocal(p)) continue;
                string id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id)) continue;
                PlayerVoiceChat vc = p.voiceChat;
                if (!vc) continue;
                seen.Add(id);
                Entry e = Effective(id);
                var f = vc.GetComponent<VoiceModFilter>();           // the noise filter on this mate's voice, if added
                if (e != null)
                {
                    // Pct maps to half the game's gain per 100 %. 100 % gives 0.5, 200 % gives 1.0
                    // and 50 % gives 0.25, so the neutral 100 % matches the 0.5 fallback in
                    // Restore.
                    float gain = e.Mute ? 0f : e.Pct / 200f;
                    // Written only on a real change, so the gain is not rewritten every 0.25 s.
                    if (Mathf.Abs(vc.voiceGain - gain) > 0.001f) vc.voiceGain = gain;
                    _applied.Add(id);
                    // No filter while muted; the gain is already 0.
                    if (e.Suppress && !e.Mute)
                    {
                        // The component is added once and afterwards only switched on and off.
                        if (f == null) f = vc.gameObject.AddComponent<VoiceModFilter>();
                        if (!f.enabled) f.enabled = true;
                        // Configured on every apply so a changed VoiceSuppress.Strength reaches
                        // the filter within 0.25 s.
                        f.Configure();
                    }
                    else if (f != null && f.enabled) f.enabled = false;
                    // Logged only when the merged result changes, not on every apply.
                    string key = (e.Mute ? "muted" : e.Pct + " %") + (e.Suppress && !e.Mute ? ", suppressed" : ""); string prev;
                    if (!_appliedLog.TryGetValue(id, out prev) || prev != key)
                    {
                        _appliedLog[id] = key;
                        Plugin.Log.LogInfo("[VOICEMOD] on this PC: " + Game.NameOf(p) + " plays at " + key + " (game volume " + vc.voiceGain.ToString("0.00") + (f != null && f.enabled ? ", noise filter on his voice" : "") + ")");
                    }
                }
                else
                {
                    if (f != null && f.enabled) f.enabled = false;
                    // Remove is true only for a mate whose gain this PC changed, so the game's
                    // volume is restored once and never overwritten for mates that were never
                    // touched.
                    if (_applied.Remove(id))
                    {
                        Restore(vc, id);
                        _appliedLog.Remove(id);
                        Plugin.Log.LogInfo("[VOICEMOD] on this PC: " + Game.NameOf(p) + " back to this PC's own volume (" + vc.voiceGain.ToString("0.00") + ")");
                    }
                }
            }
            // Mates who left (or lost their Steam id or voice chat) are forgotten without a
            // restore, since their voice object is not reachable here.
            _applied.RemoveWhere(id => !seen.Contains(id));
        }

        // Logs once whether my microphone runs the game's echo / noise
        // processing and with which settings
        private static void LogMyMicDsp()
        {
            try
            {
                var me = Game.Me();
                if (me == null || !me.voiceChat) return;
                // Set before reading so the status is logged once even when the component is
                // missing. If the local player is not ready yet, it is retried 5 s later.
                _dspLogged = true;
                var dsp = me.voiceChat.GetComponent<WebRtcAudioDsp>();
                if (!dsp)
                {
                    Plugin.Log.LogInfo("[VOICEMOD] my mic: the game has no echo/noise processing on it");
                    return;
                }
                Plugin.Log.LogInfo("[VOICEMOD] my mic: processing " + (dsp.enabled ? "on" : "off") + ", supported " + dsp.IsSupported + ", echo cancel " + dsp.AEC + ", noise suppression " + dsp.NoiseSuppression + ", auto gain " + dsp.AGC + ", high pass " + dsp.HighPass + ", bypass " + dsp.Bypass);
            }
            catch (Exception ex) { _dspLogged = true; Plugin.Log.LogInfo("[VOICEMOD] my mic: could not read the processing (" + ex.Message + ")"); }
        }

        // back to the game's own stored volume for this mate
        private static void Restore(PlayerVoiceChat vc, string id)
        {
            // Without a GameManager, or when the read throws, 0.5 is used, which is this mod's 100
            // %.
            try { vc.voiceGain = GameManager.instance != null ? GameManager.instance.PlayerMicrophoneSettingGet(id) : 0.5f; }
            catch { vc.voiceGain = 0.5f; }
        }

        private static void RestoreAll()
        {
            foreach (var p in Game.Players())
            {
                if (p == null) continue;
                string id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id) || !_applied.Contains(id)) continue;
                PlayerVoiceChat vc = p.voiceChat;
                if (!vc) continue;
                Restore(vc, id);
                var f = vc.GetComponent<VoiceModFilter>(); if (f != null) f.enabled = false;
            }
            _applied.Clear();
        }

        // ── THE MATE'S VOICE LEVEL over time, sampled from
        //    Voice.ByPlayer's Level into a ring buffer per player ──
        internal static void Sample()
        {
            // One sample per 0.07 s; 28 bars × 0.07 s ≈ 2 s of history.
            if (Time.unscaledTime - _histAt < 0.07f) return;
            _histAt = Time.unscaledTime;
            foreach (var kv in Voice.ByPlayer)
            {
                float[] h;
                if (!_hist.TryGetValue(kv.Key, out h))
                {
                    h = new float[Bars];
                    _hist[kv.Key] = h; _histPos[kv.Key] = 0;
                }
                int i = _histPos[kv.Key];
                h[i] = kv.Value.Level;
                _histPos[kv.Key] = (i + 1) % Bars;
            }
        }

        // The i-th oldest sampled level for this player (0 when unknown).
        internal static float Hist(string id, int i)
        {
            float[] h; int p;
            if (!_hist.TryGetValue(id ?? "", out h) || !_histPos.TryGetValue(id, out p)) return 0f;
            // The write position points at the next slot to overwrite, which is the oldest sample.
            // With position 5, i = 0 reads h[5] and i = 27 reads h[4], the newest.
            return h[(p + i) % Bars];
        }

    }

    // ── THE per-mate noise suppression filter: runs VoiceFilter on the
    //    audio output of the object it sits on (the mate's voice chat
    //    object). Enabled and configured by VoiceMod.ApplyAll.
    // ════════════════════════════════════════════════════════════════════
    internal class VoiceModFilter : MonoBehaviour
    {
        readonly VoiceFilter _f = new VoiceFilter();
        /// <summary>
        /// 48000 is used only when reading the output rate in Awake fails.
        /// </summary>
        int _rate = 48000;                                           // fallback until Awake reads the output rate
        void Awake() { try { _rate = AudioSettings.outputSampleRate; } catch { } }
        internal void Configure()
        {
            _f.Enabled = true;
            _f.KeepVoice = true;
            _f.Strength = VoiceSuppress.Strength != null ? VoiceSuppress.Strength.Value : 85;
        }
        // fresh filter state every time the component is switched on
        void OnEnable() { try { _f.Reset(); } catch { } }
        // runs on the audio thread
        void OnAudioFilterRead(float[] data, int channels)
        {
            // Processes the buffer in place; an exception here is swallowed and that block passes
            // unchanged.
            try { _f.Process(data, data.Length, _rate, channels); } catch { }
        }
    }

    internal class VoiceModRunner : MonoBehaviour
    {
        /// <summary>
        /// Called every frame; Tick throttles its own work.
        /// </summary>
        void Update() { VoiceMod.Tick(); }
    }
}
