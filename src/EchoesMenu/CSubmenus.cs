using Retro.Managers;
using Retro.Structures;

namespace EchoesMenu
{
    /// <summary>
    /// The submenus reached from the hub's main menu.
    /// </summary>
    class CSubmenus
    {
        /// <summary>
        /// Puts a warp to the given area in the hub's MMU layer, chosen from the main menu under
        /// the area's name.
        /// </summary>
        public static void SetupMMUInitialWarp(ulong WorldID, ulong AreaID, string AreaName)
        {
            CScriptObject Warp = CMenuInstances.GetInstance("WTLP");
            Warp.ID = CSettings.MMUWarpInstanceID;
            Warp.SetName("Warp to " + AreaName);
            Warp.GetProperty("WorldID").Value = WorldID;
            Warp.GetProperty("AreaID").Value = AreaID;
            CSettings.MMULayer.AddInstance(Warp);

            CStringTable StringTable = (CStringTable)CStructureManager.GetStructure(CSettings.WarpingSTRG);
            StringTable.AddString(null, AreaName);
            CScriptObject Entry = CMenuCreation.AddMenuEntry(CSettings.MainMenu, CSettings.MMULayer, CSettings.WarpingSTRG, StringTable.Strings.Count - 1, CSettings.OnSelected, CSettings.OnUnselected);
            Entry.AddConnection("Selected", "Play", Warp);

            CSettings.FirstWarpNotSet = false;
        }
    }
}
