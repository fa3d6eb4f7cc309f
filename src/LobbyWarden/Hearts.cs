using System.Collections.Generic;
using UnityEngine;

namespace LobbyWarden
{
    // A little burst of pink hearts rising from a point and fading out (a petted duck). Only on
    // this screen: drawn by a small object of its own, over the game.
    internal class Hearts : MonoBehaviour
    {
        private const float Life = 1.6f;
        private struct Heart { internal Vector3 At, Drift; internal float Born; }
        private static Hearts _host;
        private static readonly List<Heart> _live = new List<Heart>();
        private static GUIStyle _st;

        internal static void Burst(Vector3 at)
        {
            if (_host == null)
            {
                GameObject go = new GameObject("LW Hearts");
                DontDestroyOnLoad(go);
                _host = go.AddComponent<Hearts>();
            }
            // Seven hearts, each drifting its own way while they rise.
            for (int i = 0; i < 7; i++)
                _live.Add(new Heart { At = at, Born = Time.unscaledTime,
                    Drift = new Vector3(Random.Range(-0.35f, 0.35f), Random.Range(0.6f, 1.1f), Random.Range(-0.35f, 0.35f)) });
        }

        void OnGUI()
        {
            float now = Time.unscaledTime;
            _live.RemoveAll(h => now - h.Born > Life);
            Camera cam = Camera.main;
            if (_live.Count == 0 || cam == null || Event.current.type != EventType.Repaint) return;
            if (_st == null) _st = new GUIStyle(GUI.skin.label) { fontSize = 26, alignment = TextAnchor.MiddleCenter };
            Color was = GUI.color;
            foreach (Heart h in _live)
            {
                float age = (now - h.Born) / Life;
                Vector3 sp = cam.WorldToScreenPoint(h.At + h.Drift * age);
                if (sp.z <= 0f) continue;               // behind the camera
                GUI.color = new Color(1f, 0.35f, 0.6f, 1f - age);
                GUI.Label(new Rect(sp.x - 20f, Screen.height - sp.y - 20f, 40f, 40f), "\u2665", _st);
            }
            GUI.color = was;
        }
    }
}
