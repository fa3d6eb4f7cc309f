using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    // Music notes rising from the shelf's carollers: one batched, intentionally simple mesh, so a
    // multiplayer choir costs a single mesh object no matter how many singers are in it.
    internal sealed class NoteFx : MonoBehaviour
    {
        /// <summary>
        /// Used by Update as the minimum gap between vertex rewrites: 1/30 s is about 33 ms, so at
        /// most 30 mesh uploads a second per shelf.
        /// </summary>
        private const float Every = 1f / 30f; // notes drift — no need for 45 fps

        // Life is a decay curve, not a timer: each note grows out of its singer, rides up and sideways
        // while it spins, and then melts away in one smooth arc — no note pops on or off.
        private const float Life = 3.2f;
        /// <summary>
        /// Metres climbed over one full Life: a note ends 0.26 m above the mouth it left.
        /// </summary>
        private const float Rise = 0.26f;
        private const float Size = 0.075f; // note height in metres

        private struct Note
        {
            public Vector3 From; // the carolling mouth, world space
            public float Cycle; // seconds between releases
            public float Offset; // when this note is released, within the cycle
            public float Sway; // per-note phase so the chords never move as one
        }

        private Note[] _notes;
        private Vector3[] _verts;
        private Mesh _mesh;
        private MeshRenderer _renderer;
        private float _next;

        internal static NoteFx Make(Transform parent, List<Vector4> singers, ShelfLook look,
            string seed, List<UnityEngine.Object> owned)
        {
            if (singers == null || singers.Count == 0)
            {
                return null;
            }
            // Seeded from the spot id, so rebuilding the same spot in one run repeats the same
            // cycles and phases. A null seed throws here.
            var r = new System.Random(seed.GetHashCode() ^ 16613);
            var notes = new List<Note>();
            foreach (var s in singers)
            {
                // Each singer gets its own release cycle of 6.5 to 10.5 s. A note is only visible
                // for the first Life (3.2 s) of it.
                float cycle = 6.5f + (float)r.NextDouble() * 4f;
                // w scales the cycle, so singers sharing a cycle length still release at different
                // points. For example, w 0.5 on an 8 s cycle gives an offset of 4 s.
                float at = s.w * cycle;
                // Next(2) yields 0 or 1, so each singer releases a burst of 2 or 3 notes.
                int count = 2 + r.Next(2);
                for (int i = 0; i < count; i++)
                {
                    notes.Add(new Note {
                        From = new Vector3(s.x, s.y, s.z),
                        Cycle = cycle,
                        Offset = at + i * 0.55f,
                        Sway = (float)r.NextDouble() * 6.283f,
                    });
                }
            }
            var go = new GameObject("ESS Notes");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<NoteFx>();
            fx._notes = notes.ToArray();
            fx.Build(look, owned);
            return fx;
        }

        private void Build(ShelfLook look, List<UnityEngine.Object> owned)
        {
            var shape = MeshKit.Note;
            int count = _notes.Length, vc = shape.V.Length;
            // All notes share one vertex array. Note k owns vertices k*vc to k*vc+vc-1.
            _verts = new Vector3[count * vc];
            var normals = new Vector3[count * vc];
            var uvs = new Vector2[count * vc];
            var tris = new int[count * shape.T.Length];
            var colors = MeshKit.NoteColors;
            for (int k = 0; k < count; k++)
            {
                // Samples the centre of texel k % colors.Length. With point filtering, each note
                // is one flat palette colour. For example, with 4 colours, note 5 gets u = 1.5/4 =
                // 0.375.
                var uv = new Vector2((k % colors.Length + 0.5f) / colors.Length, 0.5f);
                for (int i = 0; i < vc; i++)
                {
                    normals[k * vc + i] = shape.N[i];
                    uvs[k * vc + i] = uv;
                }
                for (int i = 0; i < shape.T.Length; i++)
                {
                    // Shape indices are shifted by k*vc so each copy points at its own vertices.
                    tris[k * shape.T.Length + i] = k * vc + shape.T[i];
                }
            }

            var tex = new Texture2D(colors.Length, 1, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            tex.SetPixels(colors);
            // Pixels must be set before this. Passing true releases the CPU copy, so the texture
            // cannot be written again.
            tex.Apply(false, true);
            // Everything added to owned is destroyed by the shelf when its look is dropped.
            owned.Add(tex);
            var mat = Materials.Make(tex, Layer.Glow, look);
            owned.Add(mat);

            // Placed at its decayed size right away so the first bake isn't a one-frame huge flash.
            Write(Time.time);
            _mesh = new Mesh { name = "ESS Notes", hideFlags = HideFlags.DontSave };
            // Vertices are rewritten up to 30 times a second.
            _mesh.MarkDynamic();
            _mesh.vertices = _verts;
            _mesh.normals = normals;
            _mesh.uv = uvs;
            // Vertices are assigned first: triangle indices are checked against the current vertex
            // count.
            _mesh.triangles = tris;
            // Notes rise the height of the shelf and drift sideways; cull bounds cover the whole column.
            _mesh.bounds = new Bounds(new Vector3(-0.7f, 3.6f, 0f), new Vector3(1.4f, 1.4f, 7.4f));
            owned.Add(_mesh);

            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = mat;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private void Update()
        {
            float t = Time.time;
            if (t < _next)
            {
                return;
            }
            // The next slot is booked even when offscreen, so a hidden shelf costs only this time
            // check per frame.
            _next = t + Every;
            // Visibility is judged against the fixed bounds set in Build. A note outside them
            // stops updating as well as drawing.
            if (_renderer == null || !_renderer.isVisible)
            {
                return;
            }
            Write(t);
            _mesh.vertices = _verts;
        }

        private void Write(float t)
        {
            var shape = MeshKit.Note.V;
            int vc = shape.Length;
            for (int n = 0; n < _notes.Length; n++)
            {
                var note = _notes[n];
                int at = n * vc;
                // Time into this note's cycle, measured in Lives. Values from 0 to below 1 are
                // visible; anything after is the hidden gap. For example, on an 8 s cycle, 0 to
                // 3.2 s shows and 3.2 to 8 s collapses.
                float life = Mathf.Repeat(t + note.Offset, note.Cycle) / Life;
                if (life >= 1f) // between releases: collapse to a point so the quad strip draws nothing
                {
                    for (int i = 0; i < vc; i++)
                    {
                        _verts[at + i] = note.From;
                    }
                    continue;
                }
                // A note decays: swells from nothing out of its singer's mouth, drifts up and sideways,
                // then melts away across the last half — one calm curve, so nothing ever pops.
                float grow = Mathf.SmoothStep(0f, 1f, life / 0.12f);
                // Full size from life 0.12 (about 0.38 s in) until 0.55. From there it shrinks to
                // zero at 1. At life 0.775 the fade is 0.5.
                float fade = 1f - Mathf.SmoothStep(0f, 1f, (life - 0.55f) / 0.45f);
                // Scale is zero at both ends of a life, so every vertex meets at one point and
                // nothing pops.
                float scale = Size * grow * fade;
                // Over one life: -0.03 m in x, +0.26 m up, and a ±0.05 m sine wobble in z.
                var pos = note.From + new Vector3(-0.03f * life,
                    Rise * life,
                    Mathf.Sin(life * 5f + note.Sway) * 0.05f);
                // The tilt follows absolute time, not life, so it swings ±16° about x throughout a
                // note's flight.
                var spin = Quaternion.Euler(Mathf.Sin(t * 2.6f + note.Sway) * 16f, 0f, 0f);
                for (int i = 0; i < vc; i++)
                {
                    _verts[at + i] = pos + spin * (shape[i] * scale);
                }
            }
        }
    }
}
