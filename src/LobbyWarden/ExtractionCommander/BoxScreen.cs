/*
 * Draws a status display onto a game object out of plain quads and TextMeshPro labels: a 16 by 16
 * hand icon tinted by a ready flag, plus three text lines. Add fits a front face and a back face
 * to the object's renderer bounds, and AddFloating makes one face of a given size under a parent.
 * Both run Prepare first, which builds the shared shader and textures once. Relayout stacks the
 * hand and labels inside the bounds. Show pushes new values and, on box-mounted screens, reruns
 * the layout at most every two seconds.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LobbyWarden.ExtractionCommander
{
    // Puts the state on the extraction box, so anyone can see it from
    // across the warehouse: the hand (green fist = run, red palm = vote)
    // and the escrow like on the game screen (money, goal). It is built
    // from our own quads and labels.
    internal sealed class BoxScreen : MonoBehaviour
    {
        /// <summary>
        /// Each row is 16 characters; '#' becomes an opaque white pixel and any other character a
        /// transparent one. FromRows treats row 0 as the top of the texture, and the visible colour
        /// comes from the material tint.
        /// </summary>
        static readonly string[] Palm = {
            "......##........",
            "...##.##.##.....",
            "...##.##.##.##..",
            "...##.##.##.##..",
            "...##.##.##.##..",
            "...##.##.##.##..",
            "...############.",
            "..#############.",
            "###############.",
            "###############.",
            ".##############.",
            "..#############.",
            "...###########..",
            "....#########...",
            "................",
            "................",
        };

        /// <summary>
        /// Same format as Palm. Show swaps between the two textures on one material, so both tables
        /// must stay 16 rows of 16 characters.
        /// </summary>
        static readonly string[] Fist = {
            "................",
            "................",
            "...##.##.##.##..",
            "..############..",
            "..#############.",
            "..############..",
            "..#############.",
            "..#############.",
            "..#############.",
            "...############.",
            "...###########..",
            "....##########..",
            "....#########...",
            "................",
            "................",
            "................",
        };

        /// <summary>
        /// Built once by Prepare and shared by every screen. The 1x1 white texture backs the panel
        /// quad, which its material tints dark.
        /// </summary>
        static Texture2D _palmTex, _fistTex, _whiteTex;
        static Shader _shader;
        /// <summary>
        /// Set when no shader is found or setup throws; from then on Prepare returns false at once,
        /// so no further screen is built.
        /// </summary>
        static bool _failed;

        /// <summary>
        /// Green marks ready on both the hand and the label, Red the not-ready hand, Orange the
        /// not-ready label, and Yellow the money text; the goal uses Yellow at 70% alpha.
        /// </summary>
        static readonly Color Green = new Color(0.25f, 1f, 0.35f);
        static readonly Color Red = new Color(1f, 0.25f, 0.2f);
        static readonly Color Orange = new Color(1f, 0.66f, 0.2f);
        static readonly Color Yellow = new Color(1f, 0.93f, 0.2f);

        // Each face brings its own quads and TextMeshPro labels. On the
        // extraction box there is one face on the front and one on the
        // back; on the stand button there is a single face.
        private sealed class Face
        {
            /// <summary>
            /// Only Hand is checked for null in Relayout and Show; the three labels are created
            /// together with it in MakeFace.
            /// </summary>
            internal Renderer Hand;
            internal TextMeshPro Label, Money, Goal;
        }

        /// <summary>
        /// Holds two faces for a screen made by Add and one for a screen made by AddFloating.
        /// </summary>
        readonly List<Face> _faces = new List<Face>();
        Transform _root;
        Bounds _b;                  // in the root's local space
        /// <summary>
        /// True only for screens made by Add; it enables the floor raycast in Relayout and the
        /// periodic re-layout in Show.
        /// </summary>
        bool _ground;
        /// <summary>
        /// Unscaled time of the last Relayout, which Show compares against its two-second interval.
        /// </summary>
        float _layoutAt = -9f;
        /// <summary>
        /// Rounded available height and panel top from the last applied layout. For example,
        /// heights of 1.231 and 1.234 both give "1.23", so the second pass moves nothing.
        /// </summary>
        string _layoutSig = "";

        /// <summary>
        /// Texture rows count upward from the bottom, so pixel row y takes string row 15 - y; for y
        /// = 0, the bottom row comes from the last string.
        /// </summary>
        static Texture2D FromRows(string[] rows)
        {
            Texture2D t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            // Point filtering keeps hard pixel edges when the 16x16 icon is scaled up; clamping
            // stops the edges from wrapping around.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[256];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    bool on = rows[15 - y][x] == '#';
                    px[y * 16 + x] = on ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            t.SetPixels32(px);
            // Uploads without mipmaps and marks the texture non-readable, dropping the CPU-side
            // copy.
            t.Apply(false, true);
            return t;
        }

        static bool Prepare()
        {
            // The order of these checks matters: a recorded failure wins, and a non-null shader
            // means the textures were already built by an earlier call.
            if (_failed) return false;
            if (_shader != null) return true;
            try
            {
                // Tries three shader names in turn and keeps the first one found.
                _shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (_shader == null) { _failed = true; return false; }
                _palmTex = FromRows(Palm);
                _fistTex = FromRows(Fist);
                _whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _whiteTex.SetPixel(0, 0, Color.white);
                _whiteTex.Apply(false, true);
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("[COMMANDER] box screen not available: " + e.Message);
                return false;
            }
        }

        // The game's own HUD font.
        static TMP_FontAsset GameFont()
        {
            // Takes the font from the game's health HUD text. A missing HUD or any exception gives
            // null, and the labels then keep TextMeshPro's default font.
            try
            {
                HealthUI h = HealthUI.instance;
                if (h != null && h.Text != null) return h.Text.font;
            }
            catch { }
            return null;
        }

        // On the extraction box (or any object): a face on the front and
        // one on the back, sized to its renderers. Null when it fails.
        internal static BoxScreen Add(GameObject cube)
        {
            // Returns an existing screen so repeated calls don't stack faces. Prepare runs before
            // AddComponent, so a failed setup leaves the object untouched.
            try
            {
                BoxScreen existing = cube.GetComponent<BoxScreen>();
                if (existing != null) return existing;
                if (!Prepare()) return null;
                BoxScreen bs = cube.AddComponent<BoxScreen>();
                bs.Build(cube.transform);
                return bs;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[COMMANDER] box screen: " + e.Message);
                return null;
            }
        }

        // A face on the stand button: child of the button, w by h in size.
        internal static BoxScreen AddFloating(Transform parent, Vector3 localPos, float w, float h)
        {
            try
            {
                if (parent == null || !Prepare()) return null;
                GameObject root = new GameObject("LW Stand Screen");
                root.layer = parent.gameObject.layer;
                root.transform.SetParent(parent, false);
                root.transform.localPosition = localPos;
                root.transform.localRotation = Quaternion.identity;
                // The root cancels the parent's world scale so that w and h are world units, with
                // depth fixed at 0.15. For example, a lossyScale of (2, 0.5, 4) gives a local
                // scale of (0.5, 2, 0.0375).
                Vector3 ls = parent.lossyScale;
                // A near-zero axis would make the inverse scale blow up, so the root is destroyed
                // and null is returned.
                if (Mathf.Abs(ls.x) < 0.0001f || Mathf.Abs(ls.y) < 0.0001f || Mathf.Abs(ls.z) < 0.0001f)
                {
                    Object.Destroy(root);
                    return null;
                }
                root.transform.localScale = new Vector3(1f / ls.x, 1f / ls.y, 0.15f / ls.z);
                BoxScreen bs = root.AddComponent<BoxScreen>();
                bs._root = root.transform;
                // The bounds have zero depth, so the single back face sits 0.05 local units behind
                // the root.
                bs._b = new Bounds(Vector3.zero, new Vector3(w, h, 0f));
                bs._ground = false;
                bs._faces.Add(MakeFace(root.transform, bs._b, false, GameFont()));
                bs.Relayout(false);
                Plugin.Log.LogInfo("[COMMANDER] screen on the stand button");
                return bs;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[COMMANDER] stand screen: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Measures every renderer under the root, inactive ones included, in root space. This has
        /// to happen before MakeFace adds its quads; otherwise the new quads would enlarge the
        /// measured bounds.
        /// </summary>
        void Build(Transform root)
        {
            Bounds b = new Bounds(Vector3.zero, Vector3.zero);
            bool first = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Bounds lb = r.localBounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick the sign per axis (bit 0 for x, bit 1 for y, bit 2 for
                    // z), so i = 5 gives the corner (+x, -y, +z). Together the eight values cover
                    // every corner of the box.
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = root.InverseTransformPoint(r.transform.TransformPoint(corner));
                    // The first corner seeds the bounds so that the root origin isn't swept in.
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no renderers, or bounds that are flat in x or y, a unit cube at the origin is
            // used instead.
            if (!first || b.size.x < 0.0001f || b.size.y < 0.0001f)
                b = new Bounds(Vector3.zero, Vector3.one);
            TMP_FontAsset f = GameFont();

            _root = root;
            _b = b;
            _ground = true;
            _faces.Add(MakeFace(root, b, true, f));
            _faces.Add(MakeFace(root, b, false, f));
            Relayout(true);
            Plugin.Log.LogInfo("[COMMANDER] box screen on the extraction box (size " + b.size.x.ToString("0.00") + " x " + b.size.y.ToString("0.00") + ", centre y " + b.center.y.ToString("0.00") + ", font " + (f == null ? "default" : f.name) + ")");
        }

        /// <summary>
        /// The face sits 0.05 past max z (front) or min z (back). The front face is turned 180
        /// degrees about y so its negative-z children point away from the box, as they do on the
        /// back face.
        /// </summary>
        static Face MakeFace(Transform root, Bounds b, bool front, TMP_FontAsset font)
        {
            Face f = new Face();
            GameObject go = new GameObject(front ? "LW Screen F" : "LW Screen B");
            go.layer = root.gameObject.layer;
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(b.center.x, b.center.y, front ? b.max.z + 0.05f : b.min.z - 0.05f);
            go.transform.localRotation = front ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;

            // These starting sizes scale with the full height. Relayout later repositions and
            // resizes the hand and labels, but never the panel.
            float W = b.size.x, H = b.size.y;
            float fist = Mathf.Min(W, H);
            Quad(go.transform, "Panel", _whiteTex, new Color(0.05f, 0.06f, 0.07f, 1f), new Vector3(0, 0, 0), W * 0.94f, H * 0.94f);
            // Every hand starts as a red palm until Show sets it.
            f.Hand = Quad(go.transform, "Hand", _palmTex, Red, new Vector3(0, H * 0.2f, -0.15f), fist * 0.36f, fist * 0.36f);
            f.Label = Text(go.transform, "Label", new Vector3(0, -H * 0.02f, -0.3f), W * 0.86f, H * 0.12f, Orange, font);
            f.Money = Text(go.transform, "Money", new Vector3(0, -H * 0.2f, -0.3f), W * 0.86f, H * 0.24f, Yellow, font);
            f.Goal = Text(go.transform, "Goal", new Vector3(0, -H * 0.37f, -0.3f), W * 0.86f, H * 0.09f, new Color(1f, 0.93f, 0.2f, 0.7f), font);
            return f;
        }

        static Renderer Quad(Transform parent, string name, Texture2D tex, Color col, Vector3 pos, float w, float h)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            // The primitive's collider is removed so the screen doesn't take part in physics
            // queries.
            Collider c = go.GetComponent<Collider>();
            if (c != null) Destroy(c);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = new Vector3(w, h, 1f);
            Renderer r = go.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Each quad gets its own material, so Show can change one hand's texture and colour
            // through sharedMaterial without touching any other quad.
            Material m = new Material(_shader) { mainTexture = tex };
            m.color = col;
            r.sharedMaterial = m;
            return r;
        }

        // auto-sized, like the HUD text: bigger when it fits, smaller
        // if it does not, so it runs as large as the screen allows
        static TextMeshPro Text(Transform parent, string name, Vector3 pos, float w, float h, Color col, TMP_FontAsset font)
        {
            // The rect size is in local units. With no wrapping and overflow allowed, auto-sizing
            // between 0.5 and 400 is the only thing that fits the text into the rect.
            GameObject go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            TextMeshPro t = go.AddComponent<TextMeshPro>();
            if (font != null) t.font = font;
            t.alignment = TextAlignmentOptions.Center;
            t.color = col;
            t.enableAutoSizing = true;
            t.fontSizeMin = 0.5f;
            t.fontSizeMax = 400f;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.rectTransform.sizeDelta = new Vector2(w, h);
            t.text = "";
            return t;
        }

        // Recheck the ground under the box and stack hand, label, money
        // and goal in the part above it.
        void Relayout(bool logIt)
        {
            if (_root == null) return;
            // The top 6% of height is kept as margin. On the box, the bottom defaults to 30% up
            // from the base unless a ground hit is found.
            _layoutAt = Time.unscaledTime;
            float H = _b.size.y;
            float W = _b.size.x;
            float panelBottom = _b.min.y;
            string how = "whole panel";

            if (_ground) // on the extraction box: top part
            {
                panelBottom = _b.min.y + H * 0.3f;
                how = "no ground found, top 70% used";
                try
                {
                    // The ray starts 0.3 above the top centre and reaches H + 5 down, ignoring
                    // triggers, so it can find floor well below the box.
                    RaycastHit[] hits = Physics.RaycastAll(_root.TransformPoint(new Vector3(_b.center.x, _b.max.y, _b.center.z)) + Vector3.up * 0.3f, Vector3.down, H + 5f, ~0, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    Vector3 bp = Vector3.zero;
                    bool got = false;
                    for (int i = 0; i < hits.Length; i++)
                    {
                        Collider c = hits[i].collider;
                        // Hits on the box itself or on a player are skipped, so someone standing
                        // by the box isn't mistaken for the ground.
                        if (c == null || c.transform.IsChildOf(_root) || c.GetComponentInParent<PlayerAvatar>() != null) continue;
                        if (hits[i].distance < best) { best = hits[i].distance; bp = hits[i].point; got = true; }
                    }
                    if (got)
                    {
                        float y = _root.InverseTransformPoint(bp).y;
                        // The bottom goes 4% above the ground, clamped to at most max - 0.4H. For
                        // example, with H = 2 and ground at -0.8 the bottom is -0.72, the top
                        // 0.88, and avail 1.6.
                        panelBottom = Mathf.Clamp(y + H * 0.04f, _b.min.y, _b.max.y - H * 0.4f);
                        how = "ground at y " + y.ToString("0.00") + " (box bottom " + _b.min.y.ToString("0.00") + ")";
                    }
                }
                catch { }
            }
            float panelTop = _b.max.y - H * 0.06f;
            // The 0.2 floor keeps sizes positive when the bottom reaches above the top.
            float avail = Mathf.Max(0.2f, panelTop - panelBottom);
            string sig = avail.ToString("0.00") + "|" + panelTop.ToString("0.00");
            if (sig == _layoutSig) return;
            _layoutSig = sig;

            // With avail 1.6 and a wide box, fist = 0.544, and the hand centre lands at 0.88 -
            // 0.304 = 0.576 before the centre offset.
            float fist = Mathf.Min(W * 0.5f, avail * 0.34f); // capped, so it stays a round dot
            foreach (Face f in _faces)
            {
                if (f == null || f.Hand == null) continue;
                // The face object sits at the bounds' centre y, so each target height is shifted
                // by that centre to be relative to the face.
                SetY(f.Hand.transform, panelTop - avail * 0.19f - _b.center.y);
                f.Hand.transform.localScale = new Vector3(fist, fist, 1f);
                SetText(f.Label, panelTop - avail * 0.41f - _b.center.y, W * 0.86f, avail * 0.11f);
                SetText(f.Money, panelTop - avail * 0.58f - _b.center.y, W * 0.86f, avail * 0.2f);
                SetText(f.Goal, panelTop - avail * 0.76f - _b.center.y, W * 0.86f, avail * 0.1f);
            }
            if (logIt) Plugin.Log.LogInfo("[COMMANDER] screen layout: " + how + "; the text stack uses " + avail.ToString("0.00") + " of " + H.ToString("0.00") + " box height");
        }

        static void SetY(Transform t, float y)
        {
            Vector3 p = t.localPosition;
            t.localPosition = new Vector3(p.x, y, p.z);
        }

        static void SetText(TextMeshPro t, float y, float w, float h)
        {
            if (t == null) return;
            SetY(t.transform, y);
            t.rectTransform.sizeDelta = new Vector2(w, h);
        }

        // Cheap to call every frame: only writes what changed.
        System.Nullable<bool> _ready;
        /// <summary>
        /// Together with _ready, which stays null until the first call, these hold the last values
        /// written. On the first call every field on every face is written.
        /// </summary>
        string _label = "", _money = "", _goal = "";
        internal void Show(bool ready, string label, string money, string goal)
        {
            // Only box screens re-check, so a floor that appears or moves is picked up within
            // about two seconds; Relayout itself returns early when nothing changed.
            if (_ground && Time.unscaledTime - _layoutAt > 2f) Relayout(true);
            bool first = !_ready.HasValue;
            foreach (Face f in _faces)
            {
                if (f == null || f.Hand == null) continue;
                if (first || _ready != ready)
                {
                    f.Hand.sharedMaterial.mainTexture = ready ? _fistTex : _palmTex;
                    f.Hand.sharedMaterial.color = ready ? Green : Red;
                }
                // The label is rewritten when ready flips even if its text is the same, because
                // its colour follows ready.
                if (first || _ready != ready || _label != label)
                {
                    f.Label.text = label;
                    f.Label.color = ready ? Green : Orange;
                }
                if (first || _money != money) f.Money.text = money;
                if (first || _goal != goal) f.Goal.text = goal;
            }
            // The cache is updated after the loop, so every face is compared against the same
            // previous values.
            _ready = ready; _label = label; _money = money; _goal = goal;
        }
    }
}
