/*
 * Finds what lies inside the active extraction point's hurt boxes and draws it as a small
 * on-screen list. Tick limits Scan to four runs a second. Scan reads the point's box-backed
 * HurtColliders once per point (BuildZones), measures them again as world boxes on each run
 * (LiveZones), overlaps them with physics, turns each collider into a prefixed name, and rebuilds
 * the display lines only when the set of names changes. A Harmony postfix on EnergyUI.Update
 * stores the energy text's screen position as an anchor. Draw, called from an IMGUI pass, places
 * the list under that anchor or at a position dragged and saved in config. Tick and Draw do
 * nothing while On is unset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace LobbyWarden
{
    /// <summary>
    /// Shows what the active extraction point will crush.
    ///
    /// While an extraction point is active, it draws a small list of what is standing inside its live
    /// destroy zones: players, monsters, carts and items.
    ///
    /// The crush zones are the HurtColliders of the point (plus the lowered side zone, while the
    /// tube is extended).
    /// Display only: nothing in the game is changed, so it is invisible to vanilla clients.
    /// </summary>
    internal static class DestroyList
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<bool> ShowPlayers;
        internal static ConfigEntry<bool> ShowEnemies;
        internal static ConfigEntry<int> Distance;
        internal static ConfigEntry<int> Offset;
        /// <summary>
        /// Dragged top-left corner of the list in GUI pixels; a negative value in either entry
        /// makes Draw use the automatic position.
        /// </summary>
        internal static ConfigEntry<float> PosX, PosY;
        internal static ConfigEntry<float> TextSize;
        internal static ConfigEntry<string> FontName;

        /// <summary>
        /// Seconds between scans, so the physics overlap runs about four times a second, not every
        /// frame.
        /// </summary>
        private const float ScanEvery = 0.25f;
        /// <summary>
        /// Longest list of names; Build folds any extra names into a single "+N more" line.
        /// </summary>
        private const int MaxLines = 14;

        /// <summary>
        /// Creates every config entry, so it must run before the entries are read; it also applies
        /// the one-time distance reset and a font check.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Extraction", "DestroyList", true,
                "Show a list on your screen of everything that the active extraction point will crush (loot, items, carts, monsters, players) while you are near it. Only a display: it changes nothing in the game.");
            ShowPlayers = c.Bind("Extraction", "DestroyListPlayers", true, "Include players in the crush list.");
            ShowEnemies = c.Bind("Extraction", "DestroyListMonsters", true, "Include monsters in the crush list.");
            Distance = c.Bind("Extraction", "DestroyListDistance", 0,
                new ConfigDescription("The list shows when you are this close to the active extraction point, in metres (0 = always while an extraction is active, also from far away).",
                    new AcceptableValueRange<int>(0, 100)));
            // One-time reset: the distance is set to 0 (whenever active) once, then left alone.
            var past = c.Bind("Extraction", "DestroyListAlwaysV1", false,
                "Internal: the crush list was set to 'visible from any distance' once.");
            if (!past.Value)
            {
                Distance.Value = 0;
                past.Value = true;
            }
            PosX = c.Bind("Extraction", "DestroyListX", -1f, "Where you dragged the crush list (pixels from the left). -1 = automatic.");
            PosY = c.Bind("Extraction", "DestroyListY", -1f, "Where you dragged the crush list (pixels from the top). -1 = automatic.");
            TextSize = c.Bind("Extraction", "DestroyListTextSize", 1.2f,
                new ConfigDescription("Text size of the crush list.", new AcceptableValueRange<float>(0.7f, 2.5f)));
            FontName = c.Bind("Extraction", "DestroyListFont", "Default",
                "The font of the crush list (a font that is installed on your PC, or Default).");
            // Reset anything the font list does not hold, so the config never points at an unlisted font.
            if (FontName != null && Array.IndexOf(Fonts, FontName.Value) < 0) FontName.Value = "Default";
            // The default of 75 is the neutral value: Draw shifts the automatic position by
            // (Offset - 75) * 0.6 pixels.
            Offset = c.Bind("Extraction", "DestroyListPosition", 75,
                new ConfigDescription("Where the list sits under your energy number on the screen: low = close to it, high = further down.",
                    new AcceptableValueRange<int>(50, 300)));
        }

        /// <summary>Hooks the energy HUD so the list can be placed under the energy number.</summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                // The postfix runs after each EnergyUI.Update, so the anchor follows the energy
                // number whenever the HUD moves or the resolution changes.
                var m = AccessTools.Method(typeof(EnergyUI), "Update");
                if (m == null) { Plugin.Log.LogWarning("[DESTROY] the energy HUD was not found: no crush list"); return; }
                h.Patch(m, postfix: new HarmonyMethod(typeof(DestroyList), nameof(HudPost)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[DESTROY] could not hook the HUD: " + e.Message); }
        }

        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused on each HUD update to avoid allocations.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// Last screen position found for the energy text, in screen space (origin at bottom-left);
        /// it is only meaningful once _anchorGood is true.
        /// </summary>
        private static Vector2 _anchor = new Vector2(-1f, -1f);
        private static bool _anchorGood;
        private static float _hudLogAt = -99f;

        /// <summary>
        /// Converts a world point to screen pixels for the given camera, or for an overlay canvas
        /// when the camera is null.
        /// </summary>
        private static Vector2 ToScreen(Camera cam, Vector3 world)
        {
            Vector2 p;
            // cam == null means an overlay canvas
            p = RectTransformUtility.WorldToScreenPoint(cam, world);
            // A camera that draws into a render texture is scaled up to the screen.
            if (cam != null && cam.targetTexture != null && cam.targetTexture.width > 0 && cam.targetTexture.height > 0)
            {
                // Example: a 960x540 render texture on a 1920x1080 screen doubles both
                // coordinates.
                p.x *= (float)Screen.width / cam.targetTexture.width;
                p.y *= (float)Screen.height / cam.targetTexture.height;
            }
            return p;
        }
        private static bool OnScreen(Vector2 p)
        {
            // A point only counts if it is a number, lies inside the screen, and sits in the left
            // 85% of the width.
            return !float.IsNaN(p.x) && !float.IsNaN(p.y)
                && p.x >= 0f && p.x <= Screen.width * 0.85f && p.y >= 0f && p.y <= Screen.height;
        }

        private static bool _hudLogged;
        private static int _hudLogs;

        /// <summary>
        /// Tries up to two world points (text bounds, then rect corner), each through up to three
        /// cameras, and keeps the first result that OnScreen accepts as the new anchor.
        /// </summary>
        private static void HudPost(EnergyUI __instance)
        {
            try
            {
                if (__instance == null) return;
                var t = __instance.GetComponent<TextMeshProUGUI>();
                if (t == null) return;
                var canvas = t.canvas;
                var root = canvas != null ? canvas.rootCanvas : null;
                Camera cam = null;
                // The place is tested through the canvas camera, no camera and Camera.main;
                // the first one that is actually on the screen wins.
                if (root != null && root.renderMode != RenderMode.ScreenSpaceOverlay)
                    cam = root.worldCamera != null ? root.worldCamera : Camera.main;

                var b = t.textBounds;
                // Empty or unmeasured text has near-zero bounds, so the text pass is skipped and
                // only the rect corner is tried.
                bool usedText = b.size.x > 0.01f && b.size.y > 0.01f;
                // b.min is in the text's local space; transforming it gives the world position of
                // the bottom-left of the visible text.
                Vector3 textWorld = usedText ? t.transform.TransformPoint(b.min) : Vector3.zero;
                t.rectTransform.GetWorldCorners(_corners);
                // GetWorldCorners writes bottom-left first, so this is the rect's bottom-left
                // corner.
                Vector3 rectWorld = _corners[0];

                Vector2 pos = default(Vector2);
                bool good = false;
                string how = "";
                // Whatever is on the screen wins: the text bounds first, then the rect corner.
                for (int pass = 0; pass < 2 && !good; pass++)
                {
                    if (pass == 0 && !usedText) continue;
                    Vector3 w = pass == 0 ? textWorld : rectWorld;
                    for (int c = 0; c < 3 && !good; c++)
                    {
                        // The camera order is the canvas camera (or null for overlay), then no
                        // camera, then Camera.main.
                        Camera use = c == 0 ? cam : c == 1 ? null : Camera.main;
                        if (c == 2 && (use == null || use == cam)) continue; // skip the duplicate
                        // With cam null, the first try already used no camera, so the second try
                        // would repeat it.
                        if (c == 1 && cam == null) continue;                // same thing twice
                        var p = ToScreen(use, w);
                        if (!OnScreen(p)) continue;
                        pos = p; good = true;
                        how = (pass == 0 ? "text" : "rect") + "/"
                            + (c == 0 ? (cam == null ? "overlay" : "canvas camera") : c == 1 ? "no camera" : "main camera");
                    }
                }

                // If nothing lands on screen, the previous anchor is kept rather than cleared.
                if (good) { _anchor = pos; _anchorGood = true; }

                // The first few readings, then one a minute, go in the log.
                float now = Time.unscaledTime;
                // The first four calls are logged, then at most one a minute, since this runs
                // every frame.
                if (_hudLogs < 4 || now - _hudLogAt > 60f)
                {
                    _hudLogs++;
                    _hudLogAt = now;
                    Plugin.Log.LogInfo("[DESTROY] energy number: "
                        + (good ? "list anchored at " + _anchor + " via " + how
                                : "no on-screen place found, keeping " + (_anchorGood ? _anchor.ToString() : "the top-left corner"))
                        + " | canvas " + (root == null ? "?" : root.renderMode.ToString())
                        + ", camera " + (cam == null ? "none" : cam.name)
                        + ", text " + (usedText ? ToScreen(cam, textWorld).ToString() : "empty")
                        + ", rect " + ToScreen(cam, rectWorld)
                        + ", screen " + Screen.width + "x" + Screen.height);
                }
            }
            catch (Exception e)
            {
                // Only the first exception is logged, to keep a per-frame failure from flooding
                // the log.
                if (!_hudLogged) { _hudLogged = true; Plugin.Log.LogWarning("[DESTROY] HUD: " + e.Message); }
            }
        }

        /// <summary>
        /// An oriented world-space box in the shape Physics.OverlapBox takes: centre, half extents
        /// and rotation.
        /// </summary>
        private sealed class Zone
        {
            internal Vector3 Center;
            internal Vector3 Half;
            internal Quaternion Rot;
        }

        private static readonly List<Zone> _zones = new List<Zone>();
        /// <summary>
        /// Shared hit buffer: each zone reports at most 160 colliders, and any beyond that are not
        /// seen.
        /// </summary>
        private static readonly Collider[] _hits = new Collider[160];
        /// <summary>
        /// Resolved names cached by collider instance id; an empty string marks a collider that
        /// resolved to nothing.
        /// </summary>
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private static readonly List<string> _found = new List<string>();
        private static readonly HashSet<string> _seen = new HashSet<string>();
        private static readonly StringBuilder _sb = new StringBuilder(256);
        /// <summary>
        /// The names found by the previous scan joined with '|'; Scan compares against it to skip
        /// rebuilding unchanged lines.
        /// </summary>
        private static string _key = "";

        /// <summary>
        /// One display row: a white label, then a name drawn in its colour.
        /// </summary>
        private sealed class DLine
        {
            internal string Label;
            internal string Name;
            internal Color Col;
        }

        private static readonly List<DLine> _lines = new List<DLine>();
        private static ExtractionPoint _point;
        /// <summary>
        /// _next is the earliest time of the next scan; _clearNames is when the name cache is next
        /// emptied.
        /// </summary>
        private static float _next, _clearNames;
        /// <summary>
        /// Layer mask for the overlap, computed on first use; zero means it has not been built yet.
        /// </summary>
        private static int _mask;
        private static bool _logged;

        internal static void Tick()
        {
            // Turning the feature off drops any lines at once, so Draw has nothing to show.
            if (On == null || !On.Value) { if (_lines.Count > 0) Clear(); return; }
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + ScanEvery;
            try { Scan(now); }
            catch (Exception e)
            {
                // After an exception the list is emptied and scanning pauses for 3 seconds; only
                // the first error is logged.
                Clear(); _next = now + 3f;
                if (!_logged) { _logged = true; Plugin.Log.LogWarning("[DESTROY] " + e.Message); }
            }
        }

        /// <summary>
        /// Resetting _key as well means the next scan that finds anything always rebuilds the
        /// lines.
        /// </summary>
        private static void Clear() { _key = ""; _lines.Clear(); }

        private static void Scan(float now)
        {
            // _point is cleared so the next active point, even the same object, gets its zones
            // built again.
            if (!SemiFunc.RunIsLevel()) { _point = null; Clear(); return; }
            var point = Game.ActiveExtraction();
            if (point == null) { _point = null; Clear(); return; }
            var pc = PlayerController.instance;
            if (pc == null) { Clear(); return; }
            if (Distance.Value > 0)
            {
                float d = (pc.transform.position - point.transform.position).sqrMagnitude;
                // Squared distances are compared to avoid a square root; with Distance 10 the list
                // hides beyond 100 squared metres.
                if (d > (float)Distance.Value * Distance.Value) { Clear(); return; }
            }

            // The collider list is only rebuilt when the active point changes; the boxes are
            // measured every scan because the tube moves.
            if (point != _point) { _point = point; BuildZones(point); }
            LiveZones();
            if (_zones.Count == 0) { Clear(); return; }

            // Cached names are thrown away every 6 seconds so each collider is resolved again from
            // time to time.
            if (now > _clearNames) { _clearNames = now + 6f; _names.Clear(); }
            if (_mask == 0) _mask = SemiFunc.LayerMaskGetPhysGrabObject() | LayerMask.GetMask("Player", "Default", "Enemy");

            _found.Clear(); _seen.Clear();
            foreach (var z in _zones)
            {
                // Triggers are included, and each zone is queried on its own, so a collider in two
                // zones is deduplicated below by name.
                int n = Physics.OverlapBoxNonAlloc(z.Center, z.Half, _hits, z.Rot, _mask, QueryTriggerInteraction.Collide);
                for (int j = 0; j < n; j++)
                {
                    var col = _hits[j];
                    if (col == null) continue;
                    // Only grabbable objects and player colliders are considered; other tags are
                    // dropped before the costlier name lookup.
                    if (!col.CompareTag("Phys Grab Object") && !col.CompareTag("Player")) continue;
                    string nm = NameOf(col);
                    // Names are deduplicated, so two objects that resolve to the same name appear
                    // once, in order of first discovery.
                    if (nm == null || !_seen.Add(nm)) continue;
                    _found.Add(nm);
                }
                // Clears the used slots so the shared buffer keeps no references to colliders
                // between scans.
                for (int j = 0; j < n; j++) _hits[j] = null;
            }

            // The lines are only rebuilt when the set of found names changes.
            _sb.Length = 0;
            // The order of _found follows zone and hit order, so a reordering alone also counts as
            // a change.
            foreach (var s in _found) _sb.Append(s).Append('|');
            string key = _sb.ToString();
            if (key == _key) return;
            _key = key;
            Build();
        }

        // The hurt colliders are read off the ExtractionPoint hierarchy once per point; their
        // world boxes are measured again at every scan.
        private static readonly List<Part> _parts = new List<Part>();
        /// <summary>
        /// Both may be null when the point has no such children; LiveZones then uses the fallback
        /// side offset.
        /// </summary>
        private static Transform _tube, _sideRoot;

        /// <summary>
        /// Builds the Part list from every HurtCollider under the point, inactive ones included,
        /// and logs how many zones and side zones were found.
        /// </summary>
        private static void BuildZones(ExtractionPoint point)
        {
            _parts.Clear(); _zones.Clear();
            _tube = point.transform.Find("Scale/Extraction Tube");
            _sideRoot = _tube != null ? _tube.Find("Hurt Colliders Side") : null;
            int all = 0, sides = 0;
            var hcs = point.GetComponentsInChildren<HurtCollider>(true);
            for (int i = 0; i < hcs.Length; i++)
            {
                var hc = hcs[i];
                // Hurt colliders whose physics impact is None are skipped, and so are those with
                // no BoxCollider to measure.
                if (hc == null || hc.physImpact == HurtCollider.BreakImpact.None) continue;
                var box = hc.GetComponent<BoxCollider>();
                if (box == null) continue;
                var t = hc.transform;
                // Side zones are the ones under the side root, except those under 'Hurt Collider Enemies'.
                bool side;
                // With a side root, a side zone is a strict descendant of it with no "Hurt
                // Collider Enemies" ancestor below the root; without one, the parent name must
                // contain "Side" and the collider name must not contain "Enem".
                if (_sideRoot != null)
                {
                    side = t.IsChildOf(_sideRoot) && t != _sideRoot;
                    for (var p = t; side && p != null && p != _sideRoot; p = p.parent)
                        if (p.name == "Hurt Collider Enemies") side = false;
                }
                else side = t.parent != null && t.parent.name.IndexOf("Side", StringComparison.OrdinalIgnoreCase) >= 0
                    && hc.name.IndexOf("Enem", StringComparison.OrdinalIgnoreCase) < 0;
                _parts.Add(new Part { Hc = hc, Box = box, Side = side });
                all++; if (side) sides++;
            }
            Plugin.Log.LogInfo("[DESTROY] extraction '" + point.name + "': " + all + " hurt zone(s) + "
                + sides + " lowered side zone(s) (measured again at every scan)");
        }

        /// <summary>
        /// Turns a local BoxCollider into a world box: the centre goes through the full matrix, and
        /// the size is halved and scaled by the absolute lossy scale so mirrored axes still give
        /// positive extents.
        /// </summary>
        private static void AddZone(Matrix4x4 m, BoxCollider box)
        {
            Vector3 s = m.lossyScale;
            _zones.Add(new Zone
            {
                Center = m.MultiplyPoint3x4(box.center),
                Half = new Vector3(box.size.x * 0.5f * Mathf.Abs(s.x), box.size.y * 0.5f * Mathf.Abs(s.y), box.size.z * 0.5f * Mathf.Abs(s.z)),
                Rot = m.rotation,
            });
        }

        /// <summary>
        /// Rebuilds _zones from the current transforms: one box per part, plus a lowered and taller
        /// copy for each side part.
        /// </summary>
        private static void LiveZones()
        {
            _zones.Clear();
            Matrix4x4 sideM = Matrix4x4.identity;
            bool sidePart = _tube != null && _sideRoot != null;
            if (sidePart)
            {
                Vector3 lp = _sideRoot.localPosition;
                // The side root's frame placed under the tube, moved 3.2 units lower on y than its
                // own local position, keeping its local rotation and scale.
                sideM = _tube.localToWorldMatrix * Matrix4x4.TRS(new Vector3(0f, lp.y - 3.2f, 0f), _sideRoot.localRotation, _sideRoot.localScale);
            }
            // Fallback offset for the lowered copy: 3.2 units down along the tube's own axes, or
            // straight down in world space without a tube.
            Vector3 lower = _tube != null ? _tube.TransformVector(new Vector3(0f, -3.2f, 0f)) : new Vector3(0f, -3.2f, 0f);

            for (int i = 0; i < _parts.Count; i++)
            {
                var pt = _parts[i];
                if (pt.Hc == null || pt.Box == null) continue;
                Matrix4x4 m = pt.Hc.transform.localToWorldMatrix;
                AddZone(m, pt.Box);
                if (pt.Side)
                {
                    if (sidePart)
                    {
                        // The collider's pose relative to the side root, so it can be placed again
                        // under the lowered frame.
                        Matrix4x4 rel = _sideRoot.worldToLocalMatrix * m;
                        // The scale sits rightmost, so the box's local height is doubled before it
                        // is moved, which makes the copy twice as tall.
                        AddZone(sideM * rel * Matrix4x4.Scale(new Vector3(1f, 2f, 1f)), pt.Box);
                    }
                    else
                    {
                        // The last zone is the one added just above for this part; its copy is
                        // shifted by lower and doubled in height.
                        var last = _zones[_zones.Count - 1];
                        _zones.Add(new Zone
                        {
                            Center = last.Center + lower,
                            Half = new Vector3(last.Half.x, last.Half.y * 2f, last.Half.z),
                            Rot = last.Rot,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// A hurt collider with its box and whether it counts as a side zone.
        /// </summary>
        private sealed class Part
        {
            internal HurtCollider Hc;
            internal BoxCollider Box;
            internal bool Side;
        }

        /// <summary>
        /// Returns the filtered name for a collider, resolving it only on a cache miss; Filter runs
        /// on each call, so toggling the player or monster options takes effect at once.
        /// </summary>
        private static string NameOf(Collider col)
        {
            int id = col.GetInstanceID();
            string s;
            if (_names.TryGetValue(id, out s)) return Filter(s);
            s = Resolve(col);
            _names[id] = s ?? "";
            return Filter(s);
        }

        private static string Filter(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (s[0] == 'P') return ShowPlayers.Value ? s : null;
            if (s[0] == 'E') return ShowEnemies.Value ? s : null;
            return s;
        }

        /// <summary>
        /// Resolves a collider to a prefixed name, or null for things that are not players or
        /// grabbable objects.
        /// </summary>
        private static string Resolve(Collider col)
        {
            var av = col.GetComponentInParent<PlayerAvatar>();
            if (av == null)
            {
                var pc = col.GetComponentInParent<PlayerController>();
                if (pc != null) av = pc.playerAvatarScript;
            }
            var tm = col.GetComponentInParent<PlayerTumble>();
            // A tumble component's avatar overrides the one found before, so a tumbling player
            // still resolves to their own name.
            if (tm != null && tm.playerAvatar != null) av = tm.playerAvatar;
            if (av != null) return "P" + SemiFunc.PlayerGetName(av);

            // Anything that is not a grabbable object (floor, walls) is left out.
            if (col.GetComponentInParent<PhysGrabObject>() == null) return null;
            // Monsters are checked only after the grabbable test, so an enemy collider without a
            // PhysGrabObject parent gives null.
            var er = col.GetComponentInParent<EnemyRigidbody>();
            if (er != null)
            {
                var p = er.GetComponentInParent<EnemyParent>();
                if (p == null) return null;
                return "E" + Bestiary.NameOf(p);
            }
            // Cleans the object's name for display, for example "Cart Medium(Clone)" becomes
            // "Cart" and "Valuable Clock(Clone)" becomes "Clock".
            return "I" + col.GetComponentInParent<PhysGrabObject>().gameObject.name
                .Replace("Cart Medium", "Cart").Replace("Cart Small", "Pocket Cart")
                .Replace("Enemy Valuable", "Enemy Orb").Replace("Surplus Valuable", "Money Bag")
                .Replace("Item ", "").Replace("Valuable ", "").Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Turns the found names into coloured display lines, at most MaxLines of them.
        /// </summary>
        private static void Build()
        {
            _lines.Clear();
            int n = _found.Count;
            if (n == 0) return;
            int show = Mathf.Min(n, MaxLines);
            for (int i = 0; i < show; i++)
            {
                string s = _found[i];
                // Drops the kind letter and removes every angle bracket from the displayed name.
                string name = s.Substring(1).Replace("<", "").Replace(">", "");
                if (s[0] == 'P') _lines.Add(new DLine { Label = "PLAYER: ", Name = name, Col = new Color(0.45f, 0.8f, 1f) });
                else if (s[0] == 'E') _lines.Add(new DLine { Label = "MONSTER: ", Name = name, Col = new Color(1f, 0.3f, 0.3f) });
                else _lines.Add(new DLine { Label = "ITEM: ", Name = name, Col = new Color(1f, 0.9f, 0.4f) });
            }
            // Example: 20 names found gives 14 lines plus "+6 more".
            if (n > show) _lines.Add(new DLine { Label = "+" + (n - show) + " more", Name = "", Col = Color.white });
        }

        /// <summary>
        /// Choices for the font setting; Bind resets any value not in this array to "Default".
        /// </summary>
        internal static readonly string[] Fonts = new string[]
        {
            "Default", "Arial", "Impact", "Consolas", "Courier New", "Comic Sans MS", "Verdana", "Segoe UI", "Georgia", "Trebuchet MS", "Times New Roman",
        };

        private static void Txt(Rect r, string s, Color c)
        {
            // A dark copy is drawn one pixel down and right first, as a shadow behind the coloured
            // text.
            _st.normal.textColor = new Color(0, 0, 0, 0.85f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), s, _st);
            _st.normal.textColor = c;
            GUI.Label(r, s, _st);
        }

        private static GUIStyle _st, _stBase;
        private static int _stSize;
        private static string _stFont = "";
        private static readonly Dictionary<string, Font> _fontCache = new Dictionary<string, Font>();

        // Each OS font is created once and cached; one that cannot be created is cached as null.
        private static Font FontFor(string name)
        {
            // "Default" or an empty name yields null, so the style keeps the font of the base
            // label.
            if (string.IsNullOrEmpty(name) || name == "Default") return null;
            Font f;
            if (_fontCache.TryGetValue(name, out f)) return f;
            // A failed font is cached as null, so the creation is not attempted again each frame.
            try { f = Font.CreateDynamicFontFromOSFont(name, 16); } catch { f = null; }
            _fontCache[name] = f;
            return f;
        }

        internal static void ResetPosition()
        {
            // Setting both to -1 returns the list to the automatic position next to the energy
            // number.
            if (PosX != null) { PosX.Value = -1f; PosY.Value = -1f; }
        }

        private static bool _drag;
        /// <summary>
        /// Mouse offset inside the box at the start of a drag, so the box keeps its grip point
        /// instead of jumping.
        /// </summary>
        private static Vector2 _dragOff;

        // Shown while the menu is open and nothing is in the zones, so the list can be placed.
        private static readonly List<DLine> _sample = new List<DLine>
        {
            new DLine { Label = "ITEM: ", Name = "Cart", Col = new Color(1f, 0.9f, 0.4f) },
            new DLine { Label = "MONSTER: ", Name = "Loom", Col = new Color(1f, 0.3f, 0.3f) },
            new DLine { Label = "PLAYER: ", Name = "Example", Col = new Color(0.45f, 0.8f, 1f) },
        };

        // Default position: just under (slightly left of) the energy number, or a fixed corner
        // while it is unknown. Dragged values are stored in PosX/PosY and override this.
        internal static void Draw(GUIStyle baseLabel, Action<Rect, Color, int> fill, bool menuOpen)
        {
            // Handles a single IMGUI event: with the menu closed only Repaint draws; with it open,
            // mouse events also move the list. Exceptions are swallowed.
            try
            {
                var ev = Event.current;
                if (ev == null || On == null || !On.Value) return;
                if (!menuOpen && ev.type != EventType.Repaint) return;
                // The sample lines are shown only while the menu is open and no real lines exist.
                var lines = _lines.Count > 0 ? _lines : menuOpen ? _sample : _lines;
                // Ending the drag here means an empty list cannot be left stuck mid-drag.
                if (lines.Count == 0) { _drag = false; return; }

                float scale = Mathf.Clamp(TextSize.Value, 0.7f, 2.5f);
                // Example: the default scale 1.2 gives 16.8, rounded to size 17 and a line height
                // of 25.
                int size = Mathf.RoundToInt(14f * scale);
                float lineH = size + 8f;
                string font = FontName == null ? "Default" : FontName.Value;
                // The style is rebuilt only when the base label, size or font changes, not every
                // event.
                if (_st == null || _stBase != baseLabel || _stSize != size || _stFont != font)
                {
                    _st = new GUIStyle(baseLabel) { fontSize = size, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                    var f = FontFor(font);
                    if (f != null) _st.font = f;
                    _stBase = baseLabel;
                    _stSize = size;
                    _stFont = font;
                }

                Color title = new Color(1f, 0.3f, 0.3f);
                float w = _st.CalcSize(new GUIContent("CRUSH LIST")).x;
                foreach (var l in lines)
                    w = Mathf.Max(w, _st.CalcSize(new GUIContent(l.Label)).x + (l.Name.Length > 0 ? _st.CalcSize(new GUIContent(l.Name)).x : 0f));
                w += 22f;
                // One row for the title plus one per line, with padding; 3 lines at height 25 give
                // 112 pixels.
                float h = (lines.Count + 1) * lineH + 12f;

                float x, y;
                // A stored position is used only when both values are zero or more.
                if (PosX.Value >= 0f && PosY.Value >= 0f)
                {
                    x = PosX.Value;
                    y = PosY.Value;
                }
                else
                {
                    bool known = _anchorGood;
                    x = known ? _anchor.x - 11f : 20f;
                    // The anchor is in screen space with y up, while GUI y points down, hence the
                    // flip: anchor y 900 on a 1080-pixel screen puts the top at 184, plus the
                    // offset shift.
                    y = known ? Screen.height - _anchor.y + 4f + (Offset.Value - 75) * 0.6f : 150f;
                }
                // Clamping keeps the whole box on screen, or pins it to 0 when the box is larger
                // than the screen.
                x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - w));
                y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - h));
                var r = new Rect(x, y, w, h);

                if (menuOpen)
                {
                    if (ev.type == EventType.MouseDown && ev.button == 0 && r.Contains(ev.mousePosition))
                    {
                        _drag = true;
                        _dragOff = ev.mousePosition - new Vector2(r.x, r.y);
                        ev.Use();
                    }
                    else if (_drag && ev.type == EventType.MouseDrag)
                    {
                        // The config is written on every drag event, so the new position is kept
                        // without a separate save step.
                        PosX.Value = ev.mousePosition.x - _dragOff.x;
                        PosY.Value = ev.mousePosition.y - _dragOff.y;
                        ev.Use();
                    }
                    else if (_drag && ev.type == EventType.MouseUp)
                    {
                        _drag = false;
                        ev.Use();
                    }
                }
                // Mouse events end here; only Repaint goes on to draw.
                if (ev.type != EventType.Repaint) return;

                // The backing panel is drawn only while the menu is open, to show the area that
                // can be dragged.
                if (menuOpen) fill(r, new Color(0f, 0f, 0f, 0.28f), 10);
                float ty = r.y + 6f;
                Txt(new Rect(r.x + 11f, ty, w, lineH), "CRUSH LIST", title);
                ty += lineH;
                foreach (var l in lines)
                {
                    float lw = _st.CalcSize(new GUIContent(l.Label)).x;
                    Txt(new Rect(r.x + 11f, ty, lw + 6f, lineH), l.Label, Color.white);
                    // The name starts right after the measured label width, so label and name read
                    // as one line in two colours.
                    if (l.Name.Length > 0) Txt(new Rect(r.x + 11f + lw, ty, w, lineH), l.Name, l.Col);
                    ty += lineH;
                }
            }
            catch { }
        }
    }
}
