/*
 * Draws falling snow as one dynamic mesh of tiny octahedra that follows the main camera. Ensure
 * keeps at most one instance: it destroys the previous one, then, when the look animates, seeds
 * per-flake start points, speeds and sway phases and builds the mesh and material, adding both to
 * the caller's owned list. Update rewrites every vertex about 30 times a second, wrapping flakes
 * inside a box around the camera, and removes the object once the owner or mesh is gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    internal sealed class ShopSnow : MonoBehaviour
    {
        /// <summary>
        /// Six unit directions form an octahedron; OctaTris holds its eight faces as index triples.
        /// </summary>
        private static readonly Vector3[] Octa = new[]
        {
            new Vector3(1,0,0), new Vector3(-1,0,0),
            new Vector3(0,1,0), new Vector3(0,-1,0),
            new Vector3(0,0,1), new Vector3(0,0,-1)
        };
        private static readonly int[] OctaTris = new[]
        {
            0,2,4, 0,5,2, 0,4,3, 0,3,5,
            1,4,2, 1,2,5, 1,3,4, 1,5,3
        };

        /// <summary>
        /// Update period in seconds, horizontal size and height of the snow box, and flake radius.
        /// </summary>
        private const float Every = 1f / 30f;
        private const float Size = 16f;
        private const float Height = 4.4f;
        private const float Flake = 0.018f;

        private static ShopSnow _instance;

        private Vector3[] _home;
        private float[] _speed;
        private float[] _sway;
        private Vector3[] _verts;
        private Mesh _mesh;
        private float _next;
        private Transform _owner;

        internal static void Ensure(Transform owner, ShelfLook look, List<UnityEngine.Object> owned)
        {
            if (_instance != null)
            {
                UnityEngine.Object.Destroy(_instance.gameObject);
                _instance = null;
            }
            if (!look.Animate) return;
            // Flake count is 420 scaled by Amount clamped to 0.5..1.6, so 210 to 672 flakes.
            int count = Mathf.RoundToInt(420f * Mathf.Clamp(look.Amount, 0.5f, 1.6f));
            var go = new GameObject("ESS Shop Snow");
            var snow = go.AddComponent<ShopSnow>();
            snow._owner = owner;
            _instance = snow;
            // The seed depends only on count, so the same Amount gives the same layout.
            var rand = new System.Random(count * 31 + 7);
            snow._home = new Vector3[count];
            snow._speed = new float[count];
            snow._sway = new float[count];
            for (int i = 0; i < count; i++)
            {
                snow._home[i] = new Vector3((float)rand.NextDouble(), (float)rand.NextDouble(), (float)rand.NextDouble());
                snow._speed[i] = 0.35f + (float)rand.NextDouble() * 0.3f;
                snow._sway[i] = (float)rand.NextDouble() * 6.283f;
            }
            // Six vertices and 24 indices per flake; vertices stay at zero until the first Update,
            // while the normals keep the fixed octahedron directions.
            snow._verts = new Vector3[count * 6];
            var normals = new Vector3[count * 6];
            var tris = new int[count * 24];
            for (int i = 0; i < count; i++)
            {
                for (int v = 0; v < 6; v++) normals[i * 6 + v] = Octa[v];
                for (int t = 0; t < 24; t++) tris[i * 24 + t] = i * 6 + OctaTris[t];
            }
            snow._mesh = new Mesh { name = "ESS Shop Snow", hideFlags = HideFlags.DontSave };
            snow._mesh.MarkDynamic();
            snow._mesh.vertices = snow._verts;
            snow._mesh.normals = normals;
            snow._mesh.triangles = tris;
            owned.Add(snow._mesh);
            go.AddComponent<MeshFilter>().sharedMesh = snow._mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var mat = Materials.Snow(look);
            owned.Add(mat);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private void Update()
        {
            float now = Time.time;
            // Throttles rebuilds to every Every seconds; _next starts at 0, so the first frame
            // always runs.
            if (now < _next) return;
            _next = now + Every;
            if (_owner == null || _mesh == null)
            {
                Destroy(gameObject);
                return;
            }
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 anchor = cam.transform.position;
            // The box runs from 1.7 below the camera to 2.7 above it.
            float bottomY = anchor.y - 1.7f;
            float topY = bottomY + Height;
            float half = Size * 0.5f;
            for (int i = 0; i < _home.Length; i++)
            {
                Vector3 h = _home[i];
                float swayX = Mathf.Sin(now * 0.8f + _sway[i]) * 0.25f;
                // Home positions are tiled in world space every Size units, so flakes stay put
                // while the camera moves and only wrap at the box edges; with h.x 0.5 (8) and the
                // camera at x 20, Repeat(8 - 12, 16) is 12 and x is 24.
                float x = anchor.x - half + Mathf.Repeat(h.x * Size + swayX - (anchor.x - half), Size);
                float z = anchor.z - half + Mathf.Repeat(h.z * Size + swayX * 0.6f - (anchor.z - half), Size);
                // Each flake falls from topY at its own speed and restarts at the top every Height
                // / speed seconds.
                float y = topY - Mathf.Repeat(h.y * Height + now * _speed[i], Height);
                var c = new Vector3(x, y, z);
                int b = i * 6;
                for (int v = 0; v < 6; v++) _verts[b + v] = c + Octa[v] * Flake;
            }
            _mesh.vertices = _verts;
            // Bounds are set to cover the whole box plus a margin of one unit.
            _mesh.bounds = new Bounds(new Vector3(anchor.x, (bottomY + topY) * 0.5f, anchor.z),
                new Vector3(Size + 1f, Height + 1f, Size + 1f));
        }

        private void OnDestroy()
        {
            // Destroy is deferred, so this can run after Ensure has registered a new instance; the
            // check keeps that one.
            if (_instance == this) _instance = null;
        }
    }
}
