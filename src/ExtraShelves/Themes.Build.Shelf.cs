using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    // The season pieces themselves — a branch of Themes.Build that keeps the shared helpers there
    // and adds only its own meshes.
    
    static partial class Themes
    {
        static readonly Color White = C(0.95f, 0.95f, 0.95f);
        static readonly Color Black = C(0.03f, 0.03f, 0.03f);
        static readonly Color Gold = C(1f, 0.78f, 0.25f);
        static readonly Color Wood = C(0.4f, 0.25f, 0.13f);
        static readonly Color Leaf = C(0.18f, 0.55f, 0.2f);

        // Paints for the patterns on eggs; declared after White, which it uses.
        static readonly Color[] PaintColors = {
            White, C(1f, 0.95f, 0.55f), C(0.35f, 0.45f, 0.95f),
            C(0.95f, 0.3f, 0.55f), C(0.2f, 0.65f, 0.4f), C(1f, 0.55f, 0.15f) };

        /// <summary>
        /// Only Sit changes the shape under the body; Wave only raises one arm.
        /// </summary>
        enum BotPose { Stand, Wave, Sit }

        /// <summary>
        /// A little toy robot: boxy body and head, a dark visor with glowing eyes, wheels at the
        /// bottom — or, sitting, legs dangling over the ledge. Spring's robots reuse it.
        /// </summary>
        static void Bot(Baker b, Vector3 at, Color col, float yaw, BotPose pose)
        {
            // Every offset below is in the robot's own frame, so the yaw turns the whole figure.
            // Its face is on the -x side.
            Quaternion q = Yaw(yaw);
            Color dark = C(0.12f, 0.12f, 0.14f), shade = ShelfModel.Darker(col, 0.7f);
            float bob = 0f;
            if (pose == BotPose.Sit)
            {
                // Sitting on the front edge of the ledge, legs dangling over it.
                for (int s = -1; s <= 1; s += 2)
                {
                    b.Cyl(Layer.Solid, shade, at + q * new Vector3(-0.07f, -0.01f, s * 0.035f), 0.035f, 0.10f, q * Quaternion.Euler(0, 0, 80f));
                    b.Cyl(Layer.Solid, shade, at + q * new Vector3(-0.12f, -0.07f, s * 0.035f), 0.035f, 0.09f, q);
                    b.Ball(Layer.Solid, dark, at + q * new Vector3(-0.13f, -0.12f, s * 0.035f), new Vector3(0.06f, 0.03f, 0.045f), q);
                }
                bob = -0.08f;   // body and head come down to sit
            }
            else
            {
                for (int s = -1; s <= 1; s += 2)   // two wheels under it
                {
                    b.Cyl(Layer.Solid, shade, at + q * new Vector3(0f, 0.05f, s * 0.035f), 0.035f, 0.10f, q);
                    b.Ball(Layer.Solid, dark, at + q * new Vector3(-0.01f, 0.01f, s * 0.035f), new Vector3(0.06f, 0.025f, 0.045f), q);
                }
            }
            b.Ball(Layer.Solid, col, at + q * new Vector3(0, 0.17f + bob, 0), new Vector3(0.13f, 0.15f, 0.13f), q);          // body
            Vector3 head = at + q * new Vector3(0, 0.33f + bob, 0);
            b.Ball(Layer.Solid, col, head, new Vector3(0.19f, 0.17f, 0.18f), q);                                              // head
            b.Ball(Layer.Shiny, C(0.05f, 0.06f, 0.08f), head + q * new Vector3(-0.072f, 0, 0), new Vector3(0.055f, 0.11f, 0.15f), q);   // visor
            for (int s = -1; s <= 1; s += 2)
            {
                b.Ball(Layer.Glow, C(0.95f, 0.97f, 1f), head + q * new Vector3(-0.094f, 0.005f, s * 0.035f), 0.03f);          // glowing eye
                b.Ball(Layer.Solid, Black, head + q * new Vector3(-0.108f, 0.005f, s * 0.035f), 0.012f);                     // pupil
            }
            // arms coming down the sides of the body
            for (int s = -1; s <= 1; s += 2)
            {
                // Wave swings only the s > 0 arm, 150° up. The other arms hang 15° out from the
                // body.
                Quaternion ar = (pose == BotPose.Wave && s > 0) ? q * Quaternion.Euler(-150f, 0, 0) : q * Quaternion.Euler(s * 15f, 0, 0);
                Vector3 sh = at + q * new Vector3(0f, 0.22f + bob, s * 0.075f);
                b.Cyl(Layer.Solid, shade, sh + ar * new Vector3(0, -0.06f, 0), 0.03f, 0.12f, ar);
                // the hand sits at the end of the arm
                b.Ball(Layer.Solid, dark, sh + ar * new Vector3(0, -0.125f, 0), 0.04f);
            }
        }

        // --- candy ------------------------------------------------------

        /// <summary>
        /// A gumball machine: a red base and cabinet with a chrome coin door, a chrome bowl rim, the
        /// gumballs heaped inside the glass, and a red lid with a knob.
        /// </summary>
        static void Gumball(Baker b, Vector3 at, System.Random r)
        {
            Color red = C(0.85f, 0.12f, 0.12f), chrome = C(0.78f, 0.8f, 0.84f);
            b.Cyl(Layer.Solid, red, at + new Vector3(0, 0.015f, 0), 0.16f, 0.03f);                     // base plate
            b.Cyl(Layer.Solid, red, at + new Vector3(0, 0.09f, 0), 0.11f, 0.13f);                     // cabinet
            b.Box(Layer.Shiny, chrome, at + new Vector3(-0.056f, 0.10f, 0f), new Vector3(0.01f, 0.05f, 0.05f));   // coin door
            b.Cyl(Layer.Shiny, chrome, at + new Vector3(-0.064f, 0.10f, 0f), 0.025f, 0.01f, Quaternion.Euler(0, 0, 90f));
            b.Cyl(Layer.Shiny, chrome, at + new Vector3(0, 0.16f, 0), 0.13f, 0.012f);                 // bowl rim
            Vector3 c0 = at + new Vector3(0, 0.255f, 0);
            Color[] balls = { C(1f, 0.3f, 0.3f), C(1f, 0.85f, 0.2f), C(0.3f, 0.6f, 1f),
                              C(0.4f, 0.9f, 0.4f), C(1f, 0.55f, 0.85f), C(1f, 0.6f, 0.2f), White };
            // Each gumball takes four draws from r, so changing the count of 34 shifts everything
            // built after it.
            for (int i = 0; i < 34; i++)
            {
                // The square root spreads the balls evenly over the disc's area instead of
                // bunching them at the middle.
                float a = (float)r.NextDouble() * 6.283f, rad = Mathf.Sqrt((float)r.NextDouble()) * 0.07f;
                // Heights run from 0.075 below the globe centre to 0.01 above it, so the heap
                // fills the lower part.
                float dy = -0.075f + (float)r.NextDouble() * 0.085f;
                b.Ball(Layer.Solid, balls[r.Next(balls.Length)], c0 + new Vector3(Mathf.Cos(a) * rad, dy, Mathf.Sin(a) * rad), 0.032f);
            }
            b.Cyl(Layer.Solid, red, at + new Vector3(0, 0.36f, 0), 0.08f, 0.03f);                     // lid
            b.Ball(Layer.Solid, red, at + new Vector3(0, 0.385f, 0), 0.035f);                         // lid knob
            // The globe centre goes to b.Glass, with 0.2 in w.
            b.Glass.Add(new Vector4(c0.x, c0.y, c0.z, 0.2f));                                         // the glass globe
        }

        /// <summary>
        /// A plant in a terracotta pot: a rim, soil, and a ring of tall leaves.
        /// </summary>
        static void Plant(Baker b, Vector3 at, System.Random r)
        {
            Color pot = C(0.72f, 0.38f, 0.22f), soil = C(0.2f, 0.13f, 0.08f);
            // A tapered pot that flares up from the ledge.
            b.Cone(Layer.Solid, pot, at + new Vector3(0, 0.065f, 0), 0.15f, 0.13f, Quaternion.Euler(180, 0, 0));
            b.Cyl(Layer.Solid, ShelfModel.Darker(pot, 0.85f), at + new Vector3(0, 0.125f, 0), 0.16f, 0.025f);   // pot rim
            b.Cyl(Layer.Solid, soil, at + new Vector3(0, 0.122f, 0), 0.13f, 0.02f);                   // soil
            // Nine leaves 40° apart, plus up to 20° of jitter, so they cover the full circle.
            for (int i = 0; i < 9; i++)
            {
                float a = i * 40f + (float)r.NextDouble() * 20f, tilt = 6f + (float)r.NextDouble() * 16f;
                float len = 0.22f + (float)r.NextDouble() * 0.16f;
                Quaternion q = Quaternion.Euler(0, a, tilt);
                // A long leaf radiating from the middle of the pot.
                b.Ball(Layer.Solid, i % 2 == 0 ? Leaf : C(0.28f, 0.6f, 0.25f),
                    at + new Vector3(0, 0.13f, 0) + q * new Vector3(0f, len * 0.5f, 0f),
                    new Vector3(0.05f, len, 0.02f), q);
            }
        }

        // --- christmas ----------------------------------------------------------

        static void Christmas(Baker b, ShelfLook look, System.Random r)
        {
            Color red = C(0.8f, 0.08f, 0.1f), green = C(0.1f, 0.42f, 0.18f), darkgreen = C(0.05f, 0.28f, 0.11f);
            Color[] bulbs = { C(1, 0.15f, 0.12f), C(1f, 0.75f, 0.2f), C(0.25f, 0.5f, 1f), C(0.3f, 1f, 0.35f) };
            if (look.On(ShelfTheme.Christmas, "Garland"))
            {
                // A garland along the ledge, with a coloured bulb at every third ball. The spacing
                // grows with the square root of the amount.
                float gs = 0.075f / Mathf.Max(0.6f, Mathf.Sqrt(look.Amount));
                // Amount 1 gives 0.075 between balls. The spacing is floored at 0.6, so Amount
                // 0.36 or less gives 0.125.
                int i = 0; for (float z = -3.3f; z <= 3.3f; z += gs, i++)
                {
                    // The garland sags between its hanging points.
                    float dip = Mathf.Abs(Mathf.Sin((z + 3.3f) / 0.825f * Mathf.PI * 0.5f));
                    // |sin| is zero every 1.65 along z, at -3.3, -1.65, 0, 1.65 and 3.3. So the
                    // garland hangs in four swags, up to 0.07 deep.
                    float gy = 3.06f - dip * 0.07f;
                    b.Ball(Layer.Solid, i % 3 == 0 ? darkgreen : green, new Vector3(-0.98f, gy, z), Rn(r, 0.08f, 0.1f));
                    // A bulb sits at every third ball, and i / 3 steps through the bulb colours
                    // one per bulb.
                    if (i % 3 == 0) b.Add(MeshKit.Bulb, Layer.Solid, bulbs[(i / 3) % bulbs.Length], new Vector3(-1.025f, gy - 0.03f, z), Quaternion.identity, Vector3.one * 0.045f);
                }
            }
            if (look.On(ShelfTheme.Christmas, "Lights")) LedString(b, bulbs, look, false);   // no bottom row at Christmas
            if (look.On(ShelfTheme.Christmas, "Tree")) { if (look.Variant == 0) Tree(b, new Vector3(X, Stage, 0f), r, bulbs); else GingerbreadHouse(b, new Vector3(X, Stage, 0f), r); }
            if (look.On(ShelfTheme.Christmas, "Snowman"))
            { if (look.Variant == 0) { Snowman(b, new Vector3(X, Stage, 1.7f), red); Snowman(b, new Vector3(X, Stage, -1.7f), C(0.15f, 0.35f, 0.75f)); } else { Nutcracker(b, new Vector3(X, Stage, 1.7f), red); Nutcracker(b, new Vector3(X, Stage, -1.7f), C(0.15f, 0.3f, 0.7f)); } }
            if (look.On(ShelfTheme.Christmas, "Gifts"))
            {
                Color[] giftC = { red, C(0.12f, 0.45f, 0.22f), C(0.2f, 0.35f, 0.8f), C(0.85f, 0.7f, 0.25f), C(0.9f, 0.9f, 0.9f) };
                float[] spots = { 0.72f, -0.72f, 2.45f, -2.45f, 2.78f, -2.78f, 2.15f, -2.15f };
                // The spots come in ± pairs, so an even count stays symmetric; there are at most
                // eight gifts.
                int count = Mathf.Min(spots.Length, look.Count(4));
                for (int i = 0; i < count; i++)
                {
                    // Gold and white wraps get a red ribbon and the rest gold, so the ribbon
                    // always stands out.
                    Color wrap = giftC[r.Next(giftC.Length)], rib = (wrap == giftC[3] || wrap == giftC[4]) ? red : Gold;
                    float s = Rn(r, 0.16f, 0.24f);
                    // The extra gift's draws from r happen only when Amount is over 1, so Amount
                    // changes the layout of everything built later.
                    Gift(b, new Vector3(X + Rn(r, -0.03f, 0.03f), Stage, spots[i]), s, wrap, rib, Rn(r, -20f, 20f));
                    // one more, smaller, on top of it now and then
                    if (look.Amount > 1f && r.NextDouble() < 0.5)
                        Gift(b, new Vector3(X, Stage + s, spots[i]), s * 0.6f, giftC[r.Next(giftC.Length)], Gold, Rn(r, -30f, 30f));
                }
            }
            if (look.On(ShelfTheme.Christmas, "Snow"))
            {
                // snow lying on top of the shelf and on the ledge
                float f = -0.0306f;
                // One count serves both layers, so the top and the ledge always get the same
                // number of patches.
                int n = look.Count(9);
                for (int i = 0; i < n; i++)
                {
                    // The patches spread evenly from -3.1 to 3.1. A single patch goes in the
                    // middle, which also keeps n - 1 from being zero.
                    float z = Mathf.Lerp(-3.1f, 3.1f, n == 1 ? 0.5f : (float)i / (n - 1)) + Rn(r, -0.15f, 0.15f);
                    b.Ball(Layer.Solid, White, new Vector3(f + Rn(r, -0.2f, 0.2f), 3.903f, z),
                        new Vector3(Rn(r, 0.7f, 1f), 0.06f, Rn(r, 0.6f, 0.9f)), Yaw(Rn(r, 0, 180f)));
                }
                for (int i = 0; i < n; i++)
                    b.Ball(Layer.Solid, White, new Vector3(X + Rn(r, -0.08f, 0.08f), Stage, Rn(r, -3.2f, 3.2f)),
                        new Vector3(Rn(r, 0.12f, 0.25f), 0.035f, Rn(r, 0.12f, 0.3f)), Yaw(Rn(r, 0, 180f)));
            }
            if (look.On(ShelfTheme.Christmas, "Canes"))
            {
                // red and white striped corner posts with a hook
                for (int side = -1; side <= 1; side += 2)
                {
                    float z = side * 3.4095001f;   // flush with the board's face
                    // Twenty-nine blocks of 0.1 stack from 0 to 2.9, alternating red and white;
                    // the hook starts where they stop.
                    for (int i = 0; i < 29; i++)
                    {
                        float y = i * 0.1f;
                        b.Box(Layer.Solid, i % 2 == 0 ? red : White, new Vector3(-0.6535f, y + 0.05f, z), new Vector3(0.05f, 0.1f, 0.05f));
                    }
                    for (int i = 0; i <= 6; i++)
                    {
                        // Seven balls make a half circle from the post top. It ends 0.14 nearer
                        // the middle, so each hook curls inward.
                        float ang = Mathf.PI * i / 6f;
                        Vector3 cp = new Vector3(-0.6535f, 2.9f + Mathf.Sin(ang) * 0.07f, z - side * (0.07f - Mathf.Cos(ang) * 0.07f));
                        b.Ball(Layer.Solid, i % 2 == 0 ? red : White, cp, 0.05f);
                    }
                }
            }
            if (look.On(ShelfTheme.Christmas, "Sign"))
            {
                Color[] word = { C(1, 0.18f, 0.15f), C(0.25f, 1f, 0.35f), C(1f, 0.82f, 0.25f) };
                // The backboards run from 0.96 to 0.18 and from -0.18 to -1.6, leaving a gap
                // between the words.
                SignBoard(b, 0.96f, 0.18f, C(0.03f, 0.1f, 0.05f));
                SignBoard(b, -0.18f, -1.6f, C(0.03f, 0.1f, 0.05f));
                DotText(b, "MERRY", 0.94f, SignY1, 0.026f, word);
                // Each letter is six pitches wide, 0.156 at 0.026. CHRISTMAS ends at -0.2 - 8 ×
                // 0.156 - 4 × 0.026 = -1.552, inside the board's -1.6.
                DotText(b, "CHRISTMAS", -0.2f, SignY1, 0.026f, word);
            }
            if (look.On(ShelfTheme.Christmas, "Globes"))
            {
                // Snow globes along the ledge, alternating a tree and a little house inside.
                float[] gz = { 1.22f, -1.22f, 3.12f, -3.12f };
                // At most four globes; even indices hold a tree and odd ones a house.
                int n = Mathf.Min(gz.Length, look.Count(2));
                for (int i = 0; i < n; i++)
                    SnowGlobe(b, new Vector3(X, Stage, gz[i]), i % 2 == 0, red);
            }
            // Snowfall is set from Amount here rather than built as meshes.
            if (look.On(ShelfTheme.Christmas, "Snowfall"))
                b.Snowfall = look.Amount;
        }

        /// <summary>
        /// A snow globe: a wooden base with a gold band, a little scene inside — a tree or a small
        /// house on a mound of snow — and a highlight on the glass.
        /// </summary>
        static void SnowGlobe(Baker b, Vector3 at, bool tree, Color red)
        {
            b.Cyl(Layer.Solid, Wood, at + new Vector3(0, 0.03f, 0), 0.17f, 0.06f);
            b.Cone(Layer.Solid, ShelfModel.Darker(Wood, 0.8f), at + new Vector3(0, 0.072f, 0), 0.165f, 0.025f);   // cap
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.062f, 0), 0.175f, 0.012f);                             // gold band
            // The scene sits round c, and c is also what goes to b.Globes for the swirl.
            Vector3 c = at + new Vector3(0f, 0.16f, 0f);
            b.Ball(Layer.Solid, White, c + new Vector3(0, -0.064f, 0), new Vector3(0.164f, 0.024f, 0.164f), Quaternion.identity);   // the scene's snow
            if (tree)
            {
                b.Cyl(Layer.Solid, Wood, c + new Vector3(0, -0.048f, 0), 0.012f, 0.02f);
                b.Cone(Layer.Solid, C(0.08f, 0.4f, 0.16f), c + new Vector3(0, -0.026f, 0), 0.075f, 0.065f);
                b.Cone(Layer.Solid, C(0.1f, 0.47f, 0.18f), c + new Vector3(0, -0.004f, 0), 0.055f, 0.05f);
                b.Add(MeshKit.Star, Layer.Glow, Gold, c + new Vector3(0, 0.024f, 0), FaceFront, Vector3.one * 0.03f);
            }
            else
            {
                b.Box(Layer.Solid, red, c + new Vector3(0, -0.034f, 0), new Vector3(0.05f, 0.04f, 0.06f));
                b.Box(Layer.Solid, White, c + new Vector3(0, -0.012f, 0.016f), new Vector3(0.056f, 0.008f, 0.04f), Quaternion.Euler(-40f, 0, 0));
                b.Box(Layer.Solid, White, c + new Vector3(0, -0.012f, -0.016f), new Vector3(0.056f, 0.008f, 0.04f), Quaternion.Euler(40f, 0, 0));
                b.Box(Layer.Glow, C(1f, 0.8f, 0.35f), c + new Vector3(-0.026f, -0.034f, 0), new Vector3(0.002f, 0.016f, 0.014f));
            }
            b.Ball(Layer.Glow, C(0.9f, 0.96f, 1f), c + new Vector3(-0.072f, 0.04f, 0.032f), new Vector3(0.006f, 0.04f, 0.02f), Quaternion.Euler(-30f, 0, 0));   // the glass
            b.Globes.Add(new Vector4(c.x, c.y, c.z, 0.2f));   // where the snow swirls
        }

        /// <summary>
        /// A Christmas tree on the middle of the ledge: a little trunk, three tiers of branches and a
        /// gold star, hung with baubles and lights chasing in a spiral up it.
        /// </summary>
        static void Tree(Baker b, Vector3 at, System.Random r, Color[] bulbs)
        {
            Color dark = C(0.07f, 0.36f, 0.14f), light = C(0.09f, 0.44f, 0.17f);
            b.Cyl(Layer.Solid, Wood, at + new Vector3(0, 0.05f, 0), 0.07f, 0.1f);                       // trunk
            // The three tiers are centred at 0.25, 0.43 and 0.58, with heights 0.32, 0.27 and 0.2.
            // TreeRadius repeats these spans, so change both together.
            b.Cone(Layer.Solid, dark, at + new Vector3(0, 0.25f, 0), 0.46f, 0.32f);
            b.Cone(Layer.Solid, light, at + new Vector3(0, 0.43f, 0), 0.36f, 0.27f);
            b.Cone(Layer.Solid, dark, at + new Vector3(0, 0.58f, 0), 0.24f, 0.2f);
            b.Add(MeshKit.Star, Layer.Glow, Gold, at + new Vector3(0, 0.74f, 0), FaceFront, Vector3.one * 0.15f);
            Color[] baubles = { C(0.85f, 0.1f, 0.12f), Gold, C(0.2f, 0.4f, 0.9f), C(0.85f, 0.85f, 0.9f) };
            for (int i = 0; i < 9; i++)   // baubles on the front half of the tree
            {
                // Angles from 110° to 250° have a negative cosine, so the baubles land on the -x
                // face, 0.01 outside the branches.
                float h = Rn(r, 0.13f, 0.58f), a = Rn(r, 110f, 250f) * Mathf.Deg2Rad, rad = TreeRadius(h) + 0.01f;
                b.Ball(Layer.Shiny, baubles[i % baubles.Length], at + new Vector3(Mathf.Cos(a) * rad, h, Mathf.Sin(a) * rad), 0.04f);
            }
            for (int i = 0; i < 34; i++)   // lights in a spiral up the tree
            {
                // 34 lights climb from 0.12 to 0.64, turning 0.554 rad each, about three turns in
                // all. The + π starts them on the -x side.
                float h = Mathf.Lerp(0.12f, 0.64f, i / 33f), a = i * 0.5543987f + Mathf.PI, rad = TreeRadius(h) + 0.012f;
                // The chase index runs up the spiral, so the chase climbs the tree.
                b.Light(at + new Vector3(Mathf.Cos(a) * rad, h, Mathf.Sin(a) * rad), 0.03f, bulbs[i % bulbs.Length], Blinky.Chase, i, 0f, 1f, 3.2f);
            }
        }

        /// <summary>
        /// How far the tree's branches reach out at a height: the widest of its three cone tiers there.
        /// </summary>
        static float TreeRadius(float h)
        {
            // The floor at 0 and the max over the tiers give the outermost branch at that height.
            // Example: at 0.3 the bottom tier gives 0.079 and the middle one 0.177, so the result
            // is 0.177.
            return Mathf.Max(Mathf.Max(Mathf.Max(0f, ConeAt(h, 0.09f, 0.41f, 0.23f)),
                                             ConeAt(h, 0.295f, 0.565f, 0.18f)),
                                             ConeAt(h, 0.48f, 0.68f, 0.12f));
        }

        /// <summary>
        /// Each tier is treated as a cone: full radius at y0, tapering straight to 0 at y1, and 0
        /// outside that span. y0 and y1 are the drawn cone's centre ± half its height, and radius
        /// is half its width.
        /// </summary>
        static float ConeAt(float h, float y0, float y1, float radius)
        {
            return (h < y0 || h > y1) ? 0f : radius * (y1 - h) / (y1 - y0);
        }

        /// <summary>
        /// A snowman: three balls with a scarf, an orange carrot nose, coal eyes and buttons,
        /// stick arms, and a black top hat with a red band.
        /// </summary>
        static void Snowman(Baker b, Vector3 at, Color scarf)
        {
            b.Ball(Layer.Solid, White, at + new Vector3(0, 0.13f, 0), 0.28f);
            b.Ball(Layer.Solid, White, at + new Vector3(0, 0.34f, 0), 0.2f);
            b.Ball(Layer.Solid, White, at + new Vector3(0, 0.5f, 0), 0.15f);
            b.Cyl(Layer.Solid, scarf, at + new Vector3(0, 0.435f, 0), 0.15f, 0.04f);                       // scarf
            b.Box(Layer.Solid, scarf, at + new Vector3(-0.07f, 0.38f, 0.04f), new Vector3(0.02f, 0.1f, 0.04f), Quaternion.Euler(10, 0, 0)); // scarf end
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.06f, 0.53f, 0.03f), 0.02f);                     // eye
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.06f, 0.53f, -0.03f), 0.02f);                    // eye
            b.Cone(Layer.Solid, C(1f, 0.5f, 0.1f), at + new Vector3(-0.1f, 0.5f, 0), 0.03f, 0.08f, Quaternion.Euler(0, 0, 90f)); // nose
            for (int i = 0; i < 3; i++) b.Ball(Layer.Solid, Black, at + new Vector3(-0.1f, 0.3f + i * 0.045f, 0), 0.022f);   // buttons
            b.Cyl(Layer.Solid, Black, at + new Vector3(0, 0.575f, 0), 0.15f, 0.015f);                      // hat brim
            b.Cyl(Layer.Solid, Black, at + new Vector3(0, 0.63f, 0), 0.09f, 0.1f);                         // hat
            b.Cyl(Layer.Solid, C(0.75f, 0.1f, 0.1f), at + new Vector3(0, 0.595f, 0), 0.092f, 0.018f);     // hat band
            // arms
            b.Cyl(Layer.Solid, Wood, at + new Vector3(0, 0.37f, 0.15f), 0.012f, 0.16f, Quaternion.Euler(60, 0, 0));
            b.Cyl(Layer.Solid, Wood, at + new Vector3(0, 0.37f, -0.15f), 0.012f, 0.16f, Quaternion.Euler(-60, 0, 0));
        }

        /// <summary>A wrapped present: a box with a ribbon cross and a loop bow.</summary>
        static void Gift(Baker b, Vector3 at, float s, Color wrap, Color ribbon, float yaw)
        {
            Quaternion q = Yaw(yaw);
            Vector3 c = at + new Vector3(0, s * 0.5f, 0);
            // The ribbons are 2% larger than the box so they show on every face; one crosses z and
            // the other x.
            b.Box(Layer.Solid, wrap, c, new Vector3(s, s, s), q);
            b.Box(Layer.Solid, ribbon, c, new Vector3(s * 1.02f, s * 1.02f, s * 0.16f), q);
            b.Box(Layer.Solid, ribbon, c, new Vector3(s * 0.16f, s * 1.02f, s * 1.02f), q);
            // the bow
            Vector3 t = at + new Vector3(0, s + s * 0.08f, 0);
            b.Ball(Layer.Solid, ribbon, t + q * new Vector3(0, 0, s * 0.12f), new Vector3(s * 0.12f, s * 0.16f, s * 0.26f), q * Quaternion.Euler(30f, 0, 0));
            b.Ball(Layer.Solid, ribbon, t + q * new Vector3(0, 0, -s * 0.12f), new Vector3(s * 0.12f, s * 0.16f, s * 0.26f), q * Quaternion.Euler(-30f, 0, 0));
        }

        // --- halloween ------------------------------------------------
        static void Halloween(Baker b, ShelfLook look, System.Random r)
        {
            Color orange = C(0.95f, 0.45f, 0.05f), green = C(0.25f, 0.35f, 0.1f), glow = C(1f, 0.75f, 0.2f);
            // true adds the ledge row, which Christmas leaves off.
            if (look.On(ShelfTheme.Halloween, "Lights")) LedString(b, new[] { C(1, 0.5f, 0.05f), C(0.7f, 0.25f, 1f), C(0.4f, 1f, 0.2f) }, look, true);
            if (look.On(ShelfTheme.Halloween, "Pumpkins"))
            {
                // Pumpkins on the ledge; the two big ones wear a witch hat, or carry a smaller
                // pumpkin on top on the 2nd shelf.
                float[] gz = { 1.7f, -1.7f, 2.85f, -2.85f, 0.95f, -0.95f, 2.3f, -2.3f };
                // The ± pairs fill in order, the two big pumpkins at ±1.7 first; at most eight.
                int n = Mathf.Min(gz.Length, look.Count(4));
                for (int i = 0; i < n; i++)
                {
                    // Only the first two are 0.36, and the conditional draws from r only for the
                    // rest.
                    float d = i < 2 ? 0.36f : Rn(r, 0.22f, 0.3f), yaw = Rn(r, -25f, 25f);
                    Pumpkin(b, new Vector3(X, Stage, gz[i]), d, orange, green, glow, yaw);
                    // The hat rests at 0.74 of the pumpkin's size. On other variants a half-size
                    // pumpkin sits there instead, turned the other way.
                    if (i < 2 && look.Variant == 0) WitchHat(b, new Vector3(X, Stage + d * 0.74f, gz[i]), d);
                    else if (i < 2) Pumpkin(b, new Vector3(X, Stage + d * 0.72f, gz[i]), d * 0.5f, ShelfModel.Darker(orange, 0.92f), green, glow, -yaw);
                }
            }
            // Ghost is built on the floating baker, Cauldron on the main one.
            if (look.On(ShelfTheme.Halloween, "Ghost"))
            { if (look.Variant == 0) Ghost(b.Floating, new Vector3(X, Stage + 0.06f, 0f)); else Cauldron(b, new Vector3(X, Stage, 0f)); }
            if (look.On(ShelfTheme.Halloween, "Candles"))
            {
                float[] cz = { 0.45f, -0.45f, 1.25f, -1.25f, 2.05f, -2.05f };
                int n = Mathf.Min(cz.Length, look.Count(4));
                for (int i = 0; i < n; i++)
                {
                    float h = Rn(r, 0.1f, 0.18f);
                    Vector3 at = new Vector3(X - 0.05f, Stage, cz[i]);
                    b.Cyl(Layer.Solid, C(0.92f, 0.88f, 0.75f), at + new Vector3(0, h * 0.5f, 0), 0.05f, h);
                    b.Ball(Layer.Solid, C(0.9f, 0.86f, 0.72f), at + new Vector3(-0.02f, h * 0.7f, 0.01f), new Vector3(0.015f, 0.05f, 0.015f), Quaternion.identity);  // melted wax
                    // Each candle passes its own random 0..1 value.
                    b.Light(at + new Vector3(0, h + 0.035f, 0), 0.032f, C(1f, 0.68f, 0.15f), Blinky.Flame, 0, Rn(r, 0f, 1f), 1.9f, 0f);
                    b.Embers.Add(at + new Vector3(0, h + 0.06f, 0));   // sparks go up from the wick
                }
            }
            // The two friendly ghosts differ in height (3.23 and 3.29) and scale (0.55 and 0.5),
            // and face opposite ways.
            if (look.On(ShelfTheme.Halloween, "Friends"))
            { if (look.Variant == 0) { FriendlyGhost(b.Floating, new Vector3(X, 3.23f, 0.92f), 0.55f, 20f); FriendlyGhost(b.Floating, new Vector3(X, 3.29f, -0.9f), 0.5f, -20f); } else { BlackCat(b, new Vector3(X, Stage, 0.92f), 25f); BlackCat(b, new Vector3(X, Stage, -0.9f), -25f); } }
            if (look.On(ShelfTheme.Halloween, "Candy"))
            { CandyBucket(b, new Vector3(X, Stage, 2.32f), r); CandyBucket(b, new Vector3(X, Stage, -2.32f), r); }
            if (look.On(ShelfTheme.Halloween, "Grave"))
            { if (look.Variant == 0) { Gravestone(b, new Vector3(X + 0.02f, Stage, 3.2f)); Skull(b, new Vector3(X - 0.02f, Stage, -3.2f)); } else { CrossStone(b, new Vector3(X + 0.02f, Stage, 3.2f)); Gravestone(b, new Vector3(X + 0.02f, Stage, -3.2f)); } }
            // A white mask hanging on a nail at the side of the shelf.
            if (look.On(ShelfTheme.Halloween, "Mask")) Mask(b, new Vector3(-0.6585f, 1.9f, 3.4095001f));
            if (look.On(ShelfTheme.Halloween, "Sign"))
            {
                Color[] word = { C(1f, 0.5f, 0.05f), C(0.75f, 0.3f, 1f) };
                SignBoard(b, 0.96f, 0.18f, C(0.04f, 0.02f, 0.06f));
                SignBoard(b, -0.18f, -1.6f, C(0.04f, 0.02f, 0.06f));
                DotText(b, "HAPPY", 0.94f, SignY1, 0.026f, word);
                DotText(b, "HALLOWEEN", -0.2f, SignY1, 0.026f, word);
            }
            if (look.On(ShelfTheme.Halloween, "Bats"))
            {
                // hanging on strings under the ledge, spread evenly along it
                int n = look.Count(6);
                // Bats spread evenly over ±3 with 0.2 of jitter; a single bat hangs in the middle.
                for (int i = 0; i < n; i++)
                {
                    float z = Mathf.Lerp(-3.0f, 3.0f, n == 1 ? 0.5f : (float)i / (n - 1)) + Rn(r, -0.2f, 0.2f);
                    float rope = Rn(r, 0.08f, 0.18f);
                    // Each bat hangs from 3.05 by its string, so a longer string hangs it lower.
                    Vector3 at = new Vector3(-0.9f, 3.05f - rope, z);
                    // The string's centre is half its length above the bat, so it reaches up to
                    // 3.05.
                    b.Cyl(Layer.Solid, C(0.35f, 0.35f, 0.35f), at + new Vector3(0, rope * 0.5f, 0), 0.004f, rope); // string
                    Bat(b, at, Rn(r, -30f, 30f));
                }
            }
            if (look.On(ShelfTheme.Halloween, "Webs"))
            {
                Color silk = C(0.78f, 0.78f, 0.8f);
                // dir points from the corner toward the middle of the shelf.
                Web(b, 3.3995001f, -1f, silk);                            // left top corner
                Web(b, -3.3995001f, 1f, silk);                            // right top corner
                // Two more webs appear at Amount over 1. This needs ShelfModel.Dividers to hold at
                // least three entries.
                if (look.Amount > 1f)
                {
                    Web(b, ShelfModel.Dividers[1], 1f, silk);             // by the middle dividers
                    Web(b, ShelfModel.Dividers[2], -1f, silk);
                }
            }
        }

        /// <summary>
        /// A pumpkin: a round body with ribs around it, a stem, and a carved face glowing on the
        /// lamp side.
        /// </summary>
        static void Pumpkin(Baker b, Vector3 at, float d, Color orange, Color stem, Color face, float yaw)
        {
            Quaternion q = Yaw(yaw);
            // The body is 0.72 d tall, so a centre at 0.38 d leaves its bottom 0.02 d above at.
            Vector3 c = at + new Vector3(0, d * 0.38f, 0);
            b.Ball(Layer.Solid, orange, c, new Vector3(d * 0.75f, d * 0.72f, d * 0.75f), q);
            // Six ribs sit 60° apart in two alternating shades, turned with the body's yaw.
            for (int i = 0; i < 6; i++)
            {
                float a = i * 60f;
                Vector3 pos = q * (Quaternion.Euler(0, a, 0) * new Vector3(d * 0.2f, 0, 0));
                b.Ball(Layer.Solid, ShelfModel.Darker(orange, i % 2 == 0 ? 1f : 0.85f), c + pos, new Vector3(d * 0.5f, d * 0.74f, d * 0.5f), q * Quaternion.Euler(0, a, 0));
            }
            b.Cyl(Layer.Solid, stem, c + new Vector3(0, d * 0.4f, 0), d * 0.09f, d * 0.18f, Quaternion.Euler(0, 0, 12f));
            // the face: eyes and a mouth on the side toward the lamp
            float fz = c.x - d * 0.465f;
            // The face ignores the yaw: it is placed in world axes on the -x side of the centre,
            // so it keeps facing the front when the body turns.
            b.Box(Layer.Blink, face, new Vector3(fz, c.y + d * 0.1f, c.z + d * 0.14f), new Vector3(0.01f, d * 0.12f, d * 0.12f), Quaternion.Euler(45, 0, 0));
            b.Box(Layer.Blink, face, new Vector3(fz, c.y + d * 0.1f, c.z - d * 0.14f), new Vector3(0.01f, d * 0.12f, d * 0.12f), Quaternion.Euler(45, 0, 0));
            b.Box(Layer.Blink, face, new Vector3(fz, c.y - d * 0.12f, c.z), new Vector3(0.01f, d * 0.08f, d * 0.34f));
            // Orange blocks just in front of the mouth break up the lit slot into teeth.
            b.Box(Layer.Solid, orange, new Vector3(fz - 0.002f, c.y - d * 0.1f, c.z), new Vector3(0.012f, d * 0.03f, d * 0.06f)); // teeth
        }

        static void Ghost(Baker b, Vector3 at)
        {
            Color w = C(0.93f, 0.95f, 1f);
            b.Cone(Layer.Solid, w, at + new Vector3(0, 0.22f, 0), 0.34f, 0.44f);     // body
            b.Ball(Layer.Solid, w, at + new Vector3(0, 0.44f, 0), 0.26f);            // head
            for (int i = 0; i < 6; i++)             // scalloped hem
            {
                float a = i * 60f * Mathf.Deg2Rad;
                b.Ball(Layer.Solid, w, at + new Vector3(Mathf.Cos(a) * 0.15f, 0.02f, Mathf.Sin(a) * 0.15f), 0.09f);
            }
            b.Ball(Layer.Solid, w, at + new Vector3(-0.02f, 0.3f, 0.17f), new Vector3(0.07f, 0.07f, 0.14f), Quaternion.Euler(30f, 0, 0));   // arms
            b.Ball(Layer.Solid, w, at + new Vector3(-0.02f, 0.3f, -0.17f), new Vector3(0.07f, 0.07f, 0.14f), Quaternion.Euler(-30f, 0, 0));
            // face on the lamp side
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.115f, 0.47f, 0.05f), new Vector3(0.02f, 0.05f, 0.035f), Quaternion.identity);
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.115f, 0.47f, -0.05f), new Vector3(0.02f, 0.05f, 0.035f), Quaternion.identity);
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.12f, 0.39f, 0f), new Vector3(0.02f, 0.04f, 0.04f), Quaternion.identity); // mouth
        }

        static void Bat(Baker b, Vector3 at, float yaw)
        {
            Quaternion q = Yaw(yaw);
            Color body = C(0.06f, 0.05f, 0.07f), wing = C(0.12f, 0.08f, 0.14f);
            b.Ball(Layer.Solid, body, at, new Vector3(0.05f, 0.07f, 0.05f), q);                        // body
            // The head hangs below the body because the bat is upside down.
            b.Ball(Layer.Solid, body, at + new Vector3(0, -0.045f, 0), 0.04f);                         // head
            b.Cone(Layer.Solid, body, at + q * new Vector3(0, -0.075f, 0.012f), 0.014f, 0.025f, q * Quaternion.Euler(180, 0, 0));  // ears
            b.Cone(Layer.Solid, body, at + q * new Vector3(0, -0.075f, -0.012f), 0.014f, 0.025f, q * Quaternion.Euler(180, 0, 0));
            for (int s = -1; s <= 1; s += 2)           // folded wings, hanging upside down
            {
                Quaternion wq = q * Quaternion.Euler(s * 25f, 0, 0);
                b.Box(Layer.Solid, wing, at + q * new Vector3(0, 0.005f, s * 0.07f), new Vector3(0.008f, 0.06f, 0.1f), wq);
                b.Box(Layer.Solid, wing, at + q * new Vector3(0, -0.005f, s * 0.12f), new Vector3(0.008f, 0.04f, 0.05f), q * Quaternion.Euler(s * 50f, 0, 0));
            }
            b.Ball(Layer.Glow, C(1, 0.2f, 0.1f), at + q * new Vector3(-0.026f, -0.05f, 0.01f), 0.008f); // eyes glow
            b.Ball(Layer.Glow, C(1, 0.2f, 0.1f), at + q * new Vector3(-0.026f, -0.05f, -0.01f), 0.008f);
        }

        /// <summary>
        /// A friendlier little ghost: round head, body that flares out at the bottom, a scalloped
        /// hem, and a big friendly face with rosy cheeks on the lamp side.
        /// </summary>
        static void FriendlyGhost(Baker b, Vector3 at, float k, float yaw)
        {
            Quaternion q = Yaw(yaw);
            Color w = C(0.95f, 0.97f, 1f), blush = C(1f, 0.7f, 0.75f);
            // k scales every offset and size, so one call can make a smaller ghost.
            b.Cone(Layer.Solid, w, at + new Vector3(0, 0.22f * k, 0), 0.34f * k, 0.44f * k);              // body
            b.Ball(Layer.Solid, w, at + new Vector3(0, 0.44f * k, 0), 0.27f * k);                         // head
            for (int i = 0; i < 6; i++)             // scalloped hem
            {
                float a = i * 60f * Mathf.Deg2Rad;
                b.Ball(Layer.Solid, w, at + new Vector3(Mathf.Cos(a) * 0.15f * k, 0.02f * k, Mathf.Sin(a) * 0.15f * k), 0.09f * k);
            }
            // arms angled up a little
            for (int s = -1; s <= 1; s += 2)
            {
                b.Ball(Layer.Solid, w, at + q * new Vector3(-0.02f * k, 0.32f * k, s * 0.18f * k), new Vector3(0.07f, 0.06f, 0.14f) * k, q * Quaternion.Euler(s * -40f, 0, 0));
                b.Ball(Layer.Solid, Black, at + q * new Vector3(-0.122f * k, 0.48f * k, s * 0.045f * k), 0.045f * k);   // big round eyes
                b.Ball(Layer.Glow, White, at + q * new Vector3(-0.14f * k, 0.495f * k, s * 0.04f * k), 0.014f * k);
                b.Ball(Layer.Solid, blush, at + q * new Vector3(-0.115f * k, 0.42f * k, s * 0.075f * k), new Vector3(0.01f, 0.03f, 0.04f) * k, q);
            } 
            // Five dots make the smile: the middle one drops 0.024 k and the ends not at all.
            for (int n = -2; n <= 2; n++)
                b.Ball(Layer.Solid, Black, at + q * new Vector3(-0.13f * k, (0.41f - 0.012f * (2 - Mathf.Abs(n))) * k, n * 0.018f * k), 0.016f * k); // little curved smile
        }

        /// <summary>
        /// A pumpkin bucket full of sweets: an orange bucket with a face on the lamp side, a darker
        /// rim, a black handle, and wrapped sweets heaped on top.
        /// </summary>
        static void CandyBucket(Baker b, Vector3 at, System.Random r)
        {
            Color orange = C(1f, 0.5f, 0.06f), black = C(0.05f, 0.04f, 0.06f);
            b.Cyl(Layer.Solid, orange, at + new Vector3(0, 0.08f, 0), 0.19f, 0.16f);
            b.Ball(Layer.Solid, orange, at + new Vector3(0, 0.03f, 0), new Vector3(0.19f, 0.07f, 0.19f), Quaternion.identity);
            b.Cyl(Layer.Solid, ShelfModel.Darker(orange, 0.8f), at + new Vector3(0, 0.161f, 0), 0.195f, 0.012f);   // rim
            float fx = at.x - 0.096f;   // the face
            b.Box(Layer.Solid, black, new Vector3(fx, at.y + 0.1f, at.z + 0.035f), new Vector3(0.006f, 0.03f, 0.03f), Quaternion.Euler(45f, 0, 0));
            b.Box(Layer.Solid, black, new Vector3(fx, at.y + 0.1f, at.z - 0.035f), new Vector3(0.006f, 0.03f, 0.03f), Quaternion.Euler(45f, 0, 0));
            b.Box(Layer.Solid, black, new Vector3(fx, at.y + 0.06f, at.z), new Vector3(0.006f, 0.02f, 0.09f));
            for (int i = 0; i <= 8; i++)   // handle
            {
                float a = Mathf.PI * i / 8f;
                // The handle is a half circle from one side of the bucket to the other, rising 0.1
                // above the rim.
                b.Ball(Layer.Solid, black, at + new Vector3(0.02f, 0.165f + Mathf.Sin(a) * 0.1f, Mathf.Cos(a) * 0.09f), 0.014f);
            }
            Color[] sweets = { C(1f, 0.25f, 0.3f), C(0.3f, 0.8f, 1f), C(1f, 0.85f, 0.2f), C(0.6f, 1f, 0.35f), C(0.85f, 0.4f, 1f), White };
            // Each of the fourteen sweets takes six draws from r.
            for (int i = 0; i < 14; i++)
            {
                float a = (float)r.NextDouble() * 6.283f, rad = (float)r.NextDouble() * 0.07f;
                Vector3 p = at + new Vector3(Mathf.Cos(a) * rad, 0.17f + (float)r.NextDouble() * 0.04f, Mathf.Sin(a) * rad);
                Color c = sweets[r.Next(sweets.Length)];
                Quaternion q = Quaternion.Euler(Rn(r, 0f, 180f), Rn(r, 0f, 180f), 0);
                b.Ball(Layer.Solid, c, p, new Vector3(0.035f, 0.022f, 0.022f), q);                                          // sweet
                b.Cone(Layer.Solid, c, p + q * new Vector3(0.026f, 0, 0), 0.02f, 0.016f, q * Quaternion.Euler(0, 0, -90f));   // wrapper twists
                b.Cone(Layer.Solid, c, p + q * new Vector3(-0.026f, 0, 0), 0.02f, 0.016f, q * Quaternion.Euler(0, 0, 90f));
            }
        }

        /// <summary>
        /// A rounded gravestone on a base, with a cross cut into it and a tuft of grass at its foot.
        /// </summary>
        static void Gravestone(Baker b, Vector3 at)
        {
            Color stone = C(0.5f, 0.52f, 0.55f), dark = C(0.22f, 0.23f, 0.25f), grass = C(0.25f, 0.45f, 0.2f);
            b.Box(Layer.Solid, dark, at + new Vector3(0, 0.015f, 0), new Vector3(0.12f, 0.03f, 0.24f));               // base
            b.Box(Layer.Solid, stone, at + new Vector3(0, 0.15f, 0), new Vector3(0.06f, 0.24f, 0.2f));                // body
            b.Cyl(Layer.Solid, stone, at + new Vector3(0, 0.27f, 0), 0.2f, 0.06f, Quaternion.Euler(0, 0, 90f));        // rounded top
            b.Box(Layer.Solid, dark, at + new Vector3(-0.032f, 0.22f, 0), new Vector3(0.006f, 0.12f, 0.025f));         // cross upright
            b.Box(Layer.Solid, dark, at + new Vector3(-0.032f, 0.24f, 0), new Vector3(0.006f, 0.025f, 0.08f));         // cross bar
            b.Ball(Layer.Solid, grass, at + new Vector3(-0.02f, 0.035f, 0.06f), new Vector3(0.05f, 0.03f, 0.07f), Quaternion.identity); // grass
        }

        /// <summary>A skull with dark eye sockets, green eyes glowing in them, and a row of teeth.</summary>
        static void Skull(Baker b, Vector3 at)
        {
            Color bone = C(0.9f, 0.87f, 0.78f), hole = C(0.08f, 0.06f, 0.06f);
            b.Ball(Layer.Solid, bone, at + new Vector3(0, 0.11f, 0), new Vector3(0.15f, 0.14f, 0.13f), Quaternion.identity);   // cranium
            b.Box(Layer.Solid, bone, at + new Vector3(-0.04f, 0.035f, 0), new Vector3(0.07f, 0.05f, 0.08f));                     // jaw
            for (int s = -1; s <= 1; s += 2)
            {
                b.Ball(Layer.Solid, hole, at + new Vector3(-0.062f, 0.115f, s * 0.03f), new Vector3(0.03f, 0.04f, 0.04f), Quaternion.identity);   // eye socket
                b.Light(at + new Vector3(-0.072f, 0.115f, s * 0.03f), 0.016f, C(0.35f, 1f, 0.3f), Blinky.Twinkle, 0, s > 0 ? 0.2f : 0.7f);   // glowing eye
            }
            b.Ball(Layer.Solid, hole, at + new Vector3(-0.07f, 0.08f, 0), new Vector3(0.02f, 0.025f, 0.02f), Quaternion.identity);   // nose
            for (int i = -2; i <= 2; i++)
                b.Box(Layer.Solid, White, at + new Vector3(-0.076f, 0.045f, i * 0.012f), new Vector3(0.006f, 0.014f, 0.009f));   // teeth
        }

        /// <summary>A white mask hanging by a string on a nail, with eye holes and little round holes.</summary>
        static void Mask(Baker b, Vector3 at)
        {
            Color face = C(0.92f, 0.9f, 0.85f), hole = C(0.06f, 0.05f, 0.05f);
            b.Cyl(Layer.Shiny, C(0.6f, 0.6f, 0.62f), at + new Vector3(0.01f, 0.17f, 0), 0.012f, 0.03f, Quaternion.Euler(0, 0, 90f));   // nail
            b.Box(Layer.Solid, C(0.3f, 0.25f, 0.2f), at + new Vector3(-0.005f, 0.13f, 0.035f), new Vector3(0.004f, 0.09f, 0.004f), Quaternion.Euler(-28f, 0, 0));   // string
            b.Box(Layer.Solid, C(0.3f, 0.25f, 0.2f), at + new Vector3(-0.005f, 0.13f, -0.035f), new Vector3(0.004f, 0.09f, 0.004f), Quaternion.Euler(28f, 0, 0));
            b.Ball(Layer.Solid, face, at, new Vector3(0.04f, 0.22f, 0.16f), Quaternion.identity);
            for (int s = -1; s <= 1; s += 2)
                b.Ball(Layer.Solid, hole, at + new Vector3(-0.018f, 0.03f, s * 0.035f), new Vector3(0.01f, 0.035f, 0.045f), Quaternion.identity);   // eyes
            // Each pair is a height and a sideways offset from the mask's centre.
            float[][] holes = {
                new[] { -0.03f, 0f }, new[] { -0.03f, 0.03f }, new[] { -0.03f, -0.03f }, new[] { -0.06f, 0.015f },
                new[] { -0.06f, -0.015f }, new[] { 0.075f, 0f }, new[] { 0.06f, 0.025f }, new[] { 0.06f, -0.025f } };
            foreach (float[] h in holes)
                b.Ball(Layer.Solid, hole, at + new Vector3(-0.02f, h[0], h[1]), 0.012f);
        }

        /// <summary>A crooked witch hat with a glowing purple band and a gold buckle.</summary>
        static void WitchHat(Baker b, Vector3 at, float d)
        {
            Color hat = C(0.08f, 0.05f, 0.1f);
            b.Cyl(Layer.Solid, hat, at + new Vector3(0, 0.01f, 0), d * 0.72f, 0.018f);                                          // brim
            b.Cone(Layer.Solid, hat, at + new Vector3(0, d * 0.32f, 0), d * 0.42f, d * 0.62f, Quaternion.Euler(0, 0, 14f));   // crown
            b.Cyl(Layer.Glow, C(0.65f, 0.25f, 1f), at + new Vector3(0, d * 0.1f, 0), d * 0.4f, d * 0.07f);                    // band
            b.Box(Layer.Glow, C(1f, 0.75f, 0.2f), at + new Vector3(-d * 0.2f, d * 0.1f, 0), new Vector3(0.006f, d * 0.08f, d * 0.08f));   // buckle
        }

        /// <summary>A cobweb in a top corner: five spokes fanning over a quarter circle and three rings of threads.</summary>
        static void Web(Baker b, float z, float dir, Color silk)
        {
            float x = -0.6335f, top = 3.04f, len = 0.38f;
            for (int i = 0; i <= 4; i++)   // spokes
            {
                // The spokes run from 0° to 90°: the first along the top edge toward the middle,
                // the last straight down.
                float a = Mathf.PI * 0.5f * i / 4f;
                Vector2 d = new Vector2(Mathf.Cos(a), -Mathf.Sin(a));
                Vector3 mid = new Vector3(x, top + d.y * len * 0.5f, z + dir * d.x * len * 0.5f);
                // This is the tilt for a box whose long axis is z; dir flips the sign so both
                // corners fan inward.
                float ang = Mathf.Atan2(d.y, d.x * dir) * Mathf.Rad2Deg;
                b.Box(Layer.Solid, silk, mid, new Vector3(0.004f, 0.004f, len), Quaternion.Euler(-ang, 0, 0));
            }
            for (int ring = 1; ring <= 3; ring++)   // threads between the spokes
            {
                // Rings sit at 0.112, 0.224 and 0.335, inside the 0.38 spokes.
                float rad = len * ring / 3.4f;
                // Each ring has four threads, one between each pair of neighbouring spokes.
                for (int i = 0; i < 4; i++)
                {
                    float a0 = Mathf.PI * 0.5f * i / 4f, a1 = Mathf.PI * 0.5f * (i + 1) / 4f;
                    Vector3 p0 = new Vector3(x, top - Mathf.Sin(a0) * rad, z + dir * Mathf.Cos(a0) * rad);
                    Vector3 p1 = new Vector3(x, top - Mathf.Sin(a1) * rad, z + dir * Mathf.Cos(a1) * rad);
                    Strand(b, silk, p0, p1);
                }
            }
        }

        /// <summary>A thin thread between two points.</summary>
        static void Strand(Baker b, Color c, Vector3 p0, Vector3 p1)
        {
            Vector3 d = p1 - p0;
            // Zero-length threads are skipped, because LookRotation needs a direction.
            if (d.sqrMagnitude < 1e-6f) return;
            // LookRotation lays the box's long z axis along the thread.
            b.Box(Layer.Solid, c, (p0 + p1) * 0.5f, new Vector3(0.004f, 0.004f, d.magnitude), Quaternion.LookRotation(d));
        }

        /// <summary>
        /// A stone cross on a kerb, with a little wreath at its foot.
        /// </summary>
        static void CrossStone(Baker b, Vector3 at)
        {
            Color stone = C(0.45f, 0.47f, 0.5f), dark = C(0.22f, 0.23f, 0.25f);
            b.Box(Layer.Solid, dark, at + new Vector3(0, 0.02f, 0), new Vector3(0.12f, 0.04f, 0.18f));               // kerb
            b.Box(Layer.Solid, stone, at + new Vector3(0, 0.19f, 0), new Vector3(0.05f, 0.3f, 0.06f));               // upright
            b.Box(Layer.Solid, stone, at + new Vector3(0, 0.25f, 0), new Vector3(0.05f, 0.055f, 0.2f));             // arms
            b.Ball(Layer.Solid, C(0.25f, 0.45f, 0.2f), at + new Vector3(-0.02f, 0.05f, -0.05f), new Vector3(0.05f, 0.03f, 0.06f), Quaternion.identity); // wreath
        }

        // --- easter -------------------------------------------------------------

        /// <summary>
        /// An Easter bunny: a body with a head, long pink-lined ears, feet and paws, a round white
        /// tail, and a painted egg held up by the paws.
        /// </summary>
        static void Bunny(Baker b, Vector3 at, System.Random r)
        {
            Color fur = C(0.93f, 0.92f, 0.9f), pink = C(0.98f, 0.65f, 0.72f);
            // Every measure scaled about the foot.
            float k = 1.2f;
            // o is the foot, and multiplying offsets and sizes by k scales the whole bunny about
            // it.
            Vector3 o = at;
            b.Ball(Layer.Solid, fur, o + new Vector3(0.02f, 0.16f, 0) * k, new Vector3(0.26f, 0.32f, 0.25f) * k, Quaternion.identity);   // body
            b.Ball(Layer.Solid, fur, o + new Vector3(-0.01f, 0.38f, 0) * k, 0.18f * k);                              // head
            for (int s = -1; s <= 1; s += 2)
            {
                Quaternion e = Quaternion.Euler(s * -10f, 0, -8f);
                b.Ball(Layer.Solid, fur, o + new Vector3(0f, 0.55f, s * 0.045f) * k, new Vector3(0.045f, 0.22f, 0.06f) * k, e);   // ear
                b.Ball(Layer.Solid, pink, o + new Vector3(-0.018f, 0.55f, s * 0.045f) * k, new Vector3(0.015f, 0.17f, 0.035f) * k, e);
                b.Ball(Layer.Solid, fur, o + new Vector3(-0.1f, 0.06f, s * 0.08f) * k, new Vector3(0.14f, 0.05f, 0.07f) * k, Quaternion.identity);   // foot
                b.Ball(Layer.Solid, fur, o + new Vector3(-0.1f, 0.18f, s * 0.07f) * k, new Vector3(0.06f, 0.08f, 0.05f) * k, Quaternion.identity);  // paw holding the egg
                b.Ball(Layer.Solid, Black, o + new Vector3(-0.08f, 0.41f, s * 0.04f) * k, 0.022f * k);    // eye
                b.Ball(Layer.Solid, White, o + new Vector3(-0.085f, 0.36f, s * 0.025f) * k, 0.045f * k);  // muzzle
            }
            b.Ball(Layer.Solid, pink, o + new Vector3(-0.1f, 0.375f, 0) * k, 0.022f * k);                       // nose
            b.Ball(Layer.Solid, White, o + new Vector3(0.15f, 0.1f, 0) * k, 0.08f * k);                         // tail
            // The egg keeps its own size of 0.14 and draws from r for its colours and pattern.
            PaintedEgg(b, o + new Vector3(-0.17f, 0.2f, 0) * k, 0.14f, Quaternion.Euler(0, 20f, 8f), r);         // the egg, up by the paws
        }

        /// <summary>
        /// A little yellow chick: round body with wings, a head turned by the yaw, an orange beak,
        /// black eyes and a small tuft on top.
        /// </summary>
        static void Chick(Baker b, Vector3 at, float yaw, float k)
        {
            Quaternion q = Yaw(yaw);
            Color yl = C(1f, 0.88f, 0.25f), beak = C(1f, 0.55f, 0.1f);
            // k scales the whole chick about its foot.
            b.Ball(Layer.Solid, yl, at + new Vector3(0, 0.05f, 0) * k, 0.1f * k);                    // body
            b.Ball(Layer.Solid, yl, at + q * new Vector3(-0.015f, 0.12f, 0) * k, 0.07f * k);         // head
            b.Cone(Layer.Solid, beak, at + q * new Vector3(-0.055f, 0.12f, 0) * k, 0.02f * k, 0.03f * k, q * Quaternion.Euler(0, 0, 90f)); // beak
            b.Ball(Layer.Solid, Black, at + q * new Vector3(-0.04f, 0.135f, 0.017f) * k, 0.012f * k);
            b.Ball(Layer.Solid, Black, at + q * new Vector3(-0.04f, 0.135f, -0.017f) * k, 0.012f * k);
            b.Ball(Layer.Solid, C(0.95f, 0.78f, 0.2f), at + q * new Vector3(0.005f, 0.055f * k, 0.045f * k), new Vector3(0.05f, 0.03f, 0.02f) * k, q);  // wings
            b.Ball(Layer.Solid, C(0.95f, 0.78f, 0.2f), at + q * new Vector3(0.005f, 0.055f * k, -0.045f * k), new Vector3(0.05f, 0.03f, 0.02f) * k, q);
            b.Ball(Layer.Solid, yl, at + q * new Vector3(-0.005f, 0.165f * k, 0), new Vector3(0.01f, 0.03f, 0.01f) * k, q); // crown tuft
        }

        // --- new year -----------------------------------------------------------

        static void NewYear(Baker b, ShelfLook look, System.Random r)
        {
            Color[] fw = { Gold, C(1f, 0.3f, 0.75f), C(0.3f, 0.9f, 1f), C(0.6f, 1f, 0.35f) };
            if (look.On(ShelfTheme.NewYear, "Year"))
            {
                // The year being welcomed: from July on, the coming one.
                int year = NewYearNumber(DateTime.Now);
                // The year is fixed when the shelf is built.
                Segments(b, Layer.Glow, Gold, year.ToString(), 0f, 3.445f, 0.36f);
            }
            if (look.On(ShelfTheme.NewYear, "Fireworks"))
            {
                // Each variant has its own spots; the phase shifts 0.65 per variant and the
                // colours one step.
                float[] fz = look.Variant == 0 ? new[] { 1.05f, -1.05f, 2.45f, -2.45f } : new[] { 1.3f, -1.3f, 2.25f, -2.25f };
                float[] phase = { 0f, 2.6f, 1.3f, 3.9f };
                int n = Mathf.Min(fz.Length, look.Count(4));
                // The second colour is two steps round the four from the first, so one firework
                // never uses a colour twice.
                for (int i = 0; i < n; i++) FireworkLights(b, new Vector3(-0.6385f, 3.45f, fz[i]), fw[(i + look.Variant) % fw.Length], fw[(i + 2 + look.Variant) % fw.Length], phase[i] + look.Variant * 0.65f);
            }
            if (look.On(ShelfTheme.NewYear, "Disco"))
            {
                // Two mirror balls on gold stands (champagne glass towers on the 2nd shelf).
                for (int side = -1; side <= 1; side += 2)
                {
                    // The two pieces are mirrored at ±1.75 along the shelf.
                    Vector3 at = new Vector3(X, Stage, side * 1.75f);
                    // Only Variant 1 gets towers; every other variant gets mirror balls.
                    if (look.Variant == 1) ChampagneTower(b, at);
                    else
                    {
                        b.Cone(Layer.Shiny, Gold, at + new Vector3(0, 0.04f, 0), 0.14f, 0.08f);
                        b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.1f, 0), 0.03f, 0.06f);
                        // The balls are turned 20° opposite ways on each side.
                        b.Add(MeshKit.Facets, Layer.Shiny, C(0.85f, 0.87f, 0.92f), at + new Vector3(0, 0.27f, 0), Yaw(side * 20f), Vector3.one * 0.3f);
                        MirrorSparkles(b, at + new Vector3(0, 0.27f, 0), 0.15f, r);
                    }
                }
            }
            if (look.On(ShelfTheme.NewYear, "Champagne"))
            {
                for (int side = -1; side <= 1; side += 2)
                    if (look.Variant == 0)
                        Champagne(b, new Vector3(X, Stage, side * 3f), side);
                    else
                    {
                        // Two floating balloons at each end instead: gold, silver and black
                        Color[] bl = { Gold, C(0.82f, 0.84f, 0.9f), C(0.1f, 0.1f, 0.12f) };
                        // (side + 1) / 2 maps side -1 and 1 to index 0 and 1, and 1 - side to 2 and 0.
                        Balloon(b.Floating, new Vector3(X - 0.04f, Stage, side * 3.05f), bl[(side + 1) / 2], false, 0.52f);
                        Balloon(b.Floating, new Vector3(X + 0.02f, Stage, side * 2.72f), bl[1 - side], false, 0.44f);
                    }
            }
            if (look.On(ShelfTheme.NewYear, "Confetti"))
            {
                // Confetti scattered on top of the shelf and on the ledge, alternately.
                Color[] conC = { Gold, fw[1], fw[2], fw[3], White, C(1f, 0.35f, 0.3f) };
                float crownX = -0.0306f;
                // Even indices land on the shelf top and odd ones on the ledge, so each gets about
                // half.
                int n = look.Count(70);
                for (int i = 0; i < n; i++)
                {
                    bool up = i % 2 == 0;
                    Vector3 at = up
                        ? new Vector3(crownX + Rn(r, -0.55f, 0.55f), 3.906f, Rn(r, -3.4f, 3.4f))
                        : new Vector3(X + Rn(r, -0.15f, 0.14f), 3.093f, Rn(r, -3.4f, 3.4f));
                    // Each piece takes four draws from r.
                    b.Box(Layer.Solid, conC[r.Next(conC.Length)], at, new Vector3(0.022f, 0.003f, 0.014f), Yaw(Rn(r, 0, 180f)));
                }
            }
        }

        /// <summary>A balloon on a string — round, or egg-shaped — with a knot and a highlight.</summary>
        static void Balloon(Baker b, Vector3 at, Color col, bool egg, float height)
        {
            // The string runs from the ledge up to the knot under the balloon.
            Vector3 c = at + new Vector3(0, height, 0);
            if (egg) b.Add(MeshKit.EggShape, Layer.Shiny, col, c, Quaternion.identity, new Vector3(0.15f, 0.2f, 0.15f));
            else b.Ball(Layer.Shiny, col, c, new Vector3(0.17f, 0.2f, 0.17f), Quaternion.identity);
            // The knot hangs just under the balloon, 0.105 below its centre.
            b.Cone(Layer.Shiny, col, c + new Vector3(0, -0.105f, 0), 0.03f, 0.025f, Quaternion.Euler(180, 0, 0));   // knot
            // The string runs from at up to 0.12 below the balloon's centre, so height must stay
            // above 0.12.
            b.Cyl(Layer.Solid, C(0.9f, 0.9f, 0.9f), at + new Vector3(0, (height - 0.12f) * 0.5f, 0), 0.004f, height - 0.12f);   // string
            b.Ball(Layer.Glow, White, c + new Vector3(-0.06f, 0.04f, 0.03f), new Vector3(0.012f, 0.04f, 0.025f), Quaternion.Euler(-20, 0, 0));  // highlight
        }

        /// <summary>A champagne bottle with gold foil, and two glasses standing beside it.</summary>
        static void Champagne(Baker b, Vector3 at, int side)
        {
            Color dark = C(0.12f, 0.3f, 0.16f), foil = Gold, wine = C(0.95f, 0.92f, 0.82f);
            // The bottle is nudged 0.02 toward the middle, and the glasses stand further in at
            // 0.11 and 0.19.
            Vector3 bottle = at + new Vector3(0, 0, side * -0.02f);
            b.Cyl(Layer.Shiny, dark, bottle + new Vector3(0, 0.11f, 0), 0.075f, 0.22f);            // body
            b.Cone(Layer.Shiny, dark, bottle + new Vector3(0, 0.255f, 0), 0.075f, 0.07f);         // shoulder
            b.Cyl(Layer.Shiny, dark, bottle + new Vector3(0, 0.31f, 0), 0.026f, 0.08f);           // neck
            b.Cyl(Layer.Shiny, foil, bottle + new Vector3(0, 0.33f, 0), 0.03f, 0.06f);            // foil
            b.Cyl(Layer.Solid, wine, bottle + new Vector3(0, 0.10f, 0), 0.077f, 0.07f);          // label
            // two glasses standing beside it
            for (int i = 0; i < 2; i++)
            {
                Vector3 g = at + new Vector3(-0.08f, 0f, side * -(0.11f + i * 0.08f));
                b.Cyl(Layer.Shiny, White, g + new Vector3(0, 0.004f, 0), 0.05f, 0.008f);
                b.Cyl(Layer.Shiny, White, g + new Vector3(0, 0.05f, 0), 0.008f, 0.09f);
                b.Cone(Layer.Shiny, C(0.95f, 0.85f, 0.5f), g + new Vector3(0, 0.13f, 0), 0.06f, 0.08f, Quaternion.Euler(180, 0, 0));
            }
        }

        /// <summary>Fireworks on the header: a centre spark and fourteen rays of four sparks each.</summary>
        static void FireworkLights(Baker b, Vector3 at, Color first, Color second, float delay)
        {
            // The centre spark has ring 0; the rays use rings 1 to 4, moving outward.
            b.Spark(at, 0.04f, White, first, 0, delay);
            for (int i = 0; i < 14; i++)
            {
                // Odd rays are turned 0.1 rad and swap the two colours.
                float ang = i * Mathf.PI * 2f / 14f + (i % 2) * 0.1f;
                for (int ring = 1; ring <= 4; ring++)
                {
                    float rad = ring * 0.052f;
                    Vector3 p = at + new Vector3(0, Mathf.Sin(ang) * rad, Mathf.Cos(ang) * rad);
                    // Sparks shrink outward, from 0.024 at ring 1 down to 0.018 at ring 4.
                    b.Spark(p, 0.026f - ring * 0.002f, i % 2 == 0 ? first : second, i % 2 == 0 ? second : first, ring, delay);
                }
            }
        }

        /// <summary>A tower of champagne glasses on a gold tray: three, two and one, each with fizz on top.</summary>
        static void ChampagneTower(Baker b, Vector3 at)
        {
            Color glass = C(0.85f, 0.9f, 0.95f), fizz = C(1f, 0.85f, 0.45f);
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.008f, 0), 0.46f, 0.016f);   // tray
            int[] rows = { 3, 2, 1 };
            for (int row = 0; row < 3; row++)
            {
                // The rows stack 0.15 apart.
                float y = 0.016f + row * 0.1f * 1.5f;
                for (int i = 0; i < rows[row]; i++)
                {
                    // Glasses sit 0.1275 apart, centred on at: three at -0.1275, 0 and 0.1275, two
                    // at ±0.064, and one at 0.
                    float z = (i - (rows[row] - 1) * 0.5f) * 0.085f * 1.5f;
                    Vector3 g = at + new Vector3(0, y, z);
                    b.Cyl(Layer.Shiny, glass, g + new Vector3(0, 0.0045f, 0), 0.0675f, 0.009f);                                 // foot
                    b.Cyl(Layer.Shiny, glass, g + new Vector3(0, 0.06f, 0), 0.0105f, 0.105f);                                   // stem
                    b.Cone(Layer.Shiny, glass, g + new Vector3(0, 0.1275f, 0), 0.1275f, 0.045f, Quaternion.Euler(180, 0, 0));   // bowl
                    b.Cyl(Layer.Glow, fizz, g + new Vector3(0, 0.1455f, 0), 0.105f, 0.004f);                                    // champagne
                    // (row × 3 + i) × 0.23 gives each of the six glasses its own value.
                    b.Light(g + new Vector3(-0.01f, 0.1575f, 0), 0.014f, White, Blinky.Twinkle, 0, (row * 3 + i) * 0.23f);
                }
            }
        }

        // --- lettered signs -------------------------------------------------------

        /// <summary>
        /// Words in 7x5 dot letters, every lit dot a little light, with a wave running over them
        /// from left to right.
        /// </summary>
        static void DotText(Baker b, string text, float zLeft, float yTop, float pitch, Color[] colours)
        {
            float glass = -0.6455f;
            float z = zLeft;
            // n counts only drawn letters, so colours step letter by letter and skip characters
            // that have no dots.
            int n = 0;
            foreach (char ch in text)
            {
                string[] letter;
                if (Dots.TryGetValue(ch, out letter))
                {
                    // Rows run down from yTop, and columns run toward -z from the letter's left
                    // edge.
                    for (int row = 0; row < 7; row++)
                        for (int col = 0; col < 5; col++)
                            if (letter[row][col] == '1')
                            {
                                Vector3 at = new Vector3(glass, yTop - row * pitch, z - col * pitch);
                                // -z grows along the text from left to right, the direction the
                                // wave runs.
                                b.Light(at, pitch * 0.78f, colours[n % colours.Length], Blinky.Wave, 0, -at.z);
                            }
                    n++;
                }
                // Every character advances six pitches: five dots and a one-dot gap.
                z -= 6f * pitch;
            }
        }

        /// <summary>A dark board behind a line of lettering.</summary>
        static void SignBoard(Baker b, float zLeft, float zRight, Color c)
        {
            // The board is centred between the two ends and as long as the gap between them, in
            // either order.
            b.Box(Layer.Solid, c, new Vector3(-0.6335f, 3.72f, (zLeft + zRight) * 0.5f),
                new Vector3(0.016f, 0.23f, Mathf.Abs(zLeft - zRight)));
        }

        /// <summary>
        /// A string of bulbs along the top of the header and down both sides, and optionally a row
        /// along the ledge.
        /// </summary>
        static void LedString(Baker b, Color[] colours, ShelfLook look, bool bottom)
        {
            // The spacing grows with the square root of the amount.
            float s = 0.085f / Mathf.Max(0.7f, Mathf.Sqrt(look.Amount));
            // Amount 1 gives 0.085 between bulbs. The spacing is floored at 0.7, so Amount 0.49 or
            // less gives about 0.121.
            float x = -0.6585f, t = 3.873f;
            float sideZ = 3.4195f;
            int i = 0;
            // The 0.001 slack lets the last bulb land on +sideZ despite float drift.
            for (float z = -sideZ; z <= sideZ + 0.001f; z += s, i++)
            {
                // A small uneven sag of at most 0.012, from |sin(i × 0.5)|.
                float dip = Mathf.Abs(Mathf.Sin(i * 0.5f)) * 0.012f;
                LedBulb(b, colours[i % colours.Length], new Vector3(x, t - dip, z));
            }
            int j = 1;
            // The sides start one step below the top row and stop above 3.12. j starts at 1, and
            // the other side runs one colour ahead.
            for (float y = t - s; y > 3.12f; y -= s) { LedBulb(b, colours[j % colours.Length], new Vector3(x, y, sideZ)); LedBulb(b, colours[(j + 1) % colours.Length], new Vector3(x, y, -sideZ)); j++; }
            if (bottom)
            {
                int k = 0;
                // A straight row along the ledge.
                for (float z = -sideZ; z <= sideZ + 0.001f; z += s, k++)
                    LedBulb(b, colours[k % colours.Length], new Vector3(-0.97f, 3.068f, z));
            }
        }

        static void LedBulb(Baker b, Color c, Vector3 at)
        {
            b.Add(MeshKit.Bulb, Layer.Solid, c, at, Quaternion.identity, Vector3.one * 0.032f);
        }

        // --- signs -----------------------------------------------------------

        /// <summary>
        /// Seven-segment masks for the characters these signs use: segments a-b-c-d-e-f-g in bits 0..6.
        /// </summary>
        static int Mask(char ch)
        {
            // Characters not listed give 0 and draw no segments, but they still take a digit's
            // place in Segments.
            switch (ch)
            {
                case '0': return 0x3F; case '1': return 0x06; case '2': return 0x5B; case '3': return 0x4F;
                case '4': return 0x66; case '5': return 0x6D; case '6': return 0x7D; case '7': return 0x07;
                case '8': return 0x7F; case '9': return 0x6F; case 'S': return 0x6D;
                case 'H': return 0x76; case 'O': return 0x3F; case 'P': return 0x73;
                default: return 0;
            }
        }

        /// <summary>
        /// Text in seven-segment digits, centred on zCenter. Each segment is a bar a little longer
        /// than its cell so neighbouring segments meet at the corners.
        /// </summary>
        internal static void Segments(Baker b, Layer layer, Color c, string text, float zCenter, float yCenter, float height)
        {
            // Example: height 0.36 gives a width of 0.198, a bar of 0.0468 and a step of 0.3132.
            float w = height * 0.55f, thick = height * 0.13f;   // digit width and bar thickness
            float step = w + height * 0.32f;
            // The first digit sits half the total run toward +z from zCenter, and the text reads
            // toward -z. Four digits at 0.36 start at +0.47.
            float zTop0 = zCenter + (text.Length - 1) * step * 0.5f, x = -0.6355f;
            for (int i = 0; i < text.Length; i++)
            {
                // Characters are upper-cased first, so 's', 'h', 'o' and 'p' match too.
                int m = Mask(Char.ToUpperInvariant(text[i]));
                float zc = zTop0 - i * step;
                // The position is zc - u, so a positive u moves to -z, the digit's right. Bits 1
                // and 2 are the right side, 4 and 5 the left.
                Seg(b, layer, c, m, 0, x, zc, yCenter, 0f, height * 0.5f, w, thick, true);
                Seg(b, layer, c, m, 1, x, zc, yCenter, w * 0.5f, height * 0.25f, height * 0.5f, thick, false);
                Seg(b, layer, c, m, 2, x, zc, yCenter, w * 0.5f, -height * 0.25f, height * 0.5f, thick, false);
                Seg(b, layer, c, m, 3, x, zc, yCenter, 0f, -height * 0.5f, w, thick, true);
                Seg(b, layer, c, m, 4, x, zc, yCenter, -w * 0.5f, -height * 0.25f, height * 0.5f, thick, false);
                Seg(b, layer, c, m, 5, x, zc, yCenter, -w * 0.5f, height * 0.25f, height * 0.5f, thick, false);
                Seg(b, layer, c, m, 6, x, zc, yCenter, 0f, 0f, w, thick, true);
            }
        }

        static void Seg(Baker b, Layer layer, Color c, int mask, int bit, float x, float zc, float yc,
            float u, float v, float len, float t, bool horizontal)
        {
            if ((mask & (1 << bit)) == 0) return;
            Vector3 size = horizontal ? new Vector3(0.012f, t, len + t * 0.5f) : new Vector3(0.012f, len + t * 0.5f, t);
            b.Box(layer, c, new Vector3(x, yc + v, zc - u), size);
        }

        static void DollarIcon(Baker b, Vector3 c, Color col)
        {
            // An S with a stroke through it, in neon.
            float h = 0.17f;
            // The S is 0.6 h wide, so starting 0.3 h toward +z centres it on c; its base sits half
            // a height down.
            NeonText(b, "S", c.x, c.z + 0.30f * h, c.y - h * 0.5f, h, col);
            // The stroke reaches 0.68 h each way, past the S at both ends.
            NeonTube(b, new Vector3(c.x, c.y - h * 0.68f, c.z), new Vector3(c.x, c.y + h * 0.68f, c.z), col, h * 0.085f);
        }

        static void BoltIcon(Baker b, Vector3 c, Color col)
        {
            // A zig-zag of neon rods — the way every neon sign in this mod is drawn.
            float[] z = { -0.035f, 0.035f, -0.02f, 0.045f }, y = { 0.11f, 0.01f, 0.01f, -0.11f };
            // Three tubes join the four points in order. z is negated because the text reads
            // toward -z.
            for (int i = 0; i + 1 < z.Length; i++)
                NeonTube(b, new Vector3(c.x, c.y + y[i], c.z - z[i]), new Vector3(c.x, c.y + y[i + 1], c.z - z[i + 1]), col, 0.016f);
        }

        static void CashRegister(Baker b, Vector3 at)
        {
            Color body = C(0.22f, 0.24f, 0.28f), c = C(0.85f, 0.85f, 0.82f), screen = C(0.15f, 0.16f, 0.18f);
            b.Box(Layer.Solid, body, at + new Vector3(0, 0.06f, 0), new Vector3(0.24f, 0.12f, 0.28f));        // base
            b.Box(Layer.Solid, screen, at + new Vector3(-0.121f, 0.035f, 0), new Vector3(0.006f, 0.04f, 0.22f)); // cash drawer
            b.Box(Layer.Solid, body, at + new Vector3(0.02f, 0.15f, 0), new Vector3(0.18f, 0.07f, 0.26f), Quaternion.Euler(0, 0, 18f));   // keyboard, tilted
            // Twelve keys in a 3 × 4 grid on the tilted top; the one at row 0, column 3 is red.
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 4; col++)
                    b.Box(Layer.Solid, row == 0 && col == 3 ? C(0.9f, 0.3f, 0.25f) : c, at + new Vector3(-0.025f + row * 0.03f, 0.19f + row * 0.01f, -0.06f + col * 0.04f), new Vector3(0.022f, 0.012f, 0.026f), Quaternion.Euler(0, 0, 18f));   // keypad
            // the display tower and its lit screen
            b.Cyl(Layer.Solid, body, at + new Vector3(0.06f, 0.24f, 0), 0.03f, 0.08f);
            b.Box(Layer.Solid, body, at + new Vector3(0.05f, 0.30f, 0), new Vector3(0.03f, 0.07f, 0.16f));
            b.Box(Layer.Glow, C(0.3f, 1f, 0.45f), new Vector3(at.x + 0.034f, at.y + 0.30f, at.z), new Vector3(0.004f, 0.045f, 0.13f));  // lit display
            b.Cyl(Layer.Solid, White, at + new Vector3(0.09f, 0.14f, 0.1f), 0.05f, 0.04f, Quaternion.Euler(90, 0, 0)); // receipt roll
        }

        /// <summary>A trophy: a plinth with a plate, a stem up to a gold cup with handles.</summary>
        static void Trophy(Baker b, Vector3 at)
        {
            Color dark = C(0.12f, 0.1f, 0.08f);
            b.Box(Layer.Solid, dark, at + new Vector3(0, 0.035f, 0), new Vector3(0.12f, 0.07f, 0.12f));            // plinth
            b.Box(Layer.Shiny, Gold, at + new Vector3(-0.061f, 0.035f, 0), new Vector3(0.004f, 0.03f, 0.07f));      // engraved plate
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.10f, 0), 0.03f, 0.07f);                       // stem
            b.Cone(Layer.Shiny, Gold, at + new Vector3(0, 0.15f, 0), 0.08f, 0.04f, Quaternion.Euler(180, 0, 0));     // foot
            b.Cone(Layer.Shiny, Gold, at + new Vector3(0, 0.24f, 0), 0.17f, 0.16f, Quaternion.Euler(180, 0, 0));     // cup, flaring up
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.32f, 0), 0.18f, 0.015f);                      // rim
            for (int side = -1; side <= 1; side += 2)     // handles
                for (int i = 0; i <= 6; i++)
                {
                    // The handles are half circles out to each side of the cup.
                    float a = Mathf.PI * i / 6f;
                    b.Ball(Layer.Shiny, Gold, at + new Vector3(0, 0.25f + Mathf.Cos(a) * 0.045f, side * (0.085f + Mathf.Sin(a) * 0.04f)), 0.016f);
                }
        }

        /// <summary>Three gold bars, two side by side and one across them.</summary>
        static void GoldBars(Baker b, Vector3 at)
        {
            Vector3 bar = new Vector3(0.07f, 0.035f, 0.14f);
            b.Box(Layer.Shiny, Gold, at + new Vector3(0, 0.018f, 0.045f), bar, Yaw(8f));
            b.Box(Layer.Shiny, Gold, at + new Vector3(0, 0.018f, -0.045f), bar, Yaw(-6f));
            b.Box(Layer.Shiny, ShelfModel.Darker(Gold, 0.92f), at + new Vector3(0, 0.053f, 0), bar, Yaw(80f));
        }

        static void GingerbreadHouse(Baker b, Vector3 at, System.Random r)
        {
            Color bake = C(0.62f, 0.36f, 0.16f), icing = C(0.97f, 0.97f, 0.98f), dark = C(0.35f, 0.18f, 0.08f);
            b.Box(Layer.Solid, bake, at + new Vector3(0, 0.11f, 0), new Vector3(0.24f, 0.22f, 0.34f));             // walls
            // iced pitched roof, and a chimney on the far side of it
            b.Box(Layer.Solid, icing, at + new Vector3(-0.07f, 0.27f, 0), new Vector3(0.19f, 0.025f, 0.38f), Quaternion.Euler(0, 0, 38f));
            b.Box(Layer.Solid, icing, at + new Vector3(0.07f, 0.27f, 0), new Vector3(0.19f, 0.025f, 0.38f), Quaternion.Euler(0, 0, -38f));
            b.Box(Layer.Solid, bake, at + new Vector3(0, 0.25f, 0.172f), new Vector3(0.24f, 0.08f, 0.006f), Quaternion.identity);   // gable ends
            b.Box(Layer.Solid, bake, at + new Vector3(0, 0.25f, -0.172f), new Vector3(0.24f, 0.08f, 0.006f), Quaternion.identity);
            b.Box(Layer.Solid, dark, at + new Vector3(0.06f, 0.36f, -0.08f), new Vector3(0.05f, 0.08f, 0.05f));   // chimney
            b.Box(Layer.Solid, dark, at + new Vector3(-0.121f, 0.06f, 0), new Vector3(0.006f, 0.11f, 0.07f));      // door
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(Layer.Glow, C(1f, 0.82f, 0.35f), at + new Vector3(-0.122f, 0.14f, side * 0.11f), new Vector3(0.004f, 0.055f, 0.055f)); // lighted window
                b.Box(Layer.Solid, icing, at + new Vector3(-0.124f, 0.14f, side * 0.11f), new Vector3(0.004f, 0.06f, 0.008f)); // mullion
            }
            // sweets along the eaves and the ridge
            Color[] cand = { C(1, 0.25f, 0.3f), C(0.3f, 0.85f, 0.4f), C(1, 0.85f, 0.2f), C(0.4f, 0.6f, 1f), White };
            // Nine sweets run along the eaves and five along the ridge (even i), each drawing from
            // r.
            for (int i = 0; i < 9; i++)
            {
                float z = -0.16f + i * 0.04f;
                b.Ball(Layer.Solid, cand[r.Next(cand.Length)], at + new Vector3(-0.14f, 0.20f, z), 0.025f);
                if (i % 2 == 0) b.Ball(Layer.Solid, cand[r.Next(cand.Length)], at + new Vector3(0, 0.335f, z), 0.025f);
            }
            // two candy canes lying at the front corners
            for (int side = -1; side <= 1; side += 2)
            {
                b.Cyl(Layer.Solid, C(0.9f, 0.12f, 0.15f), at + new Vector3(-0.13f, 0.03f, side * 0.19f), 0.06f, 0.012f, Quaternion.Euler(0, 0, 90f));   // red cane
                b.Cyl(Layer.Solid, White, at + new Vector3(-0.137f, 0.03f, side * 0.19f), 0.035f, 0.004f, Quaternion.Euler(0, 0, 90f));              // white stripe
            }
        }

        /// <summary>A nutcracker: black base, white trousers, a coat with sleeves, hands and gold
        /// buttons, a face with a white beard and a mouth, a tall black hat with a gold band and
        /// badge, and a white plume on top.</summary>
        static void Nutcracker(Baker b, Vector3 at, Color coat)
        {
            Color black = C(0.05f, 0.05f, 0.06f), skin = C(0.95f, 0.8f, 0.68f), white = C(0.95f, 0.95f, 0.93f);
            b.Box(Layer.Solid, black, at + new Vector3(0, 0.02f, 0), new Vector3(0.12f, 0.04f, 0.14f));           // base
            for (int s = -1; s <= 1; s += 2)
            {
                b.Cyl(Layer.Solid, white, at + new Vector3(0, 0.1f, s * 0.033f), 0.045f, 0.13f);                                 // white trousers
                b.Cyl(Layer.Solid, coat, at + new Vector3(0, 0.26f, s * 0.085f), 0.04f, 0.15f, Quaternion.Euler(s * -8f, 0, 0)); // coat sleeves
                b.Ball(Layer.Solid, skin, at + new Vector3(0, 0.18f, s * 0.095f), 0.04f);                                         // hands
                b.Ball(Layer.Solid, black, at + new Vector3(-0.045f, 0.43f, s * 0.022f), 0.013f);                                  // eyes
            }
            b.Cyl(Layer.Solid, coat, at + new Vector3(0, 0.26f, 0), 0.14f, 0.18f);                       // coat
            b.Cyl(Layer.Solid, white, at + new Vector3(0, 0.2f, 0), 0.145f, 0.02f);                     // coat hem
            for (int i = 0; i < 3; i++) b.Ball(Layer.Shiny, Gold, at + new Vector3(-0.07f, 0.25f + i * 0.035f, 0), 0.014f);   // buttons
            b.Ball(Layer.Solid, skin, at + new Vector3(0, 0.41f, 0), 0.11f);                            // head
            b.Ball(Layer.Solid, white, at + new Vector3(-0.035f, 0.375f, 0), new Vector3(0.06f, 0.07f, 0.1f), Quaternion.identity); // beard
            b.Box(Layer.Solid, C(0.7f, 0.15f, 0.15f), at + new Vector3(-0.058f, 0.39f, 0), new Vector3(0.006f, 0.008f, 0.04f));    // mouth
            b.Cyl(Layer.Solid, black, at + new Vector3(0, 0.53f, 0), 0.12f, 0.14f);                     // tall hat
            // the hat's gold band
            b.Cyl(Layer.Shiny, Gold,
                  at + new Vector3(0f, 0.47f, 0f), 0.125f, 0.02f);
            b.Ball(Layer.Shiny, Gold, at + new Vector3(-0.055f, 0.53f, 0), 0.03f);                      // little badge
            b.Ball(Layer.Solid, white, at + new Vector3(0, 0.62f, 0), new Vector3(0.04f, 0.06f, 0.04f), Quaternion.identity); // plume on top
        }

        /// <summary>
        /// A witch's cauldron on three feet, full of glowing green brew with bubbles twinkling on it,
        /// a stirring stick, and small flames under it.
        /// </summary>
        static void Cauldron(Baker b, Vector3 at)
        {
            Color black = C(0.07f, 0.07f, 0.08f), green = C(0.35f, 1f, 0.3f);
            for (int i = 0; i < 3; i++)
            {
                float a = i * 120f * Mathf.Deg2Rad;
                b.Cyl(Layer.Solid, black, at + new Vector3(Mathf.Cos(a) * 0.1f, 0.04f, Mathf.Sin(a) * 0.1f), 0.025f, 0.08f); // feet
            }
            b.Ball(Layer.Solid, black, at + new Vector3(0, 0.17f, 0), new Vector3(0.34f, 0.25f, 0.34f), Quaternion.identity);      // pot
            b.Cyl(Layer.Solid, C(0.12f, 0.12f, 0.13f), at + new Vector3(0, 0.285f, 0), 0.3f, 0.03f);          // rim
            b.Cyl(Layer.Glow, green, at + new Vector3(0, 0.29f, 0), 0.26f, 0.012f);                   // witch's brew
            // The cauldron has its own fixed seed, so the bubbles are the same on every shelf and
            // take nothing from the shelf's stream.
            System.Random r = new System.Random(77);
            for (int i = 0; i < 10; i++)
            {
                float a = (float)r.NextDouble() * 6.283f, rad = (float)r.NextDouble() * 0.1f;
                b.Light(at + new Vector3(Mathf.Cos(a) * rad, 0.3f + (float)r.NextDouble() * 0.02f, Mathf.Sin(a) * rad),
                    0.025f + (float)r.NextDouble() * 0.015f, green, Blinky.Twinkle, 0, (float)r.NextDouble());
            }
            b.Cyl(Layer.Solid, Wood, at + new Vector3(0.04f, 0.35f, 0.03f), 0.018f, 0.24f, Quaternion.Euler(20, 0, -18f)); // stirring stick
            // Three flames sit under the pot, spaced 0.03 by 0.04.
            for (int i = 0; i < 3; i++) b.Light(at + new Vector3(-0.03f + i * 0.03f, 0.035f, (i - 1) * 0.04f), 0.03f, C(1f, 0.55f, 0.1f), Blinky.Flame, 0, i * 0.3f, 1.8f);
        }

        /// <summary>A sitting black cat: round body, ears, glowing green eyes, two paws and a tail curled up the side.</summary>
        static void BlackCat(Baker b, Vector3 at, float yaw)
        {
            Quaternion q = Yaw(yaw);
            Color c = C(0.05f, 0.05f, 0.06f);
            b.Ball(Layer.Solid, c, at + new Vector3(0, 0.08f, 0), new Vector3(0.12f, 0.16f, 0.1f), q);                 // body
            b.Ball(Layer.Solid, c, at + q * new Vector3(-0.02f, 0.2f, 0), 0.09f);                                    // head
            for (int s = -1; s <= 1; s += 2)
            {
                b.Cone(Layer.Solid, c, at + q * new Vector3(-0.015f, 0.255f, s * 0.025f), 0.03f, 0.04f, q * Quaternion.Euler(s * -15f, 0, 0));  // ears
                b.Ball(Layer.Glow, C(0.75f, 1f, 0.25f), at + q * new Vector3(-0.06f, 0.205f, s * 0.018f), new Vector3(0.008f, 0.016f, 0.014f), q); // glowing eyes
                b.Ball(Layer.Solid, c, at + q * new Vector3(-0.05f, 0.015f, s * 0.025f), new Vector3(0.04f, 0.025f, 0.025f), q);                    // paws
            }
            for (int i = 0; i < 7; i++) // tail up the side
            {
                // The tail bends through 0.9 of a half turn over seven balls, rising 0.03 each.
                float a = i / 6f * Mathf.PI * 0.9f;
                b.Ball(Layer.Solid, c, at + q * new Vector3(0.06f + Mathf.Sin(a) * 0.04f, 0.02f + i * 0.03f, 0.04f - Mathf.Cos(a) * 0.02f), 0.025f);
            }
        }

        /// <summary>The 7x5 dot letters for the lettered signs; '1' is a lit dot.</summary>
        static readonly Dictionary<char, string[]> Dots = new Dictionary<char, string[]>
        {
            { 'M', new[] { "10001", "11011", "10101", "10101", "10001", "10001", "10001" } },
            { 'E', new[] { "11111", "10000", "10000", "11110", "10000", "10000", "11111" } },
            { 'R', new[] { "11110", "10001", "10001", "11110", "10100", "10010", "10001" } },
            { 'Y', new[] { "10001", "10001", "01010", "00100", "00100", "00100", "00100" } },
            { 'C', new[] { "01110", "10001", "10000", "10000", "10000", "10001", "01110" } },
            { 'H', new[] { "10001", "10001", "10001", "11111", "10001", "10001", "10001" } },
            { 'I', new[] { "01110", "00100", "00100", "00100", "00100", "00100", "01110" } },
            { 'S', new[] { "01111", "10000", "10000", "01110", "00001", "00001", "11110" } },
            { 'T', new[] { "11111", "00100", "00100", "00100", "00100", "00100", "00100" } },
            { 'A', new[] { "01110", "10001", "10001", "11111", "10001", "10001", "10001" } },
            { 'P', new[] { "11110", "10001", "10001", "11110", "10000", "10000", "10000" } },
            { 'L', new[] { "10000", "10000", "10000", "10000", "10000", "10000", "11111" } },
            { 'O', new[] { "01110", "10001", "10001", "10001", "10001", "10001", "01110" } },
            { 'W', new[] { "10001", "10001", "10001", "10101", "10101", "11011", "10001" } },
            { 'N', new[] { "10001", "11001", "10101", "10011", "10001", "10001", "10001" } },
        };
    }
}
