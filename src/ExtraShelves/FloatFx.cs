using UnityEngine;

namespace ExtraShelves
{
  /// <summary>
  /// Gently bobs an item so the shelf does not stand still. Lazy on both
  /// sides: it sleeps while off screen, and it only nudges at ~30 Hz.
  /// </summary>
  internal sealed class FloatFx : MonoBehaviour
  {
    /// <summary>
    /// Nudges run at most 30 times a second; the bob is slow enough that steps this far apart stay
    /// unnoticed.
    /// </summary>
    private const float Every = 1f / 30f;

    private Renderer _renderer;
    private float _next;
    private float _phase;

    internal static void Add( GameObject go, float phase )
    {
      FloatFx fx = go.AddComponent<FloatFx>();
      fx._renderer = go.GetComponentInChildren<Renderer>();
      fx._phase = phase;
    }

    private void Update()
    {
      float t = Time.time;
      if ( t < _next )
      {
        return;
      }
      // The next tick is booked before the visibility test, so an off-screen item also pays the
      // test only at 30 Hz.
      _next = t + Every;

      if ( _renderer == null || !_renderer.isVisible )
      {
        return;
      }

      float p = t + _phase;
      // This replaces the whole local position, so any offset set on this object is lost. Vertical
      // swing is ±0.035 with a period of about 4.5 s.
      transform.localPosition = new Vector3(
        0f,
        0.035f * Mathf.Sin( p * 1.4f ),
        0.012f * Mathf.Sin( p * 0.7f ) );
    }
  }
}
