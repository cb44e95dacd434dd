// Stand-in for Unity's TextMeshPro package (TMPro): its assets, settings and text components with the
// members that the plug-in and the example host use. There is no renderer: a text only holds its font,
// material, sprite asset and string, and ForceMeshUpdate rebuilds nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TMPro
{
    public class TMP_Asset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public sealed class TMP_Character
    {
    }

    public sealed class TMP_FontAsset : TMP_Asset
    {
        public Texture2D atlasTexture { get; set; }
        public List<TMP_Character> characterTable { get; } = new List<TMP_Character>();
    }

    public sealed class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet { get; set; }
    }

    /// <summary>What TMP's settings asset holds; the host sets it.</summary>
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; }
        public static string defaultFontAssetPath { get; set; }
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
        public static List<TMP_Asset> emojiFallbackTextAssets { get; set; }
        public static string defaultSpriteAssetPath { get; set; }
    }

    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public string text { get; set; }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public sealed class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
        }
    }
}
