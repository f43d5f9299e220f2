using System.Collections.Generic;
using System.Drawing;
using Retro.Managers;
using Retro.Structures;

namespace EchoesMenu
{
    /// <summary>
    /// Fills GUI menus: their string tables and their entries. A menu lists its entries through
    /// its "Attach" connections; an entry sends its own connections when it is selected.
    /// </summary>
    class CMenuCreation
    {
        /// <summary>
        /// Adds to Menu an entry in Layer that shows string StringIndex of the table StrgID.
        /// </summary>
        public static CScriptObject AddMenuEntry(CScriptObject Menu, CScriptLayer Layer, ulong StrgID, int StringIndex, Color Selected, Color Unselected)
        {
            CScriptObject Entry = CMenuInstances.GetInstance("TXPN");
            Entry.GetProperty("Font").Value = CSettings.TextPaneFont;
            Entry.GetProperty("StringTable").Value = StrgID;
            Entry.GetProperty("StringIndex").Value = StringIndex;
            Entry.GetProperty("SelectedColor").Value = Selected;
            Entry.GetProperty("UnselectedColor").Value = Unselected;
            Layer.AddInstance(Entry);
            Menu.AddConnection("Attach", "Attach", Entry);
            return Entry;
        }

        /// <summary>
        /// The layer switch menu of the current area: one entry per layer, which unloads the
        /// layer when its switch is open (the layer is loaded) and loads it when the switch is
        /// closed; where no switch was made the entry only toggles the layer. A last entry
        /// deactivates the area's memory relays.
        /// </summary>
        public static void CreateAreaMenu(CScriptObject GuiMenu, CScriptObject OcclusionRelay, CScriptLayer Layer, List<string> LayerNames, List<CScriptObject> Switches, List<CScriptObject> LayerControllers, List<CScriptObject> MemoryRelays, ulong StrgID)
        {
            CStringTable StringTable = new CStringTable() { AssetID = StrgID };
            foreach (string LayerName in LayerNames)
                StringTable.AddString(null, LayerName);
            StringTable.AddString(null, "Reset Memory Relays");
            // The pak already lists StrgID, so it writes the table from this structure.
            CStructureManager.AddStructure(StringTable);
            Layer.AddAsset(StrgID, "STRG");

            Layer.Instances.AddRange(LayerControllers);

            for (int i = 0; i < LayerNames.Count; i++)
            {
                CScriptObject Controller = LayerControllers[i];
                int LayerNumber = (int)Controller.GetProperty("LayerNumber").Value;
                bool Loaded = CSettings.CurrentArea.Layers[LayerNumber].Active;
                CScriptObject Entry = AddMenuEntry(GuiMenu, Layer, StrgID, i,
                    Loaded ? CSettings.OnSelected : CSettings.OffSelected,
                    Loaded ? CSettings.OnUnselected : CSettings.OffUnselected);

                if (i >= Switches.Count)
                {
                    Entry.AddConnection("Selected", "Play", Controller);
                    continue;
                }

                CScriptObject Switch = Switches[i];
                Entry.AddConnection("Selected", "SetToZero", Switch);
                Switch.AddConnection("Open", "Decrement", Controller);
                Switch.AddConnection("Open", "Close", Switch);
                Switch.AddConnection("Closed", "Increment", Controller);
                Switch.AddConnection("Closed", "Open", Switch);
            }

            CScriptObject ResetEntry = AddMenuEntry(GuiMenu, Layer, StrgID, LayerNames.Count, CSettings.OffSelected, CSettings.OffUnselected);
            foreach (CScriptObject MemoryRelay in MemoryRelays)
                ResetEntry.AddConnection("Selected", "Deactivate", MemoryRelay);
        }
    }
}
