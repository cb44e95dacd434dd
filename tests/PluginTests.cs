/*
 * Tests the plug-in end to end through a Host built from optional config text. Each test starts
 * the host, writes bundle files with Host.Bundle, loads them through AssetBundle and creates TMP
 * texts. It then checks the outcome in host.Log and in the statically imported GameAssetCache and
 * LegacyAssets. JobTests checks one job per test: startup patching, load tracking, asset
 * registration, text repair, scene loads, MissionUI, and the disabled and unloaded states.
 * RuleTests groups the matching, fallback and cache-cleaning rules those jobs depend on, and every
 * host is disposed through using.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LegacyBundleFontFix.Tests.Host;
using Object = UnityEngine.Object;

namespace LegacyBundleFontFix.Tests
{
    /// <summary>One test a job of the plug-in, each through the plug-in as the host joins it.</summary>
    public sealed class JobTests
    {
        /// <summary>
        /// Counts runs of another Harmony owner's postfix on MissionUI.Start; it is static so the
        /// patched postfix can reach it, and only the unload test reads it.
        /// </summary>
        private static int _otherPatchCalls;

        [Fact]
        public void StartPatchesAndCountsWhatItFinds()
        {
            using var host = new Host();
            // A first start and stop leaves a counts line in the log, so before holds the baseline
            // ahead of any bundle written here.
            host.Start();
            host.Stop();
            int[] before = LoadedCounts(host.Log);

            // Both bundles sit in plugins and their cache-suffixed copies are loaded before the
            // second start, so Start has to find them as already loaded.
            host.Bundle("plugins/start.repobundle", Legacy);
            host.Bundle("plugins/start-new.repobundle", Modern);
            AssetBundle.LoadFromFile(host.Bundle("cache/start_-7.assetbundle", Legacy));
            AssetBundle.LoadFromFile(host.Bundle("cache/start-new_-8.assetbundle", Modern));
            // A good font made before start should end up cached as vanilla under its
            // type-and-name key.
            TMP_FontAsset added = GoodFont("Start SDF");
            host.Start();

            // Only the legacy bundle adds a tracked bundle and only the new font adds a vanilla
            // font; the sprite count stays put.
            Assert.Equal(new[] { before[0] + 1, before[1] + 1, before[2] }, LoadedCounts(host.Log));
            // Six is the three LoadFromFile and three LoadFromFileAsync overloads exercised in the
            // next test.
            Assert.Contains("Patched 6 AssetBundle LoadFromFile/Async overload(s).", host.Log);
            Assert.Contains("Patched 2 LoadAsset funnel(s).", host.Log);
            Assert.Contains("Patched 2 TextMeshPro OnEnable hook(s).", host.Log);
            Assert.Same(added, GameAssetCache["TMP_FontAsset:Start SDF"]);
        }

        [Fact]
        public void EveryFileLoaderTracksLegacyBundlesOnly()
        {
            using var host = new Host("VerboseLogging = true");
            host.Start();
            // Each lambda calls one overload; the async ones read the bundle off the request.
            Func<string, AssetBundle>[] loaders =
            {
                path => AssetBundle.LoadFromFile(path),
                path => AssetBundle.LoadFromFile(path, 0),
                path => AssetBundle.LoadFromFile(path, 0, 0),
                path => AssetBundle.LoadFromFileAsync(path).assetBundle,
                path => AssetBundle.LoadFromFileAsync(path, 0).assetBundle,
                path => AssetBundle.LoadFromFileAsync(path, 0, 0).assetBundle
            };

            for (int i = 0; i < loaders.Length; i++)
            {
                Assert.NotNull(loaders[i](host.Bundle($"plugins/track{i}.bundle", Legacy)));
                // The optional "async " lets one pattern match both log forms, and the index keeps
                // every file name distinct.
                Assert.Matches($"Tracked (async )?legacy AssetBundle 'track{i}.bundle'", host.Log);
            }

            // A modern bundle must not be mentioned in the log at all.
            AssetBundle.LoadFromFile(host.Bundle("plugins/track-new.bundle", Modern));
            Assert.DoesNotContain("track-new.bundle", host.Log);
        }

        [Fact]
        public void AssetsLoadedFromATrackedBundleAreRegisteredOnce()
        {
            using var host = new Host();
            host.Start();
            // A destroyed font placed under a cache key shows that registering also drops
            // destroyed entries.
            var gone = new TMP_FontAsset();
            Object.Destroy(gone);
            GameAssetCache["TMP_FontAsset:Gone"] = gone;
            AssetBundle bundle = AssetBundle.LoadFromFile(host.Bundle("plugins/register.repobundle", Legacy,
                "TMP_FontAsset Register SDF", "TMP_FontAsset Register SDF 2", "TMP_SpriteAsset Register Emojis"));

            // LoadAsset registers one font first, so LoadAllAssets registers only the two still
            // new and lists just those.
            TMP_FontAsset font = bundle.LoadAsset<TMP_FontAsset>("Register SDF");
            Object[] all = bundle.LoadAllAssets<Object>();

            Assert.All(all, asset => Assert.Contains(asset, LegacyAssets));
            Assert.Contains(font, all);
            Assert.False(GameAssetCache.ContainsKey("TMP_FontAsset:Gone"));
            Assert.Contains("Registered 1 legacy TMP asset(s) from 'register.repobundle' (Register SDF) with REPOLib.", host.Log);
            // LoadAllAssets loads each asset through a nested LoadAsset_Internal: only the outer load registers.
            Assert.Contains("Registered 2 legacy TMP asset(s) from 'register.repobundle' (Register SDF 2, Register Emojis) with REPOLib.", host.Log);
            // Exactly two registration lines: one per outer load.
            Assert.Equal(2, Regex.Matches(host.Log, "Registered").Count);
            // With VerboseLogging off, no Tracked line is written, unlike the verbose tests that
            // expect one.
            Assert.DoesNotContain("Tracked", host.Log);
        }

        [Fact]
        public void EnabledTextGetsTheVanillaAssetOfItsNameAndAGoodFontStays()
        {
            using var host = new Host();
            host.Start();
            // The casts below rely on LoadAllAssets returning the assets in the order listed here.
            Object[] assets = AssetBundle.LoadFromFile(host.Bundle("plugins/repair.repobundle", Legacy,
                "TMP_FontAsset Trebuchet MS SDF 2", "TMP_SpriteAsset Emojis 1")).LoadAllAssets<Object>();
            TMP_FontAsset own = GoodFont("Own SDF");

            // "Trebuchet MS SDF 2" resolves to the vanilla Trebuchet font once its numeric suffix
            // is dropped, and "Emojis 1" resolves to Emojis the same way.
            TMP_Text legacy = Text<TextMeshProUGUI>((TMP_FontAsset)assets[0], (TMP_SpriteAsset)assets[1]);
            // A font from GoodFont counts as good, so the text keeps it and its material.
            TMP_Text good = Text<TextMeshPro>(own);

            Assert.Same(Trebuchet, legacy.font);
            Assert.Same(Trebuchet.material, legacy.fontSharedMaterial);
            Assert.Same(Emojis, legacy.spriteAsset);
            Assert.Same(own, good.font);
            Assert.Same(own.material, good.fontSharedMaterial);
        }

        [Fact]
        public void SceneLoadRestoresMaterialsAndRepairsInactiveTexts()
        {
            using var host = new Host("VerboseLogging = true");
            host.Start();
            // A new font that never came from a bundle, used on an inactive text, is repaired only
            // by the scene-load pass below.
            var broken = new TMP_FontAsset { name = "Trebuchet MS SDF 3" };
            TMP_Text inactive = Text<TextMeshPro>(broken, activate: false);

            // The scene load is the only trigger here; its log lines are tagged with the scene
            // name.
            SceneManager.LoadScene("Level");

            Assert.Same(Trebuchet.material.shader, broken.material.shader);
            Assert.Same(Trebuchet, inactive.font);
            Assert.Contains("[SceneLoaded:Level] Restored ", host.Log);
        }

        [Fact]
        public void MissionUiGetsAFocusPrefixAndRepairedTexts()
        {
            using var host = new Host();
            host.Start();
            MissionUI mission = Mission(new TMP_FontAsset { name = "Trebuchet MS SDF 4" }, new TMP_SpriteAsset { name = "Emojis 4" });

            // Activation runs the MissionUI hook: the empty prefix becomes FOCUS and both texts
            // are repaired.
            mission.gameObject.SetActive(true);
            Assert.Equal("FOCUS", mission.localizedFocusPrefixText);
            Assert.Same(Trebuchet, mission.Text.font);
            Assert.Same(Emojis, mission.emojiText.spriteAsset);

            // MissionText refills an emptied prefix with FOCUS but keeps a non-empty one such as
            // FOKUS.
            mission.localizedFocusPrefixText = string.Empty;
            mission.MissionText("Find the cart", Color.white, Color.yellow, 2f);
            Assert.Equal("FOCUS Find the cart", mission.Text.text);
            mission.localizedFocusPrefixText = "FOKUS";
            mission.MissionText("Find the cart", Color.white, Color.yellow, 2f);
            Assert.Equal("FOKUS Find the cart", mission.Text.text);
        }

        [Fact]
        public void EnabledFalseStopsEveryFix()
        {
            // Config text turning the plug-in off before Start.
            using var host = new Host("Enabled = false");
            host.Start();
            AssertFixesStopped(host, "disabled");
        }

        [Fact]
        public void UnloadLeavesLaterLoadsAndTextsAloneAndKeepsOtherPatches()
        {
            using var host = new Host();
            host.Start();
            // A foreign Harmony id patches MissionUI.Start so the unload can be shown to remove
            // only the plug-in's own patches; its postfix runs once, on SetActive in
            // AssertFixesStopped.
            var other = new Harmony("tests.other");
            other.Patch(AccessTools.Method(typeof(MissionUI), "Start"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(JobTests), nameof(CountOtherPatchCall))));
            try
            {
                host.Stop();
                AssertFixesStopped(host, "unloaded");
                Assert.Equal(1, _otherPatchCalls);
            }
            finally
            {
                // Unpatching in finally keeps the counter from running in later tests even when an
                // assert fails.
                other.UnpatchSelf();
            }
        }

        private static void CountOtherPatchCall() => _otherPatchCalls++;

        /// <summary>A legacy load, an enabled and an inactive text, a scene load and MissionUI all stay as they are.</summary>
        private static void AssertFixesStopped(Host host, string name)
        {
            // The name sets both the file and the font name, so the disabled and unloaded cases
            // never share assets.
            TMP_FontAsset font = AssetBundle.LoadFromFile(host.Bundle($"plugins/{name}.repobundle", Legacy,
                $"TMP_FontAsset {name} SDF")).LoadAsset<TMP_FontAsset>($"{name} SDF");
            TMP_Text enabled = Text<TextMeshProUGUI>(font);
            TMP_Text inactive = Text<TextMeshPro>(font, activate: false);
            MissionUI mission = Mission(font, null);
            mission.gameObject.SetActive(true);
            SceneManager.LoadScene("Level");

            Assert.DoesNotContain(font, LegacyAssets);
            Assert.Same(font, enabled.font);
            Assert.Same(font, inactive.font);
            Assert.Equal(string.Empty, mission.localizedFocusPrefixText);
        }

        /// <summary>
        /// The GameObject is made inactive before AddComponent, so the MissionUI hooks wait for the
        /// test's own SetActive call.
        /// </summary>
        private static MissionUI Mission(TMP_FontAsset font, TMP_SpriteAsset sprite)
        {
            var gameObject = new GameObject("MissionUI");
            gameObject.SetActive(false);
            MissionUI mission = gameObject.AddComponent<MissionUI>();
            mission.localizedFocusPrefixText = string.Empty;
            mission.Text = Text<TextMeshProUGUI>(font, activate: false);
            // The emoji text gets Teko as its font, so only its sprite asset is under test.
            mission.emojiText = Text<TextMeshProUGUI>(Teko, sprite, false);
            return mission;
        }

        /// <summary>
        /// Last picks the counts after the latest start, Skip(1) drops the whole-match group, and
        /// "tracked legacy bundles: 1, vanilla fonts: 5, vanilla sprites: 2" yields [1, 5, 2]; no
        /// match makes Last throw.
        /// </summary>
        private static int[] LoadedCounts(string log) =>
            Regex.Matches(log, @"tracked legacy bundles: (\d+), vanilla fonts: (\d+), vanilla sprites: (\d+)").Last()
                .Groups.Values.Skip(1).Select(group => int.Parse(group.Value)).ToArray();
    }

    /// <summary>The rules that the jobs rest on, related cases grouped.</summary>
    public sealed class RuleTests
    {
        [Fact]
        public void FolderIndexTakesBundleFilesAndMatchesCacheSuffixedNames()
        {
            // The host starts only after every file exists. Each case gives the plugins file, its
            // Unity version, the name its cache copy is loaded as, and whether it should be
            // tracked.
            using var host = new Host("VerboseLogging = true");
            (string File, string Version, string LoadedAs, bool Tracked)[] cases =
            {
                ("index-a.repobundle", Legacy, "index-a_-1.assetbundle", true),
                ("index-b.bundle", Legacy, "index-b_22.assetbundle", true),
                ("index-c.assetbundle", Legacy, "index-c.assetbundle", true),
                ("index-d", Legacy, "index-d", true),
                ("index-e.txt", Legacy, "index-e_-3.assetbundle", false),
                ("index-f.repobundle", Modern, "index-f_-4.assetbundle", false),
                ("index-g.repobundle", Legacy, "Index-G_-5.assetbundle", true)
            };
            // A subfolder file differing from index-g only in case and extension; the expected log
            // still names index-g.repobundle.
            host.Bundle("plugins/sub/Index-G.bundle", Legacy);
            foreach ((string file, string version, string loadedAs, bool _) in cases)
            {
                host.Bundle("plugins/" + file, version);
                // Every cache copy is written as Legacy, so the plugins file's version alone
                // decides; index-f is Modern there and stays untracked.
                AssetBundle.LoadFromFile(host.Bundle("cache/" + loadedAs, Legacy));
            }

            host.Start();

            foreach ((string file, string version, string loadedAs, bool tracked) in cases)
            {
                bool logged = host.Log.Contains($"Tracked pre-loaded legacy AssetBundle '{file}' (Unity {version}, loaded as '{loadedAs}').");
                // Matching both ways also fails when a case that should be skipped is logged as
                // tracked.
                Assert.True(tracked == logged, file);
            }
        }

        [Fact]
        public void SuffixedDuplicatesAreNeverCachedAsVanilla()
        {
            using var host = new Host();
            // The second name carries a numeric suffix; both fonts are made good and loaded before
            // start.
            AssetBundle bundle = AssetBundle.LoadFromFile(host.Bundle("cache/dupes.bundle", Modern,
                "TMP_FontAsset Dupe SDF", "TMP_FontAsset Dupe Copy SDF 2"));
            TMP_FontAsset[] fonts = bundle.LoadAllAssets<TMP_FontAsset>().Select(MakeGood).ToArray();

            host.Start();

            Assert.Same(fonts[0], GameAssetCache["TMP_FontAsset:Dupe SDF"]);
            // The suffixed duplicate must not be cached under its stripped name.
            Assert.False(GameAssetCache.ContainsKey("TMP_FontAsset:Dupe Copy SDF"));
        }

        [Fact]
        public void FallbackIsATekoFontAndTheEmojisSpriteAsset()
        {
            using var host = new Host();
            host.Start();

            // Names with no vanilla match fall back to Teko and the Emojis sprite asset.
            TMP_Text text = Text<TextMeshPro>(new TMP_FontAsset { name = "Unknown SDF" }, new TMP_SpriteAsset { name = "Unknown Sprites" });

            Assert.Same(Teko, text.font);
            Assert.Same(Emojis, text.spriteAsset);
        }

        [Fact]
        public void CacheCleaningDropsDestroyedLegacyAndBrokenEntriesAndSeedsVanillaKeys()
        {
            using var host = new Host();
            // The seeded entries are: a destroyed font, a font marked legacy, a new font and
            // sprite that are broken, a non-TMP material, and a Teko key holding the legacy font.
            TMP_FontAsset destroyed = GoodFont("Clean Destroyed SDF");
            Object.Destroy(destroyed);
            TMP_FontAsset legacy = GoodFont("Clean Legacy SDF");
            LegacyAssets.Add(legacy);
            var other = new Material(Shader.Find("Standard"));
            GameAssetCache["destroyed"] = destroyed;
            GameAssetCache["legacy"] = legacy;
            GameAssetCache["broken font"] = new TMP_FontAsset { name = "Clean Broken SDF" };
            GameAssetCache["broken sprite"] = new TMP_SpriteAsset { name = "Clean Broken Sprites" };
            GameAssetCache["other"] = other;
            GameAssetCache["TMP_FontAsset:Teko SDF"] = legacy;

            host.Start();

            foreach (string stale in new[] { "destroyed", "legacy", "broken font", "broken sprite" })
            {
                Assert.False(GameAssetCache.ContainsKey(stale), stale);
            }
            Assert.Same(other, GameAssetCache["other"]);
            // Start replaces the stale legacy font under the Teko key with the vanilla Teko, and
            // it adds the Emojis key.
            Assert.Same(Teko, GameAssetCache["TMP_FontAsset:Teko SDF"]);
            Assert.Same(Emojis, GameAssetCache["TMP_SpriteAsset:Emojis"]);
        }
    }
}
