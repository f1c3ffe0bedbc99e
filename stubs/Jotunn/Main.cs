// Stand-in for Jotunn: its id, and the host's signal that the game has registered its items and pieces.
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>What Jotunn does once the game's ObjectDB is ready: items registered, then pieces.</summary>
        public static void OnGameDataLoaded()
        {
            ItemManager.RaiseItemsRegistered();
            PieceManager.RaisePiecesRegistered();
        }
    }
}
