// Stand-in for TextMeshPro (namespace TMPro), the game's text library, which cannot be had here. It
// holds only the text members TruckStorage and its tests use; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public RectTransform rectTransform { get; } = new RectTransform();
    }

    public class TextMeshPro : TMP_Text { }
}
