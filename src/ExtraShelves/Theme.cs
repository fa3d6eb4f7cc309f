// The shelves' and boards' pieces, and how each set of them looks.

using System;
using UnityEngine;

namespace ExtraShelves
{
    // One kind of thing the shelves are built from
    internal sealed class Piece
    {
        public ShelfTheme Theme;
        public string Id;
        public string Label;
        public string Description;
        /// <summary>
        /// The theme's text form, then a dot, then Id.
        /// </summary>
        public string Key { get { return Theme + "." + Id; } }
        public string ConfigName { get { return Themes.Title(Theme) + " - " + Label; } }
    }

    // Whether a set glows, pulses or steps, and how much of it stands
    internal sealed class ShelfLook
    {
        public ShelfTheme Theme;
        public bool Log;

        // How much of the set stands
        public float Amount = 1f;
        // How bright the glowing parts are
        public float Glow = 1.6f;
        // Whether lamps light it
        public bool Lamps = true;
        // Whether anything glows and pulses, or stays still
        public bool Animate = true;
        public bool Step = true;
        // Which dressing this set is
        public int Variant;
        // Whether one piece is on at all (for the per-piece settings)
        public Func<Piece, bool> PieceOn;

        // How much stands: none, half, full, and then more
        internal static readonly float[] Amounts = { 0f, 0.5f, 1f, 1.6f };

        // Whether one piece of this set stands and is on
        internal bool On(ShelfTheme t, string id)
        {
            // An Amount at or below zero switches every piece off before any per-piece setting is
            // asked.
            if (Amount <= 0f) return false;
            Piece p = Themes.Find(t, id);
            // An id with no known piece, or no per-piece setting at all, counts as on.
            return p == null || PieceOn == null || PieceOn(p);
        }

        // How many of something the game sets a dozen of, at this amount
        internal int Count(int normal)
        {
            // The result is never below 1. For 12, an Amount of 0.5 gives 6, and 1.6 gives 19.2,
            // which rounds to 19. RoundToInt rounds halves to the even number, so 5 at 0.5 gives
            // 2.
            return Mathf.Max(1, Mathf.RoundToInt(normal * Amount));
        }
    }
}
