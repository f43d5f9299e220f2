/*
 * Holds the lists that make up a save-world asset: instance IDs for cutscene skips, memory relays,
 * doors and translator door locations, plus layer switches, scans, and named unlockables and auto
 * mappers. The asset-ID constructor loads through SAVW at once, and Save hands the whole object to
 * SAVW to write. The Add methods keep the plain ID lists free of duplicates, update scans and
 * named entries in place by key, and append layer switches without any check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Retro.Files;

namespace Retro.Structures
{
    public class CSaveWorld : CStructure
    {
        public List<uint> CutsceneSkips = new List<uint>();
        public List<uint> MemoryRelays = new List<uint>();
        public List<CLayerSwitch> LayerSwitches = new List<CLayerSwitch>();
        public List<uint> Doors = new List<uint>();
        public List<CScan> Scans = new List<CScan>();
        public List<CUnlockable> Unlockables = new List<CUnlockable>();
        public List<CUnlockable> AutoMappers = new List<CUnlockable>();
        public int AreaCount;
        public List<uint> TranslatorDoorLocations = new List<uint>();

        public CSaveWorld(ulong AssetID)
        {
            this.AssetID = AssetID;
            // Only an unsupported version is tolerated, leaving the object constructed; any other
            // exception from Open escapes the constructor.
            try { this.Open(); }
            catch (Misc.UnsupportedVersionException) { }
        }

        public override void Open()
        {
            SAVW SAVW = new SAVW(AssetID);
            SAVW.OpenSaveWorld(this);
        }

        public override void Save(System.IO.Stream Stream)
        {
            Retro.Files.SAVW.SaveSaveWorld(Stream, this);
        }

        /// <summary>
        /// Uses a linear Contains check, so adding an ID that is already present does nothing;
        /// AddMemoryRelay, AddDoor and AddTranslatorDoorLocation follow the same rule.
        /// </summary>
        public void AddCutsceneSkip(uint InstanceID)
        {
            if (!this.CutsceneSkips.Contains(InstanceID))
                this.CutsceneSkips.Add(InstanceID);
        }

        public void AddMemoryRelay(uint InstanceID)
        {
            if (!this.MemoryRelays.Contains(InstanceID))
                this.MemoryRelays.Add(InstanceID);
        }

        /// <summary>
        /// Unlike the other adders this does not check for duplicates, so adding the same area and
        /// layer 2 twice gives two entries.
        /// </summary>
        public void AddLayerSwitch(ulong AreaID, int LayerNo)
        {
            this.LayerSwitches.Add(new CLayerSwitch(AreaID, LayerNo));
        }

        public void AddDoor(uint InstanceID)
        {
            if (!this.Doors.Contains(InstanceID))
                this.Doors.Add(InstanceID);
        }

        /// <summary>
        /// Keyed by asset ID: an existing scan only gets its Type replaced, otherwise a new one is
        /// appended, so this method never creates two scans for one ID.
        /// </summary>
        public void AddScan(ulong AssetID, int Type)
        {
            foreach (CScan Scan in this.Scans)
            {
                if (Scan.AssetID == AssetID)
                {
                    Scan.Type = Type;
                    return;
                }
            }

            this.Scans.Add(new CScan(AssetID, Type));
        }

        /// <summary>
        /// Keyed by exact, case-sensitive Name; a match has all three values overwritten. An
        /// existing entry with a null Name throws when it is compared.
        /// </summary>
        public void AddUnlockable(string Name, int Unknown1, int Unknown2, int Unknown3)
        {
            foreach (CUnlockable Unlockable in this.Unlockables)
            {
                if (Unlockable.Name.Equals(Name))
                {
                    Unlockable.Unknown1 = Unknown1;
                    Unlockable.Unknown2 = Unknown2;
                    Unlockable.Unknown3 = Unknown3;
                    return;
                }
            }

            this.Unlockables.Add(new CUnlockable(Name, Unknown1, Unknown2, Unknown3));
        }

        /// <summary>
        /// Same update-or-append rule as AddUnlockable, but on the separate AutoMappers list, so
        /// one name may appear in both lists.
        /// </summary>
        public void AddAutoMapper(string Name, int Unknown1, int Unknown2, int Unknown3)
        {
            foreach (CUnlockable Unlockable in this.AutoMappers)
            {
                if (Unlockable.Name.Equals(Name))
                {
                    Unlockable.Unknown1 = Unknown1;
                    Unlockable.Unknown2 = Unknown2;
                    Unlockable.Unknown3 = Unknown3;
                    return;
                }
            }

            this.AutoMappers.Add(new CUnlockable(Name, Unknown1, Unknown2, Unknown3));
        }

        public void AddTranslatorDoorLocation(uint InstanceID)
        {
            if (!this.TranslatorDoorLocations.Contains(InstanceID))
                this.TranslatorDoorLocations.Add(InstanceID);
        }

        /// <summary>
        /// One switch entry pairs an area ID with a layer index in that area.
        /// </summary>
        public class CLayerSwitch
        {
            public ulong AreaID;
            public int LayerNo;

            public CLayerSwitch(ulong AreaID, int LayerNo)
            {
                this.AreaID = AreaID;
                this.LayerNo = LayerNo;
            }
        }

        public class CScan
        {
            public ulong AssetID;
            public int Type;

            public CScan(ulong AssetID, int Type)
            {
                this.AssetID = AssetID;
                this.Type = Type;
            }
        }

        /// <summary>
        /// Shared shape for unlockables and auto mappers; the three numbers are stored and passed
        /// on unchanged.
        /// </summary>
        public class CUnlockable
        {
            public string Name;
            public int Unknown1;
            public int Unknown2;
            public int Unknown3;

            public CUnlockable(string Name, int Unknown1, int Unknown2, int Unknown3)
            {
                this.Name = Name;
                this.Unknown1 = Unknown1;
                this.Unknown2 = Unknown2;
                this.Unknown3 = Unknown3;
            }
        }
    }
}
