using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ExtraShelves
{
    // One decorated wall alcove. The structure is fixed; the ADORNMENTS are a themed spec and
    // rebake whenever the look changes, so the shop's wheels restyle shelves that already exist.
    internal sealed class Shelf : MonoBehaviour
    {
        /// <summary>
        /// Layer mask 65536 | 131072 = 196608. Only items on layers 16 and 17 are tested.
        /// </summary>
        private const int ItemLayers = (1 << 16) | (1 << 17);
        private const float GuardEvery = 0.3f;
        private const float BlinkEvery = 0.1f;

        internal string SpotId;
        internal ShelfTheme Theme;

        private GameObject _look;
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Filled by Bake. Blink reads slot 3 as glass and slot 4 as tube.
        /// </summary>
        private readonly Material[] _mats = new Material[5];
        private Light[] _lamps;
        private Motion _motion;
        private float _glow;
        private readonly Dictionary<ItemAttributes, GameObject[]> _dimmed =
            new Dictionary<ItemAttributes, GameObject[]>();
        private readonly HashSet<GameObject> _wasOn = new HashSet<GameObject>();
        /// <summary>
        /// Shared by every shelf. Filled and emptied within one GuardItemLamps call. At most 256
        /// colliders are seen per test; extra ones are missed.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];
        private static readonly HashSet<ItemAttributes> Seen = new HashSet<ItemAttributes>();
        private static readonly List<ItemAttributes> Gone = new List<ItemAttributes>();
        private float _nextGuard;
        private float _nextBlink;
        private float _phase;
        private bool _step; // remembered across restyles
        private int _variant; // variant & 1, handed to every restyle

        internal static Shelf Create(Transform parent, Vector3 position, Quaternion rotation,
            string spotId, ShelfLook look, bool withVolumes, int variant)
        {
            var go = new GameObject("ESS Shelf " + spotId);
            go.transform.SetParent(parent, false);
            // Position and rotation are world-space, applied after parenting.
            go.transform.SetPositionAndRotation(position, rotation);
            go.transform.localScale = Vector3.one;
            var s = go.AddComponent<Shelf>();
            s.SpotId = spotId;
            s._step = look.Step;
            s._variant = variant & 1;
            // Phase comes from the id length, e.g. 7 chars gives 2.59 % 1 = 0.59. Ids of equal
            // length share a phase.
            s._phase = spotId.Length * 0.37f % 1f;

            ShelfModel.BuildBody(go.transform, look.Step);
            if (withVolumes)
            {
                ShelfModel.BuildVolumes(go.transform);
            }
            s.Restyle(look);
            return s;
        }

        // Bake the look from the themed spec. Cheap enough to redo on every wheel twitch.
        internal void Restyle(ShelfLook look)
        {
            look.Step = _step; // a restyle is not allowed to silently change the shape
            look.Variant = _variant;
            // Destroys the previous look and its owned assets, and clears _mats so Bake refills
            // them.
            DropLook();
            Theme = look.Theme;
            var pal = Themes.PaletteOf(look.Theme);
            var b = new Baker();
            ShelfModel.BuildFrame(b, pal, look);
            Themes.Decorate(b, look, SpotId);
            _look = new GameObject("ESS Look");
            _look.transform.SetParent(transform, false);
            b.Bake(_look.transform, look, _owned, _mats);
            // The glass mask covers the shelf's globes and its glass.
            var mask = new List<Vector4>(b.Globes);
            mask.AddRange(b.Glass);
            SnowFx.MakeGlass(_look.transform, mask, _owned);
            SnowFx.Make(_look.transform, b.Snowfall, b.Globes, look, SpotId, _owned);
            LightsFx.Make(_look.transform, b.Lights, look, _owned);
            // Embers and notes exist only when animating. Snow, glass and lights are built either
            // way.
            if (look.Animate)
            {
                SnowFx.MakeEmbers(_look.transform, b.Embers, look, SpotId, _owned);
                NoteFx.Make(_look.transform, b.Notes, look, SpotId, _owned);
            }
            if (b.ShopSnow)
            {
                ShopSnow.Ensure(_look.transform, look, _owned);
            }
            if (b.HasFloating)
            {
                // A child object of its own, so FloatFx can bob it by its transform.
                var go = new GameObject("ESS Float");
                go.transform.SetParent(_look.transform, false);
                // A separate material array keeps Blink from ever touching the floating part.
                b.Floating.Bake(go.transform, look, _owned, new Material[5]);
                if (look.Animate)
                {
                    FloatFx.Add(go, _phase * 6f);
                }
            }
            _lamps = look.Lamps ? ShelfModel.BuildLamps(_look.transform, pal.Lamp) : null;
            // Steady stops Blink entirely, so emission stays as Bake left it.
            _motion = look.Animate && look.Glow > 0f ? Themes.MotionOf(look.Theme) : Motion.Steady;
            _glow = look.Glow;
            if (look.Log)
            {
                ShelfEnv.Log?.Invoke("[SHELF] " + SpotId + ": " + Themes.Title(look.Theme) + ", " +
                    b.Pieces + " pieces");
            }
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so old and new looks coexist for one frame.
        /// Textures, meshes and materials are assets and need their own Destroy.
        /// </summary>
        private void DropLook()
        {
            foreach (var o in _owned)
            {
                if (o != null)
                {
                    UnityEngine.Object.Destroy(o);
                }
            }
            _owned.Clear();
            for (int i = 0; i < _mats.Length; i++)
            {
                _mats[i] = null;
            }
            if (_look != null)
            {
                UnityEngine.Object.Destroy(_look);
                _look = null;
            }
            _lamps = null;
        }

        private void Update()
        {
            float t = Time.time;
            if (t >= _nextGuard)
            {
                _nextGuard = t + GuardEvery;
                GuardItemLamps();
            }
            if (_motion != Motion.Steady && t >= _nextBlink)
            {
                _nextBlink = t + BlinkEvery; // ten fps is plenty for a glow
                Blink(t);
            }
        }

        private void Blink(float t)
        {
            float f;
            switch (_motion)
            {
                case Motion.Twinkle: // soft and ragged
                    // Ranges 0.25 to 1.
                    f = 0.25f + 0.75f * (0.5f + 0.5f * Mathf.Sin((t + _phase) * 2.4f));
                    break;
                case Motion.Flicker: // a flame, not an LED
                    // Roughly 0.35 to 1. Perlin noise may slightly overshoot.
                    f = 0.35f + 0.65f * Mathf.PerlinNoise((t + _phase) * 7f, 0.3f);
                    break;
                case Motion.Marquee: // two bulbs travelling, never both tones at once
                    // The 2.5 gain saturates the sine: f is 1 when sin ≥ 0.2 and 0 when ≤ -0.2. It
                    // is a near-square switch.
                    f = Mathf.Clamp01(0.5f + 2.5f * Mathf.Sin((t + _phase) * 5f));
                    break;
                default: // one slow sine, two tones opposed
                    // Ranges 0.3 to 1, repeating every π/1.7 ≈ 1.85 s.
                    f = 0.3f + 0.7f * Mathf.Abs(Mathf.Sin((t + _phase) * 1.7f));
                    break;
            }
            var glass = _mats[3];
            if (glass != null)
            {
                glass.SetColor(Materials.EmissionColor,
                    Color.white * (_glow * (_motion == Motion.Marquee ? 0.12f + 0.88f * f : f)));
            }
            var tube = _mats[4];
            if (tube != null)
            {
                // Uses 1 - f, so the tube peaks as the glass dims. Never below 12% of glow.
                tube.SetColor(Materials.EmissionColor, Color.white * (_glow * (0.12f + 0.88f * (1f - f))));
            }
            // The dark cast belongs to the flame alone: LEDs under a marquee stay even — the eye
            // reads that as the bulbs travelling, not the shelf guttering.
            if (_motion == Motion.Flicker && _lamps != null)
            {
                // Lamps vary only between 85% and 100%, i.e. 2.04 to 2.4 intensity.
                float gain = 0.85f + 0.15f * f;
                for (int i = 0; i < _lamps.Length; i++)
                {
                    if (_lamps[i] != null)
                    {
                        _lamps[i].intensity = ShelfModel.LampIntensity * gain;
                    }
                }
            }
        }

        // Item-lamp guard. Every item lamp in the box is switched off while its item is there and
        // back on when it leaves. One overlap test per GuardEvery, not a test per lamp per frame.
        private void GuardItemLamps()
        {
            var t = transform;
            // The guard box is in shelf-local space. Centre and orientation are rotated into world
            // space.
            int n = Physics.OverlapBoxNonAlloc(t.position + t.rotation * ShelfModel.GuardCenter,
                ShelfModel.GuardHalf, Hits, t.rotation, ItemLayers);
            Seen.Clear();
            for (int i = 0; i < n; i++)
            {
                var c = Hits[i];
                Hits[i] = null; // drop the reference once read
                if (c == null)
                {
                    continue;
                }
                // A child collider counts for its item. Seen stops an item with several colliders
                // from being handled twice.
                var attrs = c.GetComponentInParent<ItemAttributes>();
                if (attrs == null || !Seen.Add(attrs))
                {
                    continue;
                }
                if (!_dimmed.TryGetValue(attrs, out var lamps))
                {
                    // The lamp list is cached on first sight. Lamps added to the item while it
                    // stays are not found. Only the lamps that are on now come back on when it
                    // leaves.
                    lamps = LampsOf(attrs.transform); // probe a (possibly networked) transform once
                    _dimmed[attrs] = lamps;
                    _wasOn.UnionWith(System.Array.FindAll(lamps, l => l.activeSelf));
                }
                for (int k = 0; k < lamps.Length; k++)
                {
                    // Re-applied every tick, so a lamp switched on by something else goes dark
                    // again.
                    if (lamps[k] != null && lamps[k].activeSelf)
                    {
                        lamps[k].SetActive(false);
                    }
                }
            }
            // Every seen item is already in _dimmed, so equal counts mean the same set, and
            // nothing has left.
            if (_dimmed.Count == Seen.Count)
            {
                return;
            }
            Gone.Clear();
            foreach (var kv in _dimmed)
            {
                // Destroyed items compare equal to null and are restored too.
                if (kv.Key == null || !Seen.Contains(kv.Key))
                {
                    Gone.Add(kv.Key); // destroyed, or carried out of the box
                }
            }
            // Collected first, since a dictionary cannot be changed while it is enumerated.
            foreach (var key in Gone)
            {
                var lamps = _dimmed[key];
                for (int k = 0; k < lamps.Length; k++)
                {
                    if (_wasOn.Remove(lamps[k]) && lamps[k] != null)
                    {
                        lamps[k].SetActive(true); // back on when it leaves the box
                    }
                }
                _dimmed.Remove(key);
            }
        }

        // Item lamps are found by name anywhere under the item.
        private static GameObject[] LampsOf(Transform root)
        {
            var found = new List<GameObject>();
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var name = all[i].name;
                // Exact, case-sensitive names, searched including inactive objects.
                if (name == "Item Light" || name == "Light - Small Lamp" || name == "Light")
                {
                    found.Add(all[i].gameObject);
                }
            }
            return found.ToArray();
        }

        private void OnDestroy()
        {
            DropLook();
            ShelfEnv.Removed?.Invoke(this);
        }
    }
}
