/*
 * Builds a menu hub area and hands it to the world patcher. Start can first copy five paks to a
 * backup folder. CreateMenuArea then saves the embedded base area under a fixed asset ID, opens
 * it, and adds a dock, a renamed first layer, an inactive extra layer and the menu objects. It
 * stores in CSettings the pieces later steps reuse. Assets collects the IDs that every pak
 * receives. The area must be finished before ModifyWorlds gets it.
 */
using System.Collections.Generic;
using System.IO;
using Retro;
using Retro.Managers;
using Retro.Structures;

namespace EchoesMenu
{
    /// <summary>
    /// Starts the patch: backs up the paks, builds the menu hub area, then patches every world.
    /// </summary>
    class CMain
    {
        /// <summary>
        /// Assets shared by every pak (the hub area and its string table); each pak gets them.
        /// </summary>
        public static List<ulong> Assets = new List<ulong>();

        public static ulong GetAssetID()
        {
            // Pre-increment: with BaseAssetID at 100 the new ID is 101 and the counter stays at
            // 101, so successive calls never repeat an ID or return the starting value.
            ulong AssetID = ++CSettings.BaseAssetID;
            Assets.Add(AssetID);
            return AssetID;
        }

        public static void Start(string Folder)
        {
            if (CSettings.BackupFolder != null)
            {
                // Paks are numbered 1 to 5. Folder and BackupFolder are joined to the name by
                // plain concatenation, so each must already end with a path separator. An existing
                // backup is overwritten.
                for (int i = 1; i <= 5; i++)
                {
                    string PakName = CSettings.PakPrefix + i + ".pak";
                    File.Copy(Folder + PakName, CSettings.BackupFolder + PakName, true);
                }
            }

            CMisc.WriteToConsole("Building the menu hub...");
            CArea MenuArea = CreateMenuArea();
            CStructureManager.AddStructure(MenuArea);
            // The string table ID was already added inside CreateMenuArea by GetAssetID. The
            // area's own ID is added here, once the area exists.
            Assets.Add(CSettings.BaseMREAID);

            CWorldModification.ModifyWorlds(MenuArea);
            CMisc.WriteToConsole("Done!");
            System.Console.WriteLine();
        }

        /// <summary>
        /// The hub: the embedded base area with a dock, its "Default" layer holding the main menu,
        /// and the inactive MMU layer. It outlives every pak and is written into each of them.
        /// </summary>
        private static CArea CreateMenuArea()
        {
            // The base area bytes are stored as an MREA asset first, because the area built next
            // is pointed at that same ID by SetMREABacking before Open.
            using (Stream Resource = typeof(CMain).Assembly.GetManifestResourceStream(CSettings.BaseMreaPath))
                CAssetManager.SaveFile(Misc.ConvertStreamToMemoryStream(Resource).ToArray(), CSettings.BaseMREAID, "MREA", false);

            CArea MenuArea = new CArea(CSettings.BaseMREAID) { AreaID = CSettings.BaseAreaID, CanClose = false, InternalName = "Menu" };
            MenuArea.SetMREABacking(CSettings.BaseMREAID);
            MenuArea.Open();

            CArea.CDock Dock = new CArea.CDock();
            // Four corners of a 5 by 5 square in the z = 0 plane form the hub's only dock.
            Dock.Coordinates.Add(new float[] { 0f, 0f, 0f });
            Dock.Coordinates.Add(new float[] { 0f, 5f, 0f });
            Dock.Coordinates.Add(new float[] { 5f, 0f, 0f });
            Dock.Coordinates.Add(new float[] { 5f, 5f, 0f });
            MenuArea.Docks.Add(Dock);

            CScriptLayer Layer = MenuArea.Layers[0];
            Layer.Name = "Default";
            // The MMU layer is appended after the base layers and starts inactive. EnableMMULayer
            // below is the controller that targets it by its index.
            CSettings.MMULayer = new CScriptLayer() { Name = "MMU", Active = false };
            MenuArea.Layers.Add(CSettings.MMULayer);

            CStringTable StringTable = new CStringTable() { AssetID = GetAssetID(), CanClose = false };
            // Order sets the indices. 0 is Layers and 1 is Exit, used by the menu entries, and 2
            // is Loading..., used by the loading pane. Strings appended later by
            // SetupMMUInitialWarp get 3 and up.
            StringTable.AddString(null, "Layers");
            StringTable.AddString(null, "Exit");
            StringTable.AddString(null, "Loading...");
            CStructureManager.AddStructure(StringTable);
            CSettings.WarpingSTRG = StringTable.AssetID;
            Layer.AddAsset(StringTable.AssetID, "STRG");

            CScriptObject Camera = CMenuInstances.GetInstance("CAMR");
            Camera.SetName("Menu Camera");
            Layer.AddInstance(Camera);
            CSettings.CameraID = Camera.ID;

            CSettings.MainMenu = CMenuInstances.GetGuiMenu();
            CSettings.MainMenu.SetName("Main Menu");
            Layer.AddInstance(CSettings.MainMenu);
            CScriptObject Layers = CMenuCreation.AddMenuEntry(CSettings.MainMenu, Layer, StringTable.AssetID, 0, CSettings.OnSelected, CSettings.OnUnselected);
            // The entries address their targets by instance ID rather than by object. Whatever
            // object carries MenuLayerInstanceID or MenuExitInstanceID in the area being played
            // receives SetToZero.
            Layers.AddConnection("Selected", "SetToZero", CSettings.MenuLayerInstanceID);
            CScriptObject Exit = CMenuCreation.AddMenuEntry(CSettings.MainMenu, Layer, StringTable.AssetID, 1, CSettings.OnSelected, CSettings.OnUnselected);
            Exit.AddConnection("Selected", "SetToZero", CSettings.MenuExitInstanceID);

            CSettings.LoadingPane = CMenuInstances.GetInstance("TXPN");
            CSettings.LoadingPane.SetName("Loading Pane");
            CSettings.LoadingPane.GetProperty("Active").Value = false;
            CSettings.LoadingPane.GetProperty("Font").Value = CSettings.TextPaneFont;
            CSettings.LoadingPane.GetProperty("StringTable").Value = StringTable.AssetID;
            CSettings.LoadingPane.GetProperty("StringIndex").Value = 2;
            Layer.AddInstance(CSettings.LoadingPane);

            CSettings.EnableMMULayer = CMenuInstances.GetScriptLayerController(MenuArea.AreaID, MenuArea.Layers.IndexOf(CSettings.MMULayer), true);
            CSettings.EnableMMULayer.SetName("Enable MMU Layer");
            Layer.AddInstance(CSettings.EnableMMULayer);

            return MenuArea;
        }
    }
}
