/*
 * Creates the shelf's Unity materials, all marked DontSave so the caller must keep and destroy
 * them, as LightsFx does through its owned list. Every factory gets its shader from Pick, which
 * caches the Standard shader and otherwise falls back to whatever Seed captured from the game's
 * renderers, and finally to Legacy Shaders/Diffuse. Every property write is guarded by
 * HasProperty, so a fallback shader without gloss, metal, emission or blend-mode properties just
 * gets fewer settings instead of errors. Seed must run before the first factory call for its
 * shader to be used by that call.
 */
using UnityEngine;

namespace ExtraShelves
{
  /// <summary>
  /// Builds the materials the shelf renders with: palette-textured solid,
  /// shiny and glowing layers, plus snow, embers and glass.
  /// </summary>
  internal static class Materials
  {
    internal static int EmissionColor
    {
      get { return EmitColorId; }
    }

    private static readonly int ColorId = Shader.PropertyToID( "_Color" );
    private static readonly int GlossId = Shader.PropertyToID( "_Glossiness" );
    private static readonly int MetalId = Shader.PropertyToID( "_Metallic" );
    private static readonly int EmitColorId = Shader.PropertyToID( "_EmissionColor" );
    private static readonly int EmitMapId = Shader.PropertyToID( "_EmissionMap" );

    /// <summary>
    /// Stays null if Standard is missing, so Shader.Find is retried on every Pick.
    /// </summary>
    private static Shader _shader;
    private static Shader _fallback;

    // Remembers a shader from the game's own materials, used when the
    // Standard shader cannot be found.
    internal static void Seed( Transform anchor )
    {
      // The first seeded shader wins; later calls never replace it.
      if ( _fallback != null || anchor == null )
      {
        return;
      }
      Renderer r = anchor.GetComponentInChildren<Renderer>( true );
      // Only a material with _MainTex qualifies, since every Make call assigns the palette as
      // mainTexture.
      if ( r != null && r.sharedMaterial != null
        && r.sharedMaterial.HasProperty( "_MainTex" ) )
      {
        _fallback = r.sharedMaterial.shader;
      }
    }

    private static Shader Pick()
    {
      if ( _shader == null )
      {
        _shader = Shader.Find( "Standard" );
      }
      // Null when neither shader is known; each caller then uses Legacy Shaders/Diffuse.
      return _shader != null ? _shader : _fallback;
    }

    internal static Material Make( Texture2D palette, Layer layer, ShelfLook look )
    {
      Shader shader = Pick();
      Material m = shader != null
        ? new Material( shader )
        : new Material( Shader.Find( "Legacy Shaders/Diffuse" ) );
      m.hideFlags = HideFlags.DontSave;
      m.name = "ESS " + layer;
      m.mainTexture = palette;
      if ( m.HasProperty( ColorId ) )
      {
        m.SetColor( ColorId, Color.white );
      }

      switch ( layer )
      {
        case Layer.Solid:
          Set( m, GlossId, 0.18f );
          Set( m, MetalId, 0f );
          break;
        case Layer.Shiny:
          Set( m, GlossId, 0.82f );
          Set( m, MetalId, 0.85f );
          break;
        // Covers Layer.Glow and any other layer not listed above.
        default:
          Set( m, GlossId, 0.35f );
          Set( m, MetalId, 0f );
          // With Glow at zero the glow layer renders unlit, like a slightly glossier solid.
          if ( m.HasProperty( EmitColorId ) && look.Glow > 0f )
          {
            m.EnableKeyword( "_EMISSION" );
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            // The palette doubles as the emission map.
            if ( m.HasProperty( EmitMapId ) )
            {
              m.SetTexture( EmitMapId, palette );
            }
            // The emission map supplies each light's own palette colour, scaled here; Glow 2 gives
            // white (2,2,2), so every cell glows at twice its colour.
            m.SetColor( EmitColorId, Color.white * look.Glow );
          }
          break;
      }
      return m;
    }

    internal static Material Snow( ShelfLook look )
    {
      Shader shader = Pick();
      Material m = new Material(
        shader != null ? shader : Shader.Find( "Legacy Shaders/Diffuse" ) );
      m.hideFlags = HideFlags.DontSave;
      m.name = "ESS Snow";
      if ( m.HasProperty( ColorId ) )
      {
        m.SetColor( ColorId, new Color( 0.96f, 0.97f, 1f ) );
      }
      Set( m, GlossId, 0.40f );
      Set( m, MetalId, 0f );
      if ( m.HasProperty( EmitColorId ) && look.Glow > 0f )
      {
        m.EnableKeyword( "_EMISSION" );
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        // The emission scale is clamped: Glow 1 gives 0.5, and Glow 2 or more gives 1.
        m.SetColor( EmitColorId,
          new Color( 0.55f, 0.60f, 0.68f ) * Mathf.Min( 1f, look.Glow * 0.5f ) );
      }
      return m;
    }

    internal static Material Ember( ShelfLook look )
    {
      Shader shader = Pick();
      Material m = new Material(
        shader != null ? shader : Shader.Find( "Legacy Shaders/Diffuse" ) );
      m.hideFlags = HideFlags.DontSave;
      m.name = "ESS Embers";
      if ( m.HasProperty( ColorId ) )
      {
        m.SetColor( ColorId, new Color( 1f, 0.55f, 0.12f ) );
      }
      Set( m, GlossId, 0.20f );
      if ( m.HasProperty( EmitColorId ) && look.Glow > 0f )
      {
        m.EnableKeyword( "_EMISSION" );
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        // Capped at 1.6: Glow 1 gives 1, Glow 3 gives 1.6.
        m.SetColor( EmitColorId,
          new Color( 1f, 0.45f, 0.08f ) * Mathf.Min( 1.6f, look.Glow ) );
      }
      return m;
    }

    // Glass uses the Standard shader's transparent (alpha blended) mode
    // in the transparent queue.
    internal static Material Glass()
    {
      Shader shader = Pick();
      Material m = new Material(
        shader != null ? shader : Shader.Find( "Legacy Shaders/Diffuse" ) );
      m.hideFlags = HideFlags.DontSave;
      m.name = "ESS Glass";
      if ( m.HasProperty( ColorId ) )
      {
        m.SetColor( ColorId, new Color( 0.86f, 0.95f, 1f, 0.16f ) );
      }
      Set( m, GlossId, 0.96f );
      Set( m, MetalId, 0.10f );
      // Without _Mode none of the blend settings below are applied, so the 0.16 alpha in _Color
      // may have no effect.
      if ( m.HasProperty( "_Mode" ) )
      {
        m.SetFloat( "_Mode", 2f );
        m.SetOverrideTag( "RenderType", "Transparent" );
        m.SetInt( "_SrcBlend", 5 );      // SrcAlpha
        m.SetInt( "_DstBlend", 10 );     // OneMinusSrcAlpha
        m.SetInt( "_ZWrite", 0 );
        m.DisableKeyword( "_ALPHATEST_ON" );
        m.EnableKeyword( "_ALPHABLEND_ON" );
        m.DisableKeyword( "_ALPHAPREMULTIPLY_ON" );
        // 3000 is Unity's Transparent queue, drawn after opaque geometry.
        m.renderQueue = 3000;
      }
      return m;
    }

    /// <summary>
    /// Silently skips properties the chosen shader lacks.
    /// </summary>
    private static void Set( Material m, int id, float v )
    {
      if ( m.HasProperty( id ) )
      {
        m.SetFloat( id, v );
      }
    }
  }

  /// <summary>
  /// A mesh template: model-space vertices, normals and triangles.
  /// </summary>
  internal sealed class Shape
  {
    /// <summary>
    /// N is parallel to V, one normal per vertex; T holds indices into V, which LightsFx offsets by
    /// bulb index times V.Length.
    /// </summary>
    public Vector3[] V;
    public Vector3[] N;
    public int[] T;
  }
}
