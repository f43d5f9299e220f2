using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using EchoesMenu;
using Retro;
using Retro.Files;
using Retro.Managers;
using Retro.Structures;
using Xunit;

// The library keeps its state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EchoesMenu.Tests
{
    /// <summary>
    /// Builds game files with the project's own writers.
    /// </summary>
    static class TestGame
    {
        public static readonly ulong DarkAreaID = 0x70E48580;

        /// <summary>
        /// Starts from nothing open, with the program's templates loaded for Echoes.
        /// </summary>
        public static void Setup()
        {
            CXmlManager.TemplatePath = "EchoesMenu.Templates.";
            CXmlManager.InternalAssembly = typeof(CMain).Assembly;
            CGameManager.Close();
            CGameManager.OpenAreas = true;
            CGameManager.SetVersion(CGameManager.EGameVersion.Echoes);
        }

        public static string TempFolder()
        {
            string Folder = Path.Combine(Path.GetTempPath(), "EchoesMenuTests", Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Folder);
            return Folder;
        }

        public static CScriptObject Object(string Type, uint ID, params (string Name, object Value)[] Values)
        {
            CScriptObject Object = CMenuInstances.GetInstance(Type);
            Object.ID = ID;
            foreach ((string Name, object Value) in Values)
                Object.GetProperty(Name).Value = Value;
            Object.UpdateName();
            return Object;
        }

        public static byte[] BaseArea()
        {
            using (Stream Resource = typeof(CMain).Assembly.GetManifestResourceStream(CSettings.BaseMreaPath))
                return Misc.ConvertStreamToMemoryStream(Resource).ToArray();
        }

        /// <summary>
        /// The area's layers written into the base area with the MREA writer.
        /// </summary>
        public static byte[] AreaFile(CArea Area, bool Compress)
        {
            CAssetManager.SaveFile(BaseArea(), Area.AssetID, "MREA", false);
            MREA File = new MREA(Area.AssetID);
            File.SaveArea(Area);
            MemoryStream Stream = new MemoryStream();
            File.Write(Stream, Compress);
            return Stream.ToArray();
        }

        public static byte[] Save(Action<Stream> Writer)
        {
            MemoryStream Stream = new MemoryStream();
            Writer(Stream);
            return Stream.ToArray();
        }

        /// <summary>
        /// A world built in memory (CWorld opens itself when constructed, so it is left unconstructed).
        /// </summary>
        public static CWorld World(params CArea[] Areas)
        {
            CWorld World = (CWorld)RuntimeHelpers.GetUninitializedObject(typeof(CWorld));
            World.Areas = new List<CArea>(Areas);
            World.MemoryRelays = new List<CWorld.CMemoryRelay>();
            World.unknown7 = 1;
            return World;
        }

        public static CArea Area(ulong AssetID, ulong AreaID, params (string Name, bool Active, CScriptObject[] Objects)[] Layers)
        {
            CArea Area = new CArea(AssetID) { AreaID = AreaID, InternalName = "Area " + AreaID.ToString("X"), GeneratedObjects = new CScriptLayer() };
            foreach ((string Name, bool Active, CScriptObject[] Objects) in Layers)
                Area.Layers.Add(new CScriptLayer() { Name = Name, Active = Active, Instances = new List<CScriptObject>(Objects) });
            return Area;
        }

        public static CArea.CDock Dock(params (ulong AreaID, int Dock)[] Connections)
        {
            CArea.CDock Dock = new CArea.CDock();
            foreach ((ulong AreaID, int Number) in Connections)
                Dock.Connections.Add(new CArea.CDock.DockConnection(AreaID, Number));
            Dock.Coordinates.Add(new float[] { 1f, 2f, 3f });
            return Dock;
        }

        /// <summary>
        /// Writes a pak holding the given files, its main file the world. The pak starts as an
        /// empty header, and the PAK writer adds the files.
        /// </summary>
        public static void WritePak(string PakPath, ulong WorldID, string WorldName, Dictionary<ulong, (string Type, byte[] Data)> Files)
        {
            using (FileStream Stream = new FileStream(PakPath, FileMode.Create))
            {
                Stream.WriteInt((int)PAK.VersionEnum.ONE);
                Stream.WriteInt(0);
                Stream.WriteInt(0);
                Stream.WriteInt(0);
            }

            PAK Pak = new PAK(PakPath);
            Pak.MainFiles.Add(new PAK.CMainFile() { Type = "MLVL", Name = WorldName, ID = WorldID });
            foreach (KeyValuePair<ulong, (string Type, byte[] Data)> File in Files)
            {
                CAssetManager.SaveFile(File.Value.Data, File.Key, File.Value.Type, false);
                Pak.InsertFileAt(File.Key, 0);
            }
            Pak.Write(false);
            CGameManager.Close();
        }

        /// <summary>
        /// A pak holding one world of the given areas, each with its MREA and name.
        /// </summary>
        public static void WriteWorldPak(string PakPath, ulong WorldID, params CArea[] Areas)
        {
            Dictionary<ulong, (string, byte[])> Files = new Dictionary<ulong, (string, byte[])>();
            CWorld World = TestGame.World(Areas);
            World.WorldName = new CStringTable() { AssetID = WorldID + 1 };
            World.WorldName.AddString(null, "World " + WorldID.ToString("X"));
            Files[WorldID + 1] = ("STRG", Save(S => World.WorldName.Save(S)));
            foreach (CArea Area in Areas)
            {
                Area.Name = new CStringTable() { AssetID = Area.AssetID + 1 };
                Area.Name.AddString(null, "Room " + Area.AssetID.ToString("X"));
                Files[Area.AssetID + 1] = ("STRG", Save(S => Area.Name.Save(S)));
                Files[Area.AssetID] = ("MREA", AreaFile(Area, true));
            }
            Files[WorldID] = ("MLVL", Save(S => MLVL.SaveWorld(S, World)));
            WritePak(PakPath, WorldID, "World" + WorldID.ToString("X"), Files);
        }

        /// <summary>
        /// Standard.ntwk with TweakGame naming the pak prefix, and five paks of two areas each: a
        /// light one and a dark one (0x70E48580, with an "Echo Bot" layer) docked to each other.
        /// </summary>
        public static void WriteGameFolder(string Folder, string Prefix)
        {
            Setup();
            CScriptObject TweakGame = Object("TWGM", 1, ("Name", "TweakGame"), ("PakPrefix", Prefix));
            CTWK.WriteTweaks(new List<CScriptObject>() { TweakGame }, Folder + "Standard.ntwk");

            for (int i = 1; i <= 5; i++)
            {
                ulong Base = (ulong)i << 24;
                ulong LightID = Base + 0x100, DarkID = Base + 0x200;

                CScriptObject LightDock = Object("DOCK", 0x10, ("DockNumber", 0), ("AreaNumber", 0));
                CScriptObject Controller = Object("SLCT", 0x11, ("AreaID", LightID), ("LayerNumber", 1));
                CScriptObject Loader = Object("RELY", 0x12);
                Loader.AddConnection("Zero", "Increment", Controller);
                CArea Light = Area(Base + 0x10, LightID,
                    ("Default", true, new[] { LightDock, Object("MRLY", 0x13), Controller, Loader }),
                    ("Boss", false, new[] { Object("RELY", 0x14) }));
                Light.Docks.Add(Dock((DarkID, 0)));

                // The dark area's docks lead to the other world, so it gets the Load Loader layer.
                CScriptObject DarkDock = Object("DOCK", 0x20, ("DockNumber", 0), ("AreaNumber", 1), ("WorldState", true));
                CScriptObject Function = Object("SPFN", 0x21, ("Function", 62));
                CScriptObject Stopper = Object("RELY", 0x22);
                Stopper.AddConnection("Zero", "Stop", Function);
                CArea Dark = Area(i == 1 ? DarkAreaID : Base + 0x20, DarkID,
                    ("Default", true, new[] { DarkDock, Object("REAA", 0x23, ("DarkWorld", true)), Function, Stopper }),
                    ("Echo Bot", true, new[] { Object("RELY", 0x24) }),
                    ("Empty", true, new CScriptObject[0]));
                Dark.Docks.Add(Dock((LightID, 0)));

                WriteWorldPak(Folder + Prefix + i + ".pak", Base + 1, Light, Dark);
            }
        }
    }
}
