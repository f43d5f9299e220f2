/*
 * Holds a world asset's loaded data and links its areas together. The constructor sets the asset
 * ID and type, then calls Open. Open has an MLVL reader fill this object. When
 * CGameManager.OpenAreas is set, Open also opens every area and then links script object
 * connections across all of them, and it calls Update in every case. Save passes the stream and
 * this object to MLVL, and Close nulls the loaded sub-structures. The GetArea methods and the two
 * ID helpers convert between an area's list index and its area ID.
 */
using Retro.Files;
using Retro.Managers;
using System;
using System.Collections.Generic;
using System.IO;

namespace Retro.Structures
{
    public class CWorld : CStructure
    {
        #region Fields
        public string PakName;

        public CStringTable WorldName;
        public CStringTable DarkWorldName;
        public CSaveWorld SaveWorld;
        public CModel Skybox;
        public List<CArea> Areas;
        public CMapWorld MapWorld;

        public byte unknown6;
        public int unknown7;

        public List<CAudioGroup> AudioGroups;

        public string unknownString;
        public int unknown1;

        public class CReturnsSection
        {
            public string LevelNumber;
            public float[] Floats = new float[4];
        }
        public CReturnsSection ReturnsSection;

        public class CMemoryRelay
        {
            public uint RelayID;
            public uint TargetID;
            public ushort Message;
            public byte unknown;
        }
        public List<CMemoryRelay> MemoryRelays;
        public int unknown3;
        #endregion

        #region Constructors
        public CWorld(ulong AssetID)
        {
            this.AssetID = AssetID;
            Type = "MLVL";
            // Areas is created before Open runs, so the list is non-null when Open loops over it.
            Areas = new List<CArea>();
            Open();
        }
        #endregion

        #region Methods
        // I/O
        public override void Open()
        {
            MLVL MLVL = new MLVL(AssetID);
            MLVL.OpenWorld(this);
            if (CGameManager.OpenAreas)
            {
                foreach (CArea Area in Areas)
                {
                    Area.Open();
                }
                // Linking runs only after every area is open, because a connection's target can
                // sit in a different area.
                SetupObjectConnections();
            }
            Update();
        }
        public override void Save(Stream Stream)
        {
            MLVL.SaveWorld(Stream, this);
        }
        public override void Close()
        {
            WorldName = null;
            DarkWorldName = null;
            SaveWorld = null;
            Skybox = null;
            Areas = null;
            MapWorld = null;
            AudioGroups = null;
            unknownString = null;
            ReturnsSection = null;
            MemoryRelays = null;
        }

        // Util
        private void SetupObjectConnections()
        {
            // Every layer instance and generated instance of every area is indexed by ID. The
            // first object seen with an ID wins, and later ones with the same ID are skipped.
            Dictionary<uint, CScriptObject> AllObjects = new Dictionary<uint, CScriptObject>();
            foreach (var Area in Areas)
            {
                foreach (var Layer in Area.Layers)
                {
                    foreach (var Instance in Layer.Instances)
                    {
                        if (!AllObjects.ContainsKey(Instance.ID))
                            AllObjects.Add(Instance.ID, Instance);
                    }
                }

                if (Area.GeneratedObjects != null)
                {
                    foreach (var Instance in Area.GeneratedObjects.Instances)
                    {
                        if (!AllObjects.ContainsKey(Instance.ID))
                            AllObjects.Add(Instance.ID, Instance);
                    }
                }
            }

            foreach (var Object in AllObjects)
            {
                for (int i = 0; i < Object.Value.Connections.Count; i++)
                {
                    var Conn = Object.Value.Connections[i];
                    // SourceObject is set before the lookup, so it stays set even when the target
                    // cannot be found.
                    Conn.SourceObject = Object.Value;
                    try
                    {
                        // An unknown TargetID throws KeyNotFoundException, which the empty catch
                        // swallows. The connection then keeps no TargetObject and is added to no
                        // ForeignConnections list.
                        var TargetObject = AllObjects[Conn.TargetID];
                        Conn.TargetObject = TargetObject;
                        TargetObject.ForeignConnections.Add(Conn);
                    }
                    catch { }
                }
            }
        }
        public CArea GetArea(int AreaNo)
        {
            // The area is opened on each call. An index outside the list throws
            // ArgumentOutOfRangeException.
            CArea Area = Areas[AreaNo];
            Area.Open();
            return Area;
        }
        public CArea GetArea(ulong AreaID)
        {
            try
            {
                // Unlike the index overload, this one does not open the area. An unknown ID yields
                // -1, so Areas[-1] throws, and that error is replaced by the message below.
                CArea Area = Areas[GetAreaNoFromAreaId(AreaID)];
                return Area;
            }
            catch
            {
                throw new Exception("The given Area ID does not exist in this world.");
            }
        }
        public ulong GetAreaIdFromAreaNo(int AreaNo)
        {
            return Areas[AreaNo].AreaID;
        }
        public int GetAreaNoFromAreaId(ulong AreaID)
        {
            // A linear scan returns the first matching index. For example, with IDs [10, 20], ID
            // 20 gives 1 and ID 30 gives -1.
            for (int i = 0; i < Areas.Count; i++)
            {
                if (Areas[i].AreaID == AreaID)
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion

        public string GetName()
        {
            try
            {
                // If WorldName is null or reading string 0 throws, the pak name is returned
                // instead.
                return WorldName.GetString(0);
            }
            catch
            {
                return PakName;
            }
        }
        public string GetDarkWorldName()
        {
            try
            {
                // This follows the same fallback to PakName as GetName, applied to the dark world
                // name table.
                return DarkWorldName.GetString(0);
            }
            catch
            {
                return PakName;
            }
        }
    }
}
