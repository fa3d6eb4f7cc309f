/*
 * Places shelves at named spots in the loaded scene and keeps a static list of live shelves so a
 * style change can reach every one. TryPlace resolves a spot's room, parent and anchor by name or
 * through the spot's own delegates; on the host it also checks the spot's fit and activity
 * conditions. After a shelf is created, MakeRoom hides the placeholder and any objects matched by
 * the spot's name lists, and moves named objects to new local positions. Pack and Parse turn a
 * token, theme and id list into one string and back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    // Finds rooms and puts a shelf beside each known anchor. An anchor that isn't there just makes
    // that one spot a no-op, never an exception — a game update that renames a prop must not break
    // the round load.
    internal static class Placer
    {
        internal const string RoomKey = "ESS.shelves";

        /// <summary>
        /// Can hold destroyed shelves, which compare equal to null in Unity; Prune drops them and
        /// RestyleAll skips them.
        /// </summary>
        internal static readonly List<Shelf> Live = new List<Shelf>();

        internal static void Prune()
        {
            // Walks backwards so that RemoveAt never shifts an entry that has not been checked
            // yet.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] == null)
                {
                    Live.RemoveAt(i);
                }
            }
        }

        internal static void Forget(Shelf s)
        {
            Live.Remove(s);
        }

        // Hot-apply a new style the instant a wheel moves; each shelf rebakes itself.
        internal static void RestyleAll(ShelfLook look)
        {
            foreach (var s in Live)
            {
                if (s != null)
                {
                    s.Restyle(look);
                }
            }
        }

        /// <summary>
        /// Returns true only when a shelf was created. With host false, the Fits, NeedsAnchor and
        /// clear-target checks are all skipped.
        /// </summary>
        internal static bool TryPlace(Spot sp, ShelfLook look, bool host, int variant)
        {
            try
            {
                var roomGo = GameObject.Find(sp.Room);
                if (roomGo == null)
                {
                    return false;
                }
                var room = roomGo.transform;
                if (host && sp.Fits != null && !sp.Fits(room))
                {
                    return false;
                }
                // An empty Parent means the room itself. A named parent must also be active in the
                // hierarchy, while the room is not checked for activity.
                var parent = string.IsNullOrEmpty(sp.Parent) ? room : room.Find(sp.Parent);
                if (parent == null || (!string.IsNullOrEmpty(sp.Parent) && !parent.gameObject.activeInHierarchy))
                {
                    return false;
                }
                // The FindAnchor delegate wins when it is set. Otherwise an empty Anchor means the
                // parent itself.
                var anchor = sp.FindAnchor != null ? sp.FindAnchor(room, parent) :
                    string.IsNullOrEmpty(sp.Anchor) ? parent : parent.Find(sp.Anchor);
                if (anchor == null)
                {
                    return false;
                }

                Transform[] all = null;
                if (host)
                {
                    if (sp.NeedsAnchor && !anchor.gameObject.activeInHierarchy)
                    {
                        return false;
                    }
                    // A spot that does not need its anchor needs at least one active clear target
                    // in the room. The transforms gathered here are passed to MakeRoom, so the
                    // room is walked only once.
                    if (!sp.NeedsAnchor && (sp.Clear != null || sp.ClearLike != null))
                    {
                        all = room.GetComponentsInChildren<Transform>(true);
                        if (!AnyActive(all, sp))
                        {
                            return false;
                        }
                    }
                }
                // The Position delegate overrides Offset, which is read in the local space of the
                // parent or the anchor. Turn is applied as Euler angles after the chosen base
                // rotation.
                var lp = sp.Position != null ? sp.Position(parent, anchor) :
                    (sp.OffsetFromParent ? parent : anchor).TransformPoint(sp.Offset);
                var lr = (sp.TurnFromParent ? parent.rotation : anchor.rotation) * Quaternion.Euler(sp.Turn);
                Materials.Seed(anchor);
                var shelf = Shelf.Create(parent, lp, lr, sp.Id, look, host, variant);
                // The shelf joins Live before MakeRoom and After run, so an exception from either
                // leaves it created and tracked while this method returns false.
                Live.Add(shelf);
                MakeRoom(sp, room, anchor, all, shelf.transform);
                if (sp.After != null)
                {
                    sp.After(room, parent, anchor, shelf.transform);
                }
                return true;
            }
            catch (Exception e)
            {
                ShelfEnv.Warn?.Invoke("Shelf spot '" + sp.Id + "' skipped: " + e.Message);
                return false;
            }
        }

        private static bool AnyActive(Transform[] all, Spot sp)
        {
            foreach (var t in all)
            {
                if (t.gameObject.activeInHierarchy && Matches(t.name, sp))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clear needs an exact name and ClearLike only a substring; for example, ClearLike "Crate"
        /// matches "Crate (2)".
        /// </summary>
        private static bool Matches(string name, Spot sp)
        {
            if (sp.Clear != null)
            {
                foreach (var c in sp.Clear)
                {
                    if (name == c)
                    {
                        return true;
                    }
                }
            }
            if (sp.ClearLike != null)
            {
                foreach (var c in sp.ClearLike)
                {
                    if (name.Contains(c))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static void MakeRoom(Spot sp, Transform room, Transform anchor, Transform[] all, Transform shelf)
        {
            switch (sp.Placeholder)
            {
                case Spot.Keep.HideAnchor:
                    anchor.gameObject.SetActive(false);
                    break;
                case Spot.Keep.HideNamed:
                    // GameObject.Find searches the whole scene, not only this room.
                    var g = GameObject.Find(sp.PlaceholderName);
                    if (g != null)
                    {
                        g.SetActive(false);
                    }
                    break;
            }
            if (sp.Clear == null && sp.ClearLike == null && sp.Shift == null)
            {
                return;
            }
            if (all == null)
            {
                all = room.GetComponentsInChildren<Transform>(true);
            }
            foreach (var t in all)
            {
                // Skips the shelf's own pieces, which a fresh walk of the room would include, so a
                // piece whose name matches a clear target is not hidden.
                if (t == null || t.IsChildOf(shelf))
                {
                    continue;
                }
                if (Matches(t.name, sp))
                {
                    t.gameObject.SetActive(false);
                }
                // A shift applies to every transform with that name, whether or not it was also
                // hidden.
                if (sp.Shift != null && sp.Shift.TryGetValue(t.name, out var to))
                {
                    t.localPosition = to;
                }
            }
        }

        // "token|theme|id;id;..." — the token identifies the building, the theme belongs to it,
        // and the list makes every client show the same shelves the host rolled.
        internal static string Pack(string token, ShelfTheme theme, List<string> spots)
        {
            return token + "|" + ((int)theme) + "|" + string.Join(";", spots.ToArray());
        }

        internal static bool Parse(string raw, out string token, out ShelfTheme theme, out string[] ids)
        {
            // Outputs are reset first, so a false return leaves the token null, the theme Classic
            // and the ids null.
            token = null;
            theme = ShelfTheme.Classic;
            ids = null;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            // Parts after the third are ignored. For example, "a|1|x;y" gives token "a", theme
            // value 1 (if defined) and ids x and y.
            var p = raw.Split('|');
            if (p.Length < 3 || !int.TryParse(p[1], out var t) || !Enum.IsDefined(typeof(ShelfTheme), t))
            {
                return false;
            }
            token = p[0];
            theme = (ShelfTheme)t;
            // An empty id part gives an empty array rather than one empty id.
            ids = p[2].Length == 0 ? new string[0] : p[2].Split(';');
            return true;
        }
    }
}
