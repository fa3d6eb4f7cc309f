/*
 * Runs a noise filter over the local player's outgoing microphone, and over the microphone test in
 * the game's settings. Bind reads the settings, and every change goes through Sync, which pushes
 * them to two VoiceFilter instances and the MicLoop preview. Apply patches PlayerVoiceChat and
 * MenuSliderMicrophone. Voice creation and a half-second scan in Update both call Attach, which
 * puts a ShortStep or FloatStep into Photon's processor list; that step filters each frame in
 * place through the shared _voice filter. Reset, removal or destruction of the voice calls Detach,
 * and WebRtc turns WebRTC noise suppression off while this filter works, restoring it otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    // Lets your microphone hear less of the room: keyboard clicks, mouse buttons, fans.
    // Only YOUR outgoing sound; what others say to you is untouched.
    internal static class VoiceSuppress
    {
        /// <summary>
        /// Null until Bind runs; Active checks On for null, so code that runs before Bind stays
        /// off.
        /// </summary>
        internal static ConfigEntry<bool> On, KeepVoice, Preview;
        internal static ConfigEntry<int> Strength;

        /// <summary>
        /// Two filters keep separate state for the in-game voice and the settings test; Meter
        /// chooses which one to read.
        /// </summary>
        static VoiceFilter _voice, _menu;
        static MicLoop _ring;

        /// <summary>
        /// _ready is set once both filters and the loop exist; _failed makes Ready give up for good
        /// after one exception, instead of retrying every frame.
        /// </summary>
        static bool _ready, _failed;
        /// <summary>
        /// _pvc, _lv and _proc describe the current attachment and are cleared together in Detach.
        /// </summary>
        static PlayerVoiceChat _pvc;
        static LocalVoice _lv;
        static IDisposable _proc;

        /// <summary>
        /// _rtc is the DSP whose own NoiseSuppression value was saved in _rtcNs; _rtcSaved says
        /// that saved value is valid.
        /// </summary>
        static WebRtcAudioDsp _rtc;
        static bool _rtcNs, _rtcSaved;

        /// <summary>
        /// Unscaled time of the next scan in Update.
        /// </summary>
        static float _scanAt;
        static AudioSource _src;
        static AudioClip _srcClip;
        static int _srcRate = 48000;
        static GameObject _host;

        /// <summary>
        /// Grows when a read needs more room and is never shrunk.
        /// </summary>
        static float[] _menuBuf = new float[4096];
        static float _menuAt;
        static AudioClip _menuClip;
        static int _menuPos;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("VoiceSuppression", "Enabled", true,
                "Noise suppression on your own microphone (keyboard, clicks, fans). Only your voice, in every lobby.");
            Strength = c.Bind("VoiceSuppression", "Strength", 85,
                new ConfigDescription("How strong: 0 = nothing taken out, 100 = as much as possible.",
                    new AcceptableValueRange<int>(0, 100)));
            KeepVoice = c.Bind("VoiceSuppression", "KeepVoiceNatural", true,
                "Whispers and word endings are never cut off (the voice stays open while you talk and lets go slowly).");
            Preview = c.Bind("VoiceSuppression", "MicTest", false,
                "Hear your own filtered microphone. Only for testing: switch it off again (echo).");
            // MicTest is forced off at every start, so the echo-prone preview never survives a
            // restart.
            if (Preview.Value) Preview.Value = false;   // please no echo on by default
            // Sync returns at once until Ready has built the filters, so these handlers are
            // harmless before that.
            On.SettingChanged += (_, __) => Sync();
            Strength.SettingChanged += (_, __) => Sync();
            KeepVoice.SettingChanged += (_, __) => Sync();
            Preview.SettingChanged += (_, __) => Sync();
        }

        internal static void Apply(Harmony h)
        {
            // Set up your voice / take it away again.
            Try(h, typeof(PlayerVoiceChat), "PhotonVoiceCreated", null, "CreatedPost");
            // The prefixes detach before the game resets or destroys the voice, and the postfix
            // detaches after removal. A second call finds nothing attached and only resets the
            // filter.
            Try(h, typeof(PlayerVoiceChat), "LocalVoiceReset", "GonePre", null);
            Try(h, typeof(PlayerVoiceChat), "PhotonVoiceRemoved", null, "GonePost");
            Try(h, typeof(PlayerVoiceChat), "OnDestroy", "GonePre", null);

            // The microphone in the settings themselves
            Try(h, typeof(MenuSliderMicrophone), "MicrophonePreviewRead", null, "MenuMicPost");
            Try(h, typeof(MenuSliderMicrophone), "MicrophonePreviewStop", null, "MenuMicStopPost");
        }

        /// <summary>
        /// A missing method only logs a warning, and exceptions are caught, so one failed patch
        /// does not stop the others.
        /// </summary>
        static void Try(Harmony h, Type t, string m, string pre, string post)
        {
            try
            {
                var target = AccessTools.Method(t, m);
                if (target == null) { Plugin.Log.LogWarning($"[VOICE] not found: {t.Name}.{m}"); return; }
                h.Patch(target,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(VoiceSuppress), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(VoiceSuppress), post));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[VOICE] patch {t.Name}.{m}: {e.Message}"); }
        }

        internal static bool OtherModLoaded
        {
            // When the plugin with this key is loaded, Active turns false and this filter stands
            // down; a failed lookup counts as not loaded.
            get { try { return Chainloader.PluginInfos.ContainsKey("someauthor.repo.noisesuppression"); } catch { return false; } }
        }

        static bool Active => On != null && On.Value && !OtherModLoaded;

        /// <summary>
        /// Builds the filters lazily on first use.
        /// </summary>
        static bool Ready()
        {
            if (_ready) return true;
            if (_failed) return false;
            // Sync is called only after _ready is true, because before that it would return
            // without doing anything.
            try { _voice = new VoiceFilter(); _menu = new VoiceFilter(); _ring = new MicLoop(); _ready = true; Sync();
                Plugin.Log.LogInfo("[VOICE] voice suppression ready (Lobby Warden filter, ~10 ms steps)" +
                    (OtherModLoaded ? " - another noise suppression mod is loaded too, so that one does the filtering" : ""));
                return true; }
            catch (Exception e) { _failed = true; Plugin.Log.LogWarning("[VOICE] noise filter: " + e.Message); return false; }
        }

        internal static void Sync()
        {
            if (!_ready) return;
            // Strength is clamped again, so a value edited outside the allowed range still stays
            // between 0 and 100.
            var on = Active; var s = Mathf.Clamp(Strength.Value, 0, 100);
            foreach (var f in new[] { _voice, _menu }) { f.Enabled = on; f.Strength = s; f.KeepVoice = KeepVoice.Value; }
            // The preview loop only runs when MicTest is on and the filter is active.
            _ring.IsEnabled = Preview.Value && on;
            WebRtc();
        }

        // Is this my own voice chat?
        static bool Mine(PlayerVoiceChat pvc)
        {
            if (pvc == null) return false;
            // The singleton instance is taken as the local one. Any other counts as local when its
            // PhotonView is mine, or in single player whenever it has a PhotonView.
            if (pvc == PlayerVoiceChat.instance) return true;
            var pv = Game.Get<PhotonView>(pvc, "photonView");
            return pv != null && (!SemiFunc.IsMultiplayer() || pv.IsMine);
        }

        static LocalVoice VoiceOf(PlayerVoiceChat pvc)
        {
            // Tries the recorder field first, then the component, then reads the recorder's voice
            // field.
            var rec = Game.Get<Recorder>(pvc, "recorder") ?? pvc.GetComponent<Recorder>();
            return rec == null ? null : Game.Get<LocalVoice>(rec, "voice");
        }

        // When your voice chat is actually created.
        internal static void CreatedPost(PlayerVoiceChat __instance, PhotonVoiceCreatedParams _params)
        {
            try
            {
                if (!Mine(__instance) || !Ready()) return;
                // Prefers the voice handed over in the creation parameters and falls back to the
                // recorder's.
                var v = _params?.Voice ?? VoiceOf(__instance);
                if (v != null) Attach(__instance, v);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[VOICE] voice created: {e.Message}"); }
        }

        internal static void GonePre(PlayerVoiceChat __instance) { Gone(__instance); }
        internal static void GonePost(PlayerVoiceChat __instance) { Gone(__instance); }

        static void Gone(PlayerVoiceChat pvc)
        {
            try
            {
                if (pvc == null || !_ready) return;
                // Chats of other players are ignored; only the attached chat or an own one
                // detaches.
                if (pvc != _pvc && !Mine(pvc)) return;
                Detach();
                // Clears the filter state, so the next voice does not start from the old one's
                // history.
                _voice.Reset();
            }
            catch { }
        }

        // ---- The microphone signal ----

        static void Attach(PlayerVoiceChat pvc, LocalVoice lv)
        {
            try
            {
                // A different LocalVoice drops the old step first. The same voice keeps it, and
                // First removes it when the new step is inserted.
                if (!ReferenceEquals(_lv, lv)) Detach();
                _voice.Reset();
                Sync();
                // Missing rate or channel info falls back to 48000 Hz mono.
                var rate = lv.Info.SamplingRate > 0 ? lv.Info.SamplingRate : 48000;
                var ch = lv.Info.Channels > 0 ? lv.Info.Channels : 1;
                // Photon's sample format decides which step type is built.
                if (lv is LocalVoiceAudioShort s)
                {
                    var st = new ShortStep(rate, ch);
                    First<short>(s, st);
                    _proc = st;
                }
                else if (lv is LocalVoiceAudioFloat f)
                {
                    var st = new FloatStep(rate, ch);
                    First<float>(f, st);
                    _proc = st;
                }
                else
                {
                    if (lv.GetType().Name.Contains("Dummy")) return;    // nobody in the room at all; nothing to filter
                    Plugin.Log.LogWarning($"[VOICE] unknown microphone type {lv.GetType().Name}, not filtered");
                    return;
                }
                // Only a successful insertion records the attachment and then applies the WebRTC
                // setting.
                _pvc = pvc; _lv = lv;
                WebRtc();
                Plugin.Log.LogInfo($"[VOICE] filter on your microphone ({rate} Hz, {ch} channel(s))" + (Active ? "" : " - switched off, the voice goes through as it is"));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[VOICE] attach: {e.Message}"); }
        }

        // Put the filter right after the pre-processors, ahead of the rest of the chain.
        static void First<T>(LocalVoiceFramed<T> v, IProcessor<T> step)
        {
            // Reads the private processor list and pre-processor count of Photon's framed voice by
            // reflection.
            var pf = AccessTools.Field(typeof(LocalVoiceFramed<T>), "processors");
            var cf = AccessTools.Field(typeof(LocalVoiceFramed<T>), "preProcessorsCnt");
            // Locks on the voice's dispose lock when it has one, or on the voice itself, so frame
            // processing does not see the list half changed.
            var lock_ = Game.Get<object>(v, "disposeLock") ?? v;
            if (pf != null && cf != null)
            {
                lock (lock_)
                {
                    var lst = pf.GetValue(v) as List<IProcessor<T>>;
                    if (lst != null)
                    {
                        var n = (int)cf.GetValue(v);
                        // Walks backwards and removes every earlier ShortStep or FloatStep, so
                        // only one filter step stays in the list. Each removal inside the
                        // pre-processor part lowers n, so the count still matches. Removed steps
                        // are disposed, except the new step itself.
                        for (var i = lst.Count - 1; i >= 0; i--)
                            if (lst[i] is ShortStep || lst[i] is FloatStep) { var o = lst[i]; lst.RemoveAt(i); if (i < n) n--; if (!ReferenceEquals(o, step)) ((IDisposable)o).Dispose(); }
                        // With list [A, B, C] and n = 1, the step goes to index 1, giving [A,
                        // step, B, C]. The count stays 1, so the step is the first step after the
                        // pre-processors. The index is clamped to the list bounds.
                        lst.Insert(Math.Max(0, Math.Min(n, lst.Count)), step);
                        cf.SetValue(v, n);
                        return;
                    }
                }
            }
            // When the private fields cannot be reached, the step is appended as a post-processor
            // instead.
            v.AddPostProcessor(step);   // the order could not be changed: add it at the end instead
        }

        static bool Registered()
        {
            try
            {
                // An unreadable list or an error counts as registered, so Update does not attach
                // again every half second.
                var lst = Game.Get<IList>(_lv, "processors");
                if (lst == null) return true;
                foreach (var o in lst) if (ReferenceEquals(o, _proc)) return true;
                return false;
            }
            catch { return true; }
        }

        static void Detach()
        {
            if (_lv != null && _proc != null)
                try
                {
                    // Removal uses the same lock as First.
                    lock (Game.Get<object>(_lv, "disposeLock") ?? _lv)
                    {
                        var lst = Game.Get<IList>(_lv, "processors");
                        if (lst != null) lst.Remove(_proc);
                    }
                }
                catch { }
            // Disposing sets _gone, so a step still held by a running frame just passes the buffer
            // through.
            try { _proc?.Dispose(); } catch { }
            _proc = null; _lv = null; _pvc = null;
        }

        // ---- WebRTC's own noise suppression: off, so as not to filter twice ----

        static void WebRtc()
        {
            try
            {
                var pvc = _pvc ?? PlayerVoiceChat.instance;
                if (pvc == null || !Mine(pvc)) return;
                var dsp = Game.Get<WebRtcAudioDsp>(pvc, "webRtcAudioDsp") ?? pvc.GetComponent<WebRtcAudioDsp>();
                if (dsp == null) return;
                // The DSP's own value is saved once for each DSP, so it can be restored later.
                if (!ReferenceEquals(dsp, _rtc) || !_rtcSaved) { _rtc = dsp; _rtcNs = dsp.NoiseSuppression; _rtcSaved = true; }

                // Turned off only while a step is attached and strength is above 0. Otherwise the
                // saved value is put back, if it differs.
                if (Active && Strength.Value > 0 && _voice != null && _proc != null) { if (dsp.NoiseSuppression) dsp.NoiseSuppression = false; }
                else if (dsp.NoiseSuppression != _rtcNs) dsp.NoiseSuppression = _rtcNs;
            }
            catch { }
        }

        // ---- Microphone check in the settings ----

        // Only while the game is not in a room: then the settings run their own level meter on
        // the actual microphone MicrophoneStartPreview already opened.
        internal static void MenuMicPost(MenuSliderMicrophone __instance)
        {
            try
            {
                // Works only outside a room, when no PlayerVoiceChat instance exists.
                if (__instance == null || PlayerVoiceChat.instance != null || !Ready()) return;
                var clip = Game.Get<AudioClip>(__instance, "microphoneClip");
                var dev = Game.Get<string>(__instance, "currentDeviceName");
                if (clip == null || string.IsNullOrEmpty(dev) || !Microphone.IsRecording(dev)) return;

                _menuAt = Time.unscaledTime;
                var total = clip.samples;
                var ch = Math.Max(1, clip.channels);
                var rate = Math.Max(8000, clip.frequency);
                var pos = Microphone.GetPosition(dev);
                if (pos < 0 || total <= 0) return;
                // On a new clip it only records the position and resets the filter; reading starts
                // with the next call.
                if (!ReferenceEquals(_menuClip, clip)) { _menuClip = clip; _menuPos = pos; _menu.Reset(); return; }
                // The position wraps: with 48000 samples, an old position of 47000 and a new one
                // of 1000, n = -46000 + 48000 = 2000.
                var n = pos - _menuPos; if (n < 0) n += total;
                if (n <= 0 || n > total) return;
                var need = n * ch;
                // A need of 6000 values makes a buffer of 12000; the minimum size is 4096.
                if (_menuBuf.Length < need) _menuBuf = new float[Math.Max(need * 2, 4096)];
                if (!clip.GetData(_menuBuf, _menuPos)) return;
                _menuPos = pos;

                // Filters the new samples in place, then feeds them to the preview loop.
                _menu.Process(_menuBuf, need, rate, ch);
                if (_ring.IsEnabled) _ring.Write(_menuBuf, need, ch, rate);
                if (_menu.Enabled)
                {
                    var gain = Game.Get<float>(__instance, "micGain", 10f);
                    // Replaces the game's level meter with the filtered output RMS times micGain
                    // (10 if it cannot be read), clamped to 0–1.
                    Game.Set(__instance, "micLevel", Mathf.Clamp01(_menu.Read().OutputRms * gain));
                }
            }
            catch { }
        }

        /// <summary>
        /// Clearing the clip makes the next read start fresh, and State and Meter stop reporting
        /// the menu test.
        /// </summary>
        internal static void MenuMicStopPost() { _menuClip = null; _menuPos = 0; }

        // Every frame: the mic test playback, and twice a second a look whether your voice is still filtered.
        internal static void Update()
        {
            try
            {
                // PreviewTick runs every frame; the attachment check runs at most twice a second.
                if (On == null || !Ready()) return;
                PreviewTick();
                if (Time.unscaledTime < _scanAt) return;
                _scanAt = Time.unscaledTime + 0.5f;
                var pvc = PlayerVoiceChat.instance;
                if (pvc == null)
                {
                    // Leaving the room removes the step.
                    if (_lv != null || _pvc != null) Detach();
                    return;
                }
                if (!Mine(pvc)) return;
                var lv = VoiceOf(pvc);
                if (lv == null) return;
                // While still attached, only the WebRTC setting is checked again. A new voice, or
                // a step that is gone from the list, leads to a fresh Attach.
                if (pvc == _pvc && ReferenceEquals(_lv, lv) && _proc != null && Registered()) WebRtc();
                else Attach(pvc, lv);
            }
            catch { }
        }

        // ---- your own filtered microphone ----

        static void PreviewTick()
        {
            // With the preview off, playback stops and is muted.
            if (!_ring.IsEnabled) { if (_src != null && _src.isPlaying) { _src.Stop(); _src.volume = 0f; } return; }
            var rate = _ring.Rate > 0 ? _ring.Rate : 48000; // the sound comes in at the microphone's own pace
            if (_src == null)
            {
                // The host object survives scene loads, so the preview keeps playing between
                // scenes.
                if (_host == null) { _host = new GameObject("LobbyWarden_MicTest"); UnityEngine.Object.DontDestroyOnLoad(_host); }
                _src = _host.AddComponent<AudioSource>();
                _src.playOnAwake = false; _src.loop = true; _src.spatialBlend = 0f;   // flat: not from a direction
                _src.bypassEffects = true; _src.bypassListenerEffects = true; _src.bypassReverbZones = true; _src.priority = 0;
            }
            // The clip is rebuilt whenever the microphone's rate changes.
            if (_srcClip == null || _srcRate != rate)
            {
                if (_src.isPlaying) _src.Stop();
                if (_srcClip != null) UnityEngine.Object.Destroy(_srcClip);
                _srcRate = rate;
                // A streaming mono clip one second long; its callback reads from the preview loop.
                _srcClip = AudioClip.Create("LobbyWarden_MicTest", rate, 1, rate, true, d => _ring.Read(d)); // pulls every time the sound device needs more
                _src.clip = _srcClip;
            }
            _src.volume = 0.85f;
            if (!_src.isPlaying) _src.Play();
        }

        // For the module screen: what is going on.
        internal static string State()
        {
            // Checks run in order, so another loaded mod or a failed start is reported before the
            // On setting.
            if (OtherModLoaded) return "Another noise suppression mod is loaded too: that mod filters your voice now. Take it out of the profile to use this one.";
            if (_failed) return "The noise filter could not start (see the log, [VOICE]).";
            if (!On.Value) return "Off: your voice goes out as it is.";
            if (_proc != null) return "Filtering your microphone now.";
            if (_menuClip != null && Time.unscaledTime - _menuAt < 0.5f) return "Filtering the microphone test in the game's settings.";
            return "On: starts as soon as your microphone is used in a lobby.";
        }

        internal static bool Meter(out float inRms, out float outRms, out float speech, out float cutDb)
        {
            inRms = outRms = speech = cutDb = 0f;
            if (!_ready) return false;
            // Reads the voice filter while attached, the menu filter if the menu test ran within
            // the last half second, and the voice filter otherwise.
            var f = _proc != null ? _voice : (_menuClip != null && Time.unscaledTime - _menuAt < 0.5f ? _menu : _voice);
            var r = f.Read(); inRms = r.InputRms; outRms = r.OutputRms; speech = r.Speech; cutDb = r.CutDb;
            // Returns true only once the chosen filter has processed frames.
            return r.Frames > 0;
        }

        // ---- Photon microphone pipeline ----

        sealed class ShortStep : IProcessor<short>, IDisposable
        {
            /// <summary>
            /// Filters in place and returns the same array. An error is logged once, and after it
            /// the frame goes out unfiltered.
            /// </summary>
            readonly int _rate, _ch; bool _gone, _err;
            public ShortStep(int rate, int ch) { _rate = rate > 0 ? rate : 48000; _ch = ch > 0 ? ch : 1; }
            public short[] Process(short[] buf)
            {
                if (_gone || buf == null || buf.Length == 0) return buf;
                // The short overloads take no count; the whole buffer is used.
                try { VoiceSuppress._voice.Process(buf, _rate, _ch); if (VoiceSuppress._ring.IsEnabled) VoiceSuppress._ring.Write(buf, _ch, _rate); }
                catch (Exception e) { if (!_err) { _err = true; Plugin.Log.LogWarning($"[VOICE] filter error, voice goes through unfiltered: {e.Message}"); } }
                return buf;
            }
            public void Dispose() { _gone = true; }
        }

        sealed class FloatStep : IProcessor<float>, IDisposable
        {
            readonly int _rate, _ch; bool _gone, _err;
            public FloatStep(int rate, int ch) { _rate = rate > 0 ? rate : 48000; _ch = ch > 0 ? ch : 1; }
            public float[] Process(float[] buf)
            {
                if (_gone || buf == null || buf.Length == 0) return buf;
                // Same as ShortStep for float samples, with the buffer length passed on
                // explicitly.
                try { VoiceSuppress._voice.Process(buf, buf.Length, _rate, _ch); if (VoiceSuppress._ring.IsEnabled) VoiceSuppress._ring.Write(buf, buf.Length, _ch, _rate); }
                catch (Exception e) { if (!_err) { _err = true; Plugin.Log.LogWarning($"[VOICE] filter error, voice goes through unfiltered: {e.Message}"); } }
                return buf;
            }
            public void Dispose() { _gone = true; }
        }
    }

    // A MonoBehaviour that scans every now and then and plays your microphone signal back.
    internal class VoiceRunner : MonoBehaviour
    {
        /// <summary>
        /// Hands every frame to VoiceSuppress.Update, which drives the preview and the half-second
        /// scan.
        /// </summary>
        void Update() { VoiceSuppress.Update(); }
    }
}
