// Stand-in for TextMesh Pro: texts keep their string and settings, font assets know their characters.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260 }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : ScriptableObject
    {
        private static readonly string Printable = new(Enumerable.Range(32, 95).Select(i => (char)i).ToArray());
        internal static readonly TMP_FontAsset Default = new();
        private readonly HashSet<char> characters;
        public Font sourceFontFile;

        public TMP_FontAsset() : this("LiberationSans SDF", Printable) { }

        // Test hook: an asset that draws exactly these characters.
        public TMP_FontAsset(string name, string characters)
        {
            this.name = name;
            this.characters = new HashSet<char>(characters);
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characters.Contains(character);
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font = TMP_FontAsset.Default;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public Vector4 margin;

        // A plain estimate: 0.55 font sizes per character of the longest line.
        public float preferredWidth => (text ?? "").Split('\n').Max(line => line.Length) * 0.55f * fontSize + margin.x + margin.z;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public string text = "";
    }

    public static class ShaderUtilities
    {
        // Recomputes a material's padding for the renderer; nothing is rendered here.
        public static void UpdateShaderRatios(Material mat) { }
    }
}
