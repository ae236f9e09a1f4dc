// Stand-in for the game's item data: its enums, item database, items info provider, item
// localizer and a small item content that GameContent.Load puts in place at each game start.
// Not the game; only what the plug-in and the host (example/) reach.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Gatekeeper.Infrastructure.Providers;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.Items;
using Gatekeeper.MainMenuScripts.Database;

namespace Gatekeeper.Items
{
    public enum ItemID
    {
        ThunderRing,
        LuckyClover,
        BerserkerMask,
        IronHeart,
        PrototypeCore
    }

    public enum ItemParamModificationType
    {
        ThunderRingThunderFindRadius,
        CritChance,
        BerserkHealthThreshold,
        MaxHealth
    }

    public enum ItemParamGrowthType
    {
        NoModification,
        LinearGrowth,
        LogarithmicGrowth
    }

    public class ParamModification
    {
        public ItemParamModificationType modificationType;
        public float firstLevelModificationValue;
        public float otherLevelModificationValue;
    }

    /// <summary>
    /// Formats one modifier line of an item's tooltip.
    /// </summary>
    public class ItemLocalizer
    {
        public ItemsDatabaseController.ItemDatabaseInfo _itemDatabaseInfo;
        public Il2CppSystem.Collections.Generic.List<ParamModification> _itemModifications;

        public ItemLocalizer(ItemsDatabaseController.ItemDatabaseInfo itemDatabaseInfo)
        {
            _itemDatabaseInfo = itemDatabaseInfo;
            _itemModifications = itemDatabaseInfo.modificationParams;
        }

        /// <summary>
        /// The game's own text for the current value: percent types (Perc, Chance and
        /// HealthThreshold in the name) as "15%", the others as a plain number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFormattedValue(ItemParamModificationType modificationType, float originalValue, float modifiedValue)
        {
            string typeText = modificationType.ToString();
            if (typeText.Contains("Perc") || typeText.Contains("Chance") || typeText.Contains("HealthThreshold"))
            {
                return (modifiedValue * 100.0f).ToString("0.##") + "%";
            }

            return modifiedValue.ToString("0.##");
        }
    }
}

namespace Gatekeeper.MainMenuScripts.Database
{
    public class ItemsDatabaseController
    {
        public static ItemsDatabaseController Instance { get; set; }

        readonly Dictionary<ItemID, ItemDatabaseInfo> _items = new();

        public void Add(ItemDatabaseInfo item)
        {
            _items[item.ItemId] = item;
        }

        public ItemDatabaseInfo GetItem(ItemID itemId)
        {
            return _items.TryGetValue(itemId, out ItemDatabaseInfo item) ? item : null;
        }

        public class ItemDatabaseInfo
        {
            public ItemID ItemId;
            public int itemCost;
            public int itemCostStep;
            public int itemSellingCost;
            public int itemCreateCost;
            public int itemUnlockCost;
            public int itemExcludeCost;
            public int itemObeliskCost;
            public int itemPedestalCost;
            public int itemTriadCost;
            public int itemTriadCostStep;
            public int itemMaxCount;
            public bool hideInForge;
            public bool ignoreByConstructs;
            public bool hideInDatabase;
            public bool unlocked;
            public bool wasSeen;
            public Il2CppSystem.Collections.Generic.List<ParamModification> modificationParams = new();
        }
    }
}

namespace Gatekeeper.Infrastructure.Providers
{
    public static class DatabaseInfoProvider
    {
        public static ItemsInfoProvider Items { get; set; }
    }
}

namespace Gatekeeper.Infrastructure.Providers.InfoProviders
{
    /// <summary>
    /// Read-only view of the growth rules: a growth type per item and a logarithmic growth cup per
    /// modification type.
    /// </summary>
    public class ItemsInfoProvider
    {
        readonly Dictionary<ItemID, ItemParamGrowthType> _itemGrowthTypes;
        readonly Dictionary<ItemParamModificationType, float> _logGrowthCups;

        public ItemsInfoProvider(Dictionary<ItemID, ItemParamGrowthType> itemGrowthTypes, Dictionary<ItemParamModificationType, float> logGrowthCups)
        {
            _itemGrowthTypes = itemGrowthTypes;
            _logGrowthCups = logGrowthCups;
        }

        public ItemParamGrowthType GetItemGrowthType(ItemID itemId)
        {
            return _itemGrowthTypes.TryGetValue(itemId, out ItemParamGrowthType growthType) ? growthType : ItemParamGrowthType.NoModification;
        }

        public bool TryGetLogGrowthCup(ItemParamModificationType modificationType, ref float cup)
        {
            if (!_logGrowthCups.TryGetValue(modificationType, out float value))
            {
                return false;
            }

            cup = value;
            return true;
        }
    }
}

namespace Gatekeeper.Infrastructure
{
    /// <summary>
    /// The game's item content. Load starts a new game: a fresh database and provider.
    /// </summary>
    public static class GameContent
    {
        public static void Load()
        {
            ItemsDatabaseController database = new ItemsDatabaseController();
            database.Add(Item(ItemID.ThunderRing, 120, 5, ItemParamModificationType.ThunderRingThunderFindRadius, 6.0f, 0.0f));
            database.Add(Item(ItemID.LuckyClover, 80, 10, ItemParamModificationType.CritChance, 0.1f, 0.0f));
            database.Add(Item(ItemID.BerserkerMask, 150, 3, ItemParamModificationType.BerserkHealthThreshold, 0.3f, 0.0f));
            database.Add(Item(ItemID.IronHeart, 100, 10, ItemParamModificationType.MaxHealth, 20.0f, 10.0f));
            ItemsDatabaseController.Instance = database;

            DatabaseInfoProvider.Items = new ItemsInfoProvider(
                new Dictionary<ItemID, ItemParamGrowthType> { { ItemID.IronHeart, ItemParamGrowthType.LogarithmicGrowth } },
                new Dictionary<ItemParamModificationType, float> { { ItemParamModificationType.MaxHealth, 60.0f } });
        }

        static ItemsDatabaseController.ItemDatabaseInfo Item(ItemID itemId, int cost, int maxCount, ItemParamModificationType modificationType, float first, float other)
        {
            ItemsDatabaseController.ItemDatabaseInfo item = new ItemsDatabaseController.ItemDatabaseInfo
            {
                ItemId = itemId,
                itemCost = cost,
                itemCostStep = cost / 10,
                itemSellingCost = cost / 2,
                itemCreateCost = cost * 2,
                itemUnlockCost = cost * 3,
                itemExcludeCost = cost / 4,
                itemObeliskCost = cost,
                itemPedestalCost = cost,
                itemTriadCost = cost * 2,
                itemTriadCostStep = cost / 5,
                itemMaxCount = maxCount,
                unlocked = true
            };
            item.modificationParams.Add(new ParamModification
            {
                modificationType = modificationType,
                firstLevelModificationValue = first,
                otherLevelModificationValue = other
            });
            return item;
        }
    }
}
