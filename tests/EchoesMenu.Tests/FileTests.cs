/*
 * Exercises world, area, pak and asset-manager round trips with xUnit. Files are built with
 * TestGame helpers, opened through CAssetManager, MLVL, MREA or PAK, and checked item by item;
 * many are then written again and compared byte for byte with what was read. Every test starts
 * with TestGame.Setup, directly or through WritePak, since CGameManager, CAssetManager and
 * CStructureManager are used through static members shared across tests. The MREA tests store each
 * file they open as asset 0x99, so each OpenFile call replaces the one before.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Retro;
using Retro.Files;
using Retro.Managers;
using Retro.Structures;
using Xunit;

namespace EchoesMenu.Tests
{
    public class MLVLTests
    {
        /// <summary>
        /// Asset ID of the world file; the opened world's name is built from it in hex, giving
        /// "World 100" for 0x100.
        /// </summary>
        private const ulong WorldID = 0x100;

        /// <summary>
        /// A pak with a world of two areas: area 0x10 has two layers with their own assets and a
        /// dock to area 0x20, which docks back and is attached to it.
        /// </summary>
        private static string WritePak()
        {
            TestGame.Setup();
            // Asset 0x1000 with area ID 0x10, so it reads back as "Room 1000" with AreaID 0x10;
            // each tuple is one layer: name, active flag, objects.
            CArea First = TestGame.Area(0x1000, 0x10, ("Default", true, new CScriptObject[0]), ("Boss", false, new CScriptObject[0]));
            // Layer assets go into a layer's list, while 0xC1 is added to the area itself, and
            // each is checked in its own place after opening.
            First.Layers[0].AddAsset(0xA1, "TXTR");
            First.Layers[1].AddAsset(0xB1, "CMDL");
            First.Layers[1].AddAsset(0xB2, "PART");
            First.Assets.Add(new CDependency(0xC1, "CSKR"));
            // Connects to area 0x20, dock 1, which is Second's second dock, the one that leads
            // back to area 0x10, dock 0.
            First.Docks.Add(TestGame.Dock((0x20, 1)));
            CArea Second = TestGame.Area(0x2000, 0x20, ("Default", true, new CScriptObject[0]));
            // Second's first dock has no connections, which is why its returning dock sits at
            // index 1.
            Second.Docks.Add(TestGame.Dock());
            Second.Docks.Add(TestGame.Dock((0x10, 0)));
            Second.ConnectedAreas.Add(0x10);

            string Path = TestGame.TempFolder() + "World.pak";
            TestGame.WriteWorldPak(Path, WorldID, First, Second);
            return Path;
        }

        private static CWorld Open(string Path)
        {
            // OpenAreas is false only while the pak opens and is set back to true afterwards, so
            // later tests see it true; the first world found is returned.
            CGameManager.OpenAreas = false;
            CAssetManager.OpenPak(Path, true);
            CGameManager.OpenAreas = true;
            return CGameManager.Worlds[0];
        }

        [Fact]
        public void WorldOpensWithItsAreasLayersAndDocksAndWritesBackTheSameBytes()
        {
            string Path = WritePak();
            // The world's bytes as stored in the pak, taken before anything is opened, are the
            // reference for the final comparison.
            byte[] File = new PAK(Path).GetFile(WorldID);
            // Asking for Corruption before the pak is opened must throw; once it is open, the
            // version must read as Echoes.
            Assert.ThrowsAny<System.Exception>(() => CGameManager.SetVersion(CGameManager.EGameVersion.Corruption));

            CWorld World = Open(Path);
            Assert.Equal(CGameManager.EGameVersion.Echoes, CGameManager.GetVersion());
            Assert.Equal("World 100", World.GetName());
            Assert.Equal(new ulong[] { 0x10, 0x20 }, World.Areas.Select(A => A.AreaID));
            CArea First = World.Areas[0], Second = World.Areas[1];
            Assert.Equal("Room 1000", First.GetName());
            // Layer names and active flags must come back in order, including the inactive Boss
            // layer.
            Assert.Equal(new[] { ("Default", true), ("Boss", false) }, First.Layers.Select(L => (L.Name, L.Active)));
            Assert.Equal(new ulong[] { 0xA1 }, First.Layers[0].Assets.Select(D => D.AssetID));
            Assert.Equal(new[] { "CMDL", "PART" }, First.Layers[1].Assets.Select(D => D.Type));
            Assert.Equal(new ulong[] { 0xC1 }, First.Assets.Select(D => D.AssetID));
            Assert.Equal((0x20UL, 1), (First.Docks[0].Connections[0].AreaID, First.Docks[0].Connections[0].DockNumber));
            Assert.Empty(Second.Docks[0].Connections);
            Assert.Equal(0x10UL, Second.Docks[1].Connections[0].AreaID);
            Assert.Equal(new ulong[] { 0x10 }, Second.ConnectedAreas);
            Assert.Equal(new float[] { 1f, 2f, 3f }, Second.Docks[1].Coordinates[0]);

            // The pak pads its files to 32 bytes.
            byte[] Saved = TestGame.Save(S => MLVL.SaveWorld(S, World));
            // Example: if SaveWorld gave 0x45 bytes, the pak would hold 0x60, so 0x1B zero bytes
            // are appended before comparing.
            Assert.Equal(File, Saved.Concat(new byte[Misc.GetPaddingLength(Saved.Length, 32)]));
        }

        [Fact]
        public void AddedAreaAndLayerAreKept()
        {
            string Path = WritePak();
            CWorld World = Open(Path);
            // The new layer becomes area 0x20's second layer, index 1, and gets its own asset.
            World.Areas[1].Layers.Add(new CScriptLayer() { Name = "Menu", Active = false });
            World.Areas[1].Layers[1].AddAsset(0xD1, "STRG");
            // A third area docking to area 0x20, dock 0, checked after the reload through its
            // layer name and dock target.
            CArea Hub = new CArea(0x3000) { AreaID = 0x30 };
            Hub.Layers.Add(new CScriptLayer() { Name = "Hub" });
            Hub.Docks.Add(TestGame.Dock((0x20, 0)));
            World.Areas.Add(Hub);
            // The world is saved back into the same pak and closed before reopening, so the checks
            // run on a world read again from the saved file.
            CAssetManager.SaveAllPaks();
            CGameManager.Close();

            World = Open(Path);
            Assert.Equal(3, World.Areas.Count);
            Assert.Equal(new[] { ("Default", true), ("Menu", false) }, World.Areas[1].Layers.Select(L => (L.Name, L.Active)));
            Assert.Equal(0xD1UL, World.Areas[1].Layers[1].Assets.Single().AssetID);
            Assert.Equal(("Hub", 0x20UL), (World.Areas[2].Layers[0].Name, World.Areas[2].Docks[0].Connections[0].AreaID));
        }

        [Fact]
        public void OtherFilesAndVersionsAreRefused()
        {
            TestGame.Setup();
            // Each eight-byte file is stored under its own ID so the MLVL constructor, given only
            // an ID, reads it back; the two differ in their leading and trailing bytes, and only
            // the second passes the file check and reaches a version error.
            CAssetManager.SaveFile(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 0, 0, 0, 0x17 }, 1, "MLVL", false);
            Assert.Throws<Misc.WrongFileException>(() => new MLVL(1));
            CAssetManager.SaveFile(new byte[] { 0xDE, 0xAF, 0xBA, 0xBE, 0, 0, 0, 0x1A }, 2, "MLVL", false);
            Assert.Throws<Misc.UnsupportedVersionException>(() => new MLVL(2));
        }
    }

    public class MREATests
    {
        /// <summary>
        /// Stores the bytes as MREA asset 0x99 and opens them into a fresh area; the reader is
        /// handed back so callers can inspect its sections or write again.
        /// </summary>
        private static CArea OpenFile(byte[] File, out MREA Reader)
        {
            CAssetManager.SaveFile(File, 0x99, "MREA", false);
            Reader = new MREA(0x99);
            CArea Area = new CArea(0x99);
            Reader.OpenArea(Area);
            return Area;
        }

        private static CArea TwoLayerArea()
        {
            // Timer (ID 1) and Relay (ID 2) end up on different layers, so the connection checked
            // after reloading crosses layers.
            CScriptObject Timer = TestGame.Object("TIMR", 1, ("Time", 0.5f), ("Loop", true));
            CScriptObject Relay = TestGame.Object("RELY", 2, ("Name", "Relay"));
            Timer.AddConnection("Zero", "Activate", Relay);
            CArea Area = TestGame.Area(0x99, 1, ("Default", true, new[] { Timer }), ("Second", true, new[] { Relay }));
            // Generated objects are kept apart from the layers; ID 3 is looked for there after
            // each reload.
            Area.GeneratedObjects.AddInstance(TestGame.Object("SWCH", 3));
            return Area;
        }

        [Fact]
        public void AreaComesBackTheSameCompressedOrNot()
        {
            TestGame.Setup();
            CArea Area = TwoLayerArea();
            MREA Reader;
            OpenFile(TestGame.BaseArea(), out Reader);
            // An untouched section with data in it: the collision section.
            byte[] Collision = Enumerable.Range(0, 0x600).Select(i => (byte)(i / 3)).ToArray();
            // Each value i/3 repeats three times (0, 0, 0, 1, 1, 1, …), a pattern compression can
            // shrink, which the length check below relies on.
            Reader.Sections[(int)Reader.SectionNumbers[3]] = Collision;
            // SaveArea puts the two-layer area into the base reader; the collision section set
            // above must survive untouched, which the loop checks.
            Reader.SaveArea(Area);
            byte[] Stored = TestGame.Save(S => Reader.Write(S, false));
            byte[] Compressed = TestGame.Save(S => Reader.Write(S, true));
            Assert.True(Compressed.Length < Stored.Length);

            // Both the stored and the compressed file must open to the same objects and the same
            // collision bytes.
            foreach (byte[] File in new[] { Stored, Compressed })
            {
                CArea Back = OpenFile(File, out Reader);
                Assert.Equal(new[] { 1u, 2u }, Back.Layers.SelectMany(L => L.Instances).Select(O => O.ID));
                Assert.Equal(0.5f, Back.Layers[0].Instances[0].GetProperty("Time").Value);
                Assert.Equal("Relay", Back.Layers[1].Instances[0].Name);
                Assert.Equal(2u, Back.Layers[0].Instances[0].Connections.Single().TargetID);
                Assert.Equal(3u, Back.GeneratedObjects.Instances.Single().ID);
                Assert.Equal(Collision, Reader.Sections[(int)Reader.SectionNumbers[3]]);
                Reader.SaveArea(Back);
                // Saving the reopened area uncompressed must give exactly Stored, whichever form
                // it was read from, so a read and write loses nothing.
                Assert.Equal(Stored, TestGame.Save(S => Reader.Write(S, false)));
            }
        }

        [Fact]
        public void AddedLayerGetsASectionAndTheLaterSectionsMove()
        {
            TestGame.Setup();
            MREA Reader;
            CArea Area = OpenFile(TestGame.AreaFile(TwoLayerArea(), false), out Reader);
            // A copy, so the baseline can't follow later changes to the reader's array; the
            // section count is also taken before the new layer exists.
            uint[] Before = (uint[])Reader.SectionNumbers.Clone();
            int Sections = Reader.Sections.Count;

            // The new layer has no name or active flag set and holds one DOOR object with ID 4.
            Area.Layers.Add(new CScriptLayer() { Instances = new List<CScriptObject>() { TestGame.Object("DOOR", 4) } });
            Reader.SaveArea(Area);
            // OpenFile replaces Reader, so the checks below look at the section layout of the file
            // just written.
            CArea Back = OpenFile(TestGame.Save(S => Reader.Write(S, true)), out Reader);

            Assert.Equal(Sections + 1, Reader.Sections.Count);
            // Geometry and the first script layer stay; every section after the layers moves by one.
            Assert.Equal(new uint[] { 0, 0, 1, 1, 1, 1, 1, 1, 1, 1 }, Reader.SectionNumbers.Zip(Before, (After, Old) => After - Old));
            // The added layer comes back third, at index 2, and the generated object is still
            // found apart from the layers.
            Assert.Equal(4u, Back.Layers[2].Instances.Single().ID);
            Assert.Equal(3u, Back.GeneratedObjects.Instances.Single().ID);
        }

        [Fact]
        public void BaseAreaOpensWithOneEmptyLayerAndOtherFilesAreRefused()
        {
            TestGame.Setup();
            CArea Area = OpenFile(TestGame.BaseArea(), out _);
            // Assert.Single returns the only layer, whose instance list must be empty.
            Assert.Empty(Assert.Single(Area.Layers).Instances);
            Assert.Empty(Area.GeneratedObjects.Instances);

            // Sixty-four zero bytes stored as MREA are refused by the constructor itself, before
            // OpenArea is ever reached.
            CAssetManager.SaveFile(new byte[64], 0x98, "MREA", false);
            Assert.Throws<Misc.WrongFileException>(() => new MREA(0x98));
        }

        [Fact]
        public void AreaOpensAgainAfterClose()
        {
            TestGame.Setup();
            CAssetManager.SaveFile(TestGame.AreaFile(TwoLayerArea(), false), 0x99, "MREA", false);
            CArea Area = new CArea(0x99);
            // The area is tied to MREA asset 0x99 and opened, closed and opened again; the second
            // Open must still find both objects, so Close must leave the area able to reopen.
            Area.SetMREABacking(0x99);
            Area.Open();
            Area.Close();

            Area.Open();
            Assert.Equal(new[] { 1u, 2u }, Area.Layers.SelectMany(L => L.Instances).Select(O => O.ID));
        }
    }

    public class PAKTests
    {
        [Fact]
        public void VersionTwoArchiveReadsBackAfterWriting()
        {
            TestGame.Setup();
            string Path = TestGame.TempFolder() + "Two.pak";
            using (FileStream Stream = new FileStream(Path, FileMode.Create))
            {
                // Header and hash, the three section lengths, then an empty main-file list and file list.
                Stream.WriteInt((int)PAK.VersionEnum.TWO);
                Stream.WritePadding(0x40);
                // Three sections follow, each a type and a length: 0x40 for STRG and RSHD, and 0
                // for DATA, which starts empty.
                Stream.WriteInt(3);
                foreach (string Type in new[] { "STRG", "RSHD", "DATA" })
                {
                    Stream.WriteType(Type);
                    Stream.WriteInt(Type == "DATA" ? 0 : 0x40);
                }
                Stream.WritePadding(0x40);
                Stream.WriteInt(0);
                Stream.WritePadding(0x40);
                Stream.WriteInt(0);
                Stream.WritePadding(0x40);
            }
            // 0x20 bytes, already a multiple of the pak's 32-byte padding, so GetFile can hand
            // back exactly these bytes.
            byte[] Data = Enumerable.Range(0, 0x20).Select(i => (byte)i).ToArray();

            PAK Pak = new PAK(Path);
            // The main-file entry and the file data are added separately: SaveFile stores the
            // bytes for ID 0x1234, and InsertFileAt puts that ID at position 0.
            Pak.MainFiles.Add(new PAK.CMainFile() { Type = "MLVL", Name = "World", ID = 0x1234 });
            CAssetManager.SaveFile(Data, 0x1234, "MLVL", false);
            Pak.InsertFileAt(0x1234, 0);
            // Rewrites the pak at its own path, which Back then reads fresh.
            Pak.Write(false);

            PAK Back = new PAK(Path);
            Assert.Equal(("World", "MLVL", 0x1234UL), (Back.MainFiles.Single().Name, Back.MainFiles[0].Type, Back.MainFiles[0].ID));
            Assert.Equal(Data, Back.GetFile(0x1234));
        }

        [Fact]
        public void WritingToAnotherPathLeavesTheOriginal()
        {
            TestGame.Setup();
            string Folder = TestGame.TempFolder();
            // A one-file pak: ID 1, an MLVL of 0x20 zero bytes, kept as the reference for the
            // unchanged original.
            TestGame.WritePak(Folder + "Original.pak", 1, "World", new Dictionary<ulong, (string, byte[])>() { [1] = ("MLVL", new byte[0x20]) });
            byte[] Original = File.ReadAllBytes(Folder + "Original.pak");

            CAssetManager.OpenPak(Folder + "Original.pak", false);
            // The pak is looked up by its file name without the extension.
            PAK Pak = CAssetManager.GetPak("Original").Pak;
            CAssetManager.SaveFile(new byte[] { 5, 6 }, 2, "STRG", false);
            Pak.InsertFileAt(2, 0);
            // Writing to Copy.pak must leave Original.pak byte for byte as before, while the copy
            // lists both IDs.
            Pak.Write(Folder + "Copy.pak", false);

            Assert.Equal(Original, File.ReadAllBytes(Folder + "Original.pak"));
            Assert.Equal(new ulong[] { 1, 2 }, new PAK(Folder + "Copy.pak").AssetIndex);
        }
    }

    public class AssetManagerTests
    {
        [Fact]
        public void FolderAssetsAreFoundAndAPakOpensAfterTheFolderCloses()
        {
            TestGame.Setup();
            string Folder = TestGame.TempFolder();
            TestGame.WritePak(Folder + "World.pak", 1, "World", new Dictionary<ulong, (string, byte[])>());
            CStringTable Table = new CStringTable() { AssetID = 0xABCD };
            Table.AddString(null, "Folder");
            // Named by the asset ID in eight hex digits plus the type, 0xABCD giving
            // "0000ABCD.STRG", which is how OpenStructure(0xABCD) finds it in the folder.
            File.WriteAllBytes(Folder + "0000ABCD.STRG", TestGame.Save(S => Table.Save(S)));

            // The folder named without its trailing separator.
            CAssetManager.OpenFolder(Folder.TrimEnd('/'));
            Assert.Equal("Folder", ((CStringTable)CStructureManager.OpenStructure(0xABCD)).GetString(0));
            // After the folder is closed, a pak from that same folder must still open.
            CGameManager.Close();

            CAssetManager.OpenPak(Folder + "World.pak", false);
            Assert.NotNull(CAssetManager.GetPak("World"));
        }

        [Fact]
        public void UpdatedStructureIsReadFromItsStart()
        {
            TestGame.Setup();
            CStringTable Table = new CStringTable() { AssetID = 0x55 };
            Table.AddString(null, "Updated");
            // The table exists only in memory; GetFile must return all of its serialised bytes,
            // matched against a fresh Save of the same table.
            CStructureManager.AddStructure(Table);

            Assert.Equal(TestGame.Save(S => Table.Save(S)), Misc.ConvertStreamToMemoryStream(CAssetManager.GetFile(0x55, true, false)).ToArray());
        }
    }
}
