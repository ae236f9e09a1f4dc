// Stand-in for the GKAPI modding library: its LateInit event, raised by the host once the game has
// loaded, and ItemAPI's look-up of the game's items.
using System;
using Gatekeeper.Items;
using Gatekeeper.MainMenuScripts.Database;

namespace GKAPI
{
    public static class EventHandler
    {
        public static event Action LateInit;

        /// <summary>
        /// The host's part: raised once per game start. The handlers are dropped after they ran,
        /// so a plug-in loaded for the next start is initialized once, by its own handler.
        /// </summary>
        public static void RaiseLateInit()
        {
            Action handlers = LateInit;
            LateInit = null;
            handlers?.Invoke();
        }
    }
}

namespace GKAPI.Items
{
    public class ItemAPI
    {
        public static ItemAPI Instance { get; } = new ItemAPI();

        /// <summary>
        /// The game's item for the id, or null when the database has none.
        /// </summary>
        public ItemsDatabaseController.ItemDatabaseInfo GetItemById(ItemID id)
        {
            return ItemsDatabaseController.Instance.GetItem(id);
        }
    }
}
