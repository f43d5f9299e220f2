/*
 * Reads and writes an Echoes world file in memory. The constructor loads the whole asset, checks
 * the magic number and version, and leaves the stream just after them, so OpenWorld must come next
 * and only once. OpenWorld fills a CWorld from the header, the area records and the memory relays.
 * ReadLayers then hands each area its layers and asset lists. SaveWorld writes the same layout
 * back from the CWorld, turning area IDs into area indices again, and SaveLayers writes the layer
 * tables last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Retro.Managers;
using Retro.Structures;
using static Retro.Misc;

namespace Retro.Files
{
    /// <summary>
    /// World file. Reading it tells the game version apart; only the Echoes layout is read and
    /// written. Areas hold the area IDs of the areas they connect to, the file holds area indices.
    /// </summary>
    public class MLVL
    {
        #region Versions
        public enum EVersion { Prime = 0x11, Echoes = 0x17, Corruption = 0x19, Returns = 0x1B }
        #endregion

        #region Variables
        private const uint Magic = 0xDEAFBABE;
        private MemoryStream Reader;
        #endregion

        #region Constructors
        public MLVL(ulong AssetID)
        {
            using (Stream File = CAssetManager.GetFile(AssetID, false, true))
                this.Reader = Misc.ConvertStreamToMemoryStream(File);

            // The magic number is checked before anything else is read; any other value throws
            // WrongFileException.
            if (this.Reader.ReadUInt() != Magic)
                throw new WrongFileException("File is not an MLVL");

            EVersion Version = (EVersion)this.Reader.ReadInt();
            // The version is reported to CGameManager before it is checked, so the game version is
            // set even when the exception for a non-Echoes file follows.
            CGameManager.SetVersion(Version);
            if (Version != EVersion.Echoes)
                throw new UnsupportedVersionException();
        }
        #endregion

        #region Read
        public void OpenWorld(CWorld World)
        {
            Stream Reader = this.Reader;
            // Each asset ID is opened as a structure. The read order here must match the write
            // order in SaveWorld.
            World.WorldName = (CStringTable)CStructureManager.OpenStructure(Reader.ReadAssetID());
            World.DarkWorldName = (CStringTable)CStructureManager.OpenStructure(Reader.ReadAssetID());
            World.unknown1 = Reader.ReadInt();
            World.SaveWorld = (CSaveWorld)CStructureManager.OpenStructure(Reader.ReadAssetID());
            World.Skybox = (CModel)CStructureManager.OpenStructure(Reader.ReadAssetID());

            int AreaCount = Reader.ReadInt();
            World.unknown7 = Reader.ReadInt();

            // Indices are turned into area IDs once every area is known.
            List<int[]> Attached = new List<int[]>();
            // These are per-area lists filled in the first pass and indexed like World.Areas. The
            // second pass and ReadLayers consume them.
            List<List<int[]>> DockLinks = new List<List<int[]>>();
            List<List<CDependency>> LayerAssets = new List<List<CDependency>>();
            List<int[]> LayerOffsets = new List<int[]>();

            for (int i = 0; i < AreaCount; i++)
            {
                CStringTable Name = (CStringTable)CStructureManager.OpenStructure(Reader.ReadAssetID());
                float[] Transform = Reader.ReadVec(12);
                float[] BoundingBox = Reader.ReadVec(6);
                // The MREA type is passed explicitly so the ID is opened as an area.
                CArea Area = (CArea)CStructureManager.OpenStructure(Reader.ReadAssetID(), "MREA");
                Area.Name = Name;
                Area.TransformationMatrix = Transform;
                Area.BoundingBox = BoundingBox;
                Area.AreaID = Reader.ReadAssetID();

                int[] AttachedIndices = new int[Reader.ReadInt()];
                for (int x = 0; x < AttachedIndices.Length; x++)
                    AttachedIndices[x] = Reader.ReadUShort();
                Attached.Add(AttachedIndices);
                Area.unknown = Reader.ReadInt();

                List<CDependency> Dependencies = new List<CDependency>();
                int DependencyCount = Reader.ReadInt();
                for (int x = 0; x < DependencyCount; x++)
                {
                    ulong DependencyID = Reader.ReadAssetID();
                    Dependencies.Add(new CDependency(DependencyID, Reader.ReadType()));
                }
                LayerAssets.Add(Dependencies);

                int[] Offsets = new int[Reader.ReadInt()];
                for (int x = 0; x < Offsets.Length; x++)
                    Offsets[x] = Reader.ReadInt();
                LayerOffsets.Add(Offsets);

                List<int[]> Links = new List<int[]>();
                Area.Docks = new List<CArea.CDock>();
                int DockCount = Reader.ReadInt();
                for (int x = 0; x < DockCount; x++)
                {
                    CArea.CDock Dock = new CArea.CDock();
                    int ConnectionCount = Reader.ReadInt();
                    for (int y = 0; y < ConnectionCount; y++)
                    {
                        int AreaIndex = Reader.ReadInt();
                        // The area index is read before the dock number. The connection gets area
                        // ID 0 for now, and the triple of dock, connection and area index is kept
                        // for the second pass. For example, { 1, 0, 3 } later sets dock 1's first
                        // connection to the ID of area 3.
                        Dock.Connections.Add(new CArea.CDock.DockConnection(0, Reader.ReadInt()));
                        Links.Add(new int[] { x, y, AreaIndex });
                    }
                    int CoordinateCount = Reader.ReadInt();
                    for (int y = 0; y < CoordinateCount; y++)
                        Dock.Coordinates.Add(Reader.ReadVec(3));
                    Area.Docks.Add(Dock);
                }
                DockLinks.Add(Links);

                Area.InternalName = Reader.ReadString();
                World.Areas.Add(Area);
            }

            // This pass runs only after every area is in World.Areas, because an attached or
            // docked area can have a higher index than the area that names it.
            for (int i = 0; i < AreaCount; i++)
            {
                CArea Area = World.Areas[i];
                Area.ConnectedAreas = new List<ulong>();
                foreach (int Index in Attached[i])
                    Area.ConnectedAreas.Add(World.GetAreaIdFromAreaNo(Index));
                foreach (int[] Link in DockLinks[i])
                    Area.Docks[Link[0]].Connections[Link[1]].AreaID = World.GetAreaIdFromAreaNo(Link[2]);
            }

            World.MapWorld = (CMapWorld)CStructureManager.OpenStructure(Reader.ReadAssetID());
            World.unknown6 = Reader.ReadAByte();

            // Each memory relay is a relay ID, a target ID, a 16-bit message and one more byte, in
            // that order.
            World.MemoryRelays = new List<CWorld.CMemoryRelay>();
            int RelayCount = Reader.ReadInt();
            for (int i = 0; i < RelayCount; i++)
            {
                CWorld.CMemoryRelay Relay = new CWorld.CMemoryRelay();
                Relay.RelayID = Reader.ReadUInt();
                Relay.TargetID = Reader.ReadUInt();
                Relay.Message = Reader.ReadUShort();
                Relay.unknown = Reader.ReadAByte();
                World.MemoryRelays.Add(Relay);
            }

            // The layer tables follow the relays, so this is the last read.
            ReadLayers(Reader, World, LayerAssets, LayerOffsets);
        }

        /// <summary>
        /// Creates each area's layers with their names and active flags; layer n owns the
        /// dependencies from offset n to offset n + 1, the ones after the last layer are the area's.
        /// </summary>
        private static void ReadLayers(Stream Reader, CWorld World, List<List<CDependency>> LayerAssets, List<int[]> LayerOffsets)
        {
            // The area count is read again and used to index World.Areas, LayerAssets and
            // LayerOffsets, so it has to match the count read in OpenWorld.
            int AreaCount = Reader.ReadInt();
            int[] LayerCounts = new int[AreaCount];
            ulong[] ActiveFlags = new ulong[AreaCount];
            for (int i = 0; i < AreaCount; i++)
            {
                LayerCounts[i] = Reader.ReadInt();
                ActiveFlags[i] = Reader.ReadULong();
            }

            // Names is one flat list for the whole world. FirstName[i] is where area i's names
            // begin, so layer x of area i is named Names[FirstName[i] + x].
            string[] Names = new string[Reader.ReadInt()];
            for (int i = 0; i < Names.Length; i++)
                Names[i] = Reader.ReadString();

            int[] FirstName = new int[Reader.ReadInt()];
            for (int i = 0; i < FirstName.Length; i++)
                FirstName[i] = Reader.ReadInt();

            for (int i = 0; i < AreaCount; i++)
            {
                CArea Area = World.Areas[i];
                List<CDependency> Dependencies = LayerAssets[i];
                int[] Offsets = LayerOffsets[i];

                Area.Layers = new List<CScriptLayer>();
                for (int x = 0; x < LayerCounts[i]; x++)
                {
                    CScriptLayer Layer = new CScriptLayer();
                    Layer.Name = Names[FirstName[i] + x];
                    // Bit x of the area's 64-bit flag word marks layer x as active. With flags
                    // 0b101, layers 0 and 2 are active and layer 1 is not.
                    Layer.Active = ((ActiveFlags[i] >> x) & 1) == 1;
                    // Layer x owns dependencies Offsets[x] through Offsets[x + 1] - 1. With
                    // Offsets { 0, 2, 5 }, two layers and seven dependencies, layer 0 gets 0 to 1,
                    // layer 1 gets 2 to 4 and the area itself gets 5 to 6. Offsets needs at least
                    // one entry more than the layer count.
                    Layer.Assets = Dependencies.GetRange(Offsets[x], Offsets[x + 1] - Offsets[x]);
                    Area.Layers.Add(Layer);
                }

                int AreaStart = Offsets[LayerCounts[i]];
                Area.Assets = Dependencies.GetRange(AreaStart, Dependencies.Count - AreaStart);
            }
        }
        #endregion

        #region Write
        public static void SaveWorld(Stream Writer, CWorld World)
        {
            Writer.WriteUInt(Magic);
            Writer.WriteInt((int)EVersion.Echoes);
            // Structures are written back as their asset IDs, in the order OpenWorld reads them.
            Writer.WriteAssetID(CStructureManager.GetAssetID(World.WorldName));
            Writer.WriteAssetID(CStructureManager.GetAssetID(World.DarkWorldName));
            Writer.WriteInt(World.unknown1);
            Writer.WriteAssetID(CStructureManager.GetAssetID(World.SaveWorld));
            Writer.WriteAssetID(CStructureManager.GetAssetID(World.Skybox));
            Writer.WriteInt(World.Areas.Count);
            Writer.WriteInt(World.unknown7);

            foreach (CArea Area in World.Areas)
            {
                Writer.WriteAssetID(CStructureManager.GetAssetID(Area.Name));
                Writer.WriteVec(Area.TransformationMatrix);
                Writer.WriteVec(Area.BoundingBox);
                Writer.WriteAssetID(Area.AssetID);
                Writer.WriteAssetID(Area.AreaID);

                Writer.WriteInt(Area.ConnectedAreas.Count);
                foreach (ulong AreaID in Area.ConnectedAreas)
                    Writer.WriteUShort((ushort)World.GetAreaNoFromAreaId(AreaID));
                Writer.WriteInt(Area.unknown);

                // The layers' dependencies come first, in layer order, then the area's own.
                List<CDependency> Dependencies = new List<CDependency>();
                List<int> Offsets = new List<int>();
                foreach (CScriptLayer Layer in Area.Layers)
                {
                    Offsets.Add(Dependencies.Count);
                    Dependencies.AddRange(Layer.Assets);
                }
                // There is one offset per layer plus a final one where the area's own assets
                // begin. Offsets.Count is therefore the layer count plus one, as ReadLayers
                // expects.
                Offsets.Add(Dependencies.Count);
                Dependencies.AddRange(Area.Assets);

                Writer.WriteInt(Dependencies.Count);
                foreach (CDependency Dependency in Dependencies)
                {
                    Writer.WriteAssetID(Dependency.AssetID);
                    Writer.WriteType(Dependency.Type);
                }
                Writer.WriteInt(Offsets.Count);
                foreach (int Offset in Offsets)
                    Writer.WriteInt(Offset);

                Writer.WriteInt(Area.Docks.Count);
                foreach (CArea.CDock Dock in Area.Docks)
                {
                    Writer.WriteInt(Dock.Connections.Count);
                    foreach (CArea.CDock.DockConnection Connection in Dock.Connections)
                    {
                        // A 32-bit area index is written, then the dock number, matching the read
                        // order.
                        Writer.WriteInt(World.GetAreaNoFromAreaId(Connection.AreaID));
                        Writer.WriteInt(Connection.DockNumber);
                    }
                    Writer.WriteInt(Dock.Coordinates.Count);
                    foreach (float[] Coordinate in Dock.Coordinates)
                        Writer.WriteVec(Coordinate);
                }

                // A null internal name is written as an empty string.
                Writer.WriteString(Area.InternalName ?? "");
            }

            Writer.WriteAssetID(CStructureManager.GetAssetID(World.MapWorld));
            Writer.WriteAByte(World.unknown6);
            Writer.WriteInt(World.MemoryRelays.Count);
            foreach (CWorld.CMemoryRelay Relay in World.MemoryRelays)
            {
                Writer.WriteUInt(Relay.RelayID);
                Writer.WriteUInt(Relay.TargetID);
                Writer.WriteUShort(Relay.Message);
                Writer.WriteAByte(Relay.unknown);
            }

            SaveLayers(Writer, World);
        }

        private static void SaveLayers(Stream Writer, CWorld World)
        {
            Writer.WriteInt(World.Areas.Count);
            foreach (CArea Area in World.Areas)
            {
                // Each active layer sets bit i. For a ulong, C# takes the shift count modulo 64,
                // so layer 64 would set the same bit as layer 0.
                ulong Flags = 0;
                for (int i = 0; i < Area.Layers.Count; i++)
                    if (Area.Layers[i].Active)
                        Flags |= (ulong)1 << i;
                Writer.WriteInt(Area.Layers.Count);
                Writer.WriteULong(Flags);
            }

            List<int> FirstName = new List<int>();
            List<string> Names = new List<string>();
            foreach (CArea Area in World.Areas)
            {
                // FirstName records where each area's names start in the flat list. An area with
                // no layers gets the same start as the next area.
                FirstName.Add(Names.Count);
                foreach (CScriptLayer Layer in Area.Layers)
                    Names.Add(Layer.Name);
            }

            Writer.WriteInt(Names.Count);
            foreach (string Name in Names)
                Writer.WriteString(Name);
            Writer.WriteInt(FirstName.Count);
            foreach (int Index in FirstName)
                Writer.WriteInt(Index);
        }
        #endregion
    }
}
