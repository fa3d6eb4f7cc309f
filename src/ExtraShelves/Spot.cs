/*
 * Holds one shelf's settings as plain fields and delegates: where it attaches, its offset and
 * turn, and names to hide, clear or shift. Its only logic is NeedsAnchor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    // One decorated shelf.
    internal sealed class Spot
    {
        internal enum Keep
        {
            HideAnchor,
            HideNothing,
            HideNamed
        }

        public string Id;
        public string Room;
        public Func<Transform, Transform, Transform> FindAnchor;
        public Func<Transform, bool> Fits;
        public Vector3 Offset;
        public bool OffsetFromParent = true;
        public Vector3 Turn;
        public bool TurnFromParent = true;
        public Func<Transform, Transform, Vector3> Position;
        public Keep Placeholder;
        public string PlaceholderName;
        public string[] Clear;
        public string[] ClearLike;
        public Dictionary<string, Vector3> Shift;
        public Action<Transform, Transform, Transform, Transform> After;

        /// <summary>
        /// True when an anchor name is set or a FindAnchor delegate is given; with Anchor left at
        /// its empty default and no delegate, none is needed.
        /// </summary>
        internal bool NeedsAnchor { get { return !string.IsNullOrEmpty(Anchor) || FindAnchor != null; } }

        public string Parent = "";
        public string Anchor = "";
    }
}
