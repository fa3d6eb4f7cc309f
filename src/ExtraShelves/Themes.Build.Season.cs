/*
 * Builds the spring and Easter pieces, and the mirror-ball sparkles, by adding shapes, lights and
 * note points to a Baker. Easter and Spring test look.On for each piece and place it at fixed
 * spots along the shelf's length (z). look.Variant swaps one piece for another, and look.Count,
 * capped by the length of each spot array, sets how many repeat. Every piece draws from the one
 * System.Random that Decorate seeds from the seed string and theme, so each Rn, Next and
 * NextDouble call, in order, shapes the result, and adding or moving a draw shifts every piece
 * after it. Painted eggs are patterned through Shell and ShellWidth, whose height is 1.3 times the
 * diameter, the same ratio PaintedEgg uses when it scales the EggShape mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    // The season pieces themselves — a branch of Themes.Build that keeps the shared helpers there
    // and adds only its own meshes.
    
    static partial class Themes
    {
        /// <summary>
        /// Shared with the Classic neon sign in Themes.Build: cyan draws EXTRA, the side trim rods,
        /// the right-hand star and the dollar icon.
        /// </summary>
        static readonly Color NeonCyan = C(0.25f, 0.95f, 1f);
        /// <summary>
        /// Pink draws SHOP, its underline tube, the top trim rod, the left-hand star and the bolt
        /// icon.
        /// </summary>
        static readonly Color NeonPink = C(1f, 0.25f, 0.65f);
        /// <summary>
        /// BulbWarm lights the chasing frame round the Classic sign, and BulbYellow lights the two
        /// rings of 18 bulbs at its ends.
        /// </summary>
        static readonly Color BulbWarm = C(1f, 0.9f, 0.55f), BulbYellow = C(1f, 0.78f, 0.12f);

        /// <summary>
        /// Strokes for the neon font: each group of four numbers is one tube from (x0, y0) to
        /// (x1, y1) on a 0..1 grid, letters 0.6 wide.
        /// </summary>
        static readonly Dictionary<char, float[]> Glyphs = new Dictionary<char, float[]>
        {
            { 'E', new float[] { 0, 0, 0, 1, 0, 1, 0.6f, 1, 0, 0.5f, 0.45f, 0.5f, 0, 0, 0.6f, 0 } },
            { 'X', new float[] { 0, 0, 0.6f, 1, 0, 1, 0.6f, 0 } },
            { 'T', new float[] { 0, 1, 0.6f, 1, 0.3f, 1, 0.3f, 0 } },
            { 'R', new float[] { 0, 0, 0, 1, 0, 1, 0.45f, 1,
                                 0.45f, 1, 0.6f, 0.85f, 0.6f, 0.85f, 0.6f, 0.65f,
                                 0.6f, 0.65f, 0.45f, 0.5f, 0.45f, 0.5f, 0, 0.5f, 0.3f, 0.5f, 0.6f, 0 } },
            { 'A', new float[] { 0, 0, 0.3f, 1, 0.3f, 1, 0.6f, 0, 0.12f, 0.4f, 0.48f, 0.4f } },
            { 'S', new float[] { 0.6f, 1, 0.1f, 1, 0.1f, 1, 0, 0.9f, 0, 0.9f, 0, 0.6f,
                                 0, 0.6f, 0.1f, 0.5f, 0.1f, 0.5f, 0.5f, 0.5f,
                                 0.5f, 0.5f, 0.6f, 0.4f, 0.6f, 0.4f, 0.6f, 0.1f,
                                 0.6f, 0.1f, 0.5f, 0, 0.5f, 0, 0, 0 } },
            { 'H', new float[] { 0, 0, 0, 1, 0.6f, 0, 0.6f, 1, 0, 0.5f, 0.6f, 0.5f } },
            { 'O', new float[] { 0.1f, 0, 0.5f, 0, 0.5f, 0, 0.6f, 0.1f, 0.6f, 0.1f, 0.6f, 0.9f,
                                 0.6f, 0.9f, 0.5f, 1, 0.5f, 1, 0.1f, 1,
                                 0.1f, 1, 0, 0.9f, 0, 0.9f, 0, 0.1f, 0, 0.1f, 0.1f, 0 } },
            { 'P', new float[] { 0, 0, 0, 1, 0, 1, 0.45f, 1, 0.45f, 1, 0.6f, 0.85f,
                                 0.6f, 0.85f, 0.6f, 0.65f, 0.6f, 0.65f, 0.45f, 0.5f, 0.45f, 0.5f, 0, 0.5f } },
        };

        /// <summary>
        /// Flower colours: small blossoms, big daisies, and tulips.
        /// </summary>
        static readonly Color[] Petals = {
            C(0.98f, 0.55f, 0.7f), C(1f, 0.85f, 0.25f), C(0.97f, 0.97f, 0.97f),
            C(0.72f, 0.58f, 0.95f), C(1f, 0.55f, 0.4f), C(0.5f, 0.7f, 1f) };
        /// <summary>
        /// Daisy petals for the spring planters, chosen with r.Next(BigPetals.Length), so entries
        /// can be added or removed without touching the picking code.
        /// </summary>
        static readonly Color[] BigPetals = {
            C(0.98f, 0.98f, 0.98f), C(1f, 0.6f, 0.75f), C(0.75f, 0.55f, 1f),
            C(1f, 0.55f, 0.3f), C(0.5f, 0.72f, 1f), C(1f, 0.35f, 0.45f) };
        /// <summary>
        /// Tulip cups for the spring planters. TulipPot keeps its own five-colour list and cycles
        /// through it in order rather than picking at random.
        /// </summary>
        static readonly Color[] TulipColors = {
            C(1f, 0.25f, 0.3f), C(1f, 0.85f, 0.2f), C(0.98f, 0.55f, 0.75f),
            C(1f, 0.55f, 0.15f), C(0.75f, 0.45f, 1f), C(0.98f, 0.98f, 0.95f) };

        // Pastel shell colours for painted eggs and egg balloons.
        static readonly Color[] EggColors = {
            C(0.98f, 0.62f, 0.74f), C(0.55f, 0.78f, 1f), C(1f, 0.86f, 0.35f), C(0.55f, 0.86f, 0.55f),
            C(0.76f, 0.62f, 0.98f), C(1f, 0.64f, 0.42f), C(0.45f, 0.85f, 0.85f), C(0.98f, 0.45f, 0.45f) };

        /// <summary>
        /// A little birdhouse on a post, on the first shelf (the 2nd gets a lotus pond), with a bird
        /// on the roof that now and then whistles a note.
        /// </summary>
        static void Birdhouse(Baker b, Vector3 at)
        {
            // Every offset is measured from the foot of the post at `at`. Negative x is the front,
            // so the hole, perch, head and beak all sit at negative x.
            Color white = C(0.95f, 0.93f, 0.88f), blue = C(0.55f, 0.75f, 0.95f), roof = C(0.92f, 0.42f, 0.38f);
            b.Cyl(Layer.Solid, white, at + new Vector3(0, 0.12f, 0), 0.04f, 0.24f);                    // pole
            b.Box(Layer.Solid, blue, at + new Vector3(0, 0.36f, 0), new Vector3(0.2f, 0.24f, 0.2f));   // box
            // Two thin slabs, tipped +35 and -35 degrees about x and shifted 0.065 either way in
            // z, lean together into a ridge above the box, whose top is at 0.48.
            b.Box(Layer.Solid, roof, at + new Vector3(0, 0.53f, 0.065f), new Vector3(0.26f, 0.02f, 0.17f), Quaternion.Euler(35, 0, 0));
            b.Box(Layer.Solid, roof, at + new Vector3(0, 0.53f, -0.065f), new Vector3(0.26f, 0.02f, 0.17f), Quaternion.Euler(-35, 0, 0));
            // A box turned 45 degrees about x fills the triangular gap between the two roof slabs,
            // so the box shows no hole under the ridge.
            b.Box(Layer.Solid, blue, at + new Vector3(0, 0.505f, 0), new Vector3(0.2f, 0.08f, 0.14f), Quaternion.Euler(45, 0, 0)); // gable under the roof
            // The box is 0.2 deep, so its front face is at x -0.1. The 0.004-thick disc at -0.101
            // sits just proud of it and stays visible.
            b.Cyl(Layer.Solid, Black, at + new Vector3(-0.101f, 0.39f, 0), 0.07f, 0.004f, Quaternion.Euler(0, 0, 90f)); // hole
            b.Cyl(Layer.Solid, Wood, at + new Vector3(-0.13f, 0.32f, 0), 0.012f, 0.06f, Quaternion.Euler(0, 0, 90f));                  // perch under it
            Color bird = C(0.35f, 0.55f, 0.9f);
            b.Ball(Layer.Solid, bird, at + new Vector3(-0.02f, 0.6f, 0.03f), new Vector3(0.08f, 0.06f, 0.05f), Quaternion.identity);   // body on the roof
            b.Ball(Layer.Solid, bird, at + new Vector3(-0.06f, 0.64f, 0.03f), 0.045f);                                                   // head
            b.Cone(Layer.Solid, C(1, 0.7f, 0.2f), at + new Vector3(-0.09f, 0.64f, 0.03f), 0.015f, 0.025f, Quaternion.Euler(0, 0, 90f)); // beak
            b.Ball(Layer.Solid, C(0.95f, 0.5f, 0.4f), at + new Vector3(-0.05f, 0.6f, 0.03f), new Vector3(0.03f, 0.03f, 0.052f), Quaternion.identity); // breast on its front
            // Queues a note point just past the bird's beak. The fourth component carries 0.35,
            // the same kind of value Bird receives as its sing argument.
            b.Notes.Add(new Vector4(at.x - 0.11f, at.y + 0.66f, at.z + 0.03f, 0.35f));
        }

        /// <summary>A butterfly: a small body with two pairs of wings opened by the given angle.</summary>
        static void Butterfly(Baker b, Vector3 at, Color c, float yaw, float open)
        {
            // Body and wings turn together by yaw. The body is a thin cylinder laid along the
            // local x axis.
            Quaternion q = Yaw(yaw);
            b.Cyl(Layer.Solid, Black, at, 0.008f, 0.05f, q * Quaternion.Euler(0, 0, 90)); // body
            for (int s = -1; s <= 1; s += 2)
            {
                // For each side s the wing frame is tilted by s times open about x, so the two
                // sides mirror each other and a larger open raises both pairs further from flat.
                Quaternion wq = q * Quaternion.Euler(s * open, 0, 0);
                b.Ball(Layer.Solid, c, at + wq * new Vector3(0.006f, 0, s * 0.028f), new Vector3(0.035f, 0.004f, 0.05f), wq);
                // The hind wing is the colour darkened to 80 percent, smaller, and set 0.018
                // behind the fore wing.
                b.Ball(Layer.Solid, ShelfModel.Darker(c, 0.8f), at + wq * new Vector3(-0.018f, 0, s * 0.02f), new Vector3(0.025f, 0.004f, 0.032f), wq);
            }
        }

        // --- easter -------------------------------------------------------------

        static void Easter(Baker b, ShelfLook look, System.Random r)
        {
            // Variant 0 puts the bunny in the middle of the ledge (z 0). Any other variant puts
            // the jewelled egg there instead.
            if (look.On(ShelfTheme.Easter, "Bunny"))
            { if (look.Variant == 0) Bunny(b, new Vector3(X, Stage, 0f), r); else FancyEgg(b, new Vector3(X, Stage, 0f), r); }
            if (look.On(ShelfTheme.Easter, "BigEggs"))
            {
                // The spots come in mirrored pairs with the inner pair first, so a lower count
                // keeps the eggs near the middle. Min stops the count from running past the four
                // spots.
                float[] gz = { 0.66f, -0.66f, 3.18f, -3.18f };
                int n = Mathf.Min(gz.Length, look.Count(4));
                for (int i = 0; i < n; i++)
                {
                    // The basket branch skips with continue before the size and tilt draws, so
                    // variant 1 uses only the random values that EggBasket itself draws.
                    if (look.Variant == 1) { EggBasket(b, new Vector3(X, Stage, gz[i]), r); continue; }
                    float d = Rn(r, 0.27f, 0.31f);
                    // Shell spans -0.5 to 0.5 of 1.3d in height, so the egg's half height is
                    // 0.65d. Raising the centre by that much puts the lower tip on Stage; for d
                    // 0.3 the centre is 0.195 up.
                    Vector3 bc = new Vector3(X, Stage + d * 0.65f, gz[i]);   // bottom at the ledge
                    PaintedEgg(b, bc, d, Quaternion.Euler(Rn(r, -6f, 6f), Rn(r, 0f, 360f), Rn(r, -8f, 8f)), r);
                }
            }
            if (look.On(ShelfTheme.Easter, "Sign"))
            {
                // DotText cycles these five colours once per lettered character, so each letter of
                // HAPPY and EASTER takes the next colour in turn.
                Color[] word = { C(1,0.55f,0.72f), C(0.45f,0.8f,1), C(1,0.9f,0.35f), C(0.5f,0.95f,0.55f), C(0.8f,0.6f,1) };
                SignBoard(b, 0.96f, 0.18f, C(0.25f, 0.3f, 0.45f));
                SignBoard(b, -0.18f, -1.13f, C(0.25f, 0.3f, 0.45f));
                // Each letter advances 6 × 0.026 = 0.156 along z. HAPPY's last dot column ends at
                // 0.94 − 4 × 0.156 − 4 × 0.026 ≈ 0.21, inside the board that ends at 0.18.
                // EASTER's ends at about −1.084, inside the board's −1.13.
                DotText(b, "HAPPY", 0.94f, SignY1, 0.026f, word);
                DotText(b, "EASTER", -0.2f, SignY1, 0.026f, word);
            }
            // Balloon i takes colour (i × 3 + Variant) mod 8: indices 0, 3, 6 for variant 0 and 1,
            // 4, 7 for variant 1. The heights rise 0.5, 0.54, 0.58 so the three balloons don't
            // line up.
            if (look.On(ShelfTheme.Easter, "Balloons"))
            { float[] bz = look.Variant == 0 ? new[] { 1.42f, -1.42f, 2.55f } : new[] { 1.38f, -1.38f, -2.5f }; for (int i = 0; i < bz.Length; i++) 
                    Balloon(b.Floating, new Vector3(X - 0.05f, Stage, bz[i]), EggColors[(i * 3 + look.Variant) % EggColors.Length], true, 0.5f + i * 0.04f); }
            // Up to four nests, inner pair first. Each nest holds six painted eggs, so each nest
            // draws at least 24 random values.
            if (look.On(ShelfTheme.Easter, "Nests"))
            { float[] nz = { 1.7f, -1.7f, 2.75f, -2.75f }; int n = Mathf.Min(nz.Length, look.Count(2)); for (int i = 0; i < n; i++) Nest(b, new Vector3(X, Stage, nz[i]), r); }
            if (look.On(ShelfTheme.Easter, "Chicks"))
            { float[] kz = { 1.18f, -1.18f, 2.25f, -2.25f }; int n = Mathf.Min(kz.Length, look.Count(4)); for (int i = 0; i < n; i++) 
                { Chick(b, new Vector3(X, Stage, kz[i]), Rn(r, -25f, 25f), 1.5f); Chick(b, new Vector3(X + 0.06f, Stage, kz[i] + 0.17f), Rn(r, -40f, 40f), 1.1f); } }
            if (look.On(ShelfTheme.Easter, "EggLine"))
            {
                Color cord = C(0.95f, 0.9f, 0.8f);
                // The spacing shrinks as Amount grows, with the square root floored at 0.6. Amount
                // 1 gives a step of 0.17 and about 39 eggs over the 6.5-long run; Amount 4 gives
                // 0.085 and about 77; any amount at or below 0.36 gives 0.283 and about 23.
                float step = 0.17f / Mathf.Max(0.6f, Mathf.Sqrt(look.Amount));   // fewer eggs at a smaller amount
                // z accumulates a float step, so whether the very last egg lands at 3.25 can
                // depend on rounding.
                for (float z = -3.25f; z <= 3.25f; z += step)
                {
                    // The string sags between its hanging points.
                    float dip = Mathf.Abs(Mathf.Sin((z + 3.25f) / 0.8125f * Mathf.PI * 0.5f));
                    // (z + 3.25) / 0.8125 runs 0 to 8 over the run, so |sin(…·π/2)| is zero at z =
                    // −3.25, −1.625, 0, 1.625 and 3.25. These are the five hanging points at y
                    // 3.04, with the deepest sag, 2.98, midway between them.
                    float gy = 3.04f - dip * 0.06f;
                    // Turned 90 degrees about x, the cord segment lies along z. Making it 2
                    // percent longer than the step closes the gaps between neighbouring segments.
                    b.Cyl(Layer.Solid, cord, new Vector3(-0.97f, gy + 0.02f, z), 0.004f, step * 1.02f, Quaternion.Euler(90, 0, 0));   // string
                    // The egg hangs tip-down (180 degrees about z) 0.045 under the cord. Its d of
                    // 0.07 makes it a small egg, so it never gets the flower crown.
                    PaintedEgg(b, new Vector3(-0.98f, gy - 0.045f, z), 0.07f, Quaternion.Euler(Rn(r, -12f, 12f), Rn(r, 0f, 360f), 180f), r);
                }
            }
            if (look.On(ShelfTheme.Easter, "EggHunt"))
            {
                // Eggs are spread evenly from −3.1 to 3.1, then jittered by up to 0.2.
                int n = look.Count(9);
                for (int i = 0; i < n; i++)
                {
                    // With a single egg the n − 1 divisor would be zero, so that case takes the
                    // middle (0.5) instead.
                    float z = Mathf.Lerp(-3.1f, 3.1f, n == 1 ? 0.5f : (float)i / (n - 1)) + Rn(r, -0.2f, 0.2f);
                    float d = Rn(r, 0.13f, 0.18f);
                    // About 40 percent of eggs lie on their side, tipped 70 to 90 degrees about x;
                    // the rest stand with a slight wobble.
                    bool lay = r.NextDouble() < 0.4;
                    Quaternion q = lay ? Quaternion.Euler(Rn(r, 70, 90), Rn(r, 0, 360), 0) : Quaternion.Euler(Rn(r, -8, 8), Rn(r, 0, 360), 0);
                    // A lying egg rests on its side, so its centre is half the diameter up (0.5d);
                    // a standing egg rests on its tip (0.65d). A step adds 0.3 to either.
                    float y = (lay ? d * 0.5f : d * 0.65f) + (look.Step ? 0.3f : 0f);
                    // at the foot of the shelf, or up on the step when there is one
                    float eggX = look.Step ? -0.9235f - Rn(r, 0.12f, 0.38f) : -0.6235f - Rn(r, 0.1f, 0.28f);
                    // The eggs stand near floor level (y from d·0.5), not at Stage.
                    PaintedEgg(b, new Vector3(eggX, y, z), d, q, r);
                }
            }
        }

        /// <summary>
        /// A point on a lathed egg: the height runs 0..1, the radius is the egg profile there —
        /// narrower toward the top — and the angle goes round. The y axis stays "up".
        /// </summary>
        static Vector3 Shell(float d, float height01, float angle, float lift)
        {
            // Maps height01 0..1 onto an angle from π (bottom) to 0 (top), as on a sphere, so the
            // points bunch near the tips. The clamp keeps Acos defined if height01 strays past
            // 0..1.
            float a = Mathf.Acos(Mathf.Clamp(height01 * 2f - 1f, -1f, 1f));
            float colatitude = Mathf.Cos(a) * 0.5f;                            // -0.5..0.5
            // Below the middle the radius follows a plain sphere. Above it, the radius is reduced
            // by up to 22 percent, which gives the narrower top. For example height 0.75 gives a =
            // π/3 and colatitude 0.25, so the radius is 0.866 × 0.5 × 0.89 ≈ 0.385d, against
            // 0.433d below. A positive lift pushes the point outward so that decorations sit just
            // off the shell.
            float width = Mathf.Sin(a) * 0.5f * (1f - 0.22f * Mathf.Max(0f, colatitude * 2f)) * (1f + lift);
            // The height is stretched by 1.3, and by half the lift, so a decoration moves away
            // from the shell on top as well as at the sides. At height 0.75 the y is 0.325d.
            return new Vector3(Mathf.Cos(angle) * width * d, colatitude * d * 1.3f * (1f + lift * 0.5f), Mathf.Sin(angle) * width * d);
        }

        /// <summary>How wide the shell is at a height — the diameter of its circle there.</summary>
        static float ShellWidth(float d, float height01)
        {
            // Uses the same profile as Shell with lift 0 but without the 0.5 factor, so it returns
            // the full diameter rather than the radius. At height 0.5 it returns exactly d.
            float a = Mathf.Acos(Mathf.Clamp(height01 * 2f - 1f, -1f, 1f));
            float colatitude = Mathf.Cos(a) * 0.5f;
            return Mathf.Sin(a) * (1f - 0.22f * Mathf.Max(0f, colatitude * 2f)) * d;
        }

        /// <summary>
        /// A painted egg with one of five patterns: bands, dots, a zigzag, an egg nestled on it, or
        /// a crown of dot flowers — small eggs skip the crown.
        /// </summary>
        static void PaintedEgg(Baker b, Vector3 at, float d, Quaternion q, System.Random r)
        {
            // Eggs under 0.1 across count as small: this applies to the EggLine eggs (0.07) and
            // the basket eggs (0.09), but not to the nest eggs (0.13).
            bool small = d < 0.100f;
            Color egg = EggColors[r.Next(EggColors.Length)];
            Color paint = PaintColors[r.Next(PaintColors.Length)];
            // The accent is drawn from the shell colours, so it can match the shell. In that case
            // it becomes White so bands and dots still show. Each egg always takes four draws
            // (shell, paint, accent, style) before its pattern.
            Color accent = EggColors[r.Next(EggColors.Length)];
            if (accent == egg) accent = White;
            b.Add(MeshKit.EggShape, Layer.Solid, egg, at, q, new Vector3(d, d * 1.30f, d));
            int style = r.Next(5);
            // Small eggs that roll the crown get the dot pattern instead, so for them dots have
            // two chances in five.
            if (small && style == 4) style = 1;   // crowns need the room
            switch (style)
            {
            case 0:   // bands round the middle
                // One wide band of paint at the middle, flanked by thin accent bands at 0.34 and
                // 0.66.
                Band(b, at, q, d, 0.5f, 0.12f, paint);
                Band(b, at, q, d, 0.34f, 0.05f, accent);
                Band(b, at, q, d, 0.66f, 0.05f, accent);
                break;
            case 1:   // rows of dots
                int rows = small ? 1 : 2;
                for (int i = 0; i < rows; i++)
                {
                    // A small egg gets one row of seven dots at the middle, each 0.20d across; a
                    // larger egg gets two rows of 0.16d dots at 0.38 and 0.62.
                    float height = small ? 0.5f : (i == 0 ? 0.38f : 0.62f);
                    for (int k = 0; k < 7; k++)
                    {
                        // The second row is shifted by half a spacing, so its dots sit between
                        // those of the first row. The lift of 0.02 raises them just off the shell.
                        float a = (k + i * 0.5f) * Mathf.PI * 2f / 7f;
                        b.Add(MeshKit.Dot, Layer.Solid, i == 0 ? paint : accent, at + q * Shell(d, height, a, 0.02f), q, Vector3.one * (d * (small ? 0.20f : 0.16f)));
                    }
                }
                break;
            case 2:   // zigzag
                Band(b, at, q, d, 0.5f, 0.03f, accent);
                for (int i = 0; i < 10; i++)
                {
                    float a = i * Mathf.PI * 2f / 10f;
                    // Vertex heights alternate 0.42 and 0.58. Each segment ends at the angle where
                    // the next one begins (a + 0.2π = a + 2π/10), so the ten segments join into
                    // one closed zigzag.
                    float h0 = i % 2 == 0 ? 0.42f : 0.58f, h1 = i % 2 == 0 ? 0.58f : 0.42f;
                    Vector3 p0 = Shell(d, h0, a, 0.01f), p1 = Shell(d, h1, a + Mathf.PI * 0.2f, 0.01f);
                    Vector3 seg = p1 - p0;
                    // LookRotation points the box's z along the segment, expressed in egg space
                    // and then turned by q. Lengthening it by 8 percent hides the seams at the
                    // corners.
                    b.Box(Layer.Solid, paint, at + q * ((p0 + p1) * 0.5f), new Vector3(d * 0.06f, d * 0.06f, seg.magnitude * 1.08f), q * Quaternion.LookRotation(seg));
                }
                break;
            case 3:   // an egg nestled on top of the egg
                // The second egg is 0.9 times as wide and 0.08d higher, so mostly its top shows
                // above the bigger shell.
                b.Add(MeshKit.EggShape, Layer.Solid, accent, at + q * new Vector3(0, d * 0.08f, 0), q, new Vector3(d * 0.9f, d * 1.14f, d * 0.9f));
                Band(b, at, q, d, 0.55f, 0.04f, paint);
                break;
            default:  // three dot flowers round the middle
                for (int k = 0; k < 3; k++)
                {
                    float a = k * Mathf.PI * 2f / 3f;
                    Vector3 mid = Shell(d, 0.5f, a, 0.02f);
                    // Each flower is drawn on the tangent plane at its spot, spanned by up and by
                    // across, which is the horizontal direction perpendicular to the outward
                    // direction.
                    Vector3 outward = new Vector3(mid.x, 0, mid.z).normalized, up = Vector3.up;
                    Vector3 across = Vector3.Cross(outward, up);
                    for (int j = 0; j < 5; j++)
                    {
                        float o = j * Mathf.PI * 2f / 5f;
                        // Five petal dots on a circle of radius 0.09d around the spot. The gold
                        // middle is pushed 0.01d further outward so it sits in front of them.
                        Vector3 off = (up * Mathf.Cos(o) + across * Mathf.Sin(o)) * d * 0.09f;
                        b.Add(MeshKit.Dot, Layer.Solid, paint, at + q * (mid + off), q, Vector3.one * (d * 0.10f));
                    }
                    b.Add(MeshKit.Dot, Layer.Solid, C(1f, 0.85f, 0.2f), at + q * (mid + outward * d * 0.01f), q, Vector3.one * (d * 0.08f));   // the flower's middle
                }
                // The crown pattern adds thin accent bands near both tips, at heights 0.2 and 0.8.
                Band(b, at, q, d, 0.2f, 0.04f, accent);
                Band(b, at, q, d, 0.8f, 0.04f, accent);
                break;
            }
        }

        /// <summary>A band round the egg at a height, a little wider than the shell so it wraps.</summary>
        static void Band(Baker b, Vector3 at, Quaternion q, float d, float height01, float thick, Color c)
        {
            // Scaled 3.5 percent wider than the diameter there, so the band rings the shell.
            float band = ShellWidth(d, height01) * 1.035f;
            // Only the y of this point is used; the band is centred on the egg's axis and turned
            // with the egg by q.
            Vector3 local = Shell(d, height01, 0, 0);   // its height along the shell, on the axis
            b.Add(MeshKit.Cylinder, Layer.Solid, c, at + q * new Vector3(0, local.y, 0), q, new Vector3(band, d * thick, band));
        }

        /// <summary>
        /// A straw nest: a flat base, a ring of tufts, and six painted eggs heaped on it.
        /// </summary>
        static void Nest(Baker b, Vector3 at, System.Random r)
        {
            Color straw = C(0.62f, 0.45f, 0.22f), straw2 = C(0.75f, 0.6f, 0.3f);
            b.Cyl(Layer.Solid, straw, at + new Vector3(0, 0.025f, 0), 0.425f, 0.05f);  // the flat base
            // 18 tufts on a circle of radius 0.2 (0.16 × 1.25), alternating two straw shades.
            for (int i = 0; i < 18; i++)               // tufts of straw all round
            {
                float a = i * Mathf.PI * 2f / 18f;
                // The tuft's yaw is −a converted from radians to degrees (× 57.2958), so each
                // elongated tuft lies along the ring.
                b.Ball(Layer.Solid, i % 2 == 0 ? straw : straw2, at + new Vector3(Mathf.Cos(a) * 0.16f * 1.25f, 0.065f, Mathf.Sin(a) * 0.16f * 1.25f), new Vector3(0.1f, 0.08f, 0.08f) * 1.25f, Yaw(-a * 57.2958f));
            }
            Vector3[] c = { new Vector3(-0.06f, 0.11f, 0.075f), new Vector3(-0.075f, 0.11f, -0.075f), new Vector3(0.06f, 0.12f, 0.085f),
                              new Vector3(0.06f, 0.12f, -0.075f), new Vector3(0, 0.19f, 0), new Vector3(-0.11f, 0.11f, 0f) };
            // Six eggs of size 0.13 at fixed offsets, the fifth raised to 0.19 to sit on the
            // others. Each egg uses three tilt draws plus PaintedEgg's own.
            for (int i = 0; i < c.Length; i++)
                PaintedEgg(b, at + c[i], 0.13f, Quaternion.Euler(Rn(r, -25f, 25f), Rn(r, 0f, 180f), Rn(r, -25f, 25f)), r);
        }

        /// <summary>
        /// A jewelled egg on a gold stand: gold bands round a blue egg, twinkling jewels round its
        /// middle, gold beads above and below them, and a gold ball on top.
        /// </summary>
        static void FancyEgg(Baker b, Vector3 at, System.Random r)
        {
            // The gold stand is a foot, a cone and a cup. Its top at about 0.11 is where the egg's
            // lower tip rests.
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.015f, 0), 0.18f, 0.03f);    // stand foot
            b.Cone(Layer.Shiny, Gold, at + new Vector3(0, 0.07f, 0), 0.1f, 0.08f);
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.11f, 0), 0.12f, 0.015f);     // cup
            // The egg is 0.3 across with a half height of 0.195 (0.39 / 2), so a centre at 0.296
            // puts its bottom at about 0.10, on the cup.
            Vector3 c = at + new Vector3(0, 0.296f, 0);
            Quaternion q = Quaternion.identity;
            b.Add(MeshKit.EggShape, Layer.Solid, C(0.35f, 0.4f, 0.85f), c, q, new Vector3(0.3f, 0.39f, 0.3f));
            foreach (float h in new[] { 0.28f, 0.5f, 0.72f })
            {
                // Gold bands use the same formula as Band, computed here directly with d fixed at
                // 0.3.
                float w = ShellWidth(0.3f, h) * 1.035f;
                b.Add(MeshKit.Cylinder, Layer.Shiny, Gold, c + new Vector3(0, Shell(0.3f, h, 0, 0).y, 0), q, new Vector3(w, 0.012f, w));
            }
            Color[] jewels = { C(1f, 0.2f, 0.35f), C(0.3f, 1f, 0.5f), C(0.95f, 0.95f, 1f) };
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f;
                // Ten twinkling jewels around the middle, lifted 0.04 so they stand off the shell.
                // The colours cycle through three, and the phases are staggered by 0.17.
                b.Light(c + Shell(0.3f, 0.5f, a, 0.04f), 0.022f, jewels[i % jewels.Length], Blinky.Twinkle, 0, i * 0.17f);
                // The beads are turned 0.31 radians, about half the 0.628 spacing between jewels,
                // so they sit between the jewels, above and below.
                b.Ball(Layer.Shiny, Gold, c + Shell(0.3f, 0.39f, a + 0.31f, 0.02f), 0.016f);
                b.Ball(Layer.Shiny, Gold, c + Shell(0.3f, 0.61f, a + 0.31f, 0.02f), 0.016f);
            }
            // Shell(0.3, 1, …).y is 0.195, so 0.198 puts the top ball right on the tip.
            b.Ball(Layer.Shiny, Gold, c + new Vector3(0, 0.198f, 0), 0.04f);   // top
        }

        /// <summary>A wicker basket with a handle, green grass, and five painted eggs in it.</summary>
        static void EggBasket(Baker b, Vector3 at, System.Random r)
        {
            // The basket's body rises to 0.13, and the four weave bands, slightly wider, wrap it
            // at 0.033 intervals.
            Color wicker = C(0.6f, 0.42f, 0.22f), weave = C(0.48f, 0.32f, 0.16f), grass = C(0.45f, 0.85f, 0.35f);
            b.Cyl(Layer.Solid, wicker, at + new Vector3(0, 0.065f, 0), 0.27f, 0.13f);
            for (int i = 0; i < 4; i++)
                b.Cyl(Layer.Solid, weave, at + new Vector3(0, 0.02f + i * 0.033f, 0), 0.275f, 0.012f);
            b.Ball(Layer.Solid, grass, at + new Vector3(0, 0.13f, 0), new Vector3(0.25f, 0.05f, 0.25f), Quaternion.identity);
            // Eleven dots on a half circle in the y-z plane make the handle. It runs from z +0.125
            // to −0.125 and peaks 0.2 above the rim at z 0.
            for (int i = 0; i <= 10; i++)   // handle
            {
                float a = Mathf.PI * i / 10f;
                b.Add(MeshKit.Dot, Layer.Solid, wicker, at + new Vector3(0, 0.13f + Mathf.Sin(a) * 0.2f, Mathf.Cos(a) * 0.125f), Quaternion.identity, Vector3.one * 0.025f);
            }
            Vector3[] eggs = { new Vector3(-0.05f, 0.17f, 0.06f), new Vector3(-0.06f, 0.17f, -0.05f), new Vector3(0.04f, 0.18f, 0.07f),
                               new Vector3(0.05f, 0.18f, -0.06f), new Vector3(0, 0.2f, 0) };
            // Five eggs of size 0.09 count as small, so none of them gets the flower crown.
            foreach (Vector3 o in eggs)
                PaintedEgg(b, at + o, 0.09f, Quaternion.Euler(Rn(r, -20f, 20f), Rn(r, 0f, 180f), Rn(r, -20f, 20f)), r);
        }

        /// <summary>
        /// A flower on a stem with a little leaf halfway up: five petals round a gold middle,
        /// leaning a little.
        /// </summary>
        static void Flower(Baker b, Vector3 at, float height, Color petal, System.Random r)
        {
            // The stem is centred at half its height, so it spans from `at` up to the flower head.
            b.Cyl(Layer.Solid, Leaf, at + new Vector3(0, height * 0.5f, 0), 0.012f, height);           // stem
            b.Ball(Layer.Solid, C(0.25f, 0.6f, 0.22f), at + new Vector3(0, height * 0.45f, 0.025f), new Vector3(0.02f, 0.015f, 0.05f), Quaternion.Euler(20, 0, 0)); // leaf
            Vector3 c = at + new Vector3(0, height, 0);
            // Both petals and centre hang off the same tilt, so they lean together.
            Quaternion tilt = Quaternion.Euler(0, 0, 35f);   // leaning a little, as flowers do
            for (int i = 0; i < 5; i++)
            {
                // The five petals are 72 degrees apart round the tilted axis, each pushed out
                // 0.028 and flattened.
                Quaternion q = tilt * Quaternion.Euler(0, i * 72f, 0);
                b.Ball(Layer.Solid, petal, c + q * new Vector3(0.028f, 0, 0), new Vector3(0.045f, 0.014f, 0.03f), q);
            }
            b.Ball(Layer.Solid, C(1, 0.82f, 0.2f), c + tilt * new Vector3(0, 0.006f, 0), 0.026f);      // the middle, always gold
        }

        
        /// <summary>
        /// A sunflower: a stout stem with two leaves, and the head leaning toward the front — a green
        /// back, a brown disc, and a ring of golden petals round it.
        /// </summary>
        static void Sunflower(Baker b, Vector3 at, float height, float d)
        {
            // d sets the head size; height sets where the head sits above `at`.
            Color green = C(0.3f, 0.6f, 0.22f), disc = C(0.36f, 0.2f, 0.08f), gold = C(1, 0.8f, 0.1f), goldD = C(1, 0.68f, 0.05f);
            b.Cyl(Layer.Solid, green, at + new Vector3(0, height * 0.5f, 0), 0.02f, height);           // stem
            for (int s = -1; s <= 1; s += 2)
                b.Ball(Layer.Solid, Leaf, at + new Vector3(-0.01f, height * (s > 0 ? 0.38f : 0.58f), s * 0.05f),
                    new Vector3(0.06f, 0.012f, 0.10f), Quaternion.Euler(s * -25f, 0, 0));
            // 70 degrees about z tips the head's up axis toward −x, which is the front, so the
            // disc faces the viewer.
            Quaternion lean = Quaternion.Euler(0, 0, 70f);
            Vector3 top = at + new Vector3(0, height, 0);
            // For d 0.2 the disc radius is 0.044 and the petal length 0.056. Petal centres sit
            // 0.044 + 0.45 × 0.056 ≈ 0.069 out, so they overlap the disc's edge.
            float tube = d * 0.22f, discR = d * 0.28f;
            b.Add(MeshKit.Cylinder, Layer.Solid, green, top + lean * new Vector3(0, -0.012f, 0), lean, new Vector3(tube * 2.2f, 0.012f, tube * 2.2f));   // the green back
            b.Add(MeshKit.Cylinder, Layer.Solid, disc, top, lean, new Vector3(tube * 2f, 0.03f, tube * 2f));        // brown disc, same tilt
            for (int i = 0; i < 16; i++)               // petal ring round the disc
            {
                float a = i * Mathf.PI * 2f / 16f;
                // Each petal is turned to point outward along its ray. The extra +8 / −4 degree
                // roll on alternate petals, together with the two golds, keeps the ring from
                // looking stamped.
                Quaternion q = lean * Quaternion.Euler(0, -a * 57.29578f, 0) * Quaternion.Euler(0, 0, i % 2 == 0 ? 8f : -4f);
                Vector3 pos = lean * new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                b.Add(MeshKit.Dot, Layer.Solid, i % 2 == 0 ? gold : goldD, top + pos * (tube + discR * 0.45f), q, new Vector3(discR, 0.012f, d * 0.12f));
            }
        }

        /// <summary>
        /// A big daisy: a stem with a leaf, a leaning head with a coloured heart and a ring of ten
        /// petals round it.
        /// </summary>
        static void BigFlower(Baker b, Vector3 at, float height, float d, Color petal, Color heart)
        {
            b.Cyl(Layer.Solid, Leaf, at + new Vector3(0, height * 0.5f, 0), 0.013f, height);
            b.Ball(Layer.Solid, C(0.3f, 0.65f, 0.28f), at + new Vector3(-0.005f, height * 0.42f, 0.035f), new Vector3(0.03f, 0.012f, 0.07f), Quaternion.Euler(-20, 0, 0));
            // The daisy leans 60 degrees, a little less than the sunflower's 70, toward the front.
            Quaternion lean = Quaternion.Euler(0, 0, 60f);
            Vector3 top = at + new Vector3(0, height, 0);
            // The heart's radius is 0.16d and the petals are 0.34d long, centred 0.16d + 0.42 ×
            // 0.34d out; for d 0.15 that is about 0.045.
            float tube = d * 0.16f, heartR = d * 0.34f;
            b.Add(MeshKit.Ball, Layer.Solid, heart, top + lean * new Vector3(0, 0.006f, 0), lean, new Vector3(tube * 2f, 0.03f, tube * 2f));
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f;
                Quaternion q = lean * Quaternion.Euler(0, -a * 57.2958f, 0);
                Vector3 pos = lean * new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                b.Add(MeshKit.Dot, Layer.Solid, petal, top + pos * (tube + heartR * 0.42f), q, new Vector3(heartR, 0.01f, d * 0.15f));
            }
        }

        /// <summary>
        /// A tulip: a stem with a long leaf, a cup of three petals round a darker heart.
        /// `k` scales the flower.
        /// </summary>
        static void Tulip(Baker b, Vector3 at, float height, Color petal, float k = 1f)
        {
            // The stem's radius grows with the square root of k, so a tulip scaled by 1.6 gets a
            // stem only about 1.26 times as thick.
            b.Cyl(Layer.Solid, Leaf, at + new Vector3(0, height * 0.5f, 0), 0.012f * Mathf.Sqrt(k), height);
            b.Ball(Layer.Solid, C(0.3f, 0.65f, 0.28f), at + new Vector3(0, height * 0.3f, 0.02f * k), new Vector3(0.025f, 0.12f, 0.035f) * k, Quaternion.Euler(18, 0, 0));
            Vector3 top = at + new Vector3(0, height + 0.03f * k, 0);
            for (int i = 0; i < 3; i++)
            {
                // Three petals, 120 degrees apart, each tilted 10 degrees outward, form the cup
                // around the darker heart.
                Quaternion q = Quaternion.Euler(0, i * 120f, 0) * Quaternion.Euler(0, 0, 10f);
                b.Ball(Layer.Solid, petal, top + q * new Vector3(0.012f * k, 0, 0), new Vector3(0.035f, 0.07f, 0.03f) * k, q);
            }
            b.Ball(Layer.Solid, ShelfModel.Darker(petal, 0.85f), top, new Vector3(0.04f, 0.06f, 0.04f) * k, Quaternion.identity);   // the heart
        }

        // --- spring -------------------------------------------------------------

        static void Spring(Baker b, ShelfLook look, System.Random r)
        {
            // Variant 1 swaps in the second-shelf forms of several pieces: other flower kinds, the
            // pond, different bot poses, the tulip pot, and other bird colours and flight paths.
            bool alt = look.Variant == 1;
            Color sky = C(0.35f, 0.55f, 0.92f), brown = C(0.52f, 0.4f, 0.32f);
            Color gold = C(1, 0.84f, 0.2f), pink = C(0.95f, 0.55f, 0.72f), orange = C(0.98f, 0.55f, 0.35f), warm = C(1f, 0.95f, 0.75f);
            if (look.On(ShelfTheme.Spring, "Flowers"))
            {
                // Two planters, one each side of the middle, with a row of flowers standing in each:
                // sunflowers, daisies and tulips — tulips and daisies on the 2nd shelf.
                Color trough = C(0.55f, 0.36f, 0.22f), soil = C(0.25f, 0.16f, 0.1f);
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each side's planter runs from ±0.45 to ±1.72, so it is 1.27 long and centred
                    // at ±1.085.
                    float z0 = side * 0.45f, z1 = side * 1.72f, mid = (z0 + z1) * 0.5f, len = Mathf.Abs(z1 - z0);
                    b.Box(Layer.Solid, trough, new Vector3(X, Stage + 0.06f, mid), new Vector3(0.2f, 0.12f, len));
                    // The trough is 0.12 tall and centred at Stage + 0.06, so its top is at 3.21;
                    // the soil at 3.211 sits just above it.
                    b.Box(Layer.Solid, soil, new Vector3(X, 3.211f, mid), new Vector3(0.17f, 0.004f, len - 0.03f));
                    b.Box(Layer.Solid, C(0.95f, 0.92f, 0.85f), new Vector3(X - 0.101f, Stage + 0.06f, mid), new Vector3(0.004f, 0.03f, len - 0.04f));   // cream stripe on the front
                    // Each of the two planters gets the same count.
                    int n = look.Count(5);
                    for (int i = 0; i < n; i++)
                    {
                        // Flowers are spread evenly with 0.12 kept clear at each end, then
                        // jittered by 0.03. With a single flower (n of 1) it goes in the middle,
                        // so the division by n − 1 never happens.
                        float fz = Mathf.Lerp(z0 + side * 0.12f, z1 - side * 0.12f, n == 1 ? 0.5f : (float)i / (n - 1)) + Rn(r, -0.03f, 0.03f);
                        Vector3 at = new Vector3(X + Rn(r, -0.03f, 0.03f), Stage + 0.12f, fz);
                        // Kinds: 0 sunflower, 1 daisy, 2 tulip. For five flowers the first shelf
                        // gives sunflower, daisy, tulip, daisy, sunflower; the second alternates
                        // tulip and daisy.
                        int kind = alt ? (i % 2 == 0 ? 2 : 1) : (i % 4 == 0 ? 0 : i % 2 == 1 ? 1 : 2);
                        if (kind == 0) Sunflower(b, at, Rn(r, 0.4f, 0.47f), Rn(r, 0.17f, 0.2f));
                        else if (kind == 1) BigFlower(b, at, Rn(r, 0.25f, 0.33f), Rn(r, 0.12f, 0.15f),
                            BigPetals[r.Next(BigPetals.Length)], r.NextDouble() < 0.75 ? C(1f, 0.82f, 0.2f) : C(0.45f, 0.28f, 0.12f));
                        else Tulip(b, at, Rn(r, 0.2f, 0.27f), TulipColors[r.Next(TulipColors.Length)], 1.6f);
                    }
                }
            }
            if (look.On(ShelfTheme.Spring, "Birdhouse"))
            {
                if (!alt) Birdhouse(b, new Vector3(X, Stage, 0f));
                else LotusPond(b, new Vector3(X, Stage, 0f), r);
            }
            if (look.On(ShelfTheme.Spring, "Bots"))
            {
                Color[] bc = { C(0.9f, 0.2f, 0.2f), C(0.2f, 0.5f, 0.95f), C(0.25f, 0.8f, 0.3f), C(0.95f, 0.8f, 0.2f), C(0.7f, 0.35f, 0.9f), C(1f, 0.55f, 0.15f) };
                // A random starting colour, with the other bots offset from it by different steps
                // mod 6, so the bots on one shelf never share a colour.
                int k = r.Next(bc.Length);
                if (!alt)
                {
                    Bot(b, new Vector3(X, Stage, -2f), bc[k % 6], -20f, BotPose.Stand);
                    Bot(b, new Vector3(X, Stage, 2f), bc[(k + 2) % 6], 25f, BotPose.Wave);
                }
                else
                {
                   // The sitting bot is moved forward to x −0.85 so it sits on the ledge's front
                   // edge.
                   Bot(b, new Vector3(-0.85f, Stage, 2f), bc[(k + 4) % 6], 10f, BotPose.Sit);
                    Bot(b, new Vector3(X, Stage, -2f), bc[(k + 1) % 6], -15f, BotPose.Stand);
                }
                // a bird sitting on a robot's head
                if (look.On(ShelfTheme.Spring, "Birds"))
                    Bird(b, new Vector3(-0.8f, 3.505f, -2f), alt ? brown : gold, alt ? orange : warm, -10f, 0.8f);
            }
            if (look.On(ShelfTheme.Spring, "Garden"))
            {
                if (!alt) Beehive(b, new Vector3(X, Stage, 2.5f), r);
                else TulipPot(b, new Vector3(X, Stage, 2.5f), r);
                WateringCan(b, new Vector3(X, Stage, -2.47f), alt ? C(0.35f, 0.75f, 0.45f) : C(0.4f, 0.65f, 0.95f), 0);
                SunflowerPot(b, new Vector3(X, Stage, 3.05f), 1f);
                // The second sunflower pot appears only when Amount is at least 1.
                if (look.Amount >= 1f) SunflowerPot(b, new Vector3(X, Stage, -3.05f), -1f);
            }
            if (look.On(ShelfTheme.Spring, "Birds"))
            {
                float bx = -0.86f, by = Stage + 0.12f;
                // Sitting birds go 0.12 above the ledge, where the planter tops are. The last
                // argument is the note value passed to Bird; every sitting bird here sings.
                if (!alt) { Bird(b, new Vector3(bx, by, 1.08f), sky, orange, 15, 0.1f); Bird(b, new Vector3(bx, by, -1.3f), brown, orange, -20, 0.55f); }
                else { Bird(b, new Vector3(bx, by, 1.3f), gold, warm, 20, 0.2f); Bird(b, new Vector3(bx, by, -0.95f), pink, warm, -15, 0.65f); Bird(b, new Vector3(-0.81f, Stage + 0.1f, -0.29f), sky, orange, -25, 0.4f); }
                // Little birds in flight above the ledge: height, position along the shelf, and heading.
                float[][] flight = alt
                    ? new[] { new[] { 3.7f, 0.75f, -65 }, new[] { 3.63f, -1.4f, 70 }, new[] { 3.7f, 2.8f, -60 } }
                    : new[] { new[] { 3.66f, 1.3f, 70 }, new[] { 3.72f, -0.85f, -70 }, new[] { 3.62f, -2.72f, 60 } };
                // Flier colours start at the Variant index, so the two shelves use the same three
                // colours in a different order.
                Color[] fliers = { sky, gold, pink };
                int flyN = Mathf.Min(flight.Length, look.Count(3));
                // Only the second flier (i = 1) gets a note value; −1 makes the others silent.
                for (int i = 0; i < flyN; i++)
                    FlyingBird(b, new Vector3(X - 0.1f, flight[i][0], flight[i][1]),
                        fliers[(i + look.Variant) % fliers.Length], warm, flight[i][2], i == 1 ? 0.3f : -1f);
            }
            if (look.On(ShelfTheme.Spring, "Sky"))
            {
                // The sun moves to the other side of the middle on the second shelf.
                Sun(b, new Vector3(-0.6435f, 3.66f, alt ? 1.1f : -1.1f), 0.15f);
                // Little clouds floating in front of the header.
                float[] cz = alt
                    ? new[] { 0.95f, -0.7f, 2.6f, -2.2f }
                    : new[] { 0.62f, -0.55f, 2.3f, -2.35f };
                int cloudN = Mathf.Min(cz.Length, look.Count(4));
                for (int i = 0; i < cloudN; i++)
                    Cloud(b.Floating, new Vector3(-0.6935f, 3.74f + (i % 2) * 0.03f, cz[i]), 0.9f + (i % 3) * 0.15f);
            }
            if (look.On(ShelfTheme.Spring, "Butterflies"))
            {
                // Butterflies in petal colours, scattered in front of the shelf above the ledge.
                int n = look.Count(5);
                for (int i = 0; i < n; i++)
                {
                    // x from −0.97 to −1.07 places them just in front of the ledge, at heights
                    // 3.35 to 3.75 and anywhere along the shelf.
                    Vector3 bp = new Vector3(-0.95f - Rn(r, 0.02f, 0.12f),
                        Rn(r, 3.35f, 3.75f), Rn(r, -3.2f, 3.2f));
                    Butterfly(b.Floating, bp, Petals[r.Next(Petals.Length)], Rn(r, -40f, 40f), Rn(r, 20f, 60f));
                }
            }
            if (look.On(ShelfTheme.Spring, "Vines"))
            {
                // Down the front end posts: leaves with a flower every fourth, swaying a little from
                // side to side; and a run of leaves along the top of the header from each corner.
                for (int side = -1; side <= 1; side += 2)
                {
                    // The same z the candy-cane corner posts use, mirrored on each side.
                    float z = side * 3.4095001f;
                    int n = look.Count(14);
                    for (int i = 0; i < n; i++)
                    {
                        // The leaves always span the same 1.5 drop whatever the count. For 14
                        // leaves the spacing is about 0.107 and the last leaf sits near 1.66.
                        float y = 3.05f - i * (1.5f / n);
                        float sway = Mathf.Sin(i * 1.3f) * 0.025f;   // a slight sway side to side
                        b.Ball(Layer.Solid, i % 2 == 0 ? Leaf : C(0.3f, 0.65f, 0.25f), new Vector3(-0.6535f, y, z + sway), new Vector3(0.03f, 0.06f, 0.07f), Quaternion.Euler(Rn(r, -40, 40), 0, 0));
                        // Every fourth leaf, starting at the third, gets a blossom 0.02 further
                        // forward and swayed the other way, so the blossom peeks out past its
                        // leaf.
                        if (i % 4 == 2) b.Ball(Layer.Solid, Petals[r.Next(Petals.Length)], new Vector3(-0.6735f, y, z - sway), 0.035f);
                    }
                    for (int i = 0; i < n; i++)
                    {
                        // The header run steps 0.09 inward from the post, so 14 leaves reach about
                        // 1.25 in from the corner.
                        float z2 = z - side * (0.08f + i * 0.09f);
                        b.Ball(Layer.Solid, i % 2 == 0 ? Leaf : C(0.3f, 0.65f, 0.25f), new Vector3(-0.6435f, 3.78f + Mathf.Sin(i) * 0.03f, z2),
                            new Vector3(0.03f, 0.05f, 0.07f), Quaternion.Euler(Rn(r, -60, 60), 0, 0));
                    }
                }
            }
        }

        /// <summary>A lotus flower: an outer ring of pale petals, an inner ring standing up, a gold middle, and optionally a pad under it.</summary>
        static void Lotus(Baker b, Vector3 at, Color petal, float k, bool pad = true)
        {
            // The pad is optional, so a flower raised on a stem (as in the pond) can leave it out.
            if (pad) b.Cyl(Layer.Solid, C(0.25f, 0.6f, 0.3f), at + new Vector3(0, 0.003f, 0), 0.18f * k, 0.006f);
            // The outer petals are the petal colour moved 45 percent toward White.
            Color outer = Color.Lerp(petal, White, 0.45f);
            for (int i = 0; i < 8; i++)
            {
                // Eight outer petals, 45 degrees apart, lean out 30 degrees. The six inner petals
                // are offset 30 degrees and stand at 62, which makes the cup.
                Quaternion q = Yaw(i * 45f) * Quaternion.Euler(0, 0, 30f);
                b.Ball(Layer.Solid, outer, at + q * new Vector3(0.04f * k, 0, 0) + new Vector3(0, 0.02f * k, 0), new Vector3(0.075f, 0.014f, 0.04f) * k, q);
            }
            for (int i = 0; i < 6; i++)
            {
                Quaternion q = Yaw(i * 60f + 30f) * Quaternion.Euler(0, 0, 62f);
                b.Ball(Layer.Solid, petal, at + q * new Vector3(0.025f * k, 0, 0) + new Vector3(0, 0.045f * k, 0), new Vector3(0.06f, 0.012f, 0.034f) * k, q);
            }
            b.Cyl(Layer.Solid, C(1f, 0.82f, 0.25f), at + new Vector3(0, 0.05f * k, 0), 0.032f * k, 0.02f * k);
        }

        /// <summary>
        /// A stone pond with lily pads, a pink lotus on a stem and two buds, a small white lotus,
        /// a frog on a pad, bulrushes at the ends, and glints twinkling on the water.
        /// </summary>
        static void LotusPond(Baker b, Vector3 at, System.Random r)
        {
            // The basin's scales, 0.3 across and 0.62 long, make an oval stretched along the
            // shelf.
            Color stone = C(0.66f, 0.64f, 0.6f), water = C(0.32f, 0.62f, 0.9f), pad = C(0.25f, 0.6f, 0.3f);
            Color stem = C(0.3f, 0.6f, 0.25f), pink = C(1f, 0.45f, 0.7f);
            Quaternion q = Quaternion.identity;
            b.Add(MeshKit.Cylinder, Layer.Solid, stone, at + new Vector3(0, 0.045f, 0), q, new Vector3(0.3f, 0.09f, 0.62f));                           // basin
            b.Add(MeshKit.Cylinder, Layer.Solid, ShelfModel.Darker(stone, 0.9f), at + new Vector3(0, 0.09f, 0), q, new Vector3(0.32f, 0.02f, 0.66f));   // rim
            b.Add(MeshKit.Cylinder, Layer.Shiny, water, at + new Vector3(0, 0.1f, 0), q, new Vector3(0.26f, 0.006f, 0.56f));                          // water
            // The water disc is centred at 0.1 and 0.006 thick, so its top is at 0.103. w = 0.104
            // sets every floating part just above it.
            float w = 0.104f;
            Vector3[] pads = { new Vector3(0.04f, 0, 0.12f), new Vector3(-0.05f, 0, -0.1f), new Vector3(0.05f, 0, -0.2f), new Vector3(-0.03f, 0, 0.2f) };
            foreach (Vector3 o in pads)
                b.Cyl(Layer.Solid, pad, at + o + new Vector3(0, w, 0), Rn(r, 0.08f, 0.1f), 0.005f);   // lily pads
            Vector3 s0 = at + new Vector3(0, w, -0.04f);
            b.Cyl(Layer.Solid, stem, s0 + new Vector3(0, 0.08f, 0), 0.012f, 0.16f);
            // The main lotus sits 0.13 up its stem with no pad, since it stands above the water.
            Lotus(b, s0 + new Vector3(0, 0.13f, 0), pink, 1.1f, false);
            // Each bud is x offset, z offset and stem height; the egg-shaped bud sits 0.035 above
            // the stem's top.
            float[][] buds = { new[] { 0.04f, 0.1f, 0.26f }, new[] { 0.03f, -0.17f, 0.2f } };
            foreach (float[] bud in buds)
            {
                Vector3 p = at + new Vector3(bud[0], w, bud[1]);
                b.Cyl(Layer.Solid, stem, p + new Vector3(0, bud[2] * 0.5f, 0), 0.01f, bud[2]);
                b.Add(MeshKit.EggShape, Layer.Solid, pink, p + new Vector3(0, bud[2] + 0.035f, 0), q, new Vector3(0.05f, 0.07f, 0.05f));
            }
            Lotus(b, at + new Vector3(-0.04f, w, 0.15f), C(0.97f, 0.88f, 1f), 0.7f, true);
            // the frog on its pad
            Vector3 f = at + new Vector3(-0.08f, w + 0.005f, 0.02f);
            Color frog = C(0.35f, 0.75f, 0.25f);
            b.Cyl(Layer.Solid, pad, f + new Vector3(0.01f, -0.003f, 0), 0.09f, 0.005f);
            b.Ball(Layer.Solid, frog, f + new Vector3(0, 0.025f, 0), new Vector3(0.07f, 0.045f, 0.065f), q);
            b.Ball(Layer.Solid, C(0.85f, 0.95f, 0.6f), f + new Vector3(-0.022f, 0.02f, 0), new Vector3(0.035f, 0.03f, 0.05f), q);   // belly
            for (int s = -1; s <= 1; s += 2)
            {
                b.Ball(Layer.Solid, frog, f + new Vector3(-0.012f, 0.052f, s * 0.018f), 0.025f);
                b.Ball(Layer.Solid, Black, f + new Vector3(-0.024f, 0.056f, s * 0.018f), 0.011f);
                b.Ball(Layer.Solid, frog, f + new Vector3(0.01f, 0.008f, s * 0.035f), new Vector3(0.05f, 0.015f, 0.02f), q);   // legs
            }
            float[] rz = { -0.26f, -0.2f, 0.21f, 0.27f };
            for (int i = 0; i < rz.Length; i++)   // bulrushes
            {
                // Alternate bulrushes are 0.1 taller, plus up to 0.05 at random. The brown head is
                // placed near the top of each stem.
                float h = 0.3f + (i % 2) * 0.1f + Rn(r, 0f, 0.05f);
                Vector3 p = at + new Vector3(0.09f, 0.09f, rz[i]);
                b.Cyl(Layer.Solid, Leaf, p + new Vector3(0, h * 0.5f, 0), 0.01f, h);
                b.Cyl(Layer.Solid, C(0.45f, 0.28f, 0.12f), p + new Vector3(0, h - 0.03f, 0), 0.024f, 0.07f);
            }
            for (int i = 0; i < 6; i++)   // glints on the water
            {
                float a = Rn(r, 0f, 6.283f), k = Rn(r, 0.3f, 0.9f);
                // The glints are kept inside an ellipse 0.1 across by 0.24 along, scaled by k from
                // 0.3 to 0.9, which keeps them on the oval water. Their twinkle phases are
                // staggered by 0.17.
                b.Light(at + new Vector3(Mathf.Cos(a) * k * 0.1f, w + 0.004f, Mathf.Sin(a) * k * 0.24f), 0.016f, White, Blinky.Twinkle, 0, i * 0.17f);
            }
        }

        /// <summary>A sitting bird: body, belly, head with beak and eyes, wings, tail and feet; it whistles notes when sing is not negative.</summary>
        static void Bird(Baker b, Vector3 at, Color body, Color belly, float yaw, float sing)
        {
            // Every part hangs off the yaw q; the beak, eyes and note sit at local −x, so the bird
            // faces along its own −x.
            Quaternion q = Yaw(yaw);
            Color wing = ShelfModel.Darker(body, 0.78f);
            // The body is rolled −12 degrees about z, so it tilts the tail up.
            b.Ball(Layer.Solid, body, at + q * new Vector3(0.01f, 0.045f, 0), new Vector3(0.11f, 0.075f, 0.07f), q * Quaternion.Euler(0, 0, -12f));
            b.Ball(Layer.Solid, belly, at + q * new Vector3(-0.025f, 0.036f, 0), new Vector3(0.06f, 0.055f, 0.056f), q);
            Vector3 head = at + q * new Vector3(-0.04f, 0.095f, 0);
            b.Ball(Layer.Solid, body, head, 0.06f);
            b.Cone(Layer.Solid, C(1f, 0.7f, 0.2f), head + q * new Vector3(-0.038f, -0.004f, 0), 0.018f, 0.03f, q * Quaternion.Euler(0, 0, 90f));   // beak
            b.Box(Layer.Solid, wing, at + q * new Vector3(0.07f, 0.065f, 0), new Vector3(0.06f, 0.012f, 0.04f), q * Quaternion.Euler(0, 0, 25f));   // tail
            for (int s = -1; s <= 1; s += 2)
            {
                b.Ball(Layer.Solid, Black, head + q * new Vector3(-0.022f, 0.012f, s * 0.022f), 0.012f);                                        // eyes
                b.Ball(Layer.Solid, wing, at + q * new Vector3(0.015f, 0.05f, s * 0.033f), new Vector3(0.07f, 0.04f, 0.012f), q);                // wings
                b.Cyl(Layer.Solid, C(0.9f, 0.6f, 0.2f), at + q * new Vector3(-0.005f, 0.006f, s * 0.014f), 0.006f, 0.014f);                   // feet
            }
            // A negative sing makes the bird silent. Zero or more adds a note point in front of
            // the head, carrying sing as its fourth component.
            if (sing >= 0f)
            {
                Vector3 note = head + q * new Vector3(-0.06f, 0.02f, 0);
                b.Notes.Add(new Vector4(note.x, note.y, note.z, sing));
            }
        }

        /// <summary>A bird in flight on the floating layer, wings spread; its notes go to the main baker.</summary>
        static void FlyingBird(Baker main, Vector3 at, Color body, Color belly, float yaw, float sing)
        {
            // All geometry goes to the Floating baker; only the note goes to main.Notes, as the
            // summary says.
            Baker b = main.Floating;
            Quaternion q = Yaw(yaw);
            Color wing = ShelfModel.Darker(body, 0.8f);
            b.Ball(Layer.Solid, body, at, new Vector3(0.11f, 0.055f, 0.06f), q);
            b.Ball(Layer.Solid, belly, at + q * new Vector3(-0.015f, -0.012f, 0), new Vector3(0.07f, 0.035f, 0.05f), q);
            Vector3 head = at + q * new Vector3(-0.055f, 0.02f, 0);
            b.Ball(Layer.Solid, body, head, 0.05f);
            b.Cone(Layer.Solid, C(1f, 0.7f, 0.2f), head + q * new Vector3(-0.032f, -0.003f, 0), 0.015f, 0.026f, q * Quaternion.Euler(0, 0, 90f));   // beak
            b.Box(Layer.Solid, wing, at + q * new Vector3(0.065f, 0.005f, 0), new Vector3(0.05f, 0.01f, 0.04f), q * Quaternion.Euler(0, 0, 10f));   // tail
            for (int s = -1; s <= 1; s += 2)
            {
                // The wings are tilted 28 degrees in opposite directions about x and pushed 0.06
                // out to each side.
                Quaternion wq = q * Quaternion.Euler(-s * 28f, 0, 0);
                b.Ball(Layer.Solid, wing, at + q * new Vector3(0.005f, 0.012f, 0) + wq * new Vector3(0, 0, s * 0.06f), new Vector3(0.06f, 0.01f, 0.1f), wq);   // spread wings
                b.Ball(Layer.Solid, Black, head + q * new Vector3(-0.018f, 0.01f, s * 0.018f), 0.01f);
            }
            if (sing >= 0f)
            {
                Vector3 note = head + q * new Vector3(-0.05f, 0.02f, 0);
                main.Notes.Add(new Vector4(note.x, note.y, note.z, sing));
            }
        }

        /// <summary>A little cloud: a shaded base and three white puffs.</summary>
        static void Cloud(Baker b, Vector3 at, float w)
        {
            // w scales every offset and size, so a cloud keeps its shape at any size.
            Color white = C(0.98f, 0.98f, 1f), shade = C(0.82f, 0.86f, 0.94f);
            // A flattened grey-blue base, 0.3 long, sits under three white puffs at −0.09, 0 and
            // +0.09 along z; the middle puff is the tallest.
            b.Ball(Layer.Solid, shade, at + new Vector3(0, -0.02f * w, 0), new Vector3(0.08f, 0.06f, 0.3f) * w, Quaternion.identity);
            b.Ball(Layer.Solid, white, at + new Vector3(0, 0.01f * w, 0.09f * w), new Vector3(0.09f, 0.09f, 0.12f) * w, Quaternion.identity);
            b.Ball(Layer.Solid, white, at + new Vector3(-0.005f, 0.035f * w, 0), new Vector3(0.1f, 0.13f, 0.14f) * w, Quaternion.identity);
            b.Ball(Layer.Solid, white, at + new Vector3(0, 0.015f * w, -0.09f * w), new Vector3(0.09f, 0.1f, 0.12f) * w, Quaternion.identity);
        }

        /// <summary>A smiling sun: a glowing disc with rays, eyes, rosy cheeks, a smile, and a ring of running lights.</summary>
        static void Sun(Baker b, Vector3 c, float d)
        {
            Color face = C(1f, 0.82f, 0.2f);
            // The 90-degree turn about z lays the cylinder's axis along x, so the disc faces the
            // front.
            b.Add(MeshKit.Cylinder, Layer.Glow, face, c, Quaternion.Euler(0, 0, 90f), new Vector3(d, 0.02f, d));
            for (int i = 0; i < 10; i++)   // rays
            {
                float a = i * Mathf.PI * 2f / 10f;
                Vector3 dir = new Vector3(0, Mathf.Sin(a), Mathf.Cos(a));
                // FromToRotation points each cone's up axis outward along its ray. The cones start
                // at 0.68d, beyond the disc.
                b.Add(MeshKit.Cone, Layer.Glow, C(1f, 0.65f, 0.15f), c + dir * (d * 0.68f), Quaternion.FromToRotation(Vector3.up, dir), new Vector3(d * 0.2f, d * 0.26f, 0.02f));
            }
            for (int s = -1; s <= 1; s += 2)
            {
                // The eyes and cheeks sit 0.012 and 0.011 in front of the disc's centre, at
                // mirrored z.
                b.Ball(Layer.Solid, C(0.35f, 0.2f, 0.05f), c + new Vector3(-0.012f, d * 0.1f, s * d * 0.16f), d * 0.09f);   // eyes
                b.Ball(Layer.Solid, C(1f, 0.55f, 0.45f), c + new Vector3(-0.011f, -d * 0.06f, s * d * 0.26f), new Vector3(0.006f, d * 0.08f, d * 0.12f), Quaternion.identity);   // cheeks
            }
            for (int i = 0; i <= 6; i++)   // smile
            {
                // a runs 0.2π to 0.8π. At the ends y is −0.129d + 0.02d; at the middle (a = 0.5π)
                // it is −0.2d. The middle is lowest, so the curve is a smile.
                float a = Mathf.PI * (0.2f + 0.6f * i / 6f);
                b.Ball(Layer.Solid, C(0.35f, 0.2f, 0.05f), c + new Vector3(-0.012f, -Mathf.Sin(a) * d * 0.22f + d * 0.02f, Mathf.Cos(a) * d * 0.22f), d * 0.05f);
            }
            for (int i = 0; i < 16; i++)   // ring of running lights
            {
                float a = i * Mathf.PI * 2f / 16f;
                // 16 lights on a circle of 0.95d. Each gets its index i as the chase position, the
                // same way Tree numbers its spiral lights.
                b.Light(c + new Vector3(-0.012f, Mathf.Sin(a) * d * 0.95f, Mathf.Cos(a) * d * 0.95f), 0.018f, C(1f, 0.95f, 0.6f), Blinky.Chase, i, 0f, 1f, 4f);
            }
        }

        /// <summary>A watering can: a body with a lid, a slanting spout with a rose, and an arched handle.</summary>
        static void WateringCan(Baker b, Vector3 at, Color col, float yaw)
        {
            Quaternion q = Yaw(yaw);
            Color dark = ShelfModel.Darker(col, 0.8f);
            b.Cyl(Layer.Shiny, col, at + new Vector3(0, 0.075f, 0), 0.15f, 0.15f);   // body
            b.Cyl(Layer.Shiny, dark, at + new Vector3(0, 0.152f, 0), 0.11f, 0.01f);  // lid
            // (0, 0.75, 1) normalises to (0, 0.6, 0.8), so the spout rises at about 37 degrees
            // toward +z before yaw.
            Vector3 dir = q * new Vector3(0, 0.75f, 1f).normalized;
            Vector3 root = at + q * new Vector3(0, 0.04f, 0.06f);
            // The spout is 0.17 long and centred 0.085 along dir, so it starts exactly at root;
            // the rose sits at 0.18, just past its end.
            b.Add(MeshKit.Cylinder, Layer.Shiny, col, root + dir * 0.085f, Quaternion.FromToRotation(Vector3.up, dir), new Vector3(0.022f, 0.17f, 0.022f));   // spout
            b.Add(MeshKit.Cone, Layer.Shiny, dark, root + dir * 0.18f, Quaternion.FromToRotation(Vector3.up, -dir), new Vector3(0.05f, 0.035f, 0.05f));       // rose
            for (int i = 0; i <= 8; i++)   // handle
            {
                float a = Mathf.PI * i / 8f;
                // Nine dots on a half arc, 0.06 high and 0.05 wide, make the handle over the lid.
                b.Add(MeshKit.Dot, Layer.Shiny, dark, at + q * new Vector3(0, 0.15f + Mathf.Sin(a) * 0.06f, -0.02f + Mathf.Cos(a) * 0.05f), Quaternion.identity, Vector3.one * 0.018f);
            }
        }

        /// <summary>A straw beehive on a wooden stand, with an entrance, a drip of honey and four bees around it.</summary>
        static void Beehive(Baker b, Vector3 at, System.Random r)
        {
            Color straw = C(0.88f, 0.68f, 0.3f), straw2 = C(0.78f, 0.56f, 0.22f);
            b.Box(Layer.Solid, Wood, at + new Vector3(0, 0.015f, 0), new Vector3(0.26f, 0.03f, 0.26f));   // stand
            // Radii shrink toward the top to shape a dome.
            float[] rings = { 0.26f, 0.25f, 0.22f, 0.18f, 0.12f };
            for (int i = 0; i < rings.Length; i++)
                b.Cyl(Layer.Solid, i % 2 == 0 ? straw : straw2, at + new Vector3(0, 0.03f + i * 0.05f + 0.027f, 0), rings[i], 0.055f);
            b.Ball(Layer.Solid, straw, at + new Vector3(0, 0.28f, 0), new Vector3(0.1f, 0.07f, 0.1f), Quaternion.identity);                           // top
            b.Ball(Layer.Solid, C(0.12f, 0.08f, 0.04f), at + new Vector3(-0.125f, 0.065f, 0), new Vector3(0.02f, 0.045f, 0.06f), Quaternion.identity);   // entrance
            b.Ball(Layer.Shiny, C(1f, 0.7f, 0.1f), at + new Vector3(-0.115f, 0.12f, 0.06f), new Vector3(0.02f, 0.05f, 0.025f), Quaternion.identity);     // honey
            for (int i = 0; i < 4; i++)
            {
                // a = 1.7i + 0.4 spreads the four bees round the front. |cos a| only ever pushes
                // them forward (−x), and each bee is 0.07 higher than the last.
                float a = i * 1.7f + 0.4f;
                Bee(b.Floating, at + new Vector3(-0.1f - Mathf.Abs(Mathf.Cos(a)) * 0.08f, 0.16f + i * 0.07f, Mathf.Sin(a) * 0.2f), Rn(r, -60f, 60f));
            }
        }

        /// <summary>A bee: a yellow body with a black stripe and head, and two pale wings.</summary>
        static void Bee(Baker b, Vector3 at, float yaw)
        {
            Quaternion q = Yaw(yaw);
            b.Ball(Layer.Solid, C(1f, 0.82f, 0.1f), at, new Vector3(0.045f, 0.03f, 0.03f), q);
            // The black stripe is a flat cylinder turned 90 degrees about z in the body's frame,
            // so it rings the body across its length.
            b.Add(MeshKit.Cylinder, Layer.Solid, Black, at, q * Quaternion.Euler(0, 0, 90f), new Vector3(0.031f, 0.009f, 0.031f));   // stripe
            b.Add(MeshKit.Dot, Layer.Solid, Black, at + q * new Vector3(-0.024f, 0.002f, 0), q, Vector3.one * 0.022f);               // head
            for (int s = -1; s <= 1; s += 2)
            {
                // The two wings tilt 35 degrees in opposite directions about x, and sit 0.014 to
                // either side on top of the body.
                Quaternion wq = q * Quaternion.Euler(-s * 35f, 0, 0);
                b.Add(MeshKit.Dot, Layer.Solid, C(0.92f, 0.96f, 1f), at + q * new Vector3(0.004f, 0.016f, s * 0.014f), wq, new Vector3(0.026f, 0.004f, 0.03f));
            }
        }

        /// <summary>A terracotta pot with two sunflowers, leaning apart.</summary>
        static void SunflowerPot(Baker b, Vector3 at, float lean)
        {
            Color pot = C(0.74f, 0.4f, 0.24f);
            // The cone is turned upside down, so the pot widens toward its rim at 0.155.
            b.Cone(Layer.Solid, pot, at + new Vector3(0, 0.08f, 0), 0.22f, 0.16f, Quaternion.Euler(180, 0, 0));
            b.Cyl(Layer.Solid, ShelfModel.Darker(pot, 0.85f), at + new Vector3(0, 0.155f, 0), 0.24f, 0.03f);   // rim
            b.Cyl(Layer.Solid, C(0.2f, 0.13f, 0.08f), at + new Vector3(0, 0.152f, 0), 0.2f, 0.02f);            // soil
            // The taller flower (0.48, head 0.2) goes toward lean's side and the shorter one
            // (0.34, head 0.15) away from it. Spring passes +1 and −1, so the two pots mirror each
            // other.
            Sunflower(b, at + new Vector3(0.02f, 0.16f, lean * 0.03f), 0.48f, 0.2f);
            Sunflower(b, at + new Vector3(-0.02f, 0.16f, -lean * 0.05f), 0.34f, 0.15f);
        }

        /// <summary>A terracotta pot with nine tulips spiralling out from the middle.</summary>
        static void TulipPot(Baker b, Vector3 at, System.Random r)
        {
            Color pot = C(0.72f, 0.38f, 0.22f);
            b.Cone(Layer.Solid, pot, at + new Vector3(0, 0.08f, 0), 0.22f, 0.16f, Quaternion.Euler(180, 0, 0));
            b.Cyl(Layer.Solid, ShelfModel.Darker(pot, 0.85f), at + new Vector3(0, 0.155f, 0), 0.24f, 0.03f);   // rim
            b.Cyl(Layer.Solid, C(0.2f, 0.13f, 0.08f), at + new Vector3(0, 0.152f, 0), 0.2f, 0.02f);            // soil
            Color[] colours = { C(1f, 0.25f, 0.3f), C(1f, 0.85f, 0.2f), C(0.98f, 0.55f, 0.75f), C(1f, 0.55f, 0.15f), C(0.75f, 0.45f, 1f) };
            for (int i = 0; i < 9; i++)
            {
                // 2.4 radians is close to the golden angle, so successive stems fan round without
                // lining up. The first stem is at the centre; the rest cycle through radii 0.035,
                // 0.053 and 0.071.
                float a = i * 2.4f, rad = i == 0 ? 0f : 0.035f + (i % 3) * 0.018f;
                // Colours cycle through the five in order; only the height, 0.22 to 0.34, is
                // random.
                Tulip(b, at + new Vector3(Mathf.Cos(a) * rad, 0.16f, Mathf.Sin(a) * rad), 0.22f + (float)r.NextDouble() * 0.12f, colours[i % colours.Length], 1f);
            }
        }

        // --- mirror balls -------------------------------------------------------

        static void MirrorSparkles(Baker b, Vector3 c, float radius, System.Random r)
        {
            for (int i = 0; i < 12; i++)
            {
                // Azimuths 100 to 260 degrees give a negative cosine, so every sparkle lands on
                // the −x (front) half of the ball.
                float az = Rn(r, 100f, 260f) * Mathf.Deg2Rad;
                float el = Rn(r, -0.8f, 0.8f);
                // el is used directly as y, and k = √(1 − el²) scales x and z, which puts the
                // direction on the unit sphere. It is then scaled to 0.004 beyond the radius.
                float k = Mathf.Sqrt(1 - el * el);
                // Just outside the ball's surface, on the front half.
                Vector3 at = c + new Vector3(Mathf.Cos(az) * k, el, Mathf.Sin(az) * k) * (radius + 0.004f);
                b.Light(at, 0.018f, White, Blinky.Twinkle, 0, Rn(r, 0f, 1f));
            }
        }
    }
}
