using UnityEngine;

namespace ExtraShelves
{
    // One per set of colors, from dark to bright
    internal sealed class Palette
    {
        /// <summary>
        /// Any colour left unset stays at Color's default, with all four channels zero.
        /// </summary>
        public Color Frame;
        public Color Board;
        public Color Back;
        public Color Trim;
        public Color Header;
        public Color Strip;
        public Color Lamp;
        public Color Accent;
    }
}
