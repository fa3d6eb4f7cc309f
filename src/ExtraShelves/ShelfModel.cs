/*
 * Describes one shelf unit in local space and builds it in separate passes: BuildBody adds box
 * colliders, BuildFrame emits the matching visible boxes through a Baker, BuildVolumes places item
 * volumes and BuildLamps adds two point lights. The collider and visual passes read the same
 * constants, so moving a board or divider changes both, though visuals usually stop at Inner where
 * colliders span the full HalfLength. Volume positions are kept in an unscaled space and only go
 * through P when instantiated, while colliders and visuals use the constants directly. The volume
 * table is built once at type initialization and only read afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    internal static class ShelfModel
    {
        /// <summary>
        /// Scale factors that P applies to the y and z of stored volume positions; x is left
        /// unscaled.
        /// </summary>
        internal const float SY = 0.9041f;
        internal const float SZ = 0.6611f;

        /// <summary>
        /// Z positions of the four front posts. They also bound the board spans: Board1 is open
        /// between Dividers[2] and Dividers[3], and Board2 and Board3 start at Dividers[0], which
        /// leaves a tall bay from -Inner to -1.983 with only Board4 above it.
        /// </summary>
        internal static readonly float[] Dividers = new[] { -1.983f, -0.661f, 0.661f, 1.983f };

        /// <summary>
        /// Front and back x faces of the unit; their span of 1.1858 is the depth of the base, end
        /// walls and header.
        /// </summary>
        internal const float Front = -0.6235f;
        internal const float Back = 0.5623f;
        internal const float HalfLength = 3.4395f;
        internal const float Side = 0.04f;
        /// <summary>
        /// Inner face of each end wall (3.3995), used as the end of every board that meets a wall.
        /// </summary>
        internal const float Inner = HalfLength - Side;

        /// <summary>
        /// Top surfaces of the base and the four boards; each board hangs BoardThick below its
        /// value.
        /// </summary>
        internal const float Base = 0.4286f;
        internal const float Board1 = 0.9375f;
        internal const float Board2 = 1.4646f;
        internal const float Board3 = 1.9736f;
        internal const float Board4 = 2.4836f;
        internal const float BoardThick = 0.03f;
        internal const float HeaderBottom = 3.05f;

        /// <summary>
        /// Step riser height and the run of its slope: atan2(0.30, 0.40) tilts the slope about
        /// 36.87 degrees and its length comes to 0.5.
        /// </summary>
        internal const float StepH = 0.30f;
        internal const float StepGap = 0.30f;
        internal const float StepTop = 0.50f;
        internal const float StepSlope = 0.40f;

        /// <summary>
        /// Height of the lip along the front of the tall bay and the x/y of the rail that runs over
        /// that bay.
        /// </summary>
        internal const float TallLip = 0.10f;
        internal const float TallBarX = 0.33f;
        internal const float TallBarY = 1.55f;

        /// <summary>
        /// The cap spans CapBottom to Top, 0.063 thick, above the header block that starts at
        /// HeaderBottom.
        /// </summary>
        internal const float CapBottom = 3.84f;
        internal const float Top = 3.903f;

        /// <summary>
        /// The ledge spans x from LedgeFront to Front with its upper face at LedgeTop.
        /// </summary>
        internal const float LedgeFront = -0.95f;
        internal const float LedgeTop = 3.09f;
        internal const float StageX = -0.79f;
        internal const float MaxHeight = 3.92f;

        internal static readonly Color LampColor = new Color(0.8235f, 0.6157f, 0.3608f);
        internal const float LampRange = 5.8f;
        internal const float LampIntensity = 2.4f;

        internal static readonly Vector3 GuardCenter = new Vector3(0f, 1.95f, 0f);
        internal static readonly Vector3 GuardHalf = new Vector3(0.625f, 1.955f, 3.45f);

        /// <summary>
        /// Maps a stored volume position into shelf space; an upgrade slot stored at (-0.254,
        /// 0.666, 4.728) lands near (-0.254, 0.602, 3.126), inside HalfLength.
        /// </summary>
        internal static Vector3 P(float x, float y, float z)
        {
            return new Vector3(x, y * SY, z * SZ);
        }

        /// <summary>
        /// One item slot: its kind, unscaled position, and yaw and roll in degrees; Roll stays zero
        /// except on the tall slots.
        /// </summary>
        private struct Volume
        {
            public SemiFunc.itemVolume Kind;
            public Vector3 Pos;
            public float Yaw;
            public float Roll;
        }

        /// <summary>
        /// Yields 72 slots: 25 upgrade, 9 healthPack, 1 large, 12 medium, 22 small and 3
        /// large_high, which are the totals Holds reports.
        /// </summary>
        private static List<Volume> MakeVolumes()
        {
            var volumes = new List<Volume>();
            var depths = new[] { 4.728f, 4.35f, 4.002f, 3.632f, 3.274f };
            // Five heights by five depths give a 5 x 5 grid of upgrade slots, all at yaw -90.
            foreach (var py in new[] { 0.666f, 1.23f, 1.813f, 2.375f, 2.939f })
            {
                foreach (var pz in depths)
                {
                    volumes.Add(new Volume
                    {
                        Kind = SemiFunc.itemVolume.upgrade,
                        Pos = new Vector3(-0.254f, py, pz),
                        Yaw = -90f
                    });
                }
            }
            // Each of three heights gets a group of three healthPack slots, one at yaw 180 and two
            // at yaw 90.
            foreach (var py in new[] { 1.857f, 2.422f, 2.98f })
            {
                volumes.Add(new Volume { Kind = SemiFunc.itemVolume.healthPack, Pos = new Vector3(-0.0581f, py, 2.0f), Yaw = 180f });
                volumes.Add(new Volume { Kind = SemiFunc.itemVolume.healthPack, Pos = new Vector3(0.27f, py, 1.417f), Yaw = 90f });
                volumes.Add(new Volume { Kind = SemiFunc.itemVolume.healthPack, Pos = new Vector3(0.27f, py, 2.531f), Yaw = 90f });
            }
            // Scaled z is about 1.308, which puts this slot in the gap Board1 leaves between
            // Dividers[2] and Dividers[3].
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.large, Pos = new Vector3(-0.125f, 1.021f, 1.978f), Yaw = 0f });
            // The loop value is used as the height here; each height gets two medium slots, and
            // only the lowest (0.742) uses z -0.426 for the second one instead of -0.420.
            foreach (var pz in new[] { 0.742f, 1.303f, 1.888f, 2.452f, 3.015f })
            {
                volumes.Add(new Volume { Kind = SemiFunc.itemVolume.medium, Pos = new Vector3(-0.161f, pz, 0.412f), Yaw = 180f });
                volumes.Add(new Volume { Kind = SemiFunc.itemVolume.medium, Pos = new Vector3(-0.161f, pz, pz < 0.8f ? -0.426f : -0.420f), Yaw = 180f });
            }
            // Three heights by four z rows give twelve small slots.
            var rowsZ = new[] { -1.333f, -1.784f, -2.234f, -2.687f };
            foreach (var py in new[] { 0.674f, 2.374f, 2.935f })
            {
                foreach (var pz in rowsZ)
                {
                    volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(-0.254f, py, pz), Yaw = -90f });
                }
            }
            // The remaining small slots at the two middle heights mix yaw -180 and -90 and use
            // their own z spacing, so they are listed one by one.
            const float plusX = -0.254f;
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.236f, -1.25f), Yaw = -180f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.236f, -1.557f), Yaw = -180f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.238f, -1.863f), Yaw = -180f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.228f, -2.234f), Yaw = -90f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.228f, -2.687f), Yaw = -90f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.804f, -1.333f), Yaw = -90f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.804f, -1.784f), Yaw = -90f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.815f, -2.163f), Yaw = -180f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.815f, -2.465f), Yaw = -180f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.small, Pos = new Vector3(plusX, 1.815f, -2.770f), Yaw = -180f });
            // Tall slots about 0.6807 apart that scale to z -2.24, -2.69 and -3.14, inside the
            // tall bay that has no Board2 or Board3.
            const float tallX = 0.10f;
            const float tallY = 1.277f;
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.large_high, Pos = new Vector3(tallX, tallY, -3.3882923f), Yaw = -180f, Roll = 10 });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.large_high, Pos = new Vector3(tallX, tallY, -4.0689764f), Yaw = -180f, Roll = 10 });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.large_high, Pos = new Vector3(tallX, tallY, -4.7496600f), Yaw = -180f, Roll = 10 });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.medium, Pos = new Vector3(-0.161f, 3.031f, -3.594f), Yaw = 180f });
            volumes.Add(new Volume { Kind = SemiFunc.itemVolume.medium, Pos = new Vector3(-0.161f, 3.031f, -4.426f), Yaw = 180f });
            // Every slot at raw y 2.9 or above, except large_high, moves 0.17 toward negative x
            // with a floor of -0.45; an upgrade slot at -0.254 ends at -0.424 and a medium at
            // -0.161 ends at -0.331.
            for (int i = 0; i < volumes.Count; i++)
            {
                var v = volumes[i];
                if (v.Pos.y >= 2.9f && v.Kind != SemiFunc.itemVolume.large_high)
                {
                    v.Pos.x = Mathf.Max(-0.45f, v.Pos.x - 0.17f);
                    // Volume is a struct, so the changed copy must be written back or the shift is
                    // lost.
                    volumes[i] = v;
                }
            }
            return volumes;
        }

        /// <summary>
        /// Filled once by the static initializer; VolumeCount and Holds read the same list that
        /// BuildVolumes instantiates.
        /// </summary>
        private static readonly List<Volume> Volumes = MakeVolumes();
        internal static int VolumeCount { get { return Volumes.Count; } }

        /// <summary>
        /// Linear count of slots of one kind; a kind with no slots gives 0.
        /// </summary>
        internal static int Holds(SemiFunc.itemVolume kind)
        {
            int n = 0;
            foreach (var v in Volumes)
            {
                if (v.Kind == kind) n++;
            }
            return n;
        }

        /// <summary>
        /// Adds every collider as a separate BoxCollider on one child named ESS Body on layer 0;
        /// only the step slope gets its own child because it needs a rotation. Each call creates
        /// another body under root.
        /// </summary>
        internal static void BuildBody(Transform root, bool step)
        {
            var body = new GameObject("ESS Body");
            body.layer = 0;
            body.transform.SetParent(root, false);
            // bw is 1.1858 and cx is -0.0306, the full depth and its center between Front and
            // Back.
            const float bw = Back - Front;
            const float cx = (Front + Back) * 0.5f;
            const float frontX = -0.6f;
            const float backX = Back - Side;
            // Board colliders run from x -0.6 to the back panel's front face at 0.5223. That makes
            // boardCx -0.03885 and depth 1.1223.
            const float boardCx = (frontX + backX) * 0.5f;
            const float depth = backX - frontX;
            Collider(body, new Vector3(cx, Base * 0.5f, 0f), new Vector3(bw, Base, 2f * HalfLength));
            // These board spans match the VisualBoard calls in BuildFrame; change both together or
            // the visible boards and their colliders drift apart.
            Board(body, Board1, Dividers[3], Inner, boardCx, depth);
            Board(body, Board1, Dividers[0], Dividers[2], boardCx, depth);
            Board(body, Board2, Dividers[0], Inner, boardCx, depth);
            Board(body, Board3, Dividers[0], Inner, boardCx, depth);
            Board(body, Board4, -Inner, Inner, boardCx, depth);
            // Back panel from the top of the base up to the header, full length.
            Collider(body, new Vector3(Back - Side * 0.5f, (Base + HeaderBottom) * 0.5f, 0f),
                new Vector3(Side, HeaderBottom - Base, 2f * HalfLength));
            // For the tall bay: center z -2.69125 and length 1.4165, from -Inner to Dividers[0].
            float tallCz = (Dividers[0] - Inner) * 0.5f;
            float tz = Inner - -Dividers[0];
            // A low lip on top of Base at the front of the tall bay, plus a 0.05-square bar along
            // the bay at the rail position.
            Collider(body, new Vector3(-0.5835f, Base + TallLip * 0.5f, tallCz),
                new Vector3(Side * 2f, TallLip, tz));
            Collider(body, new Vector3(TallBarX, TallBarY, tallCz), new Vector3(0.05f, 0.05f, tz));
            if (step)
            {
                // The riser spans x -1.4235 to -0.9235; the slope below it uses the same position
                // and angle as the visual slope in BuildFrame.
                Collider(body, new Vector3(-1.1735f, StepH * 0.5f, 0f),
                    new Vector3(0.5f, StepH, 2f * HalfLength));
                var slope = new GameObject("ESS Step Slope") { layer = 0 };
                slope.transform.SetParent(body.transform, false);
                slope.transform.localPosition = new Vector3(-1.6235f, 0.13f, 0f);
                slope.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(StepH, StepSlope) * Mathf.Rad2Deg);
                slope.AddComponent<BoxCollider>().size = new Vector3(Mathf.Sqrt(StepH * StepH + StepSlope * StepSlope), Side, 2f * HalfLength);
            }
            // End walls fill the gap from Inner to HalfLength at each end, floor to Top.
            Collider(body, new Vector3(cx, Top * 0.5f, HalfLength - Side * 0.5f),
                new Vector3(bw, Top, Side));
            Collider(body, new Vector3(cx, Top * 0.5f, -HalfLength + Side * 0.5f),
                new Vector3(bw, Top, Side));
            // Header block from HeaderBottom to Top closes the unit above Board4.
            Collider(body, new Vector3(cx, (HeaderBottom + Top) * 0.5f, 0f),
                new Vector3(bw, Top - HeaderBottom, 2f * HalfLength));
        }

        /// <summary>
        /// top is the board's upper face; z0 must be below z1 for a positive length.
        /// </summary>
        private static void Board(GameObject body, float top, float z0, float z1, float cx, float depth)
        {
            Collider(body, new Vector3(cx, top - BoardThick * 0.5f, (z0 + z1) * 0.5f),
                new Vector3(depth, BoardThick, z1 - z0));
        }

        /// <summary>
        /// Each call adds another BoxCollider to go, so all body colliders share one object.
        /// </summary>
        private static void Collider(GameObject go, Vector3 center, Vector3 size)
        {
            var col = go.AddComponent<BoxCollider>();
            col.center = center;
            col.size = size;
        }

        /// <summary>
        /// Instantiates one ItemVolume child per slot and returns how many were made, which equals
        /// VolumeCount.
        /// </summary>
        internal static int BuildVolumes(Transform root)
        {
            int layer = 7;
            string tag = null;
            // Copies the layer and tag of any ItemVolume already in the scene so the new ones
            // match it; with none found, layer 7 and no tag are used.
            var sample = UnityEngine.Object.FindObjectOfType<ItemVolume>();
            if (sample != null)
            {
                layer = sample.gameObject.layer;
                tag = sample.gameObject.tag;
            }
            int n = 0;
            foreach (var vol in Volumes)
            {
                var go = new GameObject("Item Volume " + vol.Kind);
                go.layer = layer;
                // Unity throws when assigning a tag that isn't defined, so the assignment is
                // guarded and a failure keeps the default tag.
                if (!string.IsNullOrEmpty(tag) && tag != "Untagged")
                {
                    try { go.tag = tag; } catch { }
                }
                go.transform.SetParent(root, false);
                go.transform.localPosition = P(vol.Pos.x, vol.Pos.y, vol.Pos.z);
                // Yaw turns the slot around y and Roll tilts it around z, which only affects the
                // large_high slots.
                go.transform.localRotation = Quaternion.Euler(0f, vol.Yaw, vol.Roll);
                var iv = go.AddComponent<ItemVolume>();
                iv.itemVolume = vol.Kind;
                iv.itemSecretShopType = SemiFunc.itemSecretShopType.none;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Visible counterpart of BuildBody: emits boxes into the Baker with palette colors, adding
        /// decorative trim, posts, header, cap, optional step and optional glow strips.
        /// </summary>
        internal static void BuildFrame(Baker b, Palette pal, ShelfLook look)
        {
            const float bw = Back - Front;
            const float cx = (Front + Back) * 0.5f;
            // Inset by BoardThick on each side with the center shifted +0.03, so the base runs
            // from Front + 0.06 to Back, and its length stops at the end walls' inner faces.
            b.Box(Layer.Solid, pal.Frame, new Vector3(cx + BoardThick, Base * 0.5f, 0f),
                new Vector3(bw - 2f * BoardThick, Base, 2f * Inner));
            b.Box(Layer.Solid, pal.Trim, new Vector3(Front + Side * 0.5f, Base - 0.025f, 0f),
                new Vector3(Side, Side * 1.25f, 2f * Inner));
            // Dark kick strip at the floor, 0.6 of the frame color.
            b.Box(Layer.Solid, Darker(pal.Frame, 0.6f), new Vector3(Front + 0.05f, 0.05f, 0f),
                new Vector3(Side * 0.5f, TallLip, 2f * Inner));
            const float frontX = -0.6f;
            const float backX = Back - Side;
            VisualBoard(b, pal, Board1, Dividers[3], Inner, frontX, backX);
            VisualBoard(b, pal, Board1, Dividers[0], Dividers[2], frontX, backX);
            VisualBoard(b, pal, Board2, Dividers[0], Inner, frontX, backX);
            VisualBoard(b, pal, Board3, Dividers[0], Inner, frontX, backX);
            VisualBoard(b, pal, Board4, -Inner, Inner, frontX, backX);
            b.Box(Layer.Solid, pal.Back, new Vector3(Back - Side * 0.5f, (Base + HeaderBottom) * 0.5f, 0f),
                new Vector3(Side, HeaderBottom - Base, 2f * Inner));
            // s takes -1 and 1 for the two end walls and their front trim.
            for (int s = -1; s <= 1; s += 2)
            {
                b.Box(Layer.Solid, pal.Frame, new Vector3(cx, Top * 0.5f, s * (HalfLength - Side * 0.5f)),
                    new Vector3(bw, Top, Side));
                b.Box(Layer.Solid, pal.Trim, new Vector3(Front - 0.006f, HeaderBottom * 0.5f,
                    s * (HalfLength - Side * 0.5f)), new Vector3(0.012f, HeaderBottom, 0.024f));
            }
            // One thin post at the front for each divider, from Base to HeaderBottom.
            foreach (var dz in Dividers)
            {
                b.Box(Layer.Solid, pal.Frame, new Vector3(Front + BoardThick * 0.5f, (Base + HeaderBottom) * 0.5f, dz),
                    new Vector3(BoardThick, HeaderBottom - Base, BoardThick));
            }
            float tallCz = (Dividers[0] - Inner) * 0.5f;
            float tz = Inner - -Dividers[0];
            b.Box(Layer.Solid, pal.Trim, new Vector3(-0.5835f, Base + TallLip * 0.5f, tallCz), new Vector3(Side * 2f, TallLip, tz));
            // The rail length tz is put on the local y scale; Euler(90, 0, 0) turns local y onto z
            // so it runs along the bay.
            b.Add(MeshKit.Cylinder, Layer.Shiny, new Color(0.78f, 0.80f, 0.84f),
                new Vector3(TallBarX, TallBarY, tallCz), Quaternion.Euler(90f, 0f, 0f), new Vector3(Side, tz, Side));
            // Two brackets tie the rail to the back panel, set BoardThick in from the bay ends, at
            // z = tallCz plus or minus 0.67825.
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(Layer.Shiny, new Color(0.60f, 0.62f, 0.66f),
                    new Vector3((TallBarX + Back) * 0.5f, TallBarY, tallCz + side * (tz * 0.5f - BoardThick)),
                    new Vector3(Back - TallBarX, Side, BoardThick));
            }
            b.Box(Layer.Solid, pal.Header, new Vector3(cx, (HeaderBottom + CapBottom) * 0.5f, 0f),
                new Vector3(bw, CapBottom - HeaderBottom, 2f * Inner));
            b.Box(Layer.Solid, pal.Trim, new Vector3(Front - 0.004f, CapBottom - 0.02f, 0f),
                new Vector3(0.012f, Side * 0.625f, 2f * Inner));
            // The cap sticks out 0.02 past Front and 0.01 past each end wall.
            b.Box(Layer.Solid, pal.Frame, new Vector3(cx - 0.01f, (CapBottom + Top) * 0.5f, 0f),
                new Vector3(bw + 0.02f, Top - CapBottom, 2f * HalfLength + 0.02f));
            if (look.Step)
            {
                var stepCol = Darker(pal.Frame, 0.85f);
                float riserCx = -1.1735f;
                b.Box(Layer.Solid, stepCol, new Vector3(riserCx, StepH * 0.5f, 0f),
                    new Vector3(0.5f, StepH, 2f * HalfLength));
                // Groove strips every StepGap from -3.2895 while z stays below 3.3395, which makes
                // 23 strips.
                for (float z = -HalfLength + StepGap * 0.5f; z < HalfLength - 0.1f; z += StepGap)
                {
                    b.Box(Layer.Shiny, new Color(0.62f, 0.64f, 0.68f), new Vector3(riserCx, StepH + 0.004f, z),
                        new Vector3(0.44f, 0.008f, 0.02f));
                }
                // Same angle, length and position as the slope collider in BuildBody.
                float slopeA = Mathf.Atan2(StepH, StepSlope) * Mathf.Rad2Deg;
                b.Box(Layer.Solid, stepCol, new Vector3(-1.6235f, 0.13f, 0f),
                    new Vector3(Mathf.Sqrt(StepH * StepH + StepSlope * StepSlope), Side, 2f * HalfLength),
                    Quaternion.Euler(0f, 0f, slopeA));
                b.Box(Layer.Solid, pal.Trim, new Vector3(-0.9435f, 0.302f, 0f),
                    new Vector3(Side, 0.012f, 2f * HalfLength));
                b.Box(Layer.Solid, pal.Trim, new Vector3(-1.4035f, 0.302f, 0f),
                    new Vector3(Side, 0.012f, 2f * HalfLength));
            }
            // The ledge is 0.3265 deep, centered at x -0.78675.
            const float stageW = Front - LedgeFront;
            const float stageCx = (LedgeFront + Front) * 0.5f;
            b.Box(Layer.Solid, pal.Frame, new Vector3(stageCx, LedgeTop - Side * 0.5f, 0f),
                new Vector3(stageW, Side, 2f * HalfLength));
            b.Box(Layer.Solid, pal.Trim, new Vector3(LedgeFront - 0.006f, LedgeTop - Side * 0.5f, 0f),
                new Vector3(0.012f, 0.045f, 2f * HalfLength));
            // Glow strips are only baked when Glow is positive.
            if (look.Glow > 0f)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five strips centered at z -2.644, -1.322, 0, 1.322 and 2.644, each 1.05
                    // long.
                    float z = (i - 2) * 1.322f;
                    b.Box(Layer.Glow, pal.Strip, new Vector3(stageCx, LedgeTop - 0.045f, z),
                        new Vector3(0.12f, 0.012f, 1.05f));
                }
            }
        }

        /// <summary>
        /// A board slab from x0 to x1 plus a thin trim strip just in front of x0.
        /// </summary>
        private static void VisualBoard(Baker b, Palette pal, float top, float z0, float z1, float x0, float x1)
        {
            b.Box(Layer.Solid, pal.Board, new Vector3((x0 + x1) * 0.5f, top - BoardThick * 0.5f, (z0 + z1) * 0.5f),
                new Vector3(x1 - x0, BoardThick, z1 - z0));
            b.Box(Layer.Solid, pal.Trim, new Vector3(x0 - 0.008f, top - 0.035f, (z0 + z1) * 0.5f), new Vector3(0.016f, 0.05f, z1 - z0));
        }

        /// <summary>
        /// Scales only the RGB channels and forces alpha to 1; (0.5, 0.4, 0.2) with k = 0.6 gives
        /// (0.3, 0.24, 0.12).
        /// </summary>
        internal static Color Darker(Color c, float k)
        {
            return new Color(c.r * k, c.g * k, c.b * k, 1f);
        }

        /// <summary>
        /// Creates two shadowless point lights in front of the shelf, near ledge height, at z -1.7
        /// and 1.7, and returns them to the caller.
        /// </summary>
        internal static Light[] BuildLamps(Transform parent, Color color)
        {
            var result = new Light[2];
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject("ESS Lamp");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = new Vector3(-0.75f, 2.98f, i == 0 ? -1.7f : 1.7f);
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                light.range = LampRange;
                light.intensity = LampIntensity;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.Auto;
                result[i] = light;
            }
            return result;
        }
    }
}
