/*
 * Builds and animates small particle effects, one dynamic mesh per effect: snow falling between
 * shelf boards, flakes circling inside globes, and rising embers. Make and MakeEmbers build the
 * flake list from a seeded random source, then BuildMesh gives each flake an octahedron of six
 * vertices. Update runs at most 30 times a second. Step advances the stored positions and Write
 * rewrites the vertices, adding sway from the time without storing it. MakeGlass stands apart and
 * merges one sphere per globe into a single static mesh. Every mesh and material created is added
 * to the caller's owned list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
    // One unlit octahedron per flake: no shadow, and fixed bounds so the frustum never culls them;
    // off screen, Update exits at the isVisible test.
    internal sealed class SnowFx : MonoBehaviour
    {
        /// <summary>
        /// Tips of a unit octahedron; a flake's vertices are these scaled by its half size and
        /// offset by its centre, and they also serve as its fixed normals.
        /// </summary>
        private static readonly Vector3[] Octa =
        {
            new Vector3( 1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0),
            new Vector3( 0,-1, 0), new Vector3(0, 0, 1), new Vector3(0, 0,-1)
        };
        /// <summary>
        /// Eight triangles as index triples into Octa, one per face; BuildMesh adds i * 6 so flake
        /// i points at its own vertices.
        /// </summary>
        private static readonly int[] OctaTris =
        {
            0, 2, 4, 0, 5, 2, 0, 4, 3, 0, 3, 5,
            1, 4, 2, 1, 2, 5, 1, 3, 4, 1, 5, 3
        };
        /// <summary>
        /// Minimum gap between animation updates, so at most 30 updates per second.
        /// </summary>
        private const float Every = 1f / 30f;

        private struct Flake
        {
            /// <summary>
            /// For free flakes a local position; for globe flakes x is an angle in radians, y a
            /// height offset and z a radius from the globe centre.
            /// </summary>
            public Vector3 P;
            /// <summary>
            /// Wrap range for free flakes: falling ones reappear at Y1 once below Y0, rising ones
            /// at Y0 once above Y1.
            /// </summary>
            public float Y0, Y1;
            /// <summary>
            /// Positive falls and negative rises; for globe flakes it is the turn rate in radians
            /// per second.
            /// </summary>
            public float Speed;
            public float Phase;
            public int Globe; // -1 moves freely, else the globe this one drifts in
        }

        private Flake[] _flakes;
        private Vector3[] _verts;
        private Vector4[] _globes;
        private Mesh _mesh;
        private MeshRenderer _renderer;
        private float _next, _last;

        // deterministic given the seed
        internal static SnowFx Make(Transform parent, float snowfall, List<Vector4> globes, ShelfLook look, string seed, List<UnityEngine.Object> owned)
        {
            var rng = new System.Random(seed.GetHashCode() ^ 0x5A0F);
            var flakes = new List<Flake>();
            if (snowfall > 0f) AddFalling(flakes, snowfall, rng);
            // Each globe gets 18 flakes; the square root of a uniform number spreads radii evenly
            // over the disc's area instead of bunching them at the centre.
            for (int d = 0; d < globes.Count; d++)
                for (int i = 0; i < 18; i++)
                {
                    float r = Mathf.Sqrt((float)rng.NextDouble()) * globes[d].w * 0.36f;
                    float h = ((float)rng.NextDouble() * 2f - 1f) * globes[d].w * 0.26f;
                    flakes.Add(new Flake
                    {
                        P = new Vector3((float)rng.NextDouble() * 6.283f, h, r),
                        Speed = 0.5f + (float)rng.NextDouble() * 1.1f,
                        Phase = (float)rng.NextDouble() * 6.283f,
                        Globe = d
                    });
                }
            // With no snowfall and no globes nothing is created and the caller gets null.
            if (flakes.Count == 0) return null;
            var go = new GameObject("ESS Snow");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<SnowFx>();
            fx._flakes = flakes.ToArray();
            fx._globes = globes.ToArray();
            var mat = Materials.Snow(look);
            owned.Add(mat);
            fx.BuildMesh(mat, owned);
            return fx;
        }

        // Embers rising from the given sources.
        internal static SnowFx MakeEmbers(Transform parent, List<Vector3> sources, ShelfLook look, string seed, List<UnityEngine.Object> owned)
        {
            if (sources == null || sources.Count == 0) return null;
            var rng = new System.Random(seed.GetHashCode() ^ 0xE3B);
            var flakes = new List<Flake>();
            foreach (var src in sources)
                for (int i = 0; i < 4; i++)
                {
                    // Each of the four embers per source starts up to 0.015 sideways and up to 0.4
                    // above it, so the column is already filled rather than all starting at the
                    // source.
                    var p = src + new Vector3(((float)rng.NextDouble() - 0.5f) * 0.03f,
                                              (float)rng.NextDouble() * 0.4f,
                                              ((float)rng.NextDouble() - 0.5f) * 0.03f);
                    // Negative speed makes Step move them upward, wrapping from src.y + 0.42 back
                    // to src.y.
                    flakes.Add(new Flake
                    {
                        P = p, Y0 = src.y, Y1 = src.y + 0.42f,
                        Speed = -(0.08f + (float)rng.NextDouble() * 0.09f),
                        Phase = (float)rng.NextDouble() * 6.283f,
                        Globe = -1
                    });
                }
            GameObject go = new GameObject("ESS Embers");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<SnowFx>();
            fx._flakes = flakes.ToArray();
            fx._globes = new Vector4[0];
            fx._small = true;
            var mat = Materials.Ember(look);
            owned.Add(mat);
            fx.BuildMesh(mat, owned);
            return fx;
        }

        private static void AddFalling(List<Flake> list, float amount, System.Random rng)
        {
            // Z centres of five shelf columns; col lists each column's board heights, and each gap
            // to the next board, or to the header for the top one, becomes one band.
            float[] zc = { 2.644f, 1.322f, 0f, -1.322f, -2.644f };
            float[][] col = {
                new float[] { ShelfModel.Base, ShelfModel.Board1, ShelfModel.Board2, ShelfModel.Board3, ShelfModel.Board4 },
                new float[] { ShelfModel.Base, ShelfModel.Board2, ShelfModel.Board3, ShelfModel.Board4 },
                new float[] { ShelfModel.Base, ShelfModel.Board1, ShelfModel.Board2, ShelfModel.Board3, ShelfModel.Board4 },
                new float[] { ShelfModel.Base, ShelfModel.Board1, ShelfModel.Board2, ShelfModel.Board3, ShelfModel.Board4 },
                new float[] { ShelfModel.Base, ShelfModel.Board4 } };
            // Amount 0.5 gives 3 flakes per band, while 0.2 rounds to 1 and is raised to 2; the 21
            // bands across all columns hold 21 times this.
            int perBand = Mathf.Max(2, Mathf.RoundToInt(6f * amount));
            for (int c = 0; c < zc.Length; c++)
            {
                float[] ys = col[c];
                for (int i = 0; i < ys.Length; i++)
                {
                    float lo = ys[i] + 0.02f;
                    float hi = (i + 1 < ys.Length ? ys[i + 1] - 0.03f : ShelfModel.HeaderBottom) - 0.03f;
                    for (int j = 0; j < perBand; j++)
                    {
                        // X spans -0.56 to 0.44 and z lies within 0.6 of the column centre.
                        var p = new Vector3(-0.56f + (float)rng.NextDouble() * 1f,
                                            Mathf.Lerp(lo, hi, (float)rng.NextDouble()),
                                            zc[c] + ((float)rng.NextDouble() * 2f - 1f) * 0.6f);
                        list.Add(new Flake
                        {
                            P = p, Y0 = lo, Y1 = hi,
                            Speed = 0.07f + (float)rng.NextDouble() * 0.08f,    // downwards
                            Phase = (float)rng.NextDouble() * 6.283f,
                            Globe = -1
                        });
                    }
                }
            }
        }
        private bool _small;

        private void BuildMesh(Material m, List<UnityEngine.Object> owned)
        {
            int n = _flakes.Length;
            _verts = new Vector3[n * 6];
            var normals = new Vector3[n * 6];
            var tris = new int[n * 24];
            for (int i = 0; i < n; i++)
            {
                // Normals stay as the octahedron directions, since vertices only ever move by
                // translation.
                for (int v = 0; v < 6; v++) normals[i * 6 + v] = Octa[v];
                for (int t = 0; t < 24; t++) tris[i * 24 + t] = i * 6 + OctaTris[t];
            }
            // Fills _verts for time zero before the mesh first receives them.
            Write(0f);
            _mesh = new Mesh { name = "ESS Snow", hideFlags = HideFlags.DontSave };
            _mesh.MarkDynamic();
            _mesh.vertices = _verts;
            _mesh.normals = normals;
            _mesh.triangles = tris;
            // Bounds are never recalculated; a z half-extent of 3.6 covers the outer columns at
            // ±2.644 plus their 0.6 spread.
            _mesh.bounds = new Bounds(new Vector3(-0.3f, 2.0f, 0f), new Vector3(1.6f, 4.2f, 7.2f));
            owned.Add(_mesh);
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = m;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Starts the clock so the first update measures dt from creation.
            _last = Time.time;
        }

        private void Update()
        {
            float now = Time.time;
            if (now < _next) return;
            _next = now + Every;
            // Clamped to 0.1 s so a long gap can't jump flakes far; _last advances even while
            // invisible, so flakes pause off screen instead of catching up.
            float dt = Mathf.Min(0.1f, now - _last);
            _last = now;
            if (_renderer == null || !_renderer.isVisible) return;
            Step(dt, now);
            Write(now);
            _mesh.vertices = _verts;
        }

        private void Step(float dt, float t)
        {
            for (int i = 0; i < _flakes.Length; i++)
            {
                // The ref writes straight into the array; Flake is a struct, so a copy would lose
                // the change.
                ref Flake f = ref _flakes[i];
                // Globe flakes only advance their angle here; their bob comes from Write.
                if (f.Globe < 0)
                {
                    f.P.y -= f.Speed * dt;
                    // A wrap jumps to the opposite end of the band, so the flake never leaves it.
                    if (f.Speed > 0f && f.P.y < f.Y0) f.P.y = f.Y1;
                    else if (f.Speed < 0f && f.P.y > f.Y1) f.P.y = f.Y0;
                }
                else f.P.x += f.Speed * dt;
            }
        }

        private void Write(float t)
        {
            for (int i = 0; i < _flakes.Length; i++)
            {
                Flake f = _flakes[i];
                Vector3 c;
                if (f.Globe < 0)   // sway in the air they move through
                    c = new Vector3(f.P.x + Mathf.Sin(t * 1.3f + f.Phase) * 0.025f,
                                    f.P.y,
                                    f.P.z + Mathf.Cos(t * 0.9f + f.Phase) * 0.03f);
                else
                {
                    Vector4 g = _globes[f.Globe];
                    // Bob of up to 8 percent of w, phased per flake and recomputed each call, so
                    // it never accumulates.
                    float drift = Mathf.Sin(t * 0.8f + f.Phase) * g.w * 0.08f;
                    // Polar to Cartesian around the globe centre in the XZ plane; angle 0 puts the
                    // flake at +x.
                    c = new Vector3(g.x + Mathf.Cos(f.P.x) * f.P.z,
                                    g.y + f.P.y + drift,
                                    g.z + Mathf.Sin(f.P.x) * f.P.z);
                }
                // Globe flakes and embers use half size 0.0088, falling snow 0.016.
                float r = (f.Globe >= 0 || _small) ? 0.008800001f : FlakeSize;
                int b = i * 6;
                for (int v = 0; v < 6; v++) _verts[b + v] = c + Octa[v] * r;
            }
        }

        private const float FlakeSize = 0.016f;   // half across

        // One mesh holding a glass sphere for every globe.
        internal static void MakeGlass(Transform parent, List<Vector4> globes, List<UnityEngine.Object> owned)
        {
            if (globes.Count == 0) return;
            Shape ball = MeshKit.Ball;
            var V = new List<Vector3>(); var N = new List<Vector3>(); var T = new List<int>();
            foreach (var g in globes)
            {
                // Index offset for this globe's copy of the ball, so its triangles reference its
                // own vertices.
                int b = V.Count;
                for (int i = 0; i < ball.V.Length; i++)
                {
                    // Scaled by w and moved to the centre; normals are copied as they are, since a
                    // uniform scale keeps their directions.
                    V.Add(new Vector3(g.x, g.y, g.z) + ball.V[i] * g.w);
                    N.Add(ball.N[i]);
                }
                for (int i = 0; i < ball.T.Length; i++) T.Add(b + ball.T[i]);
            }
            var mesh = new Mesh { name = "ESS Glass", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(V);
            mesh.SetNormals(N);
            mesh.SetTriangles(T, 0);
            mesh.RecalculateBounds();
            // Sends the data to the GPU and frees the CPU copy, since this mesh never changes
            // afterwards.
            mesh.UploadMeshData(true);
            owned.Add(mesh);
            var go = new GameObject("ESS Glass");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            var mat = Materials.Glass();
            owned.Add(mat);
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        }
    }
}
