using UnityEngine;

namespace LobbyWarden
{
    // Where spawned or brought things are put down in front of a player: the first gets the spot
    // in front of him, every later one is set beside it, never inside it, alternately right and
    // left; a full row (3.2 m) starts the next one further out.
    internal sealed class FrontLayout
    {
        private const float Gap = 0.15f, RowWidth = 3.2f;
        private Vector3 _origin, _fwd, _right;
        private float _dist, _rowAt, _rowDepth, _lo, _hi;
        private int _inRow;

        // Null when there is nobody to stand in front of.
        internal static FrontLayout For(PlayerAvatar who, float dist)
        {
            if (who == null) return null;
            Vector3 f = Game.AimForward(who);
            f.y = 0f;
            if (f.sqrMagnitude < 0.0001f) return null;
            f.Normalize();
            return new FrontLayout { _origin = who.transform.position, _fwd = f, _right = Vector3.Cross(Vector3.up, f), _dist = dist };
        }

        // The centre of the next free spot for a thing `size` wide and `height` high; on the
        // floor under it when `ground`, else at chest height.
        internal Vector3 Next(float size, float height, bool ground)
        {
            size = Mathf.Max(0.1f, size);
            float off;
            if (_inRow == 0) { off = 0f; _lo = -size / 2f; _hi = size / 2f; }
            else if (_inRow % 2 == 1) { off = _hi + Gap + size / 2f; _hi = off + size / 2f; }
            else { off = _lo - Gap - size / 2f; _lo = off - size / 2f; }
            if (_inRow > 0 && _hi - _lo > RowWidth)
            {
                // the row is full: this one opens the next row
                _rowAt += _rowDepth + Gap; _rowDepth = 0f; _inRow = 0;
                off = 0f; _lo = -size / 2f; _hi = size / 2f;
            }
            _inRow++;
            _rowDepth = Mathf.Max(_rowDepth, size);
            Vector3 c = _origin + _fwd * (_dist + _rowAt + size / 2f) + _right * off + Vector3.up * (0.9f + height / 2f);
            return ground ? SafeSpot.Centre(c, size, height) : c;
        }

        // How much room a prefab or object takes: its width across, its height and the offset
        // from its box centre to its pivot. Unknown things keep 0.7 by 0.7.
        internal static void SizeOf(GameObject prefab, bool inactive, out float size, out float height, out Vector3 pivot)
        {
            size = 0.7f; height = 0.7f; pivot = Vector3.zero;
            if (prefab == null) return;
            Bounds b = default;
            bool got = false;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(inactive))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                Bounds lb = r.localBounds;
                // every corner of the local box, in the world, so turned and scaled parts count right
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = r.transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (!got) { b = new Bounds(p, Vector3.zero); got = true; } else b.Encapsulate(p);
                }
            }
            if (!got || b.size.sqrMagnitude < 0.0001f) return;
            size = Mathf.Clamp(Mathf.Max(b.size.x, b.size.z), 0.15f, 4f);
            height = Mathf.Clamp(b.size.y, 0.1f, 4f);
            pivot = prefab.transform.position - b.center;
        }

        // The pivot position for the index-th object brought: from the layout when there is one,
        // else a neat block in front of the gaze, 5 wide and 4 deep, then a layer higher.
        internal static Vector3 SlotFor(FrontLayout lay, PhysGrabObject o, Vector3 origin, Vector3 fwd, int index, float spacing)
        {
            if (lay != null && o != null)
            {
                SizeOf(o.gameObject, false, out float s, out float h, out Vector3 pv);
                return lay.Next(Mathf.Max(s, spacing - Gap), h, true) + pv;
            }
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude < 0.0001f ? Vector3.forward : fwd.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            int col = index % 5, row = (index / 5) % 4, lift = index / 20;
            return origin + fwd * (1.5f + row * spacing) + right * ((col - 2) * spacing) + Vector3.up * (0.6f + lift * spacing);
        }
    }

    internal static class SafeSpot
    {
        // A box centre moved clear of floor and walls: set on the floor below it (neither buried
        // in the floor nor left hanging), then pushed back from any wall closer than half its width.
        internal static Vector3 Centre(Vector3 centre, float width, float height)
        {
            float hw = Mathf.Max(0.05f, width / 2f), hh = Mathf.Max(0.05f, height / 2f);
            try
            {
                if (Physics.Raycast(centre + Vector3.up * (hh + 0.5f), Vector3.down, out RaycastHit floor, hh + 3f, ~0, QueryTriggerInteraction.Ignore))
                    centre.y = floor.point.y + hh + 0.03f;
                foreach (Vector3 d in new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left })
                    if (Physics.Raycast(centre, d, out RaycastHit wall, hw + 0.05f, ~0, QueryTriggerInteraction.Ignore))
                        centre -= d * (hw + 0.05f - wall.distance);
            }
            catch { }
            return centre;
        }
    }
}
