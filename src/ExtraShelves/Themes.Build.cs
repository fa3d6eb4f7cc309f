using System;
using UnityEngine;

namespace ExtraShelves
{
    // The pieces themselves, added on top of the shelf. A chosen look decides what is on and how
    // many variants, Auto decides the rest.
    
    static partial class Themes
    {
        /// <summary>
        /// Only the resolved look is built, and each piece is switched on separately through
        /// look.On.
        /// </summary>
        internal static void Decorate(Baker b, ShelfLook look, string seed)
        {
            // One random stream per build, so the same seed and theme always give the same layout.
            // Every draw from r shifts all later values, so adding or reordering a draw moves
            // every piece built after it.
            var r = new System.Random(Hash(seed) ^ ((int)look.Theme * 7919));
            switch (look.Theme)
            {
                case ShelfTheme.Christmas: Christmas(b, look, r); break;
                case ShelfTheme.Halloween: Halloween(b, look, r); break;
                case ShelfTheme.Spring: Spring(b, look, r); break;
                case ShelfTheme.Easter: Easter(b, look, r); break;
                case ShelfTheme.NewYear: NewYear(b, look, r); break;
                // Anything that is not one of the five seasons, Auto included, gets the Classic
                // pieces.
                default: Classic(b, look, r); break;
            }
        }

        /// <summary>
        /// This is a 32-bit FNV-1a hash, so a seed gives the same number on every run. A null seed
        /// hashes like the empty string.
        /// </summary>
        static int Hash(string s)
        {
            unchecked
            {
                int h = (int)2166136261; string t = s ?? "";
                // The multiply is meant to wrap; unchecked keeps it from throwing in a checked
                // build.
                for (int i = 0; i < t.Length; i++) h = (h ^ t[i]) * 16777619;
                return h;
            }
        }

        /// <summary>
        /// Uniform between a and b, with b excluded.
        /// </summary>
        static float Rn(System.Random r, float a, float b) { return a + (float)r.NextDouble() * (b - a); }

        // Turning the pieces round the vertical axis, and facing them to the front.
        static Quaternion Yaw(float deg) { return Quaternion.Euler(0, deg, 0); }
        /// <summary>
        /// A quarter turn about y, which the stars and icons use to face out from the header.
        /// </summary>
        static Quaternion FaceFront { get { return Quaternion.Euler(0, 90f, 0); } }

        static void Classic(Baker b, ShelfLook look, System.Random r)
        {
            if (look.On(ShelfTheme.Classic, "Tags"))
            {
                // little price tags along the front of each board
                float[] rows = { ShelfModel.Base, ShelfModel.Board1, ShelfModel.Board2, ShelfModel.Board3, ShelfModel.Board4 };
                Color[] tagC = { C(0.85f, 0.15f, 0.12f), C(0.15f, 0.55f, 0.85f), C(0.2f, 0.7f, 0.3f) };
                // The spacing shrinks as Amount grows and is floored at 0.5. Amount 1 gives 0.44
                // and 15 tags per row; 0.5 or less gives 0.88.
                foreach (float ty in rows)
                    for (float z = -3.2f; z <= 3.2f; z += 0.44f / Mathf.Max(0.5f, look.Amount))
                    {
                        b.Box(Layer.Solid, White, new Vector3(-0.62f, ty - 0.035f, z), new Vector3(0.008f, 0.04f, 0.07f));
                        b.Box(Layer.Solid, tagC[r.Next(tagC.Length)], new Vector3(-0.6255f, ty - 0.035f, z + 0.02f), new Vector3(0.004f, 0.015f, 0.015f));
                    }
            }

            // The backboard is shared, so it is built once when either piece is on.
            bool neon = look.On(ShelfTheme.Classic, "Neon"), marquee = look.On(ShelfTheme.Classic, "Marquee");
            if (neon || marquee)
            {
                // The sign behind both pieces: a dark backboard on the header.
                float neonX = -0.6415f;
                b.Box(Layer.Solid, C(0.03f, 0.03f, 0.05f), new Vector3(neonX, 3.485f, 0f), new Vector3(0.03f, 0.63f, 3.1f));
                // A chrome rim across the top of the sign...
                b.Box(Layer.Shiny, C(0.75f, 0.77f, 0.8f), new Vector3(neonX - 0.002f, 3.808f, 0f), new Vector3(0.034f, 0.016f, 3.13f));
                // ...and the same strip across the bottom.
                b.Box(Layer.Shiny, C(0.75f, 0.77f, 0.8f), new Vector3(neonX - 0.002f, 3.162f, 0f), new Vector3(0.034f, 0.016f, 3.13f));
            }
            if (neon)
            {
                // EXTRA SHOP in neon tubes on the header, centred, with a pink underline.
                float nH = 0.3f, neonX = -0.6735f, nL = NeonWidth("EXTRA", nH), sL = NeonWidth("SHOP", nH);
                float nGap = 0.22f, nZ = (nL + nGap + sL) * 0.5f, textY = 3.33f, tubeY = 3.255f;
                NeonText(b, "EXTRA", neonX, nZ, textY, nH, NeonCyan);
                // Text runs toward -z, so SHOP starts after EXTRA's width plus the gap.
                NeonText(b, "SHOP", neonX, nZ - nL - nGap, textY, nH, NeonPink);
                NeonTube(b, new Vector3(neonX, tubeY, nZ), new Vector3(neonX, tubeY, nZ - nL - nGap - sL), NeonPink, 0.014f);
            }
            if (marquee)
            {
                // A frame of chasing bulbs round the sign: along the top, down one side, along the
                // bottom and up the other side, numbered in one run so the chase goes all the way round.
                float boardX = -0.6635f, t = 0.105f;
                float cT = 3.76f, cB = 3.21f;
                // One running index over all four sides keeps the chase continuous round the
                // corners.
                int sc = 0;
                // The 1.551 bound leaves room for float drift, so the corner bulb is still laid.
                for (float z = SignZ; z >= -1.551f; z -= t)
                    b.Light(new Vector3(boardX, cT, z), 0.042f, BulbWarm, Blinky.Chase, sc++);
                float follow = cT - t;
                for (; follow > cB + 0.03f; follow -= t)
                    b.Light(new Vector3(boardX, follow, -1.55f), 0.042f, BulbWarm, Blinky.Chase, sc++);
                for (float z = -1.55f; z <= 1.551f; z += t)
                    b.Light(new Vector3(boardX, cB, z), 0.042f, BulbWarm, Blinky.Chase, sc++);
                for (float y = cB + t; y < cT - 0.03f; y += t)
                    b.Light(new Vector3(boardX, y, SignZ), 0.042f, BulbWarm, Blinky.Chase, sc++);
                // Two yellow rings of bulbs at each end of the sign, each with its own icon — stars
                // on the first shelf, a dollar and a lightning bolt on the second.
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 o = new Vector3(-0.6435f, 3.6f, side * 2.5f);
                    b.Cyl(Layer.Solid, C(0.03f, 0.03f, 0.05f), o, 0.36f, 0.02f, Quaternion.Euler(0, 0, 90f));
                    // A chrome rim round the ring.
                    b.Cyl(Layer.Shiny, C(0.75f, 0.77f, 0.8f), o + new Vector3(0.003f, 0, 0), 0.375f, 0.012f, Quaternion.Euler(0, 0, 90f));
                    for (int i = 0; i < 18; i++)
                    {
                        float a = i * Mathf.PI * 2f / 18f;
                        // Multiplying z by side mirrors the ring, so the two rings chase in mirror
                        // image.
                        b.Light(o + new Vector3(-0.02f, Mathf.Sin(a) * 0.15f, Mathf.Cos(a) * 0.15f * side), 0.038f, BulbYellow, Blinky.Chase, i);
                    }
                    // Variant 0 gets stars; any other variant gets the dollar and the bolt.
                    if (look.Variant == 0)
                        b.Add(MeshKit.Star, Layer.Glow, side > 0 ? NeonCyan : NeonPink, o + new Vector3(-0.03f, 0, 0), FaceFront, Vector3.one * 0.17f);
                    else if (side > 0)
                        DollarIcon(b, o + new Vector3(-0.03f, 0, 0), NeonCyan);
                    else
                        BoltIcon(b, o + new Vector3(-0.03f, 0, 0), NeonPink);
                }
            }

            if (look.On(ShelfTheme.Classic, "Trim"))
            {
                // Thin neon rods up both front edges and along the top.
                for (int side = -1; side <= 1; side += 2)
                {
                    float z = side * 3.4195f;
                    NeonTube(b, new Vector3(-0.6485f, 0.5f, z), new Vector3(-0.6485f, 2.95f, z), NeonCyan, 0.016f);
                }
                NeonTube(b, new Vector3(-0.6535f, 3.868f, 3.3995001f), new Vector3(-0.6535f, 3.868f, -3.3995001f), NeonPink, 0.014f);
            }
            if (look.On(ShelfTheme.Classic, "Gumball"))
            { if (look.Variant == 0) Gumball(b, new Vector3(X, Stage, 2.12f), r); else CashRegister(b, new Vector3(X, Stage, 2.12f)); }
            if (look.On(ShelfTheme.Classic, "Plant"))
            { if (look.Variant == 0) Plant(b, new Vector3(X, Stage, -3.05f), r); else { Trophy(b, new Vector3(X, Stage, -3.05f)); GoldBars(b, new Vector3(X, Stage, -2.62f)); } }
            if (look.On(ShelfTheme.Classic, "Bots"))
            {
                // Little robots on the ledge: some waving, some standing, one sitting on the edge
                Color[] bc = { C(0.9f, 0.2f, 0.2f), C(0.2f, 0.5f, 0.95f), C(0.25f, 0.8f, 0.3f), C(0.95f, 0.8f, 0.2f), C(0.7f, 0.35f, 0.9f), C(1f, 0.55f, 0.15f) };
                // The start colour is random, and the four robots take k onward modulo 6, so they
                // always differ. The 6 must match bc's length.
                int k = r.Next(bc.Length);
                if (look.Variant == 0)
                {
                    Bot(b, new Vector3(X, Stage, -1.86f), bc[k % 6], -35f, BotPose.Wave);
                    Bot(b, new Vector3(X, Stage, -2.2f), bc[(k + 1) % 6], 35f, BotPose.Stand);
                    // The second pair appears only at Amount 1 or more.
                    if (look.Amount >= 1f)
                    {
                        Bot(b, new Vector3(-0.85f, Stage, 2.62f), bc[(k + 2) % 6], -15f, BotPose.Sit);
                        Bot(b, new Vector3(X, Stage, 3.02f), bc[(k + 3) % 6], -40f, BotPose.Wave);
                    }
                }
                else
                {
                    Bot(b, new Vector3(-0.85f, Stage, -1.9f), bc[(k + 3) % 6], 15f, BotPose.Sit);
                    Bot(b, new Vector3(X, Stage, -2.25f), bc[(k + 4) % 6], 30f, BotPose.Wave);
                    if (look.Amount >= 1f)
                    {
                        Bot(b, new Vector3(X, Stage, 2.6f), bc[(k + 5) % 6], -35f, BotPose.Stand);
                        Bot(b, new Vector3(X, Stage, 2.95f), bc[k % 6], 35f, BotPose.Wave);
                    }
                }
            }
        }

        // --- neon -------------------------------------------------------

        /// <summary>
        /// A neon tube: a glowing cylinder between two points with a round ball at each end.
        /// </summary>
        static void NeonTube(Baker b, Vector3 a, Vector3 c, Color col, float thick)
        {
            Vector3 d = c - a;
            float l = d.magnitude;
            // Near-zero tubes are skipped, since they would divide by l and give LookRotation a
            // zero direction.
            if (l < 0.001f) return;
            // Euler(90,0,0) turns the mesh's up axis onto forward, and LookRotation turns forward
            // onto the tube's direction. So the cylinder's height runs from a to c.
            b.Add(MeshKit.Cylinder, Layer.Glow, col, (a + c) * 0.5f,
                Quaternion.LookRotation(d / l) * Quaternion.Euler(90f, 0, 0), new Vector3(thick, l, thick));
            b.Ball(Layer.Glow, col, a, thick);
            b.Ball(Layer.Glow, col, c, thick);
        }

        /// <summary>How wide a run of neon letters is at this height — letters plus the gaps between them.</summary>
        static float NeonWidth(string text, float h) { return text.Length * 0.6f * h + (text.Length - 1) * 0.28f * h; }

        /// <summary>
        /// Text in neon tubes. The glyphs are strokes on a 0..1 grid with a 0.6 advance.
        /// </summary>
        static void NeonText(Baker b, string text, float x, float zLeft, float yBase, float h, Color col)
        {
            float z = zLeft;
            foreach (char ch in text)
            {
                float[] segs;
                // A character without a glyph draws nothing but still advances, so it acts as a
                // space.
                if (Glyphs.TryGetValue(ch, out segs))
                    for (int i = 0; i + 3 < segs.Length; i += 4)
                    {
                        // Glyph x runs left to right, which is toward -z here.
                        Vector3 a = new Vector3(x, yBase + segs[i + 1] * h, z - segs[i] * h);
                        Vector3 c = new Vector3(x, yBase + segs[i + 3] * h, z - segs[i + 2] * h);
                        NeonTube(b, a, c, col, h * 0.085f);
                    }
                // This must stay equal to the advance in NeonWidth, or the centring in Classic is
                // off.
                z -= (0.6f + 0.28f) * h;
            }
        }
    }
}
