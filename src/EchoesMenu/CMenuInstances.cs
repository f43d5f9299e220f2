/*
 * Creates the script objects the menus use from the type templates held by CScriptObjectManager.
 * Each public factory calls GetInstance, which copies every template property with a zero value
 * from GetZeroValue, turns on any Active property and takes the next ID from the shared
 * CSettings.InstanceID counter. The factories then set the few properties their object needs. Only
 * GetExitMenuRelay uses a fixed ID instead of the counter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Retro.Managers;
using Retro.Structures;

namespace EchoesMenu
{
    /// <summary>
    /// Builds the script objects the menus are made of, each from the loaded template of its type.
    /// </summary>
    class CMenuInstances
    {
        #region Generic
        /// <summary>
        /// An object of that type with the next instance ID: every property at its zero value,
        /// struct entries holding their child counts, and Active set.
        /// </summary>
        public static CScriptObject GetInstance(string Type)
        {
            // Post-increment: the object gets the counter's current value and the counter moves on
            // by one, so consecutive calls get consecutive IDs.
            return GetInstance(Type, CSettings.InstanceID++);
        }

        private static CScriptObject GetInstance(string Type, uint ID)
        {
            CScriptObjectManager.CScriptObjectData Data = CScriptObjectManager.GetObjectData(Type);

            CScriptObject Object = new CScriptObject() { Type = Type, ID = ID };
            // Properties keep the template's order, name, type, ID and specification; only the
            // value is new.
            foreach (CScriptObjectManager.CPropertyData Property in Data.Properties)
                Object.Properties.Add(new CScriptObject.CProperty(Property.Name, Property.Type, Property.ID, GetZeroValue(Property), Property.Specification));

            // Every property named Active is set, not just the first. Callers such as the loading
            // pane switch it back to false afterwards.
            foreach (CScriptObject.CProperty Property in Object.Properties)
                if (Property.Name == "Active")
                    Property.Value = true;

            // The template's name is the default; callers rename the object with SetName.
            Object.SetName(Data.Name);
            return Object;
        }

        private static object GetZeroValue(CScriptObjectManager.CPropertyData Property)
        {
            switch (Property.Type)
            {
                case CScriptObject.EPropertyType.Struct:
                // Struct entries hold their child count, parsed from the specification. A
                // specification that is not a whole number makes int.Parse throw FormatException.
                case CScriptObject.EPropertyType.StructNoCount: return int.Parse(Property.Specification);
                // The boxed type matters to code that casts the value back. Long and Sound are
                // int, File is ulong and Enum is uint, so an (int) cast on a File value throws
                // InvalidCastException.
                case CScriptObject.EPropertyType.Long: return 0;
                case CScriptObject.EPropertyType.Float: return 0f;
                case CScriptObject.EPropertyType.Bool: return false;
                case CScriptObject.EPropertyType.String: return "";
                case CScriptObject.EPropertyType.Vector3f: return new float[3];
                // Transparent black: every channel, alpha included, is 0.
                case CScriptObject.EPropertyType.Color: return Color.FromArgb(0, 0, 0, 0);
                case CScriptObject.EPropertyType.File: return 0UL;
                case CScriptObject.EPropertyType.Enum: return 0u;
                case CScriptObject.EPropertyType.Sound: return 0;
                default: return new byte[0];
            }
        }
        #endregion

        #region Objects
        public static CScriptObject GetPlayerInAreaRelay()
        {
            return GetInstance("PIER");
        }

        public static CScriptObject GetControllerAction(int Command)
        {
            CScriptObject Object = GetInstance("CONT");
            Object.GetProperty("Command").Value = Command;
            return Object;
        }

        public static CScriptObject GetAdvancedCounter(int MaxValue)
        {
            CScriptObject Object = GetInstance("ACNT");
            Object.GetProperty("MaxValue").Value = MaxValue;
            return Object;
        }

        public static CScriptObject GetSwitch(bool Open = false)
        {
            CScriptObject Object = GetInstance("SWCH");
            // Open defaults to false, so the switch starts closed.
            Object.GetProperty("IsOpen").Value = Open;
            return Object;
        }

        public static CScriptObject GetTimer(float Time, bool AutoStart, bool Loop)
        {
            CScriptObject Object = GetInstance("TIMR");
            Object.GetProperty("Time").Value = Time;
            Object.GetProperty("AutoStart").Value = AutoStart;
            Object.GetProperty("Loop").Value = Loop;
            return Object;
        }

        public static CScriptObject GetDock(int Dock, int Area)
        {
            CScriptObject Object = GetInstance("DOCK");
            Object.GetProperty("DockNumber").Value = Dock;
            Object.GetProperty("AreaNumber").Value = Area;
            return Object;
        }

        /// <summary>
        /// Every area's exit relay has the same ID, so the hub's "Exit" entry reaches the one of
        /// the area the player is in.
        /// </summary>
        public static CScriptObject GetExitMenuRelay()
        {
            // The fixed ID takes the place of the counter's next value, so the counter is not
            // advanced here.
            return GetInstance("RELY", CSettings.MenuExitInstanceID);
        }

        public static CScriptObject GetScriptLayerController(ulong AreaID, int Layer, bool Dynamic)
        {
            CScriptObject Object = GetInstance("SLCT");
            Object.GetProperty("AreaID").Value = AreaID;
            Object.GetProperty("LayerNumber").Value = Layer;
            // Layer is an index into the area's layer list; the area layer menu reads it back from
            // LayerNumber with an (int) cast to pick entry colours.
            Object.GetProperty("IsDynamic").Value = Dynamic;
            return Object;
        }

        public static CScriptObject GetRelay()
        {
            return GetInstance("RELY");
        }

        public static CScriptObject GetAreaAutoLoadController()
        {
            return GetInstance("ALCT");
        }

        public static CScriptObject GetDoor()
        {
            return GetInstance("DOOR");
        }

        public static CScriptObject GetGuiMenu()
        {
            return GetInstance("GUNM");
        }

        public static CScriptObject GetOcclusionRelay()
        {
            return GetInstance("OCCL");
        }
        #endregion
    }
}
