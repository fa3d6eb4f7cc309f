using System.Collections.Generic;
using UnityEngine;

namespace ExtraShelves
{
  /// <summary>
  /// Makes the little lights on the shelf behave like lights.
  ///
  /// Each colour gets four brightness cells in a small palette texture.
  /// A bulb's mesh is written once; to make it dim or blink it swaps
  /// which cell its vertices read, which changes its UVs and nothing else.
  ///
  /// That means no mesh rebuilds, no extra materials and no new vertices:
  /// all lights share one mesh and one emissive material.
  /// </summary>
  internal sealed class LightsFx : MonoBehaviour
  {
    // Brightness levels in the palette, and how often the state is looked
    // at.
    private static readonly float[] Levels = { 1.00f, 0.50f, 0.22f, 0.07f };
    private const float Every = 1f / 12f;

    // Default chase speed in steps per second.
    private const float ChaseSteps = 9f;

    private LightDot[] _lights;
    private int[] _cell;
    private int[] _cell2;
    private byte[] _level;
    private int _perBulb;
    private Vector2[] _uv;
    private Mesh _mesh;
    private MeshRenderer _renderer;
    private float _next;

    private const float BurstCycle = 5.2f;

    /// <summary>
    /// Maps a cell index onto the centre of a texel in the 16×16 palette. For example, cell 21 is
    /// column 5, row 1, giving (5.5/16, 1.5/16). With point filtering, each bulb then reads exactly
    /// one colour.
    /// </summary>
    private static Vector2 Uv( int cell )
    {
      return new Vector2( (cell % 16 + 0.5f) / 16f,
                          (cell / 16 + 0.5f) / 16f );
    }

    internal static void Make(
      Transform parent, List<LightDot> lights, ShelfLook look, List<Object> owned )
    {
      if ( lights == null || lights.Count == 0 )
      {
        return;
      }

      // One draw call; lights past this cap are dropped.
      int count = Mathf.Min( lights.Count, 1100 );
      Shape bulb = MeshKit.Bulb;

      List<Color32> colours = new List<Color32>();
      int[] cells = new int[count];
      int[] cells2 = new int[count];
      for ( int i = 0; i < count; i++ )
      {
        cells[i] = ColourCell( colours, lights[i].Color );
        // A second colour with zero alpha means there is none; the base cell is reused, so Burst's
        // odd cycles look the same as its even ones.
        cells2[i] = lights[i].Color2.a > 0f
          ? ColourCell( colours, lights[i].Color2 )
          : cells[i];
      }

      Color32[] pixels = new Color32[16 * 16];
      for ( int c = 0; c < colours.Count; c++ )
      {
        for ( int l = 0; l < Levels.Length; l++ )
        {
          Color32 col = colours[c];
          float f = Levels[l];
          // Each cell holds the colour scaled by its level. A red of 200 at level 2 (0.22) becomes
          // 44. Alpha is always 255, and unused cells stay zero.
          pixels[c * Levels.Length + l] = new Color32(
            (byte)(col.r * f), (byte)(col.g * f), (byte)(col.b * f), 255 );
        }
      }

      Texture2D tex = new Texture2D(
        16, 16, TextureFormat.RGBA32, false );
      tex.filterMode = FilterMode.Point;
      tex.wrapMode = TextureWrapMode.Clamp;
      tex.hideFlags = HideFlags.DontSave;
      tex.SetPixels32( pixels );
      // The second argument drops the CPU-side copy of the pixels, so the texture can no longer be
      // read or rewritten afterwards.
      tex.Apply( false, true );
      owned.Add( tex );

      // Bulb i owns vertices i*vpb onward, and Update relies on that layout. With Unity's default
      // 16-bit indices, count*vpb must stay at or below 65535, which at the 1100 cap allows at
      // most 59 vertices per bulb.
      int vpb = bulb.V.Length;
      Vector3[] v = new Vector3[count * vpb];
      Vector3[] n = new Vector3[count * vpb];
      Vector2[] uv = new Vector2[count * vpb];
      int[] tris = new int[count * bulb.T.Length];

      for ( int i = 0; i < count; i++ )
      {
        LightDot d = lights[i];
        // Level 0 until Update() runs.
        Vector2 at = Uv( cells[i] );
        for ( int k = 0; k < vpb; k++ )
        {
          Vector3 p = bulb.V[k];
          // A Stretch of zero or less means no stretch. Stretch scales height only.
          v[i * vpb + k] = d.Pos + new Vector3(
            p.x * d.Size, p.y * d.Size * (d.Stretch > 0f ? d.Stretch : 1f), p.z * d.Size );
          n[i * vpb + k] = bulb.N[k];
          uv[i * vpb + k] = at;
        }
        for ( int k = 0; k < bulb.T.Length; k++ )
        {
          tris[i * bulb.T.Length + k] = i * vpb + bulb.T[k];
        }
      }

      Mesh mesh = new Mesh { name = "ESS Lights", hideFlags = HideFlags.DontSave };
      // UVs are rewritten while the lights animate; positions never change, so the bounds are
      // computed only once.
      mesh.MarkDynamic();
      mesh.vertices = v;
      mesh.normals = n;
      mesh.uv = uv;
      mesh.triangles = tris;
      mesh.RecalculateBounds();
      owned.Add( mesh );

      GameObject go = new GameObject( "ESS Lights" );
      go.transform.SetParent( parent, false );
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer mr = go.AddComponent<MeshRenderer>();
      Material mat = Materials.Make( tex, Layer.Glow, look );
      owned.Add( mat );
      mr.sharedMaterial = mat;
      mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      mr.receiveShadows = false;
      mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
      mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

      LightsFx fx = go.AddComponent<LightsFx>();
      fx._lights = lights.GetRange( 0, count ).ToArray();
      fx._cell = cells;
      fx._cell2 = cells2;
      // Every entry starts at 0, which matches the first colour at level 0 already in the UVs. No
      // bulb is rewritten until its state differs.
      fx._level = new byte[count];
      fx._perBulb = vpb;
      fx._uv = uv;
      fx._mesh = mesh;
      fx._renderer = mr;
      // When there is no animation or no glow, Update never runs and every bulb stays at full
      // brightness.
      fx.enabled = look.Animate && look.Glow > 0f;
    }

    // One palette cell per distinct colour. A busy pattern uses a handful,
    // so the clamp only matters for nonsense input.
    private static int ColourCell( List<Color32> colours, Color colour )
    {
      Color32 c = colour;
      for ( int i = 0; i < colours.Count; i++ )
      {
        if ( colours[i].r == c.r && colours[i].g == c.g && colours[i].b == c.b )
        {
          return i * Levels.Length;
        }
      }
      if ( colours.Count >= 64 )
      {
        return 0;
      }
      colours.Add( c );
      return (colours.Count - 1) * Levels.Length;
    }

    private void Update()
    {
      float t = Time.time;
      if ( t < _next )
      {
        return;
      }
      _next = t + Every;

      // An off-screen shelf costs one visibility test and nothing else.
      if ( _renderer == null || !_renderer.isVisible )
      {
        return;
      }

      bool dirty = false;
      for ( int i = 0; i < _lights.Length; i++ )
      {
        bool second;
        int lv = Level( ref _lights[i], t, out second );
        // This packs colour choice and level into 0–7. Second colour at level 2 gives 6. Bulbs
        // whose value is unchanged cost no UV writes.
        int wanted = lv + (second ? Levels.Length : 0);
        if ( wanted == _level[i] )
        {
          continue;
        }
        _level[i] = (byte)wanted;
        Vector2 at = Uv( (second ? _cell2[i] : _cell[i]) + lv );
        int start = i * _perBulb;
        for ( int k = 0; k < _perBulb; k++ )
        {
          _uv[start + k] = at;
        }
        dirty = true;
      }

      if ( dirty )
      {
        // The whole UV array is uploaded, but only on ticks where at least one bulb changed.
        _mesh.SetUVs( 0, _uv );
      }
    }

    private static int Level( ref LightDot d, float t, out bool second )
    {
      second = false;
      switch ( d.Mode )
      {
        case Blinky.Chase:
        {
          // Update samples at 12 Hz, so a speed above 12 steps per second skips steps.
          int step = (int)(t * (d.Speed > 0f ? d.Speed : ChaseSteps));
          // C#'s % keeps the sign, so adding 3 keeps the result in 0–2. Index 1 at step 5 gives -4
          // % 3 = -1, then 2, then level 3. The bulb one index ahead of the lit one is held at
          // level 2.
          switch ( (((d.Index - step) % 3) + 3) % 3 )
          {
            case 1:  return 2;
            case 0:  return 0;
            default: return 3;
          }
        }

        case Blinky.Burst:
        {
          float x = t + d.Phase;
          // This is a positive modulo, so u stays in [0, 5.2) even when t + Phase is negative.
          float u = x - Mathf.Floor( x / BurstCycle ) * BurstCycle;
          // Whole cycles alternate: odd ones use the second colour, switching every 5.2 s.
          second = ((int)Mathf.Floor( x / BurstCycle ) & 1) == 1;
          if ( u < 0.6f )
          {
            return d.Index == 0 ? (u < 0.4f ? 1 : 0) : 3;
          }
          if ( u < 1.9f )
          {
            // Charge travels the ring; ~0.3 s per step.
            float f = (u - 0.6f) / 1.3f * 4.5f - d.Index;
            if ( f < 0f )
            {
              return 3;
            }
            return f < 1f ? 0 : (f < 2.2f ? 1 : 2);
          }
          if ( u < 2.9f )
          {
            return u < 2.4f ? 2 : 3;
          }
          return 3;
        }

        case Blinky.Twinkle:
        {
          // Read as ((Phase*7.13) % 1) * 2.4. For Phase 0.5 that is 0.565 * 2.4, giving a rate of
          // about 2.96. For a non-negative Phase the rate lies in [1.6, 4.0).
          float rate = 1.6f + d.Phase * 7.13f % 1f * 2.4f;
          float s = 0.5f + 0.5f * Mathf.Sin( t * rate + d.Phase * 6.283f );
          return s > 0.8f ? 0 : (s > 0.5f ? 1 : (s > 0.25f ? 2 : 3));
        }

        case Blinky.Flame:
        {
          float f = 0.55f + 0.25f * Mathf.Sin( t * 11.0f + d.Phase * 40f )
            + 0.20f * Mathf.Sin( t * 17.3f + d.Phase * 13f );
          // f spans 0.10 to 1.00 and never returns level 3, so a flame never goes fully dark.
          return f > 0.7f ? 0 : (f > 0.45f ? 1 : 2);
        }

        case Blinky.Wave:
        {
          // A crest rolling round the ring; everything else sits dim.
          float w = Mathf.Cos( (d.Phase - t * 1.3f) * 2.2f );
          // The crest sits where Phase is about 1.3 t; bulbs off the crest fall to level 1 or 2,
          // never to dark.
          return w > 0.85f ? 0 : (w > 0.2f ? 1 : 2);
        }

        // Any other mode is steady at full brightness.
        default:
          return 0;
      }
    }
  }
}
