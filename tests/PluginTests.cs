/*
 * Runs the plug-in end to end with xUnit. Each test plays one or two game starts against a fresh
 * temporary plug-in folder and may edit the exported ItemsConfig.json through System.Text.Json
 * nodes between starts. It then checks the game objects the plug-in changed, the console log it
 * wrote, or the values and tooltips a player sees. Start output is captured from Console, so the
 * log assertions read what the plug-in printed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.Infrastructure;
using Gatekeeper.Infrastructure.Providers;
using Gatekeeper.Items;
using Gatekeeper.MainMenuScripts.Database;
using GKAPI.Items;
using Xunit;

// The plug-in keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemTweaker.Tests
{
    /// <summary>
    /// Each test starts the game as the host does: fresh game content, new Plugin().Load(), then
    /// GKAPI's LateInit, on an empty plug-in folder.
    /// </summary>
    public class PluginTests
    {
        // The plug-in's folder lies under $XDG_CONFIG_HOME, which must exist; it is read once.
        static readonly string ConfigHome = Directory.CreateTempSubdirectory("itemtweaker-").FullName;

        /// <summary>
        /// Static field initialisers run before this body, so the temporary folder already exists
        /// when the variable is pointed at it, and both happen before the first test builds an
        /// instance.
        /// </summary>
        static PluginTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so this removes the plug-in folder the
        /// previous test left, while ConfigHome itself stays.
        /// </summary>
        public PluginTests()
        {
            foreach (string folder in Directory.GetDirectories(ConfigHome))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Single throws unless exactly one folder exists, so this works only after a Load has
        /// created the plug-in folder.
        /// </summary>
        static string PluginFolder => Directory.GetDirectories(ConfigHome).Single();

        static string ConfigPath => Path.Combine(PluginFolder, "ItemsConfig.json");

        /// <summary>
        /// Swaps Console.Out for a StringWriter; the finally restores it even when the action
        /// throws, and that exception then reaches the test with no text returned.
        /// </summary>
        static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        /// <summary>
        /// GameContent.Load comes first, so every start begins from the default item content and
        /// values applied by an earlier start never pile up.
        /// </summary>
        static string StartGame()
        {
            return Capture(() =>
            {
                GameContent.Load();
                new Plugin().Load();
                GKAPI.EventHandler.RaiseLateInit();
            });
        }

        /// <summary>
        /// Starts once to export the files, edits ItemsConfig.json and starts again.
        /// </summary>
        static string StartWithEditedConfig(Action<JsonArray> edit)
        {
            // On an empty folder this first start writes both JSON files, which gives the edit a
            // complete ItemsConfig.json to change.
            StartGame();
            JsonNode config = JsonNode.Parse(File.ReadAllText(ConfigPath));
            edit(config["items"].AsArray());
            // Written back as compact JSON, which the second start reads as the config.
            File.WriteAllText(ConfigPath, config.ToJsonString());
            return StartGame();
        }

        static JsonObject Item(JsonArray items, string id)
        {
            // Single throws when the id is missing or listed twice, so a wrong id fails the test
            // at once.
            return items.Single(item => (string)item["id"] == id).AsObject();
        }

        static JsonObject Modifier(JsonArray items, string id)
        {
            // Index 0 is the item's only modifier in the default content; an edit that inserts a
            // modifier at the front changes what this returns.
            return Item(items, id)["modifiers"][0].AsObject();
        }

        static ItemsDatabaseController.ItemDatabaseInfo GameItem(ItemID id)
        {
            return ItemAPI.Instance.GetItemById(id);
        }

        static CharItemManager PlayerWith(ItemID id, int stacks)
        {
            CharItemManager player = new CharItemManager();
            for (int i = 0; i < stacks; i++)
            {
                player.AddItem(id);
            }

            return player;
        }

        /// <summary>
        /// Follows the host's tooltip path: the first modifier's value for the player's stacks,
        /// then the localizer's text for it.
        /// </summary>
        static string Tooltip(CharItemManager player, ItemID id)
        {
            ItemsDatabaseController.ItemDatabaseInfo item = GameItem(id);
            ParamModification modification = item.modificationParams[0];
            float value = player.GetFirstLevelModificationParam(id, modification.modificationType);
            return new ItemLocalizer(item).GetFormattedValue(modification.modificationType, modification.firstLevelModificationValue, value);
        }

        /// <summary>
        /// The path log appears at Load, but ItemsConfig.json is written only once LateInit is
        /// raised.
        /// </summary>
        [Fact]
        public void Load_LogsPathsAndCreatesFolder_ThenWaitsForLateInit()
        {
            GameContent.Load();
            string log = Capture(() => new Plugin().Load());

            Assert.Contains("Item Tweaker loaded!", log);
            Assert.Contains("[PATH] ItemsConfig: " + ConfigPath, log);
            Assert.False(File.Exists(ConfigPath));

            Capture(GKAPI.EventHandler.RaiseLateInit);
            Assert.True(File.Exists(ConfigPath));
        }

        [Fact]
        public void FirstStart_ExportsEveryItem_AndNeverOverwrites()
        {
            StartGame();

            JsonArray items = JsonNode.Parse(File.ReadAllText(Path.Combine(PluginFolder, "ItemsDatabase.json")))["items"].AsArray();
            // The export follows ItemID order and leaves out PrototypeCore, which has no item in
            // the content.
            Assert.Equal(new[] { "ThunderRing", "LuckyClover", "BerserkerMask", "IronHeart" }, items.Select(item => (string)item["id"]));
            Assert.Equal(80, (int)Item(items, "LuckyClover")["itemCost"]);
            // 2 is LogarithmicGrowth, and 60 is the MaxHealth cup the provider holds.
            Assert.Equal(2, (int)Item(items, "IronHeart")["growthType"]);
            Assert.Equal(60.0f, (float)Modifier(items, "IronHeart")["logGrowthCup"]);
            // On a first start the config is an exact copy of the database export.
            Assert.Equal(items.ToJsonString(), JsonNode.Parse(File.ReadAllText(ConfigPath))["items"].ToJsonString());

            // A later start leaves an existing config untouched, even one that lists no items.
            File.WriteAllText(ConfigPath, "{\"items\":[]}");
            StartGame();
            Assert.Equal("{\"items\":[]}", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void Config_AppliesCostsAndFlags_AndSkipsUnknownIdsAndTypes()
        {
            string log = StartWithEditedConfig(items =>
            {
                JsonObject clover = Item(items, "LuckyClover");
                clover["itemCost"] = 55;
                clover["itemMaxCount"] = 2;
                clover["hideInForge"] = true;
                // Edited before the insert below, while index 0 is still the CritChance modifier.
                Modifier(items, "LuckyClover")["first"] = 0.25;
                clover["modifiers"].AsArray().Insert(0, new JsonObject { ["type"] = "NoSuchType", ["first"] = 1 });
                // Both entries go to the front, so they are met before the valid ones, and the
                // clover is still applied after them.
                items.Insert(0, new JsonObject { ["id"] = "NoSuchItem" });
                items.Insert(0, new JsonObject { ["id"] = "PrototypeCore" });
            });

            ItemsDatabaseController.ItemDatabaseInfo clover = GameItem(ItemID.LuckyClover);
            Assert.Equal((55, 2, true), (clover.itemCost, clover.itemMaxCount, clover.hideInForge));
            // Single also shows that the unknown type added no modifier.
            Assert.Equal(0.25f, clover.modificationParams.Single().firstLevelModificationValue);
            Assert.Contains("Item not found: PrototypeCore", log);
            Assert.Contains("Unknown ItemID: NoSuchItem", log);
            Assert.Contains("Unknown modifier type 'NoSuchType' on LuckyClover", log);
        }

        /// <summary>
        /// Empty text fails to parse and is reported as a config error, while a null items list is
        /// reported as empty or invalid; either way nothing is applied and the start still
        /// completes.
        /// </summary>
        [Theory]
        [InlineData("", "[CONFIG ERROR]")]
        [InlineData("{\"items\": null}", "ItemsConfig.json is empty or invalid!")]
        public void InvalidConfig_IsReported_AndNothingApplied(string config, string report)
        {
            StartGame();
            File.WriteAllText(ConfigPath, config);

            string log = StartGame();

            Assert.Contains(report, log);
            Assert.DoesNotContain("Applying config", log);
            Assert.Contains("Item Tweaker ready!", log);
        }

        [Fact]
        public void ModifierEdits_ChangeOrAddModifiers_AndSkipUnchanged()
        {
            string log = StartWithEditedConfig(items =>
            {
                Modifier(items, "BerserkerMask")["other"] = 0.05;
                // A type the item lacked becomes a new modifier that carries both values.
                Item(items, "ThunderRing")["modifiers"].AsArray().Add(new JsonObject { ["type"] = "CritChance", ["first"] = 0.05, ["other"] = 0.01 });
            });

            Assert.Equal(0.05f, GameItem(ItemID.BerserkerMask).modificationParams.Single().otherLevelModificationValue);
            ParamModification added = GameItem(ItemID.ThunderRing).modificationParams.Single(modification => modification.modificationType == ItemParamModificationType.CritChance);
            Assert.Equal((0.05f, 0.01f), (added.firstLevelModificationValue, added.otherLevelModificationValue));
            // LuckyClover was left as exported, so its modifier equals the baseline and is
            // skipped.
            Assert.Contains("[SKIP MODIFIER] LuckyClover / CritChance unchanged from baseline", log);
        }

        [Fact]
        public void GrowthType_IsSetInGame_AndGrowthCupIsAddedOrKept()
        {
            StartWithEditedConfig(items =>
            {
                Item(items, "LuckyClover")["growthType"] = 2;
                Modifier(items, "LuckyClover")["other"] = 0.05;
                Modifier(items, "LuckyClover")["logGrowthCup"] = 0.5;
                Modifier(items, "IronHeart")["other"] = 12;
                Modifier(items, "IronHeart")["logGrowthCup"] = 99;
            });

            // Passed by ref and overwritten by each successful lookup below.
            float cup = 0.0f;
            Assert.Equal(ItemParamGrowthType.LogarithmicGrowth, DatabaseInfoProvider.Items.GetItemGrowthType(ItemID.LuckyClover));
            // CritChance had no cup, so the config's 0.5 was added.
            Assert.True(DatabaseInfoProvider.Items.TryGetLogGrowthCup(ItemParamModificationType.CritChance, ref cup));
            Assert.Equal(0.5f, cup);
            // The existing MaxHealth cup of 60 stays, and the config's 99 is not used.
            Assert.True(DatabaseInfoProvider.Items.TryGetLogGrowthCup(ItemParamModificationType.MaxHealth, ref cup));
            Assert.Equal(60.0f, cup);
        }

        /// <summary>
        /// Three clovers with 0.1 first and 0.05 per other stack: linear growth gives 0.1 + 2 ×
        /// 0.05 = 0.2, while NoModification keeps 0.1 whatever the count; the comparison is to five
        /// decimals.
        /// </summary>
        [Theory]
        [InlineData(1, 0.2f)]
        [InlineData(0, 0.1f)]
        public void PerStackValue_CountsInPlay(int growthType, float expected)
        {
            StartWithEditedConfig(items =>
            {
                Item(items, "LuckyClover")["growthType"] = growthType;
                Modifier(items, "LuckyClover")["other"] = 0.05;
            });

            CharItemManager player = PlayerWith(ItemID.LuckyClover, 3);

            Assert.Equal(expected, player.GetFirstLevelModificationParam(ItemID.LuckyClover, ItemParamModificationType.CritChance), 5);
        }

        /// <summary>
        /// With linear growth and 2 per extra ring, one ring gives the first-level 6, two rings
        /// give 6 + 2 = 8, and removing one goes back to 6.
        /// </summary>
        [Fact]
        public void ThunderRing_RestartsWithCurrentRadius_WhenItsStackChanges()
        {
            StartWithEditedConfig(items =>
            {
                Item(items, "ThunderRing")["growthType"] = 1;
                Modifier(items, "ThunderRing")["other"] = 2;
            });

            CharItemManager player = new CharItemManager();
            ThunderRingController thunderRing = new ThunderRingController(player);
            player.AddItem(ItemID.ThunderRing);
            // Read after the first ring, so only the restart caused by the second ring is
            // measured.
            int loopStarts = thunderRing.ThunderLoopStarts;

            player.AddItem(ItemID.ThunderRing);
            Assert.True(thunderRing.ThunderLoopStarts > loopStarts);
            Assert.Equal(8.0f, thunderRing.ThunderFindRadius);

            player.RemoveItem(ItemID.ThunderRing);
            Assert.Equal(6.0f, thunderRing.ThunderFindRadius);
        }

        [Fact]
        public void Tooltip_ShowsChangedPerStackValue_AndKeepsGameTextOtherwise()
        {
            StartWithEditedConfig(items =>
            {
                Modifier(items, "LuckyClover")["other"] = 0.05;
                Modifier(items, "BerserkerMask")["other"] = 0.05;
                Modifier(items, "IronHeart")["other"] = 15;
            });

            // The player holds no stacks, so each value shown is the first-level one, for example
            // 0.1 shown as 10%.
            CharItemManager player = new CharItemManager();
            Assert.Equal("10% <color=#9BEA6A>(+5% per stack)</color>", Tooltip(player, ItemID.LuckyClover));
            Assert.Equal("30 <color=#9BEA6A>(+5 per stack)</color>", Tooltip(player, ItemID.BerserkerMask));
            Assert.Equal("20", Tooltip(player, ItemID.IronHeart));
            Assert.Equal("6", Tooltip(player, ItemID.ThunderRing));
        }

        [Fact]
        public void Tooltip_ShowsLogarithmicGrowthAsAverageStepOverStacks()
        {
            StartWithEditedConfig(items =>
            {
                Item(items, "LuckyClover")["growthType"] = 2;
                Modifier(items, "LuckyClover")["other"] = 0.05;
                Modifier(items, "LuckyClover")["logGrowthCup"] = 0.5;
            });

            CharItemManager player = PlayerWith(ItemID.LuckyClover, 3);

            // 0.1 + 0.05 * ln 3 over 3 stacks: (0.1549 - 0.1) / 2 per extra stack.
            Assert.Equal("15.49% <color=#9BEA6A>(+2.75% per stack)</color>", Tooltip(player, ItemID.LuckyClover));
        }

        [Fact]
        public void Tooltip_UsesRussianSuffix_WhenLocaleIsForced()
        {
            // Set only while the starts run and cleared in finally so later tests use the default
            // locale; the tooltip read afterwards is still Russian, so the locale is fixed at
            // start.
            Environment.SetEnvironmentVariable("ITEMTWEAKER_LOCALE", "ru-RU");
            try
            {
                StartWithEditedConfig(items => Modifier(items, "LuckyClover")["other"] = 0.05);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ITEMTWEAKER_LOCALE", null);
            }

            Assert.Equal("10% <color=#9BEA6A>(+5% за шт.)</color>", Tooltip(new CharItemManager(), ItemID.LuckyClover));

            // With the variable cleared, an empty marker file in the plug-in folder forces the
            // same suffix on the next start.
            File.WriteAllText(Path.Combine(PluginFolder, "force_ru_locale.txt"), string.Empty);
            StartGame();
            Assert.EndsWith("за шт.)</color>", Tooltip(new CharItemManager(), ItemID.LuckyClover));
        }
    }
}
