/*
 * Adds a menu to every area of a set of game paks. ModifyWorlds opens five paks in turn, copies
 * the shared assets into each one, adds the menu hub area to the first world and records that
 * world's light and dark area lists in CSettings.WorldData. It then calls ModifyArea for every
 * other area and saves. ModifyArea sorts the area's script objects, links a new dock to the hub,
 * builds layers of wired script instances, and calls CreateLayerSwitchMenu, which builds per-layer
 * switches, the layer menu and a string table stored through SaveSTRGInPak. The static CurrentPak
 * and CSettings.CurrentWorld and CurrentArea are shared state that is set before the area edits
 * and cleared after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Retro;
using Retro.Files;
using Retro.Managers;
using Retro.Structures;

namespace EchoesMenu
{
    class CWorldModification
    {
        /// <summary>
        /// Holds a world's display name, asset ID and the areas recorded for it. ModifyWorlds makes
        /// two of these per pak, one for light areas and one for dark areas, and both take the same
        /// MlvlID.
        /// </summary>
        public class World
        {
            /// <summary>
            /// Starts empty in the constructor and is filled only through AddArea, which ModifyArea
            /// calls once per area that is not the hub.
            /// </summary>
            public List<Area> Areas;
            public string Name;
            public ulong MlvlID;

            public World(string Name, ulong MlvlID)
            {
                this.Name = Name;
                this.MlvlID = MlvlID;
                Areas = new List<Area>();
            }

            public void AddArea(string Name, ulong MreaID)
            {
                Areas.Add(new Area(Name, MreaID));
            }

            public class Area
            {
                public string Name;
                public ulong MreaID;

                public Area(string Name, ulong MreaID)
                {
                    this.Name = Name;
                    this.MreaID = MreaID;
                }
            }
        }

        /// <summary>
        /// Holds the pak being edited in the current ModifyWorlds pass. It is assigned after
        /// OpenPak and set to null after saving, so SaveSTRGInPak can only run inside that loop.
        /// </summary>
        private static PAK CurrentPak;

        /// <summary>
        /// Each pass runs one pak from start to finish: open it, insert assets, edit the areas,
        /// save, and close. With a PakPrefix of "P" and i = 3, the file opened is Folder + "P3.pak"
        /// and the pak looked up is "P3".
        /// </summary>
        public static void ModifyWorlds(CArea MenuArea)
        {
            CGameManager.OpenAreas = true;
            for (int i = 1; i <= 5; i++)
            {
                // Open pak
                CMisc.WriteToConsole("Opening " + CSettings.PakPrefix + i + ".pak...");
                CAssetManager.OpenPak(CSettings.Folder + CSettings.PakPrefix + i + ".pak", true);
                // GetPak takes the name with no folder and no extension, matching the key that
                // OpenPak used.
                CurrentPak = CAssetManager.GetPak(CSettings.PakPrefix + i).Pak;
                // The shared assets (the hub area and its string table) go into every pak.
                foreach (ulong Asset in CMain.Assets)
                    CurrentPak.InsertFileAt(Asset, 0);

                // Get the CWorld and add the menu area
                CWorld World = CGameManager.Worlds[0];
                // Only Worlds[0] is edited in each pak. MenuArea is appended to its area list, so
                // the loop below must skip it or the hub would be edited like any other room.
                World.Areas.Add(MenuArea);

                CSettings.CurrentWorld = World;
                // The light and dark records share World.AssetID. They differ only in their names
                // and in which areas ModifyArea sorts into them.
                World LightWorld = new World(World.GetName(), World.AssetID);
                World DarkWorld = new World(World.GetDarkWorldName(), World.AssetID);
                CSettings.WorldData.Add(LightWorld);
                CSettings.WorldData.Add(DarkWorld);

                // MenuArea is the same object in every pass, so clearing dock 0 here drops the
                // links left from the previous pak. After the loop, dock 0 holds one link for each
                // area that passed the dock-state check.
                MenuArea.Docks[0].Connections.Clear();

                // Loop through each area in the world
                foreach (CArea Area in World.Areas)
                {
                    // Only if it's not the Menu Area
                    if (Area != MenuArea)
                        ModifyArea(World, Area, MenuArea, LightWorld, DarkWorld);
                }

                // Save all neccessary data
                CMisc.WriteToConsole("Saving " + CSettings.PakPrefix + i + ".pak...");
                // Everything is saved before the shared state is cleared and the game manager is
                // closed. The order matters because the next pass reopens a pak into the same
                // manager.
                CAssetManager.SaveAllPaks();
                CurrentPak = null;
                CSettings.CurrentWorld = null;
                CGameManager.Close();
            }
        }

        // The main area editing method, called for each room in each world
        private static void ModifyArea(CWorld World, CArea Area, CArea MenuArea, World LightWorld, World DarkWorld)
        {
            // CurrentArea stays set while this area is being edited, because CreateLayerSwitchMenu
            // reads CSettings.CurrentArea.AssetID to pick its exception.
            CMisc.WriteToConsole("Editing " + Area.GetName() + "...");
            CSettings.CurrentArea = Area;

            // The first room tries to set up the initial warp here
            if (CSettings.FirstWarpNotSet)
                CSubmenus.SetupMMUInitialWarp(World.AssetID, Area.AssetID, Area.GetName());

            List<CScriptObject> Docks = new List<CScriptObject>();

            // Determine if it's a dark room or not
            bool IsDarkWorld = false;

            List<CScriptObject> AreaLoadSpecialFunctions = new List<CScriptObject>();
            List<CScriptObject> ExistingLayerControllers = new List<CScriptObject>();
            List<CScriptObject> MemoryRelays = new List<CScriptObject>();

            // Loop through the scriptlayers to find the relevant instances
            foreach (CScriptLayer Layer in Area.Layers)
            {
                foreach (CScriptObject Obj in Layer.Instances)
                {
                    // Objects are sorted by type. If a room holds more than one REAA, the last one
                    // read decides IsDarkWorld. An SPFN is kept only when property 9 equals 62. An
                    // SLCT is kept only when property 10 equals this area's ID.
                    switch (Obj.Type)
                    {
                        case "DOCK": Docks.Add(Obj); break;
                        case "REAA": IsDarkWorld = (bool)Obj.Properties[9].Value; break;
                        case "SPFN": if ((int)Obj.Properties[9].Value == 62) AreaLoadSpecialFunctions.Add(Obj); break;
                        case "SLCT": if ((ulong)Obj.Properties[10].Value == Area.AreaID) ExistingLayerControllers.Add(Obj); break;
                        case "MRLY": MemoryRelays.Add(Obj); break;
                        default: break;
                    }
                }
            }

            // The area is recorded in the light or dark list before the dock check below, so it is
            // listed even if that check returns early.
            if (!IsDarkWorld)
                LightWorld.AddArea(Area.GetName(), Area.AssetID);
            else
                DarkWorld.AddArea(Area.GetName(), Area.AssetID);

            // only modify the area if all its other docks have the same state
            bool dockState = false;
            // The first connected dock whose property 11 is false sets dockState from its property
            // 12. Any later such dock with a different value ends the method with no menu added.
            // For example, values true, true, false return at the third dock. If no dock
            // qualifies, dockState stays false.
            bool isFirstLocal = false;
            foreach (CScriptObject obj in Docks)
            {
                if (!(bool)obj.Properties[11].Value)
                {
                    int index = (int)obj.Properties[9].Value;
                    if (Area.Docks[index].Connections.Count == 0) // do not count in this check docks that don't connect
                    {
                        continue;
                    }

                    bool worldState = (bool)obj.Properties[12].Value;
                    if (!isFirstLocal)
                    {
                        dockState = worldState;
                        isFirstLocal = true;
                    }
                    else
                    {
                        if (dockState != worldState)
                        {
                            return; // hallway will be copied from another with the same state
                        }
                    }
                }
            }

            // The area is updated before any new docks, layers or instances are added.
            Area.Update(); // Update before we add all the instances

            // Main dock that's connected to remaining areas
            CArea.CDock MenuDock = new CArea.CDock();
            // The new dock's only link points to dock 0 of the hub. The four coordinates are the
            // corners of a 5 by 5 square at z = 0.
            MenuDock.Connections.Add(new CArea.CDock.DockConnection(MenuArea.AreaID, 0)); // Connect to main hub menu
            MenuDock.Coordinates.Add(new float[] { 0f, 0f, 0f }); // Filler
            MenuDock.Coordinates.Add(new float[] { 0f, 5.0f, 0f }); // Filler
            MenuDock.Coordinates.Add(new float[] { 5.0f, 0f, 0f }); // Filler
            MenuDock.Coordinates.Add(new float[] { 5f, 5f, 0f }); // Filler
            Area.Docks.Add(MenuDock);

            // IndexOf returns the last position, because MenuDock was appended just above. That
            // gives the hub a link back to this room's new dock.
            MenuArea.Docks[0].Connections.Add(new CArea.CDock.DockConnection(Area.AreaID, Area.Docks.IndexOf(MenuDock))); // Make the first dock of the dock hub connect to this main dock


            #region Loader Layer

            // This layer is a placeholder and is replaced only in the dockState branch.
            // CreateLayerSwitchMenu receives it only in that case.
            CScriptLayer MenuLoadLoaderLayer = new CScriptLayer();

            // The loader layer starts active. In the dockState branch it is switched off and
            // loaded later by its own layer controller.
            CScriptLayer MenuLoaderLayer = new CScriptLayer() { Name = "Menu - Loader", Active = true };
            Area.Layers.Add(MenuLoaderLayer);

            #region Check if D-Pad Up pressed and open menu

            // Checks if there's been 5 button presses within 0.5 seconds.
            // Has to be in Loader layer as the player is unrestricted until this layer loads.
            CScriptObject OO_PIER = CMenuInstances.GetPlayerInAreaRelay();
            OO_PIER.SetName("Player In Area Relay - Enable ControllerAction");
            MenuLoaderLayer.AddInstance(OO_PIER);

            // CONT
            CScriptObject OO_CONT = CMenuInstances.GetControllerAction(0x3A);
            OO_CONT.SetName("Check for D-Pad Up press");
            MenuLoaderLayer.AddInstance(OO_CONT);

            // ACNT
            CScriptObject OO_ACNT = CMenuInstances.GetAdvancedCounter(0x4);
            OO_ACNT.SetName("Count D-Pad Up presses");
            MenuLoaderLayer.AddInstance(OO_ACNT);

            // SWCH
            CScriptObject OO_SWCH_LoadLoader = CMenuInstances.GetSwitch(true);
            OO_SWCH_LoadLoader.SetName("Load Menu");
            MenuLoaderLayer.AddInstance(OO_SWCH_LoadLoader);

            #region Timers
            // TIMR - Reset over half a second
            CScriptObject OO_TIMR_Reset = CMenuInstances.GetTimer(0.5f, false, false);
            OO_TIMR_Reset.SetName("Reset Counter if D-Pad not pressed quickly enough");
            MenuLoaderLayer.AddInstance(OO_TIMR_Reset);

            // TIMR - Overshoot prevention (if UpPressed during a cutscene, it will overshoot and keep going to the 5 max)
            CScriptObject OO_TIMR_Overshoot = CMenuInstances.GetTimer(0.1f, false, false);
            OO_TIMR_Overshoot.SetName("Stop Counter increasing TOO quickly (cutscene skip workaround)");
            MenuLoaderLayer.AddInstance(OO_TIMR_Overshoot);
            #endregion

            // This dock will always enter to load the menu dock
            CScriptObject OO_DOCK_Menu = CMenuInstances.GetDock(Area.Docks.IndexOf(MenuDock), World.Areas.IndexOf(Area));
            OO_DOCK_Menu.SetName("Menu Dock");
            MenuLoaderLayer.AddInstance(OO_DOCK_Menu);

            // RELY - 
            CScriptObject OO_RELY_ExitMenu = CMenuInstances.GetExitMenuRelay();
            OO_RELY_ExitMenu.SetName("Exit Menu");
            MenuLoaderLayer.AddInstance(OO_RELY_ExitMenu);

            // Connect everything together
            OO_PIER.AddConnection("Entered", "Activate", OO_CONT);
            OO_PIER.AddConnection("Exited", "Deactivate", OO_CONT);
            OO_CONT.AddConnection("Open", "Increment", OO_ACNT);
            OO_CONT.AddConnection("Open", "ResetAndStart", OO_TIMR_Reset);
            OO_ACNT.AddConnection("InternalState00", "Deactivate", OO_SWCH_LoadLoader);
            OO_ACNT.AddConnection("InternalState00", "ResetAndStart", OO_TIMR_Overshoot);
            OO_ACNT.AddConnection("MaxReached", "SetToZero", OO_SWCH_LoadLoader);
            OO_SWCH_LoadLoader.AddConnection("Open", "Deactivate", OO_CONT);
            OO_TIMR_Reset.AddConnection("Zero", "Reset", OO_ACNT);
            OO_TIMR_Overshoot.AddConnection("Zero", "Activate", OO_SWCH_LoadLoader);
            OO_DOCK_Menu.AddConnection("MaxReached", "Increment", OO_DOCK_Menu);
            // This overload targets an instance ID kept in CSettings rather than an object created
            // in this method.
            OO_RELY_ExitMenu.AddConnection("Zero", "Deactivate", CSettings.CameraID); // disable camera action
            OO_RELY_ExitMenu.AddConnection("Zero", "SetToZero", OO_DOCK_Menu); // disable this dock so it won't play the menu intro again
            OO_RELY_ExitMenu.AddConnection("Zero", "Activate", OO_CONT); // re-enable the controller action - after we reset the dock let's not count dpad presses during this reset
            #endregion

            // In this branch the loader layer starts inactive. A separate active layer loads it
            // and stops the area auto-load controller while the menu is open.
            if (dockState)
            {
                MenuLoaderLayer.Active = false;


                #region Loader Layer for loading Loader layer
                MenuLoadLoaderLayer = new CScriptLayer() { Name = "Menu - Load Loader", Active = true };
                Area.Layers.Add(MenuLoadLoaderLayer);

                // SLCT - Load Dock layer
                CScriptObject OO_SLCT_LoadDockLayer = CMenuInstances.GetScriptLayerController(Area.AreaID, Area.Layers.IndexOf(MenuLoaderLayer), true);
                OO_SLCT_LoadDockLayer.SetName("Load Dock Layer");
                MenuLoadLoaderLayer.AddInstance(OO_SLCT_LoadDockLayer);

                // RELY - for adding one to SLCT, sendable from layer
                CScriptObject OO_RELY_LoadLoader = CMenuInstances.GetPlayerInAreaRelay();
                OO_RELY_LoadLoader.SetName("Increment Load Loader");
                MenuLoadLoaderLayer.AddInstance(OO_RELY_LoadLoader);

                // ALCT - Loading controller for removing problems with loading while in menu
                CScriptObject OO_ALCT_Load = CMenuInstances.GetAreaAutoLoadController();
                OO_ALCT_Load.SetName("Disable Loading");
                MenuLoadLoaderLayer.AddInstance(OO_ALCT_Load);

                // DOOR
                CScriptObject OO_DOOR = CMenuInstances.GetDoor();
                OO_DOOR.SetName("Door to load Menu Dock");
                MenuLoadLoaderLayer.AddInstance(OO_DOOR);

                // SLCT
                OO_SLCT_LoadDockLayer.AddConnection("Arrived", "Play", OO_SLCT_LoadDockLayer);
                OO_SLCT_LoadDockLayer.AddConnection("Arrived", "Decrement", OO_SLCT_LoadDockLayer);

                OO_RELY_LoadLoader.AddConnection("Entered", "Increment", OO_SLCT_LoadDockLayer);
                // The relay deactivates itself on its first Entered message, so it increments the
                // controller only once.
                OO_RELY_LoadLoader.AddConnection("Entered", "Deactivate", OO_RELY_LoadLoader);

                // Opening the door increments the menu dock and closing it decrements it. The exit
                // relay closes the door and restarts auto-loading.
                OO_DOOR.AddConnection("Closed", "Decrement", OO_DOCK_Menu);
                OO_DOOR.AddConnection("Open", "Increment", OO_DOCK_Menu);

                OO_SWCH_LoadLoader.AddConnection("Open", "Stop", OO_ALCT_Load);
                OO_SWCH_LoadLoader.AddConnection("Open", "Open", OO_DOOR);

                OO_RELY_ExitMenu.AddConnection("Zero", "Close", OO_DOOR);
                OO_RELY_ExitMenu.AddConnection("Zero", "Start", OO_ALCT_Load);
                #endregion

                // The kept SPFN objects have their foreign links redirected, so whatever stopped
                // or started them now deactivates or activates the new auto-load controller. The
                // count is read once before the loop, so links added while it runs are not
                // visited.
                foreach (CScriptObject ScriptObject in AreaLoadSpecialFunctions)
                {
                    for (int i = 0, count = ScriptObject.ForeignConnections.Count; i < count; i++)
                    {
                        CScriptObject.CConnection Conn = ScriptObject.ForeignConnections[i];
                        if (Conn.Message == 1398034256) // Stop
                            CMisc.Connect(MenuLoadLoaderLayer, Conn, OO_ALCT_Load, 1145263190); // Deactivate
                        else if (Conn.Message == 1398035028) // Start
                            CMisc.Connect(MenuLoadLoaderLayer, Conn, OO_ALCT_Load, 1094931542); // Activate
                    }
                }
            }
            else
            {
                // When dockState is false there is no load-loader layer. Instead, opening the
                // switch zeroes every existing dock in the room and sets the menu dock to its
                // maximum.
                foreach (CScriptObject ScriptObject in Docks)
                    OO_SWCH_LoadLoader.AddConnection("Open", "SetToZero", ScriptObject);

                OO_SWCH_LoadLoader.AddConnection("Open", "SetToMax", OO_DOCK_Menu);
            }
            #endregion


            #region Layer Switching Layer

            // We create the Layer Switch Layer with its CGuiMenu (and assets)
            CScriptLayer MenuLayerSwitchLayer = CreateLayerSwitchMenu(Area, dockState ? MenuLoadLoaderLayer : MenuLoaderLayer, ExistingLayerControllers, MemoryRelays);
            

            // SLCT - Load Layer Switch Layer
            CScriptObject OO_SLCT_OpenLayerSwitchMenu = CMenuInstances.GetScriptLayerController(Area.AreaID, Area.Layers.IndexOf(MenuLayerSwitchLayer), true);
            // The controller targets the layer switch layer's index. CreateLayerSwitchMenu has
            // already appended that layer to Area.Layers.
            OO_SLCT_OpenLayerSwitchMenu.SetName("Layer Menu ScriptLayerController");
            MenuLoaderLayer.AddInstance(OO_SLCT_OpenLayerSwitchMenu);

            CScriptObject OO_RELY_OpenLaySwitMenu = CMenuInstances.GetRelay();
            // The relay takes the fixed ID CSettings.MenuLayerInstanceID instead of a generated
            // one, so the same ID reaches the relay in every edited area.
            OO_RELY_OpenLaySwitMenu.ID = CSettings.MenuLayerInstanceID;
            OO_RELY_OpenLaySwitMenu.SetName("Layer Menu Relay");
            MenuLoaderLayer.AddInstance(OO_RELY_OpenLaySwitMenu);


            // RELY
            OO_RELY_OpenLaySwitMenu.AddConnection("Zero", "Close", OO_SWCH_LoadLoader); // re-close the Load Loader just in case we opened it
            // Firing the relay loads the layer menu through the controller, hides the main menu
            // and shows the loading pane. The controller hides the pane again when it arrives.
            OO_RELY_OpenLaySwitMenu.AddConnection("Zero", "Increment", OO_SLCT_OpenLayerSwitchMenu);
            OO_RELY_OpenLaySwitMenu.AddConnection("Zero", "Deactivate", CSettings.MainMenu); // deactivate main menu
            OO_RELY_OpenLaySwitMenu.AddConnection("Zero", "Activate", CSettings.LoadingPane); // activate other menu loading pane

            // SLCT
            OO_SLCT_OpenLayerSwitchMenu.AddConnection("Arrived", "Deactivate", CSettings.LoadingPane); // Deactivate loading pane
            OO_SLCT_OpenLayerSwitchMenu.AddConnection("Arrived", "Play", OO_SLCT_OpenLayerSwitchMenu);
            OO_SLCT_OpenLayerSwitchMenu.AddConnection("Arrived", "Decrement", OO_SLCT_OpenLayerSwitchMenu);
            #endregion


            #region Misc

            // Exceptions and hacks!
            if (CSettings.DoExceptions)
            {
                // Exceptions apply only when DoExceptions is set, and each one is keyed to one
                // specific area asset ID.
                if (Area.AssetID == 0xDF073157)
                {
                    OO_RELY_ExitMenu.AddConnection("Zero", "SetToMax", 0x3D000Au);
                    OO_RELY_ExitMenu.AddConnection("Zero", "Deactivate", 0x3D0008u);
                }
                else if (Area.AssetID == 0xC0113CE8)
                {
                    CScriptLayer SpiderballLayer = Area.GetLayer("Load during Spiderball Battle, Unload Post-Pickup Cinematic");
                    // The shared EnableMMULayer instance is added to the named layer, and opening
                    // the load switch increments it.
                    SpiderballLayer.AddInstance(CSettings.EnableMMULayer);
                    OO_SWCH_LoadLoader.AddConnection("Open", "Increment", CSettings.EnableMMULayer); // add to MMU state
                }
                else if (Area.AssetID == 0x5D3A0001)
                {
                    CScriptLayer SaveLayer = Area.GetLayer("Dark Samus Battle 2");
                    SaveLayer.AddInstance(CSettings.EnableMMULayer);
                    OO_SWCH_LoadLoader.AddConnection("Open", "Increment", CSettings.EnableMMULayer); // add to MMU state
                }
                else if (Area.AssetID == 0x70E48580)
                {
                    // In this area the named layer is simply turned off, with no new links added.
                    Area.GetLayer("Echo Bot").Active = false;
                }
            }

            // This line is reached only on the full path, after all instances for the area have
            // been added.
            CSettings.CurrentArea = null;
            #endregion
        }

        /// <summary>
        /// Builds a menu of the area's own layers. Layers whose names start with "Menu", the
        /// "Default" layer, and layers with no instances and no assets are all skipped. Each kept
        /// layer gets a controller, and outside the excepted area it also gets a switch plus a 0.01
        /// s timer inside the layer that opens the switch. The switch therefore shows whether that
        /// layer is loaded.
        /// </summary>
        private static CScriptLayer CreateLayerSwitchMenu(CArea Area, CScriptLayer MenuLoaderLayer, List<CScriptObject> ExistingLayerControllers, List<CScriptObject> MemoryRelays)
        {
            // Loop through the layers to get the data required
            List<string> LayerNames = new List<string>();
            List<CScriptObject> LayerSwitches = new List<CScriptObject>();
            List<CScriptObject> LayerSwitchLayerControllers = new List<CScriptObject>();

            foreach (CScriptLayer Layer in Area.Layers)
            {
                if (Layer.Name.StartsWith("Menu"))
                    continue;

                if (Layer.Name == "Default")
                    continue;

                if (Layer.Instances.Count == 0 && Layer.Assets.Count == 0)
                    continue;

                string LayerName = Layer.Name;
                // The index is taken before the new layer is appended at the end, so it stays
                // valid for every kept layer.
                int LayerID = Area.Layers.IndexOf(Layer);
                LayerNames.Add(LayerName);

                CScriptObject LayerController = CMenuInstances.GetScriptLayerController(Area.AreaID, LayerID, false);
                LayerController.SetName("Switch Layer " + LayerID);
                // LayerNames and LayerSwitchLayerControllers grow together, one entry per kept
                // layer. LayerSwitches is not filled in the excepted area, so there it can be
                // shorter.
                LayerSwitchLayerControllers.Add(LayerController);

                // After 0.01 seconds, turn on SWCH
                if (CSettings.DoExceptions && CSettings.CurrentArea.AssetID == 0x914F1381)
                { }
                else
                {
                    // The switch goes into the layer passed in, not into the layer it reports on,
                    // so it exists even when that layer is unloaded.
                    CScriptObject LayerSwitch = CMenuInstances.GetSwitch();
                    LayerSwitch.SetName("Is Layer " + LayerID + " on?");
                    MenuLoaderLayer.AddInstance(LayerSwitch);
                    LayerSwitches.Add(LayerSwitch);

                    CScriptObject Timer = CMenuInstances.GetTimer(0.01f, true, false);
                    Timer.SetName("Layer is on");
                    Layer.AddInstance(Timer);
                    Timer.AddConnection("Zero", "Open", LayerSwitch);

                    foreach (CScriptObject ScriptObject in ExistingLayerControllers)
                    {
                        // Existing controllers that target this layer through property 11 are
                        // mirrored onto the switch: a Decrement closes it and an Increment opens
                        // it. This keeps the switch in step with changes made by the room's own
                        // scripts.
                        if ((int)ScriptObject.Properties[11].Value == LayerID)
                        {
                            for (int i = 0, count = ScriptObject.ForeignConnections.Count; i < count; i++)
                            {
                                CScriptObject.CConnection Conn = ScriptObject.ForeignConnections[i];
                                if (Conn.Message == 1145389906) // Decrement
                                    CMisc.Connect(MenuLoaderLayer, Conn, LayerSwitch, 1129074515); // Close
                                else if (Conn.Message == 1229865810) // Increment
                                    CMisc.Connect(MenuLoaderLayer, Conn, LayerSwitch, 1330660686); // Open
                            }
                        }
                    }
                }
            }


            // The menu layer starts inactive. ModifyArea loads it through the controller it
            // creates from this layer's index.
            CScriptLayer MenuLayerSwitchLayer = new CScriptLayer() { Name = "Menu - Layer Switch Layer", Active = false };
            Area.Layers.Add(MenuLayerSwitchLayer);

            #region GUI TREE - LAYER SWITCH MENU

            #region GUI ELEMENTS
            // GUNM
            CScriptObject OO_GUNM_LayerMenu = CMenuInstances.GetGuiMenu();
            OO_GUNM_LayerMenu.SetName("Layer Menu");
            MenuLayerSwitchLayer.AddInstance(OO_GUNM_LayerMenu);

            // RELY
            CScriptObject OO_RELY_LayerMenuOccRelay = CMenuInstances.GetOcclusionRelay();
            OO_RELY_LayerMenuOccRelay.SetName("Layer Menu Occlusion Relay");
            MenuLayerSwitchLayer.AddInstance(OO_RELY_LayerMenuOccRelay);

            // A change in the occlusion relay's internal state activates the GUI menu.
            OO_RELY_LayerMenuOccRelay.AddConnection("InternalState01", "Activate", OO_GUNM_LayerMenu);
            #endregion


            // this should be a convenient place to store our STRG
            UInt64 StrgID = CMain.GetAssetID();
            SaveSTRGInPak(Area, StrgID);

            // LayerNames and LayerSwitchLayerControllers have one entry per kept layer, in the
            // same order. LayerSwitches is filled only outside the excepted area.
            CMenuCreation.CreateAreaMenu(OO_GUNM_LayerMenu, OO_RELY_LayerMenuOccRelay, MenuLayerSwitchLayer, LayerNames, LayerSwitches, LayerSwitchLayerControllers, MemoryRelays, StrgID);

            #endregion

            return MenuLayerSwitchLayer;
        }

        private static void SaveSTRGInPak(CArea Area, UInt64 StrgID)
        {
            // inserts file into pak
            CurrentPak.InsertFileAt(StrgID, Area.AssetID);
            // Removing the ID from CMain.Assets stops the shared-asset loop in ModifyWorlds from
            // inserting this table into later paks.
            CMain.Assets.Remove(StrgID);
        }
    }
}
