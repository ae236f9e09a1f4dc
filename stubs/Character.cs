// Stand-in for the game's character item scripts: the item manager that holds the player's
// stacks and computes modifier values, and the thunder ring controller. Not the game's code.
// The methods the plug-in patches are NoInlining, so a patch holds at every call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Gatekeeper.Infrastructure.Providers;
using Gatekeeper.Items;
using Gatekeeper.MainMenuScripts.Database;

namespace Gatekeeper.Char_Scripts.General
{
    public class CharItemManager
    {
        readonly Dictionary<ItemID, int> _itemQuantities = new();

        public event Action<ItemID> ItemAcquired;
        public event Action<ItemID> ItemLost;

        public void AddItem(ItemID itemId)
        {
            _itemQuantities[itemId] = GetItemQuantity(itemId) + 1;
            ItemAcquired?.Invoke(itemId);
        }

        public void RemoveItem(ItemID itemId)
        {
            if (GetItemQuantity(itemId) == 0)
            {
                return;
            }

            _itemQuantities[itemId]--;
            ItemLost?.Invoke(itemId);
        }

        public int GetItemQuantity(ItemID itemId)
        {
            return _itemQuantities.TryGetValue(itemId, out int quantity) ? quantity : 0;
        }

        /// <summary>
        /// The item's first-level value for the type, 0 when it has none. A LogarithmicGrowth item
        /// whose type has a cup grows to first + other * ln(stacks), at most the cup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetFirstLevelModificationParam(ItemID itemId, ItemParamModificationType modificationType)
        {
            ItemsDatabaseController.ItemDatabaseInfo item = ItemsDatabaseController.Instance.GetItem(itemId);
            ParamModification modification = item?.modificationParams.Find(pm => pm.modificationType == modificationType);
            if (modification == null)
            {
                return 0.0f;
            }

            float value = modification.firstLevelModificationValue;
            int quantity = GetItemQuantity(itemId);
            float cup = 0.0f;
            if (quantity > 0 &&
                DatabaseInfoProvider.Items.GetItemGrowthType(itemId) == ItemParamGrowthType.LogarithmicGrowth &&
                DatabaseInfoProvider.Items.TryGetLogGrowthCup(modificationType, ref cup))
            {
                value = Math.Min(value + modification.otherLevelModificationValue * MathF.Log(quantity), cup);
            }

            return value;
        }

        /// <summary>
        /// The sum of the type's value over the items the player holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetModificationValue(ItemParamModificationType modificationType)
        {
            float total = 0.0f;
            foreach (KeyValuePair<ItemID, int> stack in _itemQuantities)
            {
                if (stack.Value > 0)
                {
                    total += GetFirstLevelModificationParam(stack.Key, modificationType);
                }
            }

            return total;
        }
    }

    /// <summary>
    /// Plays the thunder loop while the player holds a thunder ring. The find radius is read from
    /// the item manager when the first ring is acquired, and not again.
    /// </summary>
    public class ThunderRingController : UnityEngine.Object
    {
        readonly CharItemManager _charItemManager;
        float _thunderFindRadius;

        public ThunderRingController(CharItemManager charItemManager)
        {
            _charItemManager = charItemManager;
            charItemManager.ItemAcquired += ClientHandleItemAcquired;
            charItemManager.ItemLost += ClientHandleItemLost;
        }

        public float ThunderFindRadius => _thunderFindRadius;

        public bool IsThunderPlaying { get; private set; }

        public int ThunderLoopStarts { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientHandleItemAcquired(ItemID itemId)
        {
            if (itemId != ItemID.ThunderRing || _charItemManager.GetItemQuantity(itemId) != 1)
            {
                return;
            }

            _thunderFindRadius = _charItemManager.GetModificationValue(ItemParamModificationType.ThunderRingThunderFindRadius);
            ClientPlayThunderLoop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientHandleItemLost(ItemID itemId)
        {
            if (itemId == ItemID.ThunderRing && _charItemManager.GetItemQuantity(itemId) == 0)
            {
                ClientStopThunder();
            }
        }

        public void ClientStopThunder()
        {
            IsThunderPlaying = false;
        }

        /// <summary>
        /// Starts the loop when the player holds a ring.
        /// </summary>
        public void ClientPlayThunderLoop()
        {
            if (_charItemManager.GetItemQuantity(ItemID.ThunderRing) > 0)
            {
                IsThunderPlaying = true;
                ThunderLoopStarts++;
            }
        }
    }
}
