using System.Collections.Generic;
using Gatekeeper.Infrastructure.Providers;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.Items;
using HarmonyLib;

namespace ItemTweakerMod
{
    /// <summary>
    /// The items provider only reads its growth tables, so they are written here by reflection.
    /// </summary>
    public static class ItemGrowthHelper
    {
        /// <summary>
        /// Returns whether the provider reports the new type afterwards; false when its table
        /// can't be reached.
        /// </summary>
        public static bool SetItemGrowthType(ItemID itemId, ItemParamGrowthType growthType)
        {
            Dictionary<ItemID, ItemParamGrowthType> growthTypes = GetProviderTable<Dictionary<ItemID, ItemParamGrowthType>>("_itemGrowthTypes");
            if (growthTypes == null)
            {
                return false;
            }

            growthTypes[itemId] = growthType;
            return DatabaseInfoProvider.Items.GetItemGrowthType(itemId) == growthType;
        }

        /// <summary>
        /// The cup is kept per modification type. One the provider already holds is kept; else the
        /// config's cup is added. Returns whether the provider holds a cup afterwards.
        /// </summary>
        public static bool EnsureGrowthParameter(ItemID itemId, ItemParamModificationType modificationType, float? logGrowthCup)
        {
            ItemsInfoProvider provider = DatabaseInfoProvider.Items;
            float cup = 0.0f;
            if (provider == null)
            {
                return false;
            }

            if (provider.TryGetLogGrowthCup(modificationType, ref cup))
            {
                return true;
            }

            Dictionary<ItemParamModificationType, float> cups = GetProviderTable<Dictionary<ItemParamModificationType, float>>("_logGrowthCups");
            if (cups == null || logGrowthCup == null)
            {
                return false;
            }

            cups[modificationType] = logGrowthCup.Value;
            return provider.TryGetLogGrowthCup(modificationType, ref cup);
        }

        static T GetProviderTable<T>(string fieldName) where T : class
        {
            ItemsInfoProvider provider = DatabaseInfoProvider.Items;
            if (provider == null)
            {
                return null;
            }

            return AccessTools.Field(typeof(ItemsInfoProvider), fieldName)?.GetValue(provider) as T;
        }
    }
}
