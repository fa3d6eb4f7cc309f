/*
 * Adds extra shop shelves through a Harmony prefix on the game's ShopInitialize. The host shuffles
 * the spots, places what fits, and publishes a token, the resolved theme and the placed ids as one
 * Photon room property. Guests rebuild that list in its order, and when the token matches a
 * building they already have, they only restyle. Any setting change also restyles every standing
 * shelf. MeshKit builds unit shapes once at type load, and Baker copies them into five layer
 * buckets coloured from a 256-slot palette texture, then bakes each non-empty bucket into one
 * mesh, material and renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Voice.PUN;
using TMPro;

namespace ExtraShelves
{
    // The start: binds the settings; when the shop is built the host rolls the shelves and
    // publishes them in the room, and guests build the same list.
    [BepInPlugin("extrashelves", "Extra Shelves", "1.0.0")]
    public sealed class ShelvesPlugin : BaseUnityPlugin
    {
        private static ConfigEntry<ShelfTheme> _theme;
        private static ConfigEntry<float> _amount, _glow;
        private static ConfigEntry<bool> _lamps, _animate, _step, _log;
        /// <summary>
        /// One toggle per catalog piece, keyed by the piece key; Look treats a key with no entry
        /// here as switched on.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> Pieces = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Only the host draws from it, to shuffle spots; guests take the host's order from the
        /// room value instead.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        // The building that stands: its token, its theme (the host's, on a guest), and the ids
        // the host placed.
        private static string _token;
        /// <summary>
        /// The host sets this from Themes.Resolve in Place and Restyle; a guest sets it from the
        /// room value in Copy, so Look dresses a guest's shelves with the host's theme.
        /// </summary>
        private static ShelfTheme _built;
        private static List<string> _ids;

        /// <summary>
        /// Outside a room (single player) the local game counts as host: it rolls the shelves
        /// itself, and Publish does nothing.
        /// </summary>
        private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        private void Awake()
        {
            // These delegates are set first, so anything that logs during binding or placing
            // already has a target.
            ShelfEnv.Log = Logger.LogInfo;
            ShelfEnv.Warn = Logger.LogWarning;
            ShelfEnv.Removed = Placer.Forget;
            // The static fields are cleared here, so the first Place or Copy finds no building
            // standing.
            _token = null;
            _ids = null;
            _theme = Bind("Shelves", "Theme", ShelfTheme.Auto, "Which set dresses the shelves. Auto follows the date; a theme out of season falls back to the date.");
            // Amount only accepts the values listed in ShelfLook.Amounts; Glow accepts any value
            // from 0 to 4.
            _amount = Bind("Shelves", "Amount", 1f, "How much of the set stands: 0 none, 0.5 half, 1 full, 1.6 more.", new AcceptableValueList<float>(ShelfLook.Amounts));
            _glow = Bind("Shelves", "Glow", 1.6f, "How bright the glowing parts are (0: none).", new AcceptableValueRange<float>(0f, 4f));
            _lamps = Bind("Shelves", "Lamps", true, "Whether lamps light it.");
            _animate = Bind("Shelves", "Animate", true, "Whether anything glows and pulses, or stays still.");
            _step = Bind("Shelves", "Step", true, "A step and a ramp in front of each new shelf.");
            _log = Bind("Shelves", "Log", false, "Log each shelf as it is dressed.");
            // One bool per catalog piece, under the Pieces section, all on by default.
            foreach (var p in Themes.Catalog) Pieces[p.Key] = Bind("Pieces", p.ConfigName, true, p.Description);
            // RoomWatch sits on the plugin's GameObject so it receives Photon room callbacks.
            gameObject.AddComponent<RoomWatch>();
            // The HarmonyMethod is passed as the prefix; Place returns void, so the game's
            // ShopInitialize always runs after it.
            new Harmony("extrashelves").Patch(AccessTools.Method(typeof(ShopManager), nameof(ShopManager.ShopInitialize)),
                new HarmonyMethod(typeof(ShelvesPlugin), nameof(Place)));
        }

        // Every setting restyles at once when it changes.
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string text, AcceptableValueBase ok = null)
        {
            // A null ok means the value is not restricted.
            var e = Config.Bind(section, key, value, new ConfigDescription(text, ok));
            // Every entry bound through here, piece toggles included, rebakes all shelves as soon
            // as its value changes.
            e.SettingChanged += (s, a) => Restyle();
            return e;
        }

        // A fresh look from the settings, with the theme that stands.
        private static ShelfLook Look()
        {
            // A new ShelfLook is built on each call, so it carries the current values; PieceOn
            // reports a piece as on when it has no config entry, and otherwise its toggle decides.
            return new ShelfLook { Theme = _built, Log = _log.Value, Amount = _amount.Value, Glow = _glow.Value, Lamps = _lamps.Value,
                Animate = _animate.Value, Step = _step.Value, PieceOn = p => !Pieces.TryGetValue(p.Key, out var e) || e.Value };
        }

        // Prefix of the game's ShopInitialize: the rooms stand, and the item volumes are not filled
        // yet. The host rolls the spots in a random order; a guest copies the host's list.
        private static void Place()
        {
            Placer.Prune();
            // A guest returns after copying, so only the host resolves the theme, makes a token
            // and rolls spots.
            if (!Host) { Copy(); return; }
            _built = Themes.Resolve(_theme.Value);
            // This is logged only when a specific theme was asked for and another one stands; Auto
            // resolving to a seasonal theme is not reported.
            if (_built != _theme.Value && _theme.Value != ShelfTheme.Auto) ShelfEnv.Log(Themes.LockText(_theme.Value) + " " + Themes.Title(_built) + " stands instead.");
            // Each shop build gets a new token, and guests compare it to tell a new building from
            // a restyle; "N" gives 32 hex digits with no hyphens.
            _token = Guid.NewGuid().ToString("N");
            _ids = new List<string>();
            var look = Look();
            // OrderBy with one random key per spot shuffles them. The index passed is the count
            // placed so far. Example: shuffled C, A, B with A failing gives C index 0 and B index
            // 1, so ids are [C, B], and a guest looping i = 0, 1 passes the same indexes.
            foreach (var sp in Spots.All.OrderBy(s => Rng.Next()))
                if (Placer.TryPlace(sp, look, true, _ids.Count)) _ids.Add(sp.Id);
            ShelfEnv.Log("Shelves (" + Themes.Title(_built) + "): " + string.Join(", ", _ids));
            // Publishing happens once, after the list is complete, so guests receive the whole
            // building in one value.
            Publish();
        }

        private static void Publish()
        {
            // The key is overwritten on each publish, so the room holds only the latest packed
            // building.
            if (PhotonNetwork.InRoom) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { Placer.RoomKey, Placer.Pack(_token, _built, _ids) } });
        }

        // A guest builds the host's list in its order, with the host's theme; once it stands, a
        // new value with the same token only restyles.
        private static void Copy()
        {
            // Outside a room the null-conditional makes the lookup null, and a value that does not
            // parse leaves all state as it was.
            if (!Placer.Parse(PhotonNetwork.CurrentRoom?.CustomProperties[Placer.RoomKey] as string, out var token, out var theme, out var ids)) return;
            _built = theme;
            // The same token means this building already stands here, so only its look is rebaked,
            // which may carry a new host theme.
            if (token == _token) { Restyle(); return; }
            var look = Look();
            // The list position i is used as the index, not a running count, so each shelf gets
            // the index the host gave it. Ids with no local Spot are skipped. The token is stored
            // only once some shelf places; if none do, the next value with that token tries to
            // build again instead of restyling.
            for (int i = 0; i < ids.Length; i++)
                if (Spots.ById(ids[i]) is Spot sp && Placer.TryPlace(sp, look, false, i)) _token = token;
        }

        // The host republishes when its theme changes; every shelf rebakes with a fresh look.
        private static void Restyle()
        {
            Placer.Prune();
            // Only a host that has rolled a list republishes, and only when the resolved theme
            // differs from the one standing, for example when Theme is changed or Auto moves into
            // a season. Other settings stay local, and guests never publish.
            if (Host && _ids != null && Themes.Resolve(_theme.Value) != _built) { _built = Themes.Resolve(_theme.Value); Publish(); }
            // On host and guest alike, every standing shelf is rebaked from local settings with
            // the theme in _built.
            Placer.RestyleAll(Look());
        }

        // Guests hear of the host's list when it arrives.
        private sealed class RoomWatch : MonoBehaviourPunCallbacks
        {
            public override void OnRoomPropertiesUpdate(Hashtable changed)
            {
                // The host ignores its own published change; a guest copies whenever the shelf key
                // is among the changed properties.
                if (!Host && changed.ContainsKey(Placer.RoomKey)) Copy();
            }
        }
    }

    // Where the shelves report: the start points these at its logger and at Placer.Forget.
    internal static class ShelfEnv
    {
        internal static Action<string> Log, Warn;
        internal static Action<Shelf> Removed;
    }

    internal enum ShelfTheme { Classic, Christmas, Halloween, Spring, Easter, NewYear, Auto }

    // One mesh bucket each, 0..4. Structure shares Solid and Light shares Shiny; Glow and Blink are
    // the glass and tube slots that Shelf blinks.
    internal enum Layer { Solid = 0, Structure = 0, Shiny = 1, Light = 1, Glow = 3, Blink = 4 }

    // How a light dot blinks; the first is steady, so a default dot is.
    internal enum Blinky { Steady, Chase, Burst, Twinkle, Flame, Wave }

    // How a shelf's glow moves: Steady stands still; None and Pulse take the slow sine.
    internal enum Motion { Steady, None, Pulse, Twinkle, Flicker, Marquee }

    // One light bulb: Color2.a 0 means no second colour, Stretch 0 or less means 1.
    internal struct LightDot
    {
        public Vector3 Pos;
        public float Size;
        public Color Color, Color2;
        public Blinky Mode;
        /// <summary>
        /// Spark stores the firework ring number here and its start delay in Phase.
        /// </summary>
        public int Index;
        public float Phase, Stretch, Speed;
    }

    internal static class MeshKit
    {
        /// <summary>
        /// Static initializers run in textual order. AddBox, used by MakeNote, reads Cube, so Cube
        /// must stay above Note. Every shape is a unit shape centred on the origin (radius 0.5,
        /// height 1), so Baker's sizes map straight to dimensions.
        /// </summary>
        internal static readonly Shape Cube = MakeCube();
        /// <summary>
        /// 10 segments by 6 rings gives 7 rows of 11 vertices, 77 in all; Bulb and Dot use fewer.
        /// </summary>
        internal static readonly Shape Ball = MakeBall(10, 6, 0f);
        internal static readonly Shape EggShape = MakeBall(10, 7, 0.22f);
        internal static readonly Shape Cylinder = MakeCylinder(10, 1f);
        internal static readonly Shape Cone = MakeCylinder(10, 0f);
        /// <summary>
        /// Five points, with tips at radius 0.5, inner corners at 0.21, and 0.18 thick.
        /// </summary>
        internal static readonly Shape Star = MakeStar(5, 0.5f, 0.21f, 0.18f);
        internal static readonly Shape Facets = MakeFacetBall();
        internal static readonly Shape Bulb = MakeBall(8, 5, 0f);
        internal static readonly Shape Dot = MakeBall(6, 4, 0f);
        internal static readonly Shape Note = MakeNote();
        internal static readonly Color[] NoteColors = {
            new Color(1f, 0.45f, 0.7f), new Color(0.35f, 0.75f, 1f),
            new Color(1f, 0.85f, 0.25f), new Color(0.55f, 1f, 0.55f)
        };

        private static Shape MakeNote()
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<int> t = new List<int>();
            // head: 10-sided, tilted 20 degrees about X
            Vector3 center = new Vector3(0f, -0.36f, 0.08f);
            const float tilt = 20f * Mathf.Deg2Rad;
            float cT = Mathf.Cos(tilt), sT = Mathf.Sin(tilt);
            Vector3[] ring = new Vector3[10];
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f;
                float yy = Mathf.Sin(a) * 0.12f, zz = Mathf.Cos(a) * 0.17f;
                // An ellipse with radius 0.12 in Y and 0.17 in Z, rotated 20 degrees about X with
                // the standard Y/Z rotation, then moved to the head centre.
                ring[i] = center + new Vector3(0f, yy * cT - zz * sT, zz * cT + yy * sT);
            }
            // Sides -1 and 1 give flat faces at x = ±0.06, so the head is 0.12 thick; each face is
            // an 11-vertex fan around its own centre.
            for (int side = -1; side <= 1; side += 2)
            {
                int b = v.Count;
                v.Add(center + new Vector3(side * 0.06f, 0f, 0f));
                n.Add(new Vector3(side, 0f, 0f));
                for (int i = 0; i < 10; i++)
                {
                    v.Add(ring[i] + new Vector3(side * 0.06f, 0f, 0f));
                    n.Add(new Vector3(side, 0f, 0f));
                }
                // (i + 1) % 10 closes the fan from point 9 back to point 0; the winding is left
                // for Fix to settle.
                for (int i = 0; i < 10; i++) t.AddRange(new[] { b, b + 1 + i, b + 1 + (i + 1) % 10 });
            }
            // side wall of the head, with a flat panel normal
            for (int i = 0; i < 10; i++)
            {
                Vector3 a = ring[i], c = ring[(i + 1) % 10];
                // The normal runs in YZ from the head centre to the middle of the edge, so each of
                // the 10 side panels is flat-shaded.
                Vector3 nrm = new Vector3(0f, (a + c).y * 0.5f - center.y, (a + c).z * 0.5f - center.z).normalized;
                int q = v.Count;
                // Each panel gets four vertices of its own, so panels do not share normals and the
                // edges stay hard.
                v.Add(a + new Vector3(-0.06f, 0f, 0f)); v.Add(a + new Vector3(0.06f, 0f, 0f));
                v.Add(c + new Vector3(0.06f, 0f, 0f)); v.Add(c + new Vector3(-0.06f, 0f, 0f));
                for (int k = 0; k < 4; k++) n.Add(nrm);
                t.AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
            }
            // 8th note: thin stem going up, flag out to one side
            Vector3 bottom = new Vector3(0f, -0.38f, center.z - 0.15f), top = new Vector3(0f, 0.48f, center.z - 0.15f);
            AddBox(v, n, t, bottom, top, new Vector2(0.12f, 0.06f));
            // The flag starts just above the stem top and slopes down to y 0.08, and 0.25 further
            // back in Z.
            AddBox(v, n, t, top + new Vector3(0f, 0.02f, 0.01f), new Vector3(0f, 0.08f, top.z - 0.25f), new Vector2(0.108f, 0.07f));
            // Fix sets the winding of the fans, panels and bars all at once.
            return Fix(new Shape { V = v.ToArray(), N = n.ToArray(), T = t.ToArray() });
        }

        // a squarish bar running between two points, cross-section 'size'
        private static void AddBox(List<Vector3> v, List<Vector3> n, List<int> t, Vector3 a, Vector3 b, Vector2 size)
        {
            Vector3 axis = b - a;
            // FromToRotation turns the cube's Y axis onto a→b, so Y carries the bar length.
            // Example: the stem runs straight up 0.86, so there is no rotation, and the scale is
            // (0.12, 0.86, 0.06).
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, axis.normalized);
            Vector3 scale = new Vector3(size.x, axis.magnitude, size.y);
            Vector3 center = (a + b) * 0.5f;
            int baseI = v.Count;
            for (int i = 0; i < Cube.V.Length; i++)
            {
                v.Add(center + rot * Vector3.Scale(Cube.V[i], scale));
                // Normals are rotated but not scaled; the cube faces are axis-aligned, so scaling
                // along the axes leaves their directions unchanged.
                n.Add(rot * Cube.N[i]);
            }
            // Cube's indexes are shifted past the vertices already in the list; Cube's winding is
            // already fixed.
            for (int i = 0; i < Cube.T.Length; i++) t.Add(baseI + Cube.T[i]);
        }

        private static Shape MakeCube()
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<int> t = new List<int>();
            Vector3[] faces = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
            foreach (Vector3 nrm in faces)
            {
                // u is a tangent that is never parallel to the face normal: forward for the ±X
                // faces and right for the others; w is perpendicular to both.
                Vector3 u = nrm.x != 0 ? Vector3.forward : Vector3.right;
                Vector3 w = Vector3.Cross(nrm, u);
                int i = v.Count;
                // (nrm ± u ± w) / 2 puts the corners on the unit cube from -0.5 to 0.5; four
                // separate vertices per face give 24 in all and hard edges.
                v.Add((nrm - u - w) * 0.5f); v.Add((nrm + u - w) * 0.5f);
                v.Add((nrm + u + w) * 0.5f); v.Add((nrm - u + w) * 0.5f);
                for (int k = 0; k < 4; k++) n.Add(nrm);
                // Fix then flips any face whose order would point inward.
                t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            return Fix(new Shape { V = v.ToArray(), N = n.ToArray(), T = t.ToArray() });
        }

        // smooth rounded ball; 'taper' pinches the top in for an egg shape
        private static Shape MakeBall(int seg, int rings, float taper)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<int> t = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                // Row r = 0 is the top pole (y 0.5) and r = rings is the bottom pole.
                float a = Mathf.PI * r / rings;
                float y = Mathf.Cos(a) * 0.5f;
                float ring = Mathf.Sin(a) * 0.5f;
                // Pinch is 1 at the equator and below it, and shrinks above. With taper 0.22 it is
                // 0.89 at y 0.25 and 0.78 at the top.
                float pinch = 1f - taper * Mathf.Max(0f, y * 2f);
                // s runs up to seg inclusive, so the seam column repeats column 0 and each row
                // holds seg + 1 vertices.
                for (int s = 0; s <= seg; s++)
                {
                    float b = 2f * Mathf.PI * s / seg;
                    Vector3 p = new Vector3(Mathf.Cos(b) * ring * pinch, y, Mathf.Sin(b) * ring * pinch);
                    v.Add(p);
                    // Dividing x and z by the pinch gives the normal of the round ball at that
                    // latitude; Max keeps the division finite if the pinch reaches 0 (taper 1 at
                    // the top).
                    n.Add(new Vector3(p.x / Mathf.Max(0.001f, pinch), p.y, p.z / Mathf.Max(0.001f, pinch)).normalized);
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < seg; s++)
                {
                    // The row stride is seg + 1. For the 10×6 ball at r = 1, s = 2, this gives a
                    // 13, b 14, c 24, d 25.
                    int a = r * (seg + 1) + s, b = a + 1, c = a + seg + 1, d = c + 1;
                    // At the poles a row collapses to a point, so one triangle of each quad there
                    // has zero area; Fix leaves it alone because its dot product is 0.
                    t.AddRange(new[] { a, b, c, b, d, c });
                }
            return Fix(new Shape { V = v.ToArray(), N = n.ToArray(), T = t.ToArray() });
        }

        // vertical tube / cone; y -0.5..0.5, radius 0.5, 'top' scales the top radius; no top cap for a cone
        private static Shape MakeCylinder(int seg, float top)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<int> t = new List<int>();
            // Slope is the Y part of the side normal, since the radius shrinks by 0.5·(1 − top)
            // over unit height. It is 0 for the cylinder, and 0.5 for the cone, which tilts the
            // normal about 26.6 degrees upward.
            float slope = 0.5f * (1f - top);
            for (int s = 0; s <= seg; s++)
            {
                float a = 2f * Mathf.PI * s / seg;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                Vector3 normal = new Vector3(cx, slope, cz).normalized;
                // Bottom and top vertices are interleaved: column s has its bottom at 2s and its
                // top at 2s + 1.
                v.Add(new Vector3(cx * 0.5f, -0.5f, cz * 0.5f)); n.Add(normal);
                v.Add(new Vector3(cx * 0.5f * top, 0.5f, cz * 0.5f * top)); n.Add(normal);
            }
            for (int s = 0; s < seg; s++)
            {
                int i = s * 2;
                // Two triangles join column s to column s + 1.
                t.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 });
            }
            Cap(v, n, t, seg, -0.5f, 1f, Vector3.down);
            // The cone's top ring collapses to its apex, so it gets no top cap.
            if (top > 0f) Cap(v, n, t, seg, 0.5f, top, Vector3.up);
            return Fix(new Shape { V = v.ToArray(), N = n.ToArray(), T = t.ToArray() });
        }

        private static void Cap(List<Vector3> v, List<Vector3> n, List<int> t, int seg, float y, float scale, Vector3 normal)
        {
            // The fan's centre comes first, and the seg + 1 rim points start at centre + 1.
            int center = v.Count;
            v.Add(new Vector3(0f, y, 0f)); n.Add(normal);
            for (int s = 0; s <= seg; s++)
            {
                float a = 2f * Mathf.PI * s / seg;
                v.Add(new Vector3(Mathf.Cos(a) * 0.5f * scale, y, Mathf.Sin(a) * 0.5f * scale)); n.Add(normal);
            }
            for (int s = 0; s < seg; s++)
            {
                // The winding depends on which way the cap faces; Fix checks it again afterwards.
                if (normal.y > 0f) t.AddRange(new[] { center, center + s + 2, center + s + 1 });
                else t.AddRange(new[] { center, center + s + 1, center + s + 2 });
            }
        }

        // flat star; 'depth' is the flat panel thickness, 'outer' the point radius
        private static Shape MakeStar(int points, float outer, float inner, float depth)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<int> t = new List<int>();
            int count = points * 2;
            Vector2[] ring = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                // Starting at π/2 puts the first (outer) point straight up; stepping by π/points
                // alternates outer and inner, which for 5 points gives 10 ring vertices 36 degrees
                // apart.
                float a = Mathf.PI / 2f + Mathf.PI * i / points;
                float radius = i % 2 == 0 ? outer : inner;
                ring[i] = new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius);
            }
            float half = depth * 0.5f;
            // Back and front faces sit at z = ∓depth/2, each a fan with its own flat normal.
            for (int f = 0; f < 2; f++)
            {
                float z = f == 0 ? -half : half;
                Vector3 flat = f == 0 ? Vector3.back : Vector3.forward;
                int center = v.Count;
                v.Add(new Vector3(0f, 0f, z)); n.Add(flat);
                for (int i = 0; i < count; i++) { v.Add(new Vector3(ring[i].x, ring[i].y, z)); n.Add(flat); }
                for (int i = 0; i < count; i++)
                {
                    int a = center + 1 + i, b = center + 1 + (i + 1) % count;
                    if (f == 0) t.AddRange(new[] { center, b, a }); else t.AddRange(new[] { center, a, b });
                }
            }
            for (int i = 0; i < count; i++)
            {
                Vector2 a = ring[i], b = ring[(i + 1) % count];
                // (dy, −dx) is perpendicular to the edge in XY; the ring runs counter-clockwise,
                // so this points outward.
                Vector3 nrm = new Vector3(b.y - a.y, a.x - b.x, 0f).normalized;
                int q = v.Count;
                v.Add(new Vector3(a.x, a.y, -half)); v.Add(new Vector3(b.x, b.y, -half));
                v.Add(new Vector3(b.x, b.y, half)); v.Add(new Vector3(a.x, a.y, half));
                for (int k = 0; k < 4; k++) n.Add(nrm);
                // Each edge gets a quad with four vertices of its own, so the star's rims stay
                // sharp.
                t.AddRange(new[] { q, q + 2, q + 1, q, q + 3, q + 2 });
            }
            return Fix(new Shape { V = v.ToArray(), N = n.ToArray(), T = t.ToArray() });
        }

        // faceted ball: icosahedron subdivided once onto the sphere, flat shaded
        private static Shape MakeFacetBall()
        {
            // t is the golden ratio; the 12 points (±1, ±t, 0) and their cyclic shifts are a
            // regular icosahedron.
            float t = (1f + Mathf.Sqrt(5f)) / 2f;
            List<Vector3> verts = new List<Vector3>
            {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1)
            };
            int[] faces =
            {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
            };
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<int> idx = new List<int>();
            // Each of the 20 faces is split into four through its edge midpoints, pushed out to
            // radius 0.5: 80 triangles with 240 unshared vertices.
            for (int f = 0; f < faces.Length; f += 3)
            {
                Vector3 p0 = verts[faces[f]].normalized * 0.5f, p1 = verts[faces[f + 1]].normalized * 0.5f, p2 = verts[faces[f + 2]].normalized * 0.5f;
                Vector3 m0 = ((p0 + p1) * 0.5f).normalized * 0.5f, m1 = ((p1 + p2) * 0.5f).normalized * 0.5f, m2 = ((p2 + p0) * 0.5f).normalized * 0.5f;
                Tri(v, n, idx, p0, m0, m2); Tri(v, n, idx, p1, m1, m0); Tri(v, n, idx, p2, m2, m1); Tri(v, n, idx, m0, m1, m2);
            }
            // No Fix is needed here, because Tri already orients each triangle.
            return new Shape { V = v.ToArray(), N = n.ToArray(), T = idx.ToArray() };
        }

        private static void Tri(List<Vector3> v, List<Vector3> n, List<int> t, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 face = Vector3.Cross(b - a, c - a).normalized;
            // The ball is centred on the origin, so a + b + c points outward through the triangle.
            // If the face normal points inward, b and c swap to reverse the winding and the normal
            // flips, matching the convention Fix uses.
            if (Vector3.Dot(face, a + b + c) < 0f)
            {
                Vector3 swap = b; b = c; c = swap;
                face = -face;
            }
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c);
            n.Add(face); n.Add(face); n.Add(face);
            t.Add(i); t.Add(i + 1); t.Add(i + 2);
        }

        // turns every triangle so its winding agrees with its vertex normals
        private static Shape Fix(Shape s)
        {
            // Every third index starts a triangle, and the expected direction is the sum of its
            // three vertex normals.
            for (int i = 0; i < s.T.Length; i += 3)
            {
                Vector3 p = s.V[s.T[i]], q = s.V[s.T[i + 1]], k = s.V[s.T[i + 2]];
                Vector3 geo = Vector3.Cross(q - p, k - p);
                Vector3 expected = s.N[s.T[i]] + s.N[s.T[i + 1]] + s.N[s.T[i + 2]];
                // Swapping the second and third index reverses the winding; the index array is
                // changed in place.
                if (Vector3.Dot(geo, expected) < 0f) { int sw = s.T[i + 1]; s.T[i + 1] = s.T[i + 2]; s.T[i + 2] = sw; }
            }
            return s;
        }
    }

    /// <summary>
    /// Gathers placed unit shapes into five layer buckets, and Bake turns each non-empty bucket
    /// into one mesh, material and renderer.
    /// </summary>
    internal sealed class Baker
    {
        private sealed class Bucket
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> U = new List<Vector2>();
            public readonly List<int> T = new List<int>();
        }

        /// <summary>
        /// Buckets are indexed by (int)Layer, so aliased layers share a bucket.
        /// </summary>
        private readonly Bucket[] _layers = { new Bucket(), new Bucket(), new Bucket(), new Bucket(), new Bucket() };
        /// <summary>
        /// 256 slots fill the 16×16 palette texture one texel each.
        /// </summary>
        private readonly Color32[] _palette = new Color32[256];
        private readonly Dictionary<Color32, int> _index = new Dictionary<Color32, int>();

        internal readonly List<Vector4> Globes = new List<Vector4>();
        internal readonly List<Vector4> Glass = new List<Vector4>();
        internal readonly List<LightDot> Lights = new List<LightDot>();
        internal readonly List<Vector3> Embers = new List<Vector3>();
        internal readonly List<Vector4> Notes = new List<Vector4>();
        internal float Snowfall;
        private Baker _floating;
        internal bool ShopSnow;

        internal int Pieces { get; private set; }

        /// <summary>
        /// By default a light has index 0, phase 0, stretch 1 and speed 0.
        /// </summary>
        internal void Light(Vector3 pos, float size, Color color, Blinky mode, int index = 0,
            float phase = 0f, float stretch = 1f, float speed = 0f)
        {
            Lights.Add(new LightDot { Pos = pos, Size = size, Color = color, Mode = mode, Index = index, Phase = phase, Stretch = stretch, Speed = speed });
        }

        internal void Spark(Vector3 pos, float size, Color a, Color b, int ring, float delay)
        {
            // Stretch is left at 0, which the LightDot rule reads as 1.
            Lights.Add(new LightDot { Pos = pos, Size = size, Color = a, Color2 = b, Mode = Blinky.Burst, Index = ring, Phase = delay });
        }

        /// <summary>
        /// The floating Baker is created on first use; HasFloating stays false until it holds a
        /// shape.
        /// </summary>
        internal Baker Floating => _floating ?? (_floating = new Baker());
        internal bool HasFloating => _floating != null && _floating.Pieces > 0;

        private Vector2 Uv(Color c)
        {
            // Alpha is forced to 255, so colours that differ only in alpha share a slot and the
            // palette stays opaque.
            Color32 key = c; key.a = 255;
            if (!_index.TryGetValue(key, out int i))
            {
                // A new colour takes the next free slot, capped at 255, the last of the 256.
                i = Mathf.Min(_index.Count, 255); _index[key] = i; _palette[i] = key;
            }
            // This is the centre of the slot's texel, in column i % 16 and row i / 16. Slot 17
            // gives (1.5/16, 1.5/16) = (0.09375, 0.09375), and point filtering returns exactly
            // that colour.
            return new Vector2((i % 16 + 0.5f) / 16f, (i / 16 + 0.5f) / 16f);
        }

        internal void Add(Shape s, Layer layer, Color color, Vector3 pos, Quaternion rot, Vector3 size)
        {
            Bucket b = _layers[(int)layer];
            // The check comes before anything is added, so a shape that would pass 65000 vertices
            // is dropped whole and not counted in Pieces.
            if (b.V.Count + s.V.Length > 65000) return;   // 16-bit index budget for one mesh
            Vector2 uv = Uv(color);
            // Max keeps a zero size from giving an infinite inverse.
            Vector3 inv = new Vector3(1f / Mathf.Max(0.0001f, size.x), 1f / Mathf.Max(0.0001f, size.y), 1f / Mathf.Max(0.0001f, size.z));
            int baseI = b.V.Count;
            for (int i = 0; i < s.V.Length; i++)
            {
                // Each vertex is scaled, then rotated, then moved.
                b.V.Add(pos + rot * Vector3.Scale(s.V[i], size));
                // Example: with size (2, 1, 1), the normal (0.707, 0.707, 0) becomes (0.354,
                // 0.707, 0), which normalizes to (0.447, 0.894, 0), tilting toward the axis that
                // stayed short.
                b.N.Add((rot * Vector3.Scale(s.N[i], inv)).normalized); // inverse scale keeps normals true under uneven size
                b.U.Add(uv);
            }
            // Indexes are shifted past the vertices the bucket already held.
            for (int i = 0; i < s.T.Length; i++) b.T.Add(baseI + s.T[i]);
            Pieces++;
        }

        internal void Box(Layer l, Color c, Vector3 center, Vector3 size) { Add(MeshKit.Cube, l, c, center, Quaternion.identity, size); }
        internal void Box(Layer l, Color c, Vector3 center, Vector3 size, Quaternion rot) { Add(MeshKit.Cube, l, c, center, rot, size); }
        /// <summary>
        /// Unit shapes have size 1, so the diameter is the scale on every axis.
        /// </summary>
        internal void Ball(Layer l, Color c, Vector3 center, float diameter) { Add(MeshKit.Ball, l, c, center, Quaternion.identity, Vector3.one * diameter); }
        internal void Ball(Layer l, Color c, Vector3 center, Vector3 size, Quaternion rot) { Add(MeshKit.Ball, l, c, center, rot, size); }
        /// <summary>
        /// Cylinders and cones scale to (diameter, height, diameter).
        /// </summary>
        internal void Cyl(Layer l, Color c, Vector3 center, float diameter, float height) { Add(MeshKit.Cylinder, l, c, center, Quaternion.identity, new Vector3(diameter, height, diameter)); }
        internal void Cyl(Layer l, Color c, Vector3 center, float diameter, float height, Quaternion rot) { Add(MeshKit.Cylinder, l, c, center, rot, new Vector3(diameter, height, diameter)); }
        internal void Cone(Layer l, Color c, Vector3 center, float diameter, float height) { Add(MeshKit.Cone, l, c, center, Quaternion.identity, new Vector3(diameter, height, diameter)); }
        internal void Cone(Layer l, Color c, Vector3 center, float diameter, float height, Quaternion rot) { Add(MeshKit.Cone, l, c, center, rot, new Vector3(diameter, height, diameter)); }

        internal void Bake(Transform parent, ShelfLook look, List<UnityEngine.Object> owned, Material[] mats)
        {
            Texture2D palette = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave
            };
            palette.SetPixels32(_palette);
            // No mipmaps, and the texture becomes non-readable so its CPU copy is freed.
            palette.Apply(false, true);
            // Each texture, mesh and material made here goes into owned, so the caller holds every
            // object it must later destroy.
            owned.Add(palette);
            for (int li = 0; li < _layers.Length; li++)
            {
                Bucket b = _layers[li];
                // An empty bucket gets no mesh, material or object, and its mats slot keeps
                // whatever it held.
                if (b.T.Count == 0) continue;
                Mesh mesh = new Mesh { name = "ESS " + (Layer)li, hideFlags = HideFlags.DontSave };
                mesh.SetVertices(b.V);
                mesh.SetNormals(b.N);
                mesh.SetUVs(0, b.U);
                mesh.SetTriangles(b.T, 0);
                mesh.RecalculateBounds();
                // After the upload the CPU-side copy is dropped, so a later change needs a new
                // mesh.
                mesh.UploadMeshData(true);
                owned.Add(mesh);
                Material mat = Materials.Make(palette, (Layer)li, look);
                owned.Add(mat);
                // mats is indexed like the buckets, so the Glow material sits at 3 and Blink at 4.
                mats[li] = mat;
                GameObject go = new GameObject("ESS " + (Layer)li);
                // Passing false keeps local coordinates, so the baked positions stay relative to
                // the parent.
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                // Only bucket 0 casts shadows, buckets 0 and 1 receive them, and only bucket 1
                // blends reflection probes; light probes are off for every bucket.
                mr.shadowCastingMode = li == (int)Layer.Structure
                    ? UnityEngine.Rendering.ShadowCastingMode.On
                    : UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = li <= (int)Layer.Light;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = li == (int)Layer.Light
                    ? UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes
                    : UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
        }
    }
}
