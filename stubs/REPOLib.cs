// Working replacement for REPOLib's FontAssetMaterialPatch, outside code that no registry serves: the
// members that the plug-in resolves by name, written from what the plug-in needs of them.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace REPOLib.Patches
{
    internal static class FontAssetMaterialPatch
    {
        /// <summary>Assets known to come from legacy bundles.</summary>
        private static readonly HashSet<Object> _legacyAssets = new HashSet<Object>();

        /// <summary>The game's own assets by "TMP_FontAsset:&lt;name&gt;" / "TMP_SpriteAsset:&lt;name&gt;".</summary>
        private static readonly Dictionary<string, Object> _gameAssetCache = new Dictionary<string, Object>();

        private static readonly Regex CloneOrDuplicateSuffixRegex = new Regex(@"(\s+\d+)?( \(Clone\))?$");

        private static IEnumerable<Object> GetLoadedTextAssets() => Resources.FindObjectsOfTypeAll<TMP_Asset>();

        /// <summary>The engine version in the file's UnityFS header, or null for a file that is no bundle.</summary>
        private static string ReadBundleUnityVersion(string path) => UnityFsFile.Read(path)?.EngineVersion;

        /// <summary>True before Unity 6: "2022.3.21f1" is legacy, "6000.0.58f2" and text that is no version are not.</summary>
        private static bool IsLegacyUnityVersion(string version) =>
            int.TryParse(version?.Split('.')[0], out int major) && major < 6000;

        private static void ReplaceLegacyAssets(TMP_Text text)
        {
            if (text.font != null && _legacyAssets.Contains(text.font) &&
                _gameAssetCache.TryGetValue("TMP_FontAsset:" + NormalizeName(text.font.name), out Object font))
            {
                text.font = (TMP_FontAsset)font;
            }

            if (text.spriteAsset != null && _legacyAssets.Contains(text.spriteAsset) &&
                _gameAssetCache.TryGetValue("TMP_SpriteAsset:" + NormalizeName(text.spriteAsset.name), out Object sprite))
            {
                text.spriteAsset = (TMP_SpriteAsset)sprite;
            }
        }

        /// <summary>Gives a font with a missing or error-shader material one with the shader of the cached game font of its name.</summary>
        private static void RestoreMaterial(TMP_FontAsset font)
        {
            bool broken = font.material == null || font.material.shader == null ||
                          font.material.shader.name == "Hidden/InternalErrorShader";
            if (broken && _gameAssetCache.TryGetValue("TMP_FontAsset:" + NormalizeName(font.name), out Object cached) &&
                cached is TMP_FontAsset gameFont && gameFont.material != null)
            {
                font.material = new Material(gameFont.material.shader);
            }
        }

        /// <summary>"Trebuchet MS SDF 2" and "Trebuchet MS SDF (Clone)" become "Trebuchet MS SDF".</summary>
        private static string NormalizeName(string name) => CloneOrDuplicateSuffixRegex.Replace(name, string.Empty).Trim();
    }
}
