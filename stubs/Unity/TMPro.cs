// Stand-in for TextMesh Pro (namespace TMPro): text components that store what is set.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : Object { }

    [RequireComponent(typeof(RectTransform))]
    public class TMP_Text : MonoBehaviour
    {
        string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        // No glyphs are laid out: an empty text has empty bounds, any other text fills its rect.
        public Bounds textBounds => _text.Length == 0 || rectTransform == null ? default : new Bounds(Vector3.zero, rectTransform.sizeDelta);
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}
