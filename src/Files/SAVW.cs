/*
 * Reads a world save-state layout from an asset stream, copies it into a CSaveWorld, and writes a
 * CSaveWorld back in the same layout. Reading checks a fixed magic value and a version of 3 or 5.
 * It then reads count-prefixed lists of instance IDs, layer switches and scans, plus three more
 * lists for version 5. OpenSaveWorld must follow construction and feeds each list to the
 * CSaveWorld's add methods. SaveSaveWorld is static and takes the version from CGameManager, not
 * from read data, so its field order must stay in step with the read methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Retro.Structures;
using System.Linq;
using Retro.Managers;
using static Retro.Misc;
using Retro;

namespace Retro.Files
{
    class SAVW
    {
        #region Enums
        enum EVersion
        {
            Prime    = 3,
            Echoes   = 5
        }
        #endregion
        
        #region Variables
        // General
        uint    Magic;
        /// <summary>
        /// Decides whether ReadEchoes and OpenEchoes do anything; the static save path does not use
        /// it.
        /// </summary>
        EVersion Version;
        
        int AreaCount;

        /// <summary>
        /// Each count field only sizes its list while reading; saving writes the CSaveWorld's list
        /// counts instead.
        /// </summary>
        int CutsceneSkipCount;
        List<uint> CutsceneSkipInstanceIDs;

        int MemoryRelayCount;
        List<uint> MemoryRelayInstanceIDs;

        int LayerSwitchCount;
        class CLayerSwitch
        {
            public ulong AreaID;
            public int   LayerNo;
        }
        List<CLayerSwitch> LayerSwitches;

        int DoorCount;
        List<uint> DoorInstanceIDs;

        int ScanCount;
        class CScanData
        {
            public ulong AssetID;
            public int   Type;
        }
        List<CScanData> Scans;

        // Echoes
        int UnlockableCount;
        /// <summary>
        /// The three ints are carried through to CSaveWorld as read, without interpretation.
        /// </summary>
        class CUnlockable
        {
            public string Name;
            public int Unknown1;
            public int Unknown2;
            public int Unknown3;
        }
        List<CUnlockable> Unlockables;

        int AutoMapperCount;
        class CAutoMapper
        {
            public string Name;
            public int Unknown1;
            public int Unknown2;
            public int Unknown3;
        }
        List<CAutoMapper> AutoMappers;

        int TranslatorDoorCount;
        List<uint> TranslatorDoorInstanceIDs;
        #endregion
        
        #region Constructors
        /// <summary>
        /// The stream from CAssetManager is disposed once parsing ends; everything needed later is
        /// held in the fields.
        /// </summary>
        public SAVW(ulong AssetID)
        {
            using (Stream Reader = CAssetManager.GetFile(AssetID, false, true))
            {
                ReadSAVW(Reader);
            }
        }
        #endregion
        
        #region Methods
        #region Read
        /// <summary>
        /// The order is fixed by the layout: header, general lists, then the version 5 lists.
        /// </summary>
        void ReadSAVW(Stream Reader)
        {
            ReadHeader(Reader);
            ReadGeneral(Reader);
            ReadEchoes(Reader);
        }
        
        void ReadHeader(Stream Reader)
        {
            Magic   = Reader.ReadUInt();

            if (Magic != 0xC001D00D)
                throw new WrongFileException();

            // Casting an int to an enum never fails, so IsDefined is what rejects values other
            // than 3 and 5.
            Version = (EVersion)Reader.ReadInt();

            if (!Enum.IsDefined(typeof(EVersion), Version))
                throw new UnsupportedVersionException();
        }

        void ReadGeneral(Stream Reader)
        {
            // AreaCount is a plain value with no list after it.
            AreaCount = Reader.ReadInt();

            CutsceneSkipCount = Reader.ReadInt();
            // Each list is preceded by its count, which sets the capacity; a negative count makes
            // the List constructor throw ArgumentOutOfRangeException.
            CutsceneSkipInstanceIDs = new List<uint>(CutsceneSkipCount);
            for (int z = 0; z < CutsceneSkipCount; z++)
            {
                CutsceneSkipInstanceIDs.Add(Reader.ReadUInt());
            }

            MemoryRelayCount = Reader.ReadInt();
            MemoryRelayInstanceIDs = new List<uint>(MemoryRelayCount);
            for (int z = 0; z < MemoryRelayCount; z++)
            {
                MemoryRelayInstanceIDs.Add(Reader.ReadUInt());
            }

            LayerSwitchCount = Reader.ReadInt();
            LayerSwitches = new List<CLayerSwitch>(LayerSwitchCount);
            for (int z = 0; z < LayerSwitchCount; z++)
            {
                CLayerSwitch LayerSwitch = new CLayerSwitch();

                // Unlike instance IDs, which are read as fixed four-byte uints, area IDs go
                // through ReadAssetID.
                LayerSwitch.AreaID  = Reader.ReadAssetID();
                LayerSwitch.LayerNo = Reader.ReadInt();

                LayerSwitches.Add(LayerSwitch);
            }

            DoorCount = Reader.ReadInt();
            DoorInstanceIDs = new List<uint>(DoorCount);
            for (int z = 0; z < DoorCount; z++)
            {
                DoorInstanceIDs.Add(Reader.ReadUInt());
            }

            ScanCount = Reader.ReadInt();
            Scans = new List<CScanData>(ScanCount);
            for (int z = 0; z < ScanCount; z++)
            {
                CScanData Scan = new CScanData();

                Scan.AssetID = Reader.ReadAssetID();
                Scan.Type = Reader.ReadInt();

                Scans.Add(Scan);
            }
        }

        /// <summary>
        /// For version 3 these lists stay null; OpenEchoes checks the same version before touching
        /// them.
        /// </summary>
        void ReadEchoes(Stream Reader)
        {
            if (Version == EVersion.Echoes)
            {
                UnlockableCount = Reader.ReadInt();
                Unlockables = new List<CUnlockable>(UnlockableCount);
                for (int z = 0; z < UnlockableCount; z++)
                {
                    CUnlockable Unlockable = new CUnlockable();

                    // Names are read with ReadString and no length prefix, matching WriteString on
                    // the save side.
                    Unlockable.Name     = Reader.ReadString();
                    Unlockable.Unknown1 = Reader.ReadInt();
                    Unlockable.Unknown2 = Reader.ReadInt();
                    Unlockable.Unknown3 = Reader.ReadInt();

                    Unlockables.Add(Unlockable);
                }

                AutoMapperCount = Reader.ReadInt();
                AutoMappers = new List<CAutoMapper>(AutoMapperCount);
                for (int z = 0; z < AutoMapperCount; z++)
                {
                    CAutoMapper AutoMapper = new CAutoMapper();

                    AutoMapper.Name     = Reader.ReadString();
                    AutoMapper.Unknown1 = Reader.ReadInt();
                    AutoMapper.Unknown2 = Reader.ReadInt();
                    AutoMapper.Unknown3 = Reader.ReadInt();

                    AutoMappers.Add(AutoMapper);
                }

                TranslatorDoorCount = Reader.ReadInt();
                TranslatorDoorInstanceIDs = new List<uint>(TranslatorDoorCount);
                for (int z = 0; z < TranslatorDoorCount; z++)
                {
                    TranslatorDoorInstanceIDs.Add(Reader.ReadUInt());
                }
            }
        }
        #endregion

        #region Open
        /// <summary>
        /// Call only after construction; general data goes in before the version 5 lists.
        /// </summary>
        public void OpenSaveWorld(CSaveWorld SaveWorld)
        {
            OpenGeneral(SaveWorld);
            OpenEchoes(SaveWorld);
        }

        void OpenGeneral(CSaveWorld SaveWorld)
        {
            // Lists are handed over item by item in read order, so CSaveWorld receives them in
            // stored order.
            SaveWorld.AreaCount = AreaCount;

            foreach (uint CutsceneSkipInstanceID in CutsceneSkipInstanceIDs)
                SaveWorld.AddCutsceneSkip(CutsceneSkipInstanceID);

            foreach (uint MemoryRelayInstanceID in MemoryRelayInstanceIDs)
                SaveWorld.AddMemoryRelay(MemoryRelayInstanceID);

            foreach (CLayerSwitch LayerSwitch in LayerSwitches)
                SaveWorld.AddLayerSwitch(LayerSwitch.AreaID, LayerSwitch.LayerNo);

            foreach (uint DoorInstanceID in DoorInstanceIDs)
                SaveWorld.AddDoor(DoorInstanceID);

            foreach (CScanData Scan in Scans)
                SaveWorld.AddScan(Scan.AssetID, Scan.Type);

        }

        void OpenEchoes(CSaveWorld SaveWorld)
        {
            if (Version == EVersion.Echoes)
            {
                foreach (CUnlockable Unlockable in Unlockables)
                    SaveWorld.AddUnlockable(Unlockable.Name, Unlockable.Unknown1, Unlockable.Unknown2, Unlockable.Unknown3);

                foreach (CAutoMapper AutoMapper in AutoMappers)
                    SaveWorld.AddAutoMapper(AutoMapper.Name, AutoMapper.Unknown1, AutoMapper.Unknown2, AutoMapper.Unknown3);

                foreach (uint TranslatorDoorInstanceID in TranslatorDoorInstanceIDs)
                    SaveWorld.AddTranslatorDoorLocation(TranslatorDoorInstanceID);
            }
        }
        #endregion

        #region Save
        /// <summary>
        /// Writes the header, general lists and version 5 lists, then fills to a 32-byte boundary
        /// with 0xFF bytes.
        /// </summary>
        public static void SaveSaveWorld(Stream Writer, CSaveWorld SaveWorld)
        {
            SaveHeader(Writer);
            SaveGeneral(Writer, SaveWorld);
            SaveEchoes(Writer, SaveWorld);

            Writer.WritePadding(32, 0xFF);
        }
        
        /// <summary>
        /// The version number follows CGameManager's current game and matches EVersion's 3 and 5.
        /// Any other game throws after the magic value has already been written.
        /// </summary>
        static void SaveHeader(Stream Writer)
        {
            Writer.WriteUInt(0xC001D00D);

            switch (CGameManager.GetVersion())
            {
                case CGameManager.EGameVersion.Prime:
                    Writer.WriteInt(0x03);
                    break;
                case CGameManager.EGameVersion.Echoes:
                    Writer.WriteInt(0x05);
                    break;
                default:
                    throw new UnsupportedVersionException();
            }
        }

        static void SaveGeneral(Stream Writer, CSaveWorld SaveWorld)
        {
            // Each section writes the list's Count and then its items, in the order the read
            // methods expect.
            Writer.WriteInt(SaveWorld.AreaCount);

            Writer.WriteInt(SaveWorld.CutsceneSkips.Count);
            foreach (uint CutsceneSkip in SaveWorld.CutsceneSkips)
                Writer.WriteUInt(CutsceneSkip);

            Writer.WriteInt(SaveWorld.MemoryRelays.Count);
            foreach (uint MemoryRelay in SaveWorld.MemoryRelays)
                Writer.WriteUInt(MemoryRelay);

            Writer.WriteInt(SaveWorld.LayerSwitches.Count);
            foreach (CSaveWorld.CLayerSwitch LayerSwitch in SaveWorld.LayerSwitches)
            {
                // Layer switches and scans pair an asset ID written by WriteAssetID with an int,
                // mirroring ReadGeneral.
                Writer.WriteAssetID(LayerSwitch.AreaID);
                Writer.WriteInt(LayerSwitch.LayerNo);
            }

            Writer.WriteInt(SaveWorld.Doors.Count);
            foreach (uint Door in SaveWorld.Doors)
                Writer.WriteUInt(Door);

            Writer.WriteInt(SaveWorld.Scans.Count);
            foreach (CSaveWorld.CScan Scan in SaveWorld.Scans)
            {
                Writer.WriteAssetID(Scan.AssetID);
                Writer.WriteInt(Scan.Type);
            }
        }

        static void SaveEchoes(Stream Writer, CSaveWorld SaveWorld)
        {
            // The version 5 section depends on the current game, so it stays consistent with the
            // version number SaveHeader wrote.
            if (CGameManager.GetVersion() == CGameManager.EGameVersion.Echoes)
            {
                Writer.WriteInt(SaveWorld.Unlockables.Count);
                foreach (CSaveWorld.CUnlockable Unlockable in SaveWorld.Unlockables)
                {
                    Writer.WriteString(Unlockable.Name);
                    Writer.WriteInt(Unlockable.Unknown1);
                    Writer.WriteInt(Unlockable.Unknown2);
                    Writer.WriteInt(Unlockable.Unknown3);
                }

                Writer.WriteInt(SaveWorld.AutoMappers.Count);
                foreach (CSaveWorld.CUnlockable AutoMapper in SaveWorld.AutoMappers)
                {
                    Writer.WriteString(AutoMapper.Name);
                    Writer.WriteInt(AutoMapper.Unknown1);
                    Writer.WriteInt(AutoMapper.Unknown2);
                    Writer.WriteInt(AutoMapper.Unknown3);
                }

                Writer.WriteInt(SaveWorld.TranslatorDoorLocations.Count);
                foreach (uint TranslatorDoorLocation in SaveWorld.TranslatorDoorLocations)
                {
                    Writer.WriteUInt(TranslatorDoorLocation);
                }
            }
        }
        #endregion
        #endregion
    }
}
