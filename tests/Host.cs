using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches and the plug-in's caches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegacyBundleFontFix.Tests
{
    /// <summary>
    /// The host's part for one test: a temporary BepInEx folder, the console log, and the plug-in created and
    /// destroyed as the loader does. The game's TMP assets are set once, as the plug-in's caches never clear.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public const string Legacy = "2022.3.21f1";
        public const string Modern = "6000.0.58f2";

        public static readonly TMP_FontAsset Trebuchet = GoodFont("Trebuchet MS SDF");
        public static readonly TMP_FontAsset Teko = GoodFont("Teko SDF");
        public static readonly TMP_SpriteAsset Emojis = GoodSprite("Emojis");

        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private Plugin _plugin;

        static Host()
        {
            // A font without "Teko" and a sprite asset other than "Emojis" come first, so the fallback rules choose.
            TMP_Settings.defaultFontAsset = Trebuchet;
            TMP_Settings.fallbackFontAssets = new List<TMP_FontAsset> { Teko };
            TMP_Settings.defaultSpriteAsset = GoodSprite("Icons");
            TMP_Settings.emojiFallbackTextAssets = new List<TMP_Asset> { Emojis, GoodSprite("Emojis Big") };
        }

        public Host(string config = "")
        {
            Root = Directory.CreateTempSubdirectory("bepinex").FullName;
            Paths.PluginPath = Directory.CreateDirectory(Path.Combine(Root, "plugins")).FullName;
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(Root, "config")).FullName;
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), "[General]\n" + config);
            Console.SetOut(_log);
        }

        public string Root { get; }
        public string Log => _log.ToString();

        public static HashSet<Object> LegacyAssets => RepoLibField<HashSet<Object>>("_legacyAssets");
        public static Dictionary<string, Object> GameAssetCache => RepoLibField<Dictionary<string, Object>>("_gameAssetCache");

        public void Start() => _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        public void Stop() => Object.Destroy(_plugin);

        /// <summary>Writes a bundle file under the BepInEx folder: UnityFS header, then one asset a line.</summary>
        public string Bundle(string relativePath, string unityVersion, params string[] assets)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "UnityFS\0\0\0\0\u0008" + "5.x.x\0" + unityVersion + "\0" + string.Join("\n", assets));
            return path;
        }

        /// <summary>A text set up on an inactive GameObject, then activated if asked, as a prefab's text is.</summary>
        public static TMP_Text Text<T>(TMP_FontAsset font, TMP_SpriteAsset sprite = null, bool activate = true)
            where T : TMP_Text, new()
        {
            var gameObject = new GameObject("Text");
            gameObject.SetActive(false);
            T text = gameObject.AddComponent<T>();
            text.font = font;
            text.fontSharedMaterial = font.material;
            text.spriteAsset = sprite;
            gameObject.SetActive(activate);
            return text;
        }

        public static TMP_FontAsset GoodFont(string name) => MakeGood(new TMP_FontAsset { name = name });

        public static TMP_FontAsset MakeGood(TMP_FontAsset font)
        {
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            font.atlasTexture = new Texture2D(256, 256);
            font.characterTable.Add(new TMP_Character());
            return font;
        }

        public static TMP_SpriteAsset GoodSprite(string name) => new TMP_SpriteAsset
        {
            name = name,
            material = new Material(Shader.Find("TextMeshPro/Sprite")),
            spriteSheet = new Texture2D(256, 256)
        };

        public void Dispose()
        {
            Stop();
            Console.SetOut(_console);
            Directory.Delete(Root, true);
        }

        private static T RepoLibField<T>(string name) =>
            (T)AccessTools.Field(AccessTools.TypeByName("REPOLib.Patches.FontAssetMaterialPatch"), name).GetValue(null);
    }
}
