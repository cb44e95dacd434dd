using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LegacyBundleFontFix
{
    /// <summary>
    /// Companion to REPOLib's FontAssetMaterialPatch.
    ///
    /// Tracks AssetBundles built with a legacy Unity version, watches the shared
    /// <c>LoadAsset_Internal</c> / <c>LoadAssetWithSubAssets_Internal</c> natives, and registers
    /// newly loaded non-vanilla TMP objects (found via <c>GetLoadedTextAssets</c> deltas) with REPOLib.
    /// TMP_Text components that use broken or legacy fonts and sprite assets are switched to
    /// genuine vanilla assets, and the MissionUI FOCUS prefix is kept valid.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", DependencyFlags.HardDependency)]
    [BepInDependency("REPO_LegacyFontLoadFix", DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake, so UnpatchSelf in OnDestroy
        /// removes only the patches this plugin installed.
        /// </summary>
        public const string PluginGuid = "ExampleDev.LegacyBundleFontFix";
        public const string PluginName = "LegacyBundleFontFix";
        public const string PluginVersion = "1.1.0";

        // ------------------------------------------------------------------
        // Asset-name normalization:
        //   cached bundle names end in "_<hash>.assetbundle";
        //   "Trebuchet MS SDF" and "Trebuchet MS SDF 2" → "Trebuchet MS SDF".
        // ------------------------------------------------------------------
        private static readonly Regex CacheHashSuffixRegex = new Regex(
            @"_-?\d+\.assetbundle$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches a trailing run of whitespace followed by digits, as in "Emojis 1".
        /// NormalizeAssetName strips it when REPOLib's normalizer is unavailable, and
        /// IsLegacyDuplicateName uses it to drop suffixed copies from the vanilla candidate lists.
        /// </summary>
        private static readonly Regex DuplicateSuffixRegex = new Regex(
            @"\s+\d+$",
            RegexOptions.Compiled);

        /// <summary>Maps on-disk bundle file stems (case-insensitive) to their file name and legacy Unity version.</summary>
        private static readonly Dictionary<string, (string FileName, string UnityVersion)> _legacyStemMap =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Legacy bundles we know about, for implicit LoadAsset attribution.</summary>
        private static readonly Dictionary<AssetBundle, string> _legacyBundles =
            new Dictionary<AssetBundle, string>();

        /// <summary>Genuine vanilla TMP assets cached with normalized names.</summary>
        private static readonly Dictionary<string, TMP_FontAsset> _vanillaFontsByKey =
            new Dictionary<string, TMP_FontAsset>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// As with the font map, keys come from NormalizeAssetName and the first asset stored under
        /// a key is kept. CacheGenuineVanillaTmpAssets never clears either map, so later scene
        /// loads only add keys that are still missing.
        /// </summary>
        private static readonly Dictionary<string, TMP_SpriteAsset> _vanillaSpritesByKey =
            new Dictionary<string, TMP_SpriteAsset>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Skip false positives when an LoadAsset reuses a vanilla instance.</summary>
        private static readonly HashSet<UnityEngine.Object> _verifiedVanillaAssets =
            new HashSet<UnityEngine.Object>();

        /// <summary>
        /// Each FieldInfo is resolved once when the type initializes and is null if MissionUI has
        /// no member of that name, which is why every reader goes through ?. before GetValue.
        /// </summary>
        private static readonly FieldInfo MissionFocusPrefixTextField =
            AccessTools.Field(typeof(MissionUI), "localizedFocusPrefixText");
        private static readonly FieldInfo MissionTextField =
            AccessTools.Field(typeof(MissionUI), "Text");
        private static readonly FieldInfo MissionEmojiTextField =
            AccessTools.Field(typeof(MissionUI), "emojiText");

        /// <summary>
        /// These are static so the static Harmony patch methods can reach the logger and config.
        /// They stay null until Awake runs, and checks of the form _enabled?.Value == false treat
        /// that null as enabled.
        /// </summary>
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _verboseLogging;

        /// <summary>
        /// Filled by ResolveRepoLibFontPatch. These first four methods and _legacyAssetsSet must
        /// resolve, or Awake stops before patching; _restoreMaterial, _normalizeName and
        /// _gameAssetCache may be null and are checked where they are used.
        /// </summary>
        private static MethodInfo _getLoadedTextAssets;
        private static MethodInfo _readBundleUnityVersion;
        private static MethodInfo _isLegacyUnityVersion;
        private static MethodInfo _replaceLegacyAssets;
        private static MethodInfo _restoreMaterial;
        private static MethodInfo _normalizeName;
        /// <summary>
        /// These hold the same collection objects that sit in REPOLib's static fields, not copies,
        /// so adding to or removing from them changes REPOLib's own state directly.
        /// </summary>
        private static HashSet<UnityEngine.Object> _legacyAssetsSet;
        private static Dictionary<string, UnityEngine.Object> _gameAssetCache;

        /// <summary>
        /// FixSingleTmpText uses these when no cached vanilla asset shares a broken asset's
        /// normalized name; CacheGenuineVanillaTmpAssets chooses them.
        /// </summary>
        private static TMP_FontAsset _fallbackVanillaFont;
        private static TMP_SpriteAsset _fallbackVanillaSprite;

        /// <summary>
        /// Per-thread nesting counters and a re-entry flag. Each prefix increments its counter
        /// unconditionally and the matching postfix decrements it, so only the outermost call on a
        /// thread, at depth 1, does any work.
        /// </summary>
        [ThreadStatic] private static int _loadFileDepth;
        [ThreadStatic] private static int _assetLoadDepth;
        [ThreadStatic] private static bool _inTextFix;

        /// <summary>
        /// Stays null when the REPOLib members fail to resolve, because Awake returns before
        /// creating it; OnDestroy handles that case with ?..
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // The logger and config are bound first so that every later step, including the
            // failure path below, can log and read settings.
            _log = Logger;
            _enabled = Config.Bind("General", "Enabled", true,
                "Fix TextMeshPro fonts, sprite assets, and MissionUI FOCUS text in custom levels/mods " +
                "whose Unity 2022 AssetBundles break TMP in Unity 6.");
            _verboseLogging = Config.Bind("General", "VerboseLogging", false,
                "Log each legacy bundle and TMP asset registered or replaced.");

            // Without the REPOLib members there is nothing to feed, so the plugin stays inert,
            // with no patches and no scene hook.
            if (!ResolveRepoLibFontPatch())
            {
                return;
            }

            // The stem index must exist before loaded bundles are matched against it, and the
            // vanilla caches must be filled before the REPOLib cache is cleaned and reseeded from
            // them.
            BuildLegacyBundleStemIndex();
            TrackAlreadyLoadedLegacyBundles();
            CacheGenuineVanillaTmpAssets();
            SanitizeRepoLibGameAssetCache();

            // Patches go in only after the caches are ready, because the postfixes read those
            // caches as soon as the first load or OnEnable fires.
            _harmony = new Harmony(PluginGuid);
            PatchAssetBundleFileLoaders();
            PatchAssetBundleAssetLoaders();
            PatchTextMeshProOnEnable();
            PatchMissionUi();

            // Every scene load reruns bundle tracking, caching and text repair; see OnSceneLoaded.
            SceneManager.sceneLoaded += OnSceneLoaded;

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded (" +
                           $"tracked legacy bundles: {_legacyBundles.Count}, vanilla fonts: {_vanillaFontsByKey.Count}, " +
                           $"vanilla sprites: {_vanillaSpritesByKey.Count}).");
        }

        private void OnDestroy()
        {
            // Removes the scene hook and only this plugin's Harmony patches; assets already added
            // to REPOLib's collections stay there.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            _harmony?.UnpatchSelf();
        }

        // ------------------------------------------------------------------
        // REPOLib member resolution (non-public members, looked up by name).
        // ------------------------------------------------------------------

        private static bool ResolveRepoLibFontPatch()
        {
            // REPOLib's patch type is looked up by full name at runtime because its members are
            // non-public; TypeByName returns null when no loaded assembly contains that type.
            Type type = AccessTools.TypeByName("REPOLib.Patches.FontAssetMaterialPatch");
            if (type == null)
            {
                _log?.LogError("Could not find REPOLib.Patches.FontAssetMaterialPatch.");
                return false;
            }

            // Each method is matched by name and exact parameter list, so a different signature
            // yields null rather than a wrong overload. The two fields are read once, which
            // captures REPOLib's live collection instances.
            _getLoadedTextAssets = AccessTools.Method(type, "GetLoadedTextAssets", Type.EmptyTypes);
            _readBundleUnityVersion = AccessTools.Method(type, "ReadBundleUnityVersion", new[] { typeof(string) });
            _isLegacyUnityVersion = AccessTools.Method(type, "IsLegacyUnityVersion", new[] { typeof(string) });
            _replaceLegacyAssets = AccessTools.Method(type, "ReplaceLegacyAssets", new[] { typeof(TMP_Text) });
            _restoreMaterial = AccessTools.Method(type, "RestoreMaterial", new[] { typeof(TMP_FontAsset) });
            _normalizeName = AccessTools.Method(type, "NormalizeName", new[] { typeof(string) });
            _legacyAssetsSet = AccessTools.Field(type, "_legacyAssets")?.GetValue(null) as HashSet<UnityEngine.Object>;
            _gameAssetCache = AccessTools.Field(type, "_gameAssetCache")?.GetValue(null) as Dictionary<string, UnityEngine.Object>;

            // Only these five are required; RestoreMaterial, NormalizeName and the game asset
            // cache are optional, and every use of them checks for null first.
            if (_getLoadedTextAssets == null || _readBundleUnityVersion == null || _isLegacyUnityVersion == null ||
                _replaceLegacyAssets == null || _legacyAssetsSet == null)
            {
                _log?.LogError("One or more expected members of REPOLib.Patches.FontAssetMaterialPatch could not be resolved.");
                return false;
            }

            return true;
        }

        // ------------------------------------------------------------------
        // Build a stem → legacy-version index from every AssetBundle file under
        // the plugin folder, so bundles that were loaded before our patches
        // can still be recognised by name.
        // ------------------------------------------------------------------

        private static void BuildLegacyBundleStemIndex()
        {
            // The map is cleared first so a repeat call rebuilds it from the current folder
            // contents instead of merging into old entries.
            _legacyStemMap.Clear();
            if (_readBundleUnityVersion == null || _isLegacyUnityVersion == null ||
                string.IsNullOrEmpty(Paths.PluginPath) || !Directory.Exists(Paths.PluginPath))
            {
                return;
            }

            try
            {
                // Scans the plugin folder recursively. Any exception, whether from an unreadable
                // directory or from a REPOLib call that throws, ends the whole scan, and the stems
                // found up to that point are kept.
                foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*", SearchOption.AllDirectories))
                {
                    string fileName = Path.GetFileName(file);
                    // A cheap name-based skip of common non-bundle files, done before the
                    // extension and header checks.
                    if (fileName.EndsWith(".manifest", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string extension = Path.GetExtension(fileName);
                    // A file is kept when its extension is .repobundle, .bundle or .assetbundle,
                    // or when it has no extension and starts with the UnityFS signature. For
                    // example, "level.bundle" passes, "level" passes only if it has the header,
                    // and "level.txt" is always skipped.
                    if (!extension.Equals(".repobundle", StringComparison.OrdinalIgnoreCase) &&
                        !extension.Equals(".bundle", StringComparison.OrdinalIgnoreCase) &&
                        !extension.Equals(".assetbundle", StringComparison.OrdinalIgnoreCase) &&
                        (!string.IsNullOrEmpty(extension) || !LooksLikeUnityFsHeader(file)))
                    {
                        continue;
                    }

                    // REPOLib reads the version string from the file and judges whether it is
                    // legacy; a non-string or empty result, or a version that is not legacy, skips
                    // the file.
                    if (!(_readBundleUnityVersion.Invoke(null, new object[] { file }) is string unityVersion) ||
                        string.IsNullOrEmpty(unityVersion) ||
                        !(bool)_isLegacyUnityVersion.Invoke(null, new object[] { unityVersion }))
                    {
                        continue;
                    }

                    // Stems compare case-insensitively and the first file seen wins, so
                    // "Level.bundle" and "level.repobundle" share one entry and the later file is
                    // ignored.
                    string stem = Path.GetFileNameWithoutExtension(fileName);
                    if (!string.IsNullOrEmpty(stem) && !_legacyStemMap.ContainsKey(stem))
                    {
                        _legacyStemMap[stem] = (fileName, unityVersion);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Failed indexing plugin AssetBundles: " + ex.Message);
            }
        }

        private static bool LooksLikeUnityFsHeader(string filePath)
        {
            // Reads up to eight bytes and requires the first seven to spell UnityFS. A shorter
            // file or any I/O error, such as a missing or locked file, returns false.
            try
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    byte[] header = new byte[8];
                    // Read can return fewer bytes than requested, so the count is checked before
                    // the bytes are compared.
                    int read = stream.Read(header, 0, header.Length);
                    return read >= 7 &&
                        header[0] == (byte)'U' &&
                        header[1] == (byte)'n' &&
                        header[2] == (byte)'i' &&
                        header[3] == (byte)'t' &&
                        header[4] == (byte)'y' &&
                        header[5] == (byte)'F' &&
                        header[6] == (byte)'S';
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks up any already-resident legacy bundles (e.g. loaded on an earlier
        /// scene or before our patch landed) so implicit LoadAsset attribution works.
        /// </summary>
        private static void TrackAlreadyLoadedLegacyBundles()
        {
            // Matches every loaded bundle against the stem index by name. Bundles that are already
            // tracked are skipped, so repeated calls from OnSceneLoaded neither overwrite nor log
            // them again.
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null || _legacyBundles.ContainsKey(bundle))
                {
                    continue;
                }

                // Loaded bundle names can carry a cache suffix. For "level_-123.assetbundle" the
                // regex removes "_-123.assetbundle" and leaves "level"; "level.repobundle" does
                // not match and loses only its extension on the next line, which also gives
                // "level".
                string bundleName = bundle.name ?? string.Empty;
                string stem = CacheHashSuffixRegex.Replace(Path.GetFileName(bundleName), string.Empty);
                stem = Path.GetFileNameWithoutExtension(stem);
                // A match stores the on-disk file name rather than the loaded name, so later log
                // lines name the file.
                if (!string.IsNullOrEmpty(stem) && _legacyStemMap.TryGetValue(stem, out (string FileName, string UnityVersion) info))
                {
                    _legacyBundles[bundle] = info.FileName;
                    LogVerbose("Tracked pre-loaded legacy AssetBundle '" + info.FileName + "' (Unity " + info.UnityVersion + ", loaded as '" + bundleName + "').");
                }
            }
        }

        /// <summary>
        /// Collects genuine vanilla TMP font and sprite assets, keyed by normalized name,
        /// and picks fallback assets for replacement.
        /// </summary>
        private static void CacheGenuineVanillaTmpAssets()
        {
            // Candidates are gathered in priority order: TMP's default font, its fallback list,
            // the fonts under the TMP resources path, then every font object in memory. Order
            // matters because the first valid asset under a key is kept and the fallback starts as
            // the first valid font.
            var fontCandidates = new List<TMP_FontAsset>();
            if (TMP_Settings.defaultFontAsset != null)
            {
                fontCandidates.Add(TMP_Settings.defaultFontAsset);
            }
            if (TMP_Settings.fallbackFontAssets != null)
            {
                foreach (TMP_FontAsset fallback in TMP_Settings.fallbackFontAssets)
                {
                    if (fallback != null)
                    {
                        fontCandidates.Add(fallback);
                    }
                }
            }

            // Uses TMP's configured resource path, or "Fonts & Materials" when that setting is
            // empty.
            foreach (TMP_FontAsset loaded in Resources.LoadAll<TMP_FontAsset>(
                         string.IsNullOrEmpty(TMP_Settings.defaultFontAssetPath) ? "Fonts & Materials" : TMP_Settings.defaultFontAssetPath))
            {
                if (loaded != null)
                {
                    fontCandidates.Add(loaded);
                }
            }

            // FindObjectsOfTypeAll also returns loaded assets that are not placed in any scene.
            // Names ending in whitespace and digits are dropped here so suffixed duplicates are
            // not cached as vanilla.
            foreach (TMP_FontAsset loaded in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (loaded != null && !IsLegacyDuplicateName(loaded.name))
                {
                    fontCandidates.Add(loaded);
                }
            }

            // Each candidate must pass IsGenuineVanillaFont. Duplicates in the list do no harm,
            // because both the set and the ContainsKey check ignore repeats.
            foreach (TMP_FontAsset font in fontCandidates)
            {
                if (!IsGenuineVanillaFont(font))
                {
                    continue;
                }

                // A font is marked verified even when its normalized name is empty, so
                // LoadAssetPostfix never registers it and FixSingleTmpText never adds it to
                // REPOLib's legacy set.
                _verifiedVanillaAssets.Add(font);
                string key = NormalizeAssetName(font.name);
                if (!string.IsNullOrEmpty(key) && !_vanillaFontsByKey.ContainsKey(key))
                {
                    _vanillaFontsByKey[key] = font;
                }
                // The fallback is the first valid font, unless a key contains "Teko"; every such
                // key overwrites it. With valid keys "Arial", "Teko Regular" and "Teko Bold" in
                // that order, the fallback ends as the Teko Bold font. It is never reset, so later
                // calls change it only when a Teko font is seen.
                if (_fallbackVanillaFont == null ||
                    key.Contains("Teko", StringComparison.OrdinalIgnoreCase))
                {
                    _fallbackVanillaFont = font;
                }
            }

            // TMP's default font is assigned here without the validity checks, and the field stays
            // null if TMP has no default font.
            if (_fallbackVanillaFont == null)
            {
                _fallbackVanillaFont = TMP_Settings.defaultFontAsset;
            }

            // The same pass runs for sprite assets: TMP's default, the sprite entries among its
            // emoji fallbacks, the resources path (default "Sprite Assets"), then every sprite
            // asset in memory.
            var spriteCandidates = new List<TMP_SpriteAsset>();
            if (TMP_Settings.defaultSpriteAsset != null)
            {
                spriteCandidates.Add(TMP_Settings.defaultSpriteAsset);
            }
            if (TMP_Settings.emojiFallbackTextAssets != null)
            {
                foreach (TMP_Asset fallback in TMP_Settings.emojiFallbackTextAssets)
                {
                    if (fallback is TMP_SpriteAsset sprite)
                    {
                        spriteCandidates.Add(sprite);
                    }
                }
            }

            foreach (TMP_SpriteAsset loaded in Resources.LoadAll<TMP_SpriteAsset>(
                         string.IsNullOrEmpty(TMP_Settings.defaultSpriteAssetPath) ? "Sprite Assets" : TMP_Settings.defaultSpriteAssetPath))
            {
                if (loaded != null)
                {
                    spriteCandidates.Add(loaded);
                }
            }

            foreach (TMP_SpriteAsset loaded in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>())
            {
                if (loaded != null && !IsLegacyDuplicateName(loaded.name))
                {
                    spriteCandidates.Add(loaded);
                }
            }

            foreach (TMP_SpriteAsset sprite in spriteCandidates)
            {
                if (!IsGenuineVanillaSprite(sprite))
                {
                    continue;
                }

                _verifiedVanillaAssets.Add(sprite);
                string key = NormalizeAssetName(sprite.name);
                if (!string.IsNullOrEmpty(key) && !_vanillaSpritesByKey.ContainsKey(key))
                {
                    _vanillaSpritesByKey[key] = sprite;
                }
                // Unlike the font rule, this is an exact, case-insensitive match on the key
                // "emojis". The last such match wins; otherwise the first valid sprite asset
                // stays.
                if (_fallbackVanillaSprite == null ||
                    string.Equals(key, "emojis", StringComparison.OrdinalIgnoreCase))
                {
                    _fallbackVanillaSprite = sprite;
                }
            }

            if (_fallbackVanillaSprite == null)
            {
                _fallbackVanillaSprite = TMP_Settings.defaultSpriteAsset;
            }
        }

        /// <summary>
        /// Removes null, legacy and broken entries from REPOLib's game asset cache,
        /// then seeds it with the cached vanilla TMP assets.
        /// </summary>
        private static void SanitizeRepoLibGameAssetCache()
        {
            // Nothing is done if REPOLib's cache field was not resolved.
            if (_gameAssetCache == null)
            {
                return;
            }

            // Keys are gathered during the loop and removed after it, because removing from a
            // Dictionary while enumerating it throws.
            var staleKeys = new List<string>();
            foreach (KeyValuePair<string, UnityEngine.Object> entry in _gameAssetCache)
            {
                UnityEngine.Object value = entry.Value;
                // Unity's overloaded null check also catches destroyed objects, so entries for
                // unloaded assets are dropped as well.
                if (value == null)
                {
                    staleKeys.Add(entry.Key);
                    continue;
                }

                // Entries that REPOLib marks legacy are removed, and so are fonts and sprite
                // assets that fail the validity checks; other asset types are left untouched.
                if (_legacyAssetsSet != null && _legacyAssetsSet.Contains(value))
                {
                    staleKeys.Add(entry.Key);
                    continue;
                }

                if (value is TMP_FontAsset fontAsset && !IsGenuineVanillaFont(fontAsset))
                {
                    staleKeys.Add(entry.Key);
                    continue;
                }

                if (value is TMP_SpriteAsset spriteAsset && !IsGenuineVanillaSprite(spriteAsset))
                {
                    staleKeys.Add(entry.Key);
                }
            }

            foreach (string key in staleKeys)
            {
                _gameAssetCache.Remove(key);
            }

            // Reseeds the cache with the cached vanilla assets under keys such as
            // "TMP_FontAsset:Trebuchet MS SDF", overwriting whatever REPOLib held there. Because
            // this runs after each registration and scene load, those keys point at the cached
            // assets right after every run.
            foreach (KeyValuePair<string, TMP_FontAsset> font in _vanillaFontsByKey)
            {
                string cacheKey = "TMP_FontAsset:" + font.Key;
                _gameAssetCache[cacheKey] = font.Value;
            }
            foreach (KeyValuePair<string, TMP_SpriteAsset> sprite in _vanillaSpritesByKey)
            {
                string cacheKey = "TMP_SpriteAsset:" + sprite.Key;
                _gameAssetCache[cacheKey] = sprite.Value;
            }
        }

        private static string NormalizeAssetName(string rawName)
        {
            // A null or empty name gives an empty string, which never matches a cached key,
            // because empty keys are never stored.
            if (string.IsNullOrEmpty(rawName))
            {
                return string.Empty;
            }

            // REPOLib's own normalizer is preferred, so names are normalized the way REPOLib does
            // it. If it is missing, throws or returns a non-string, the local regex is used
            // instead, turning "Emojis 3" into "Emojis".
            if (_normalizeName != null)
            {
                try
                {
                    if (_normalizeName.Invoke(null, new object[] { rawName }) is string normalized)
                    {
                        return normalized.Trim();
                    }
                }
                catch
                {
                    // fall through to local copy
                }
            }

            return DuplicateSuffixRegex.Replace(rawName, string.Empty).Trim();
        }

        private static bool IsLegacyDuplicateName(string name)
        {
            // Only the numeric-suffix form counts as a duplicate name: "Emojis 2" is one, while
            // "Emojis" and an empty name are not.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return DuplicateSuffixRegex.IsMatch(name);
        }

        private static bool IsGenuineVanillaFont(TMP_FontAsset font)
        {
            // A font passes when REPOLib has not marked it legacy, its material has a shader other
            // than Unity's error shader, its atlas is at least 2x2 and its character table is
            // non-empty. Apart from the legacy set, nothing here checks where the asset came from.
            if (font == null)
            {
                return false;
            }

            if (_legacyAssetsSet != null && _legacyAssetsSet.Contains(font))
            {
                return false;
            }

            if (font.material == null || font.material.shader == null ||
                font.material.shader.name == "Hidden/InternalErrorShader")
            {
                return false;
            }

            if (font.atlasTexture == null || font.atlasTexture.width <= 1 || font.atlasTexture.height <= 1)
            {
                return false;
            }

            if (font.characterTable == null || font.characterTable.Count == 0)
            {
                return false;
            }

            return true;
        }

        private static bool IsGenuineVanillaSprite(TMP_SpriteAsset sprite)
        {
            // Uses the same rules as for fonts, except that a sprite asset needs only a non-null
            // sprite sheet in place of the atlas and character table.
            if (sprite == null)
            {
                return false;
            }

            if (_legacyAssetsSet != null && _legacyAssetsSet.Contains(sprite))
            {
                return false;
            }

            if (sprite.material == null || sprite.material.shader == null ||
                sprite.material.shader.name == "Hidden/InternalErrorShader")
            {
                return false;
            }

            if (sprite.spriteSheet == null)
            {
                return false;
            }

            return true;
        }

        // ------------------------------------------------------------------
        // Harmony patches on native asset loading (bundle + file + per-object).
        // ------------------------------------------------------------------

        private void PatchAssetBundleFileLoaders()
        {
            // The prefix runs first among all prefixes and the postfixes run last among all
            // postfixes, so the depth counter brackets other patches and the postfix sees the
            // final returned bundle.
            var prefix = new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(LoadFromFilePrefix)))
            {
                priority = Priority.First
            };
            var postfix = new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(LoadFromFilePostfix)))
            {
                priority = Priority.Last
            };

            // These are the one-, two- and three-argument LoadFromFile forms. Any form that cannot
            // be found is skipped, and the logged count shows how many were patched.
            Type[][] overloads =
            {
                new[] { typeof(string) },
                new[] { typeof(string), typeof(uint) },
                new[] { typeof(string), typeof(uint), typeof(ulong) }
            };

            int patched = 0;
            foreach (Type[] args in overloads)
            {
                MethodInfo sync = AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadFromFile), args);
                if (sync != null)
                {
                    _harmony.Patch(sync, prefix: prefix, postfix: postfix);
                    patched++;
                }

                // The async forms share the prefix but need their own postfix, because they return
                // a request whose bundle exists only after loading completes.
                MethodInfo async = AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadFromFileAsync), args);
                if (async != null)
                {
                    _harmony.Patch(async,
                        prefix: prefix,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(LoadFromFileAsyncPostfix)))
                        {
                            priority = Priority.Last
                        });
                    patched++;
                }
            }

            Logger.LogInfo($"Patched {patched} AssetBundle LoadFromFile/Async overload(s).");
        }

        private void PatchAssetBundleAssetLoaders()
        {
            // Patching these two internal methods, both of which take a name and a Type, catches
            // every load that reaches them, whichever public LoadAsset overload made the call.
            // Either name may be absent, which only lowers the logged count.
            var prefix = AccessTools.Method(typeof(Plugin), nameof(LoadAssetPrefix));
            var postfix = AccessTools.Method(typeof(Plugin), nameof(LoadAssetPostfix));

            string[] internalMethods = { "LoadAsset_Internal", "LoadAssetWithSubAssets_Internal" };
            int patched = 0;
            foreach (string name in internalMethods)
            {
                MethodInfo target = AccessTools.Method(typeof(AssetBundle), name,
                    new[] { typeof(string), typeof(Type) });
                if (target != null)
                {
                    _harmony.Patch(target,
                        prefix: new HarmonyMethod(prefix),
                        postfix: new HarmonyMethod(postfix));
                    patched++;
                }
            }

            Logger.LogInfo($"Patched {patched} LoadAsset funnel(s).");
        }

        private void PatchTextMeshProOnEnable()
        {
            // Last priority makes this postfix run after any other OnEnable postfixes.
            var postfix = new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(TmpTextOnEnablePostfix)))
            {
                priority = Priority.Last
            };

            int patched = 0;
            // DeclaredMethod finds OnEnable only where the type itself declares it, so the 3D and
            // UI text classes are patched separately, and a class without its own OnEnable is
            // skipped.
            Type[] textTypes = { typeof(TextMeshPro), typeof(TextMeshProUGUI) };
            foreach (Type type in textTypes)
            {
                MethodInfo onEnable = AccessTools.DeclaredMethod(type, "OnEnable");
                if (onEnable != null)
                {
                    _harmony.Patch(onEnable, postfix: postfix);
                    patched++;
                }
            }

            Logger.LogInfo($"Patched {patched} TextMeshPro OnEnable hook(s).");
        }

        private void PatchMissionUi()
        {
            // The same check runs as a postfix after Start and as a prefix before each
            // four-argument MissionText call, so the FOCUS prefix and both text components are
            // checked before a mission message is shown. A target that cannot be found is skipped.
            var missionStart = AccessTools.Method(typeof(MissionUI), "Start");
            var missionText = AccessTools.Method(typeof(MissionUI), "MissionText",
                new[] { typeof(string), typeof(Color), typeof(Color), typeof(float) });

            if (missionStart != null)
            {
                _harmony.Patch(missionStart,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(MissionUiEnsureValidPostfix))));
            }

            if (missionText != null)
            {
                _harmony.Patch(missionText,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(MissionUiEnsureValidPrefix))));
            }

            Logger.LogInfo("Patched MissionUI guards for FOCUS banner stability.");
        }

        // ------------------------------------------------------------------
        // Asset-bundle load tracking
        // ------------------------------------------------------------------

        private static void LoadFromFilePrefix(string path, out string __state)
        {
            // Harmony passes __state from this prefix to the postfix. It holds the path only when
            // the file is a legacy bundle, and a null value makes the postfix record nothing.
            __state = null;
            // The counter is incremented before any early return so the postfix's decrement always
            // balances it. A value above 1 means a nested load on the same thread, which is left
            // to the outer call.
            _loadFileDepth++;
            if (_loadFileDepth > 1 || _enabled?.Value == false || string.IsNullOrEmpty(path) || !File.Exists(path) || _readBundleUnityVersion == null || _isLegacyUnityVersion == null)
            {
                return;
            }

            try
            {
                // The version is read from the file before Unity opens it. A failure is logged and
                // the load goes ahead untracked.
                if (_readBundleUnityVersion.Invoke(null, new object[] { path }) is string unityVersion &&
                    !string.IsNullOrEmpty(unityVersion) &&
                    (bool)_isLegacyUnityVersion.Invoke(null, new object[] { unityVersion }))
                {
                    __state = path;
                    LogVerbose("Detected legacy Unity " + unityVersion + " bundle: '" + Path.GetFileName(path) + "'.");
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Failed reading Unity version for '" + path + "': " + ex.Message);
            }
        }

        private static void LoadFromFilePostfix(AssetBundle __result, string __state)
        {
            try
            {
                // Only the outermost call is recorded, where depth is still 1 because the
                // decrement comes later, and only when it returned a bundle from a legacy path.
                // The entry is keyed by the bundle object and stores its file name.
                if (_loadFileDepth == 1 && __result != null && __state != null)
                {
                    string fileName = Path.GetFileName(__state);
                    _legacyBundles[__result] = fileName;
                    LogVerbose("Tracked legacy AssetBundle '" + fileName + "' for implicit TMP dependency scanning.");
                }
            }
            finally
            {
                // The > 0 guard keeps the counter from going negative.
                if (_loadFileDepth > 0)
                {
                    _loadFileDepth--;
                }
            }
        }

        private static void LoadFromFileAsyncPostfix(AssetBundleCreateRequest __result, string __state)
        {
            try
            {
                // The request's bundle exists only after loading finishes, so registration waits
                // for the completed callback, which captures both the request and the file name.
                if (_loadFileDepth == 1 && __result != null && __state != null)
                {
                    string fileName = Path.GetFileName(__state);
                    __result.completed += _ =>
                    {
                        AssetBundle bundle = __result.assetBundle;
                        // A bundle that is already tracked keeps its existing entry.
                        if (bundle != null && !_legacyBundles.ContainsKey(bundle))
                        {
                            _legacyBundles[bundle] = fileName;
                            LogVerbose("Tracked async legacy AssetBundle '" + fileName + "'.");
                        }
                    };
                }
            }
            finally
            {
                if (_loadFileDepth > 0)
                {
                    _loadFileDepth--;
                }
            }
        }

        // ------------------------------------------------------------------
        // Implicit dependency registration via LoadAsset delta tracking.
        // ------------------------------------------------------------------

        private sealed class LoadAssetState
        {
            /// <summary>
            /// A copy of REPOLib's loaded TMP text assets, taken just before the load and compared
            /// with the list taken after it.
            /// </summary>
            public HashSet<UnityEngine.Object> Snapshot;
            /// <summary>
            /// File name of the tracked legacy bundle, used only in log messages.
            /// </summary>
            public string BundleName = string.Empty;
        }

        private static void LoadAssetPrefix(AssetBundle __instance, out LoadAssetState __state)
        {
            // Work is done only for the outermost load on a thread from a bundle recorded as
            // legacy. Every other load leaves __state null, which makes the postfix return early.
            __state = null;
            _assetLoadDepth++;
            if (_assetLoadDepth > 1 || _enabled?.Value == false || __instance == null || _getLoadedTextAssets == null)
            {
                return;
            }

            if (!_legacyBundles.TryGetValue(__instance, out string bundleName))
            {
                return;
            }

            try
            {
                // The result is copied into a new HashSet, so the postfix gets fast membership
                // tests that later changes to REPOLib's returned collection cannot affect. A
                // result that is not an enumerable of Unity objects leaves no state.
                if (_getLoadedTextAssets.Invoke(null, null) is IEnumerable<UnityEngine.Object> snapshot)
                {
                    __state = new LoadAssetState
                    {
                        BundleName = bundleName,
                        Snapshot = new HashSet<UnityEngine.Object>(snapshot)
                    };
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("GetLoadedTextAssets failed before loading from '" + bundleName + "': " + ex.Message);
            }
        }

        private static void LoadAssetPostfix(LoadAssetState __state)
        {
            try
            {
                // Depth is checked against 1 before the decrement in finally, matching the prefix
                // that created the state.
                if (_assetLoadDepth != 1 || __state?.Snapshot == null || _getLoadedTextAssets == null || _legacyAssetsSet == null)
                {
                    return;
                }

                if (!(_getLoadedTextAssets.Invoke(null, null) is IEnumerable<UnityEngine.Object> after))
                {
                    return;
                }

                var registeredNames = new List<string>();
                var seenNames = new HashSet<string>(StringComparer.Ordinal);
                int registered = 0;

                // The delta is every non-null asset in the new list that is neither verified
                // vanilla nor in the snapshot. For a snapshot {A, B} and a new list {A, B, C, D}
                // in which D is verified vanilla, only C is a candidate.
                foreach (UnityEngine.Object asset in after)
                {
                    if (asset == null)
                    {
                        continue;
                    }

                    if (_verifiedVanillaAssets.Contains(asset))
                    {
                        continue;
                    }

                    if (__state.Snapshot.Contains(asset))
                    {
                        continue;
                    }

                    // HashSet.Add returns false for assets REPOLib already holds, so only newly
                    // added ones are counted. Names are deduplicated with ordinal comparison, only
                    // for the log line.
                    if (_legacyAssetsSet.Add(asset))
                    {
                        registered++;
                        if (seenNames.Add(asset.name))
                        {
                            registeredNames.Add(asset.name);
                        }
                    }
                }

                if (registered > 0)
                {
                    // REPOLib's cache is cleaned again because assets that were just marked legacy
                    // may be sitting in it.
                    SanitizeRepoLibGameAssetCache();
                    _log?.LogInfo($"Registered {registered} legacy TMP asset(s) from '{__state.BundleName}' ({string.Join(", ", registeredNames)}) with REPOLib.");
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Failed registering legacy TMP assets from '" + __state?.BundleName + "': " + ex.Message);
            }
            finally
            {
                if (_assetLoadDepth > 0)
                {
                    _assetLoadDepth--;
                }
            }
        }

        // ------------------------------------------------------------------
        // Per-component guards.
        // ------------------------------------------------------------------

        private static void TmpTextOnEnablePostfix(TMP_Text __instance)
        {
            // Skipped while FixSingleTmpText is already running on this thread, so an OnEnable
            // that fires during a fix does not start a nested fix.
            if (_enabled?.Value == false || _inTextFix || __instance == null)
            {
                return;
            }

            FixSingleTmpText(__instance);
        }

        private static void MissionUiEnsureValidPrefix(MissionUI __instance)
        {
            // Runs the same checks as the Start postfix, before MissionText uses these fields.
            MissionUiEnsureValidPostfix(__instance);
        }

        private static void MissionUiEnsureValidPostfix(MissionUI __instance)
        {
            if (_enabled?.Value == false || __instance == null)
            {
                return;
            }

            // Only an empty string is replaced with "FOCUS". A null result, from either an unset
            // field or an unresolved FieldInfo, is left as it is, and a non-null value also
            // guarantees that the FieldInfo exists for SetValue.
            string currentFocus = MissionFocusPrefixTextField?.GetValue(__instance) as string;
            if (currentFocus != null && string.IsNullOrEmpty(currentFocus))
            {
                MissionFocusPrefixTextField.SetValue(__instance, "FOCUS");
            }

            // The second null test is Unity's overloaded check, which catches a destroyed
            // component whose reference remains; the is pattern on its own rejects only a true
            // null.
            if (MissionTextField?.GetValue(__instance) is TMP_Text missionText && missionText != null)
            {
                FixSingleTmpText(missionText);
            }

            if (MissionEmojiTextField?.GetValue(__instance) is TMP_Text emojiText && emojiText != null)
            {
                FixSingleTmpText(emojiText);
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_enabled?.Value == false)
            {
                return;
            }

            // Repeats the startup sequence from Awake, then runs a repair pass over every text
            // component. The trigger string only labels the verbose log line.
            TrackAlreadyLoadedLegacyBundles();
            CacheGenuineVanillaTmpAssets();
            SanitizeRepoLibGameAssetCache();
            RefreshSceneTextAssets("SceneLoaded:" + scene.name);
        }

        private static bool FixSingleTmpText(TMP_Text tmp)
        {
            // Returns whether the component was changed. The thread-static flag blocks re-entry
            // and is cleared in finally, even when a swap throws.
            if (_inTextFix || tmp == null)
            {
                return false;
            }

            _inTextFix = true;
            bool changed = false;

            try
            {
                TMP_FontAsset font = tmp.font;
                // A font counts as broken if REPOLib marks it legacy, if it fails the validity
                // checks, or if the component's shared material is broken even though the font
                // itself is fine.
                bool fontLooksBroken = font != null &&
                    ((_legacyAssetsSet != null && _legacyAssetsSet.Contains(font)) || !IsGenuineVanillaFont(font) ||
                     IsBrokenMaterial(tmp.fontSharedMaterial));

                if (fontLooksBroken && font != null)
                {
                    // A verified vanilla font is swapped when broken but never added to REPOLib's
                    // legacy set. Any other broken font is added, so later cache cleaning and
                    // validity checks reject it.
                    if (!_verifiedVanillaAssets.Contains(font))
                    {
                        _legacyAssetsSet?.Add(font);
                    }

                    // The replacement is the cached vanilla font with the same normalized name, or
                    // else the fallback. A legacy font whose key is "Trebuchet MS SDF" gets the
                    // cached font under that key if one exists; an empty key never matches and
                    // goes straight to the fallback.
                    string fontKey = NormalizeAssetName(font.name);
                    if (_vanillaFontsByKey.TryGetValue(fontKey, out TMP_FontAsset replacement) ||
                        (replacement = _fallbackVanillaFont) != null)
                    {
                        // If the broken font is itself the cached entry for its key, only its
                        // material is reset below.
                        if (tmp.font != replacement)
                        {
                            tmp.font = replacement;
                            changed = true;
                        }

                        // The shared material is set to the replacement's own material, which also
                        // repairs a good font that carried a broken material.
                        if (replacement.material != null && tmp.fontSharedMaterial != replacement.material)
                        {
                            tmp.fontSharedMaterial = replacement.material;
                            changed = true;
                        }
                    }
                }

                TMP_SpriteAsset sprite = tmp.spriteAsset;
                bool spriteLooksBroken = sprite != null &&
                    ((_legacyAssetsSet != null && _legacyAssetsSet.Contains(sprite)) ||
                     !IsGenuineVanillaSprite(sprite));

                // Sprite assets follow the same rules as fonts, but with no separate check of the
                // component's material.
                if (spriteLooksBroken && sprite != null)
                {
                    if (!_verifiedVanillaAssets.Contains(sprite))
                    {
                        _legacyAssetsSet?.Add(sprite);
                    }

                    string spriteKey = NormalizeAssetName(sprite.name);
                    if (_vanillaSpritesByKey.TryGetValue(spriteKey, out TMP_SpriteAsset vanillaSprite) ||
                        (vanillaSprite = _fallbackVanillaSprite) != null)
                    {
                        if (tmp.spriteAsset != vanillaSprite)
                        {
                            tmp.spriteAsset = vanillaSprite;
                            changed = true;
                        }
                    }
                }

                // The mesh is rebuilt only after a change. The two true arguments force the
                // rebuild even on an inactive object and force the text to be parsed again.
                if (changed)
                {
                    tmp.ForceMeshUpdate(true, true);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only when verbose logging is on. Changes made before the
                // exception still count in the return value.
                LogVerbose("FixSingleTmpText warning on '" + tmp.name + "': " + ex.Message);
            }
            finally
            {
                _inTextFix = false;
            }

            return changed;
        }

        private static bool IsBrokenMaterial(Material mat)
        {
            // A missing material, a material with no shader, or one that uses Unity's error shader
            // all count as broken.
            return mat == null || mat.shader == null || mat.shader.name == "Hidden/InternalErrorShader";
        }

        /// <summary>
        /// Restores broken font materials then walks every inactive-and-active TMP_Text
        /// so menu/UI prefabs that were enabled before our postfix ran still get fixed.
        /// </summary>
        private static void RefreshSceneTextAssets(string trigger)
        {
            // Returns early when the plugin is disabled, or when the legacy set or
            // ReplaceLegacyAssets was not resolved. RestoreMaterial only gates the first pass.
            if (_enabled?.Value == false || _legacyAssetsSet == null || _replaceLegacyAssets == null)
            {
                return;
            }

            int materialsRestored = 0;
            if (_restoreMaterial != null)
            {
                // Every loaded font with a broken material is passed to REPOLib's RestoreMaterial.
                // The count records the calls made, not whether each restore succeeded.
                foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (font != null && IsBrokenMaterial(font.material))
                    {
                        _restoreMaterial.Invoke(null, new object[] { font });
                        materialsRestored++;
                    }
                }
            }

            int textsFixed = 0;
            // FindObjectsInactive.Include also returns disabled components, which no OnEnable has
            // repaired yet. The order of results does not matter here, so they are left unsorted.
            foreach (TMP_Text text in UnityEngine.Object.FindObjectsByType<TMP_Text>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (text != null && FixSingleTmpText(text))
                {
                    textsFixed++;
                }
            }

            // MissionUI.instance also gets the FOCUS check, even if its text components were
            // already repaired above.
            if (MissionUI.instance != null)
            {
                MissionUiEnsureValidPostfix(MissionUI.instance);
            }

            if (materialsRestored > 0 || textsFixed > 0)
            {
                LogVerbose($"[{trigger}] Restored {materialsRestored} font material(s); repaired {textsFixed} TMP_Text component(s).");
            }
        }

        private static void LogVerbose(string message)
        {
            // The setting is read on every call, so toggling it at runtime takes effect at once.
            // Before Awake runs, nothing is logged.
            if (_verboseLogging?.Value == true)
            {
                _log?.LogInfo(message);
            }
        }
    }
}
