/*
 * Measures frame rate and the time spent inside instrumented code, and writes summaries to the
 * plugin log. Callers bracket work with Begin and then either End, which feeds the per-frame and
 * per-window totals, or Sec, which feeds one of thirteen named section totals. Frame must be
 * called once per frame with that frame's delta time. About once per second it turns the totals
 * into the public Fps and millisecond fields. Summary then logs a 30-second in-level report, and
 * Windows logs a report 20 seconds after each Note. Frames over 200 ms are logged separately by
 * Hitch, which is throttled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Perf
    {
        /// <summary>
        /// Refreshed only when Frame closes a window of about one second. LwMs is the average
        /// instrumented time per frame, and LwWorstMs is the largest instrumented time seen in a
        /// single frame of that window.
        /// </summary>
        internal static float Fps, AvgMs, WorstMs, LwMs, LwWorstMs;
        private static float _acc, _worst, _lwWorst;
        private static int _n;
        /// <summary>
        /// Raw Stopwatch ticks: _lwAcc covers the whole window, and _lwFrame covers only the
        /// current frame until Frame reads it and clears it.
        /// </summary>
        private static long _lwAcc, _lwFrame;
        /// <summary>
        /// Hitch stops logging after 40 lines, and nothing shown resets this count.
        /// </summary>
        private static int _hitchLines;
        /// <summary>
        /// A labelled event from Note, plus the per-second samples gathered after it until it is 20
        /// s old. Min starts at 9999 so the first sample always replaces it.
        /// </summary>
        private class Mark
        {
            public string Text;
            public float At, Fps0, Sum, Worst, Min = 9999f, Lw;
            public int Count;
        }
        private static readonly List<Mark> _marks = new List<Mark>();
        /// <summary>
        /// Starts far in the past so the 3-second throttle in Hitch cannot block the first hitch.
        /// </summary>
        private static float _lastHitch = -99f;
        /// <summary>
        /// Converts ticks to ms; with a 10,000,000 Hz Stopwatch, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double TickToMs = 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Indices into _sec and SecName, so they must stay within 0..12 to match both arrays.
        /// </summary>
        internal const int SGuiOverlay = 0, SGuiStatus = 1, SGuiCrushList = 2, SGuiCartHud = 3, SGuiWindows = 4,
            SRulesFrame = 5, SRulesFast = 6, SRulesSecond = 7, SRulesSlow = 8, SFeatFrame = 9, SFeatFifth = 10,
            SMenuUpdate = 11, SCartPhysics = 12;
        private static readonly string[] SecName =
        {
            "on-screen FPS overlay", "server status box", "crush list", "cart line on screen", "menu windows",
            "rules (every frame)", "rules (4x per second)", "rules (every second)", "rules (every 5 s)",
            "features (every frame)", "features (5x per second)", "menu update", "cart / ride (physics step)"
        };
        /// <summary>
        /// Section tick totals since the last reset. _secFrames counts the frames over the same
        /// span, so their ratio gives ms per frame.
        /// </summary>
        private static readonly long[] _sec = new long[13];
        private static int _secFrames;
        private static float _sumFps, _sumLw;
        private static float _minFps = 9999f, _peakWorst;
        private static int _secs;

        internal static long Begin() { return Stopwatch.GetTimestamp(); }
        internal static void Sec(int i, long start) { _sec[i] += Stopwatch.GetTimestamp() - start; }
        /// <summary>
        /// Sorts section indices by descending ticks and names up to three of them. It stops at the
        /// first one below 0.01 ms per frame, since every later one is smaller. Example: 600,000
        /// ticks over 300 frames at 0.0001 ms per tick gives 0.20 ms.
        /// </summary>
        private static string TopSections()
        {
            if (_secFrames <= 0) return "";
            List<int> order = new List<int>();
            for (int i = 0; i < _sec.Length; i++) order.Add(i);
            order.Sort((a, b) => _sec[b].CompareTo(_sec[a]));
            List<string> parts = new List<string>();
            for (int k = 0; k < 3 && k < order.Count; k++)
            {
                double ms = _sec[order[k]] * TickToMs / _secFrames;
                if (ms < 0.01) break;
                parts.Add(SecName[order[k]] + " " + ms.ToString("0.00") + " ms");
            }
            return parts.Count == 0 ? "" : " Biggest parts: " + string.Join(", ", parts.ToArray()) + ".";
        }

        /// <summary>
        /// Adds the elapsed ticks to both the window total and the current frame's total.
        /// </summary>
        internal static void End(long start)
        {
            long d = Stopwatch.GetTimestamp() - start;
            _lwAcc += d;
            _lwFrame += d;
        }

        internal static void Note(string what)
        {
            try
            {
                // Fps0 stores the rate just before the event, so Windows can compare against it
                // later.
                _marks.Add(new Mark { Text = what, At = Time.unscaledTime, Fps0 = Fps });
                // Keeps at most eight marks and drops the oldest.
                if (_marks.Count > 8) _marks.RemoveAt(0);
            }
            catch { }
        }

        /// <summary>
        /// dt is in seconds. The hitch check runs on every frame, while the rest waits until the
        /// window sums to 1 s. Example: 60 frames of 0.0167 s sum to 1.002, which gives Fps 60 and
        /// AvgMs 16.7.
        /// </summary>
        internal static void Frame(float dt)
        {
            float lw = (float)(_lwFrame * TickToMs);
            _lwFrame = 0;
            if (lw > _lwWorst) _lwWorst = lw;
            _acc += dt; _n++; _secFrames++;
            if (dt > _worst) _worst = dt;
            if (dt > 0.2f) Hitch(dt, lw);
            if (_acc < 1f) return;
            float avg = _acc / _n;
            Fps = 1f / Mathf.Max(0.0001f, avg);
            AvgMs = avg * 1000f;
            WorstMs = _worst * 1000f;
            LwMs = (float)(_lwAcc * TickToMs) / Mathf.Max(1, _n);
            LwWorstMs = _lwWorst;
            _acc = 0f; _n = 0; _worst = 0f; _lwAcc = 0; _lwWorst = 0f;
            Summary();
            Windows();
        }

        private static void Summary()
        {
            try
            {
                // Outside a level every 30-second and section total is cleared, so reports cover
                // only in-level time.
                if (!Game.InLevel()) { _secs = 0; _sumFps = 0; _sumLw = 0; _minFps = 9999f; _peakWorst = 0; for (int i0 = 0; i0 < _sec.Length; i0++) _sec[i0] = 0; _secFrames = 0; return; }
                _sumFps += Fps; _sumLw += LwMs;
                if (Fps < _minFps) _minFps = Fps;
                // _peakWorst holds the highest worst-frame value.
                if (WorstMs > _peakWorst) _peakWorst = WorstMs;
                _secs++;
                // Each call represents one window, so 30 calls make roughly 30 seconds.
                if (_secs < 30) return;
                float f = _sumFps / _secs, l = _sumLw / _secs;
                // Example: 50 fps gives a 20 ms frame, and 0.5 ms of own work is then 2.5%.
                float frameMs = f > 0.1f ? 1000f / f : 0f;
                Plugin.Log.LogInfo("[PERF] last 30 s: " + f.ToString("0") + " fps on average (lowest second "
                    + _minFps.ToString("0") + ", worst frame " + _peakWorst.ToString("0")
                    + " ms). Lobby Warden's own work: " + l.ToString("0.00") + " ms per frame ("
                    + (frameMs > 0 ? (l / frameMs * 100f).ToString("0") : "0") + "% of a frame)." + TopSections()
                    );
                for (int i1 = 0; i1 < _sec.Length; i1++) _sec[i1] = 0;
                _secFrames = 0;
                _secs = 0; _sumFps = 0; _sumLw = 0; _minFps = 9999f; _peakWorst = 0;
            }
            catch { }
        }

        private static void Hitch(float dt, float lwMs)
        {
            try
            {
                if (_hitchLines >= 40 || Time.unscaledTime - _lastHitch < 3f) return;
                if (GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Menu) return;
                _lastHitch = Time.unscaledTime; _hitchLines++;
                string marks = "";
                // Each match overwrites marks, so only the newest mark under 20 s old is printed.
                foreach (Mark m in _marks)
                    if (Time.unscaledTime - m.At < 20f) marks = ", " + (Time.unscaledTime - m.At).ToString("0") + " s after " + m.Text;
                Plugin.Log.LogInfo("[PERF] one frame took " + (dt * 1000f).ToString("0") + " ms (Lobby Warden's own part of it: "
                    + lwMs.ToString("0.0") + " ms)" + marks);
            }
            catch { }
        }

        private static void Windows()
        {
            try
            {
                // Walks backwards so that RemoveAt does not skip the next entry.
                for (int i = _marks.Count - 1; i >= 0; i--)
                {
                    Mark m = _marks[i];
                    m.Sum += Fps; m.Count++; m.Lw += LwMs;
                    if (Fps < m.Min) m.Min = Fps;
                    if (WorstMs > m.Worst) m.Worst = WorstMs;
                    // Marks keep collecting samples until they are 20 s old, then log once and are
                    // removed.
                    if (Time.unscaledTime - m.At < 20f) continue;
                    float f = m.Sum / Mathf.Max(1, m.Count), l = m.Lw / Mathf.Max(1, m.Count), frameMs = f > 0.1f ? 1000f / f : 0f;
                    Plugin.Log.LogInfo("[PERF] 20 s after " + m.Text + ": " + f.ToString("0") + " fps on average (lowest second "
                        + m.Min.ToString("0") + ", worst frame " + m.Worst.ToString("0") + " ms), it was "
                        + m.Fps0.ToString("0") + " fps before. Lobby Warden's own work: " + l.ToString("0.00") + " ms per frame ("
                        + (frameMs > 0 ? (l / frameMs * 100f).ToString("0") : "0") + "% of a frame)");
                    _marks.RemoveAt(i);
                }
            }
            catch { }
        }
    }
}
