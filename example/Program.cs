// The host's part, which the BepInEx loader and the game do in real play, on the user's own files:
//   dotnet run --project example -- <BepInEx folder>
// It sets the loader's paths, gives TMP the game's own assets, loads the bundles, creates the plug-in as
// the loader does, then enables texts, loads a scene and shows a mission message, and prints each text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using LegacyBundleFontFix;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <BepInEx folder>");
    return 1;
}

string root = Path.GetFullPath(args[0]);
Paths.PluginPath = Path.Combine(root, "plugins");
Paths.ConfigPath = Path.Combine(root, "config");

// The game's own TMP assets, as TMP's settings asset holds them.
TMP_Settings.defaultFontAsset = VanillaFont("Teko SDF");
TMP_Settings.fallbackFontAssets = new List<TMP_FontAsset> { VanillaFont("Trebuchet MS SDF") };
TMP_Settings.defaultSpriteAsset = new TMP_SpriteAsset
{
    name = "Emojis",
    material = new Material(Shader.Find("TextMeshPro/Sprite")),
    spriteSheet = new Texture2D(512, 512)
};

// The bundles that the game loaded before the loader started plug-ins.
string cache = Path.Combine(root, "cache");
foreach (string file in Directory.Exists(cache) ? Directory.GetFiles(cache) : Array.Empty<string>())
{
    AssetBundle.LoadFromFile(file);
}

Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// REPOLib loads .repobundle files asynchronously; a file that is no bundle gives null.
foreach (string file in Directory.Exists(Paths.PluginPath)
             ? Directory.EnumerateFiles(Paths.PluginPath, "*", SearchOption.AllDirectories)
             : Array.Empty<string>())
{
    if (Path.GetExtension(file) == ".repobundle")
    {
        AssetBundle.LoadFromFileAsync(file);
    }
    else
    {
        AssetBundle.LoadFromFile(file);
    }
}

// Each text shown, with the font and sprite asset it was given.
var shown = new List<(TMP_Text Text, TMP_FontAsset Font, TMP_SpriteAsset Sprite)>();
var fonts = new List<TMP_FontAsset>();
var sprites = new List<TMP_SpriteAsset>();
foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
{
    UnityEngine.Object[] assets = bundle.LoadAllAssets<UnityEngine.Object>();
    TMP_SpriteAsset[] bundleSprites = assets.OfType<TMP_SpriteAsset>().ToArray();
    sprites.AddRange(bundleSprites);
    foreach (TMP_FontAsset font in assets.OfType<TMP_FontAsset>())
    {
        fonts.Add(font);
        ShowText<TextMeshProUGUI>(bundle.name + " text", font, bundleSprites.FirstOrDefault(), true);
    }
}

TMP_FontAsset firstFont = fonts.FirstOrDefault();
TMP_SpriteAsset firstSprite = sprites.FirstOrDefault();

// A text that stays inactive, which only the scene load reaches.
ShowText<TextMeshPro>("Inactive text", firstFont, null, false);
SceneManager.LoadScene("Level");

var missionObject = new GameObject("MissionUI");
missionObject.SetActive(false);
MissionUI mission = missionObject.AddComponent<MissionUI>();
mission.localizedFocusPrefixText = string.Empty;
mission.Text = ShowText<TextMeshProUGUI>("Mission text", firstFont, null, false);
mission.emojiText = ShowText<TextMeshProUGUI>("Mission emoji text", firstFont, firstSprite, false);
missionObject.SetActive(true);
mission.MissionText("Find the extraction point", Color.white, Color.yellow, 3f);

shown.ForEach(Print);
Console.WriteLine($"Mission text shown: '{mission.Text.text}'");

UnityEngine.Object.Destroy(plugin);
ShowText<TextMeshProUGUI>("Text after unload", firstFont, firstSprite, true);
Print(shown[^1]);
return 0;

// Set up on an inactive GameObject, then activated, as a prefab's text is enabled with its font already set.
TMP_Text ShowText<T>(string name, TMP_FontAsset font, TMP_SpriteAsset sprite, bool activate) where T : TMP_Text, new()
{
    var gameObject = new GameObject(name);
    gameObject.SetActive(false);
    T text = gameObject.AddComponent<T>();
    text.font = font;
    text.fontSharedMaterial = font?.material;
    text.spriteAsset = sprite;
    gameObject.SetActive(activate);
    shown.Add((text, font, sprite));
    return text;
}

static TMP_FontAsset VanillaFont(string name)
{
    var font = new TMP_FontAsset
    {
        name = name,
        material = new Material(Shader.Find("TextMeshPro/Distance Field")),
        atlasTexture = new Texture2D(1024, 1024)
    };
    font.characterTable.Add(new TMP_Character());
    return font;
}

static void Print((TMP_Text Text, TMP_FontAsset Font, TMP_SpriteAsset Sprite) shown)
{
    TMP_Text text = shown.Text;
    Console.WriteLine($"Text '{text.name}': given font '{shown.Font?.name}', sprites '{shown.Sprite?.name}'; " +
                      $"now font '{text.font?.name}' (shader '{text.fontSharedMaterial?.shader?.name}'), sprites '{text.spriteAsset?.name}'");
}
