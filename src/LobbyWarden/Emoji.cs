using System.Collections.Generic;
using UnityEngine;

namespace LobbyWarden
{
    // The game's own emoji pictures, drawn beside a notice in the lobby status box: a sprite by
    // name ("creepycrying", "cryinglaughing"), its sheet and the part of the sheet it covers.
    internal static class Emoji
    {
        private static readonly Dictionary<string, Sprite> _found = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, float> _missAt = new Dictionary<string, float>();

        // False when the game has no sprite of that name (nothing is drawn then).
        internal static bool Get(string sprite, out Texture tex, out Rect uv)
        {
            tex = null; uv = default;
            try
            {
                // A found sprite is kept; after a miss the search over every loaded sprite waits 10 s.
                if (!_found.TryGetValue(sprite, out Sprite s) || s == null)
                {
                    if (_missAt.TryGetValue(sprite, out float at) && Time.unscaledTime - at < 10f) return false;
                    foreach (Sprite x in Resources.FindObjectsOfTypeAll<Sprite>())
                        if (x != null && x.texture != null && string.Equals(x.name, sprite, System.StringComparison.OrdinalIgnoreCase)) { s = x; break; }
                    _found[sprite] = s;
                    if (s == null && !_missAt.ContainsKey(sprite)) Plugin.Log.LogInfo("[STATUS] no emoji named '" + sprite + "' in the game");
                    if (s == null) { _missAt[sprite] = Time.unscaledTime; return false; }
                }
                if (s == null || s.texture == null) return false;
                Texture2D t = s.texture;
                Rect r = s.rect;
                // DrawTextureWithTexCoords wants the part in 0..1 of the sheet.
                uv = new Rect(r.x / t.width, r.y / t.height, r.width / t.width, r.height / t.height);
                tex = t;
                return true;
            }
            catch { return false; }
        }
    }
}
