/*
 * Plain data classes that match ItemsDatabase.json and ItemsConfig.json key for key. The root
 * holds a list of items, and each item carries by id the game's costs, counts and flags, an
 * optional growth type and its modifiers.
 */
using System.Collections.Generic;
using Gatekeeper.Items;

namespace ItemTweaker
{
    /// <summary>
    /// The shape of ItemsDatabase.json and ItemsConfig.json.
    /// </summary>
    public class ItemConfigRoot
    {
        public List<ItemConfig> items { get; set; } = new List<ItemConfig>();
    }

    public class ItemConfig
    {
        /// <summary>
        /// An ItemID name such as "LuckyClover".
        /// </summary>
        public string id { get; set; }
        public int itemCost { get; set; }
        public int itemCostStep { get; set; }
        public int itemSellingCost { get; set; }
        public int itemCreateCost { get; set; }
        public int itemUnlockCost { get; set; }
        public int itemExcludeCost { get; set; }
        public int itemObeliskCost { get; set; }
        public int itemPedestalCost { get; set; }
        public int itemTriadCost { get; set; }
        public int itemTriadCostStep { get; set; }
        public int itemMaxCount { get; set; }
        public bool hideInForge { get; set; }
        public bool ignoreByConstructs { get; set; }
        public bool hideInDatabase { get; set; }
        public bool unlocked { get; set; }
        public bool wasSeen { get; set; }
        /// <summary>
        /// Stored as the enum's number, for example 2 for LogarithmicGrowth.
        /// </summary>
        public ItemParamGrowthType? growthType { get; set; }
        public List<ModifierConfig> modifiers { get; set; }
    }

    public class ModifierConfig
    {
        /// <summary>
        /// An ItemParamModificationType name; first and other hold the first-level and the
        /// per-other-level values.
        /// </summary>
        public string type { get; set; }
        public float first { get; set; }
        public float other { get; set; }
        /// <summary>
        /// Optional growth cup for this modification type, for example 60 for MaxHealth.
        /// </summary>
        public float? logGrowthCup { get; set; }
    }
}
