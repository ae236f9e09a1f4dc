// The host's part: the game loads its items, the loader starts the plug-in (new Plugin, Load()),
// GKAPI raises LateInit, then the player plays.
using System;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.Infrastructure;
using Gatekeeper.Items;
using GKAPI.Items;
using ItemTweaker;

GameContent.Load();
new Plugin().Load();
GKAPI.EventHandler.RaiseLateInit();

CharItemManager player = new CharItemManager();
// Built on the same player, so the ring's radius and playing state printed below follow that
// player's ring count.
ThunderRingController thunderRing = new ThunderRingController(player);
const int Stacks = 3;

Console.WriteLine();
Console.WriteLine("Items, " + Stacks + " stacks each:");
foreach (ItemID id in Enum.GetValues<ItemID>())
{
    var item = ItemAPI.Instance.GetItemById(id);
    // An id with no item in the loaded content, such as PrototypeCore, gives null and is skipped.
    if (item == null)
    {
        continue;
    }

    // The stacks are added before any value is read, so each value printed is for three stacks,
    // not one.
    for (int i = 0; i < Stacks; i++)
    {
        player.AddItem(id);
    }

    Console.WriteLine(id + ": cost=" + item.itemCost + ", maxCount=" + item.itemMaxCount);
    ItemLocalizer localizer = new ItemLocalizer(item);
    foreach (ParamModification modification in item.modificationParams)
    {
        float value = player.GetFirstLevelModificationParam(id, modification.modificationType);
        string tooltip = localizer.GetFormattedValue(modification.modificationType, modification.firstLevelModificationValue, value);
        Console.WriteLine("  " + modification.modificationType + ": value=" + value + ", tooltip=" + tooltip);
    }
}

Console.WriteLine();
Console.WriteLine("Thunder ring:");
// Removes the three rings one at a time and then adds them back, printing after each change, so
// the output passes through zero rings.
for (int i = 0; i < Stacks; i++)
{
    player.RemoveItem(ItemID.ThunderRing);
    PrintThunderRing();
}

for (int i = 0; i < Stacks; i++)
{
    player.AddItem(ItemID.ThunderRing);
    PrintThunderRing();
}

// A local function that reads the player and thunderRing declared above.
void PrintThunderRing()
{
    Console.WriteLine("  rings=" + player.GetItemQuantity(ItemID.ThunderRing) + ", radius=" + thunderRing.ThunderFindRadius + ", playing=" + thunderRing.IsThunderPlaying);
}
