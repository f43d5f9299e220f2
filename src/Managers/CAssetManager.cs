/*
 * Keeps a static registry from asset IDs to where each asset's bytes come from: a named pak, a
 * folder, an in-memory saved file, or an edited structure. Assets come either from one or more
 * paks or from a single folder, and OpenPak and OpenFolder refuse to mix the two. GetFile resolves
 * a request in priority order: an updated structure (when asked for), then a saved file, then the
 * pak or folder. Saved files replace an asset's entry and, with KeepSavedFiles set, are registered
 * again when paks are opened, saved or closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Retro.Files;
using Retro.Structures;

namespace Retro.Managers
{
    public static class CAssetManager
    {
        /// <summary>
        /// Keyed by the pak's file name without extension, so opening two paks that share that name
        /// makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, CPakData> Paks = new Dictionary<string, CPakData>();
        public class CPakData
        {
            public PAK Pak;
            public string Name;
        }
        /// <summary>
        /// These marker strings are stored in CAssetInfo.Source in place of a pak name or folder
        /// path, so GetFile can tell the special sources apart.
        /// </summary>
        public const string SavedFileSource = "!!SavedFile";
        public const string StructureSource = "!!Structure";

        public enum EAssetIDLength { Four = 4, Eight = 8 }
        /// <summary>
        /// Used only for folder sources, to pick the width of the hex file name. It starts at 0,
        /// which is neither Four nor Eight, so folder lookups fail until it is set.
        /// </summary>
        public static EAssetIDLength AssetIDLength;

        /// <summary>
        /// Starts as PAK, the first enum value, so a pak can be opened without a prior call.
        /// </summary>
        private static ESource AssetSource;

        private static Dictionary<ulong, CAssetInfo> AssetInfoList = new Dictionary<ulong,CAssetInfo>();
        public class CAssetInfo
        {
            public string Source;
            public bool Compressed;
            public string Type;
            public int Length;
            public bool UpdatedStructure;
        }

        /// <summary>
        /// The entry is replaced as a whole, so calling this again for an asset clears an
        /// UpdatedStructure flag set earlier, unless the new source is StructureSource.
        /// </summary>
        public static void SetAssetInfo(ulong AssetID, string Source, bool Compressed, string Type, int Length)
        {
            CAssetInfo Info = new CAssetInfo();

            Info.Source = Source;
            Info.Compressed = Compressed;
            Info.Type = Type;
            Info.Length = Length;

            if (Source == CAssetManager.StructureSource)
                Info.UpdatedStructure = true;
            else
                Info.UpdatedStructure = false;

            if (!AssetInfoList.ContainsKey(AssetID))
                AssetInfoList.Add(AssetID, Info);
            else
                AssetInfoList[AssetID] = Info;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered ID, because GetAssetInfo uses the
        /// dictionary indexer.
        /// </summary>
        public static void SetAssetUpdatedStructure(ulong AssetID) 
        {
            GetAssetInfo(AssetID).UpdatedStructure = true;
        }

        public static CAssetInfo GetAssetInfo(ulong AssetID)
        {
            return AssetInfoList[AssetID];
        }

        public static bool AssetExists(ulong AssetID) 
        {
            return AssetInfoList.ContainsKey(AssetID);
        }

        /// <summary>
        /// KeepSavedFiles keeps edited files registered across pak opens, saves and closes.
        /// CopySavedFiles makes each GetFile call return an independent copy of a saved file.
        /// </summary>
        public static bool KeepSavedFiles = false;
        public static bool CopySavedFiles = false;

        private class SavedFile 
        {
            public MemoryStream Data;
            public ulong AssetID;
            public string Type;
            public bool Compressed;

            public SavedFile(byte[] Data,ulong AssetID, string Type,bool Compressed)
            {
                // MemoryStream wraps the given array without copying it, so the stream shares its
                // bytes with the caller's array.
                this.Data = new MemoryStream(Data);
                this.AssetID = AssetID;
                this.Type = Type;
                this.Compressed = Compressed;
            }

            public SavedFile(MemoryStream Data, ulong AssetID, string Type, bool Compressed) 
            {
                this.Data = Data;
                this.AssetID = AssetID;
                this.Type = Type;
                this.Compressed = Compressed;
            }
        }

        private static Dictionary<ulong, SavedFile> SavedFiles = new Dictionary<ulong, SavedFile>();

        #region Pak
        /// <summary>
        /// Opens a Pak file and registers the assets it holds
        /// </summary>
        /// <param name="PakPath">The location of the file</param>
        /// <param name="OpenWorlds">Whether the worlds in the Pak are opened too</param>
        public static void OpenPak(string PakPath, bool OpenWorlds)
        {
            // The folder check applies only after OpenFolder has switched the source; a fresh
            // manager or one reset by Close is in PAK mode.
            if (AssetSource == ESource.Folder)
                throw new Exception("Cannot use both Pak and Folder sources.");

            AssetSource = ESource.PAK;

            CPakData Pak = new CPakData();
            Pak.Pak = new PAK(PakPath);
            Pak.Name = Path.GetFileNameWithoutExtension(PakPath);
            Paks.Add(Pak.Name, Pak);

            // Each asset is registered as coming from this pak. An ID already known from an
            // earlier pak is pointed at this one, because SetAssetInfo replaces entries.
            foreach (PAK.PakAsset Asset in Pak.Pak.Assets)
            {
                SetAssetInfo(Asset.ID, Pak.Name, Asset.Compressed, Asset.Type, Asset.Length);
            }

            if (OpenWorlds)
            {
                // The pak's reader stays open only while the MLVL main files are passed to
                // CGameManager.OpenWorld.
                Pak.Pak.SetReader();
                foreach (PAK.CMainFile MainFile in Pak.Pak.MainFiles)
                    if (MainFile.Type.Equals("MLVL"))
                        CGameManager.OpenWorld(MainFile.ID, MainFile.Name);
                Pak.Pak.CloseReader();
            }

            // Saved files are registered after the pak's assets, so for any shared ID the saved
            // copy wins over the one in the pak.
            if (KeepSavedFiles)
            {
                foreach (KeyValuePair<ulong, SavedFile> SavedFile in SavedFiles)
                {
                    SetAssetInfo(SavedFile.Value.AssetID, SavedFileSource, SavedFile.Value.Compressed, SavedFile.Value.Type, (int)SavedFile.Value.Data.Length);
                }
            }
        }
        #endregion

        public static CPakData GetPak(string PakName) 
        {
            CPakData Pak;
            if (!Paks.TryGetValue(PakName, out Pak))
                throw new Exception("The Pak with the given name was not found.");
            return Pak;
        }

        public static void SavePak(string PakName)
        {
            CPakData Pak = GetPak(PakName);

            // Readers are opened on every registered pak, not only the one being written, and all
            // are closed afterwards.
            SetReaders();
            Pak.Pak.Write(true);
            CloseReaders();
            
            // After writing, each asset in the pak is registered back to the pak. Unless
            // KeepSavedFiles is set, its saved copy is dropped, since the pak now holds that data.
            foreach (PAK.PakAsset Asset in Pak.Pak.Assets)
            {
                SetAssetInfo(Asset.ID, Pak.Name, Asset.Compressed, Asset.Type, Asset.Length);
                if (!KeepSavedFiles)
                    SavedFiles.Remove(Asset.ID);
            }
        }

        public static void SaveAllPaks() 
        {
            foreach (KeyValuePair<string, CPakData> Pak in Paks) 
            {
                SavePak(Pak.Value.Name);
            }
        }

        private static void SetReaders() 
        {
            foreach (KeyValuePair<string, CPakData> Pak in Paks)
                Pak.Value.Pak.SetReader();
        }

        private static void CloseReaders() 
        {
            foreach (KeyValuePair<string, CPakData> Pak in Paks)
                Pak.Value.Pak.CloseReader();
        }

        #region Assets Folder
        private static string Folder;

        /// <summary>
        /// Opens a folder containing assets
        /// </summary>
        public static void OpenFolder(string Folder)
        {
            if (AssetSource == ESource.PAK && Paks.Count > 0)
                throw new Exception("Cannot use both Pak and Folder sources.");

            AssetSource = ESource.Folder;

            // The stored path goes through FixFolder so GetFile can append file names to it
            // directly. The listing and the Source field use the argument as given, and only files
            // directly in the folder are listed.
            CAssetManager.Folder = Misc.FixFolder(Folder);

            foreach (string Asset in Directory.GetFiles(Folder)) 
            {
                ulong AssetID;

                // File names are hexadecimal IDs, as GetFile builds them; others fall back to a hash
                // of the full path, so such assets get an ID that depends on where the folder is.
                if (!ulong.TryParse(Path.GetFileNameWithoutExtension(Asset), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out AssetID))
                {
                    AssetID = Misc.HashString(Asset);
                }

                // A later file that maps to an ID already registered replaces the earlier entry.
                SetAssetInfo(AssetID, Folder , false, Path.GetExtension(Asset).TrimStart('.'), (int)new FileInfo(Asset).Length);
            }
        }
        #endregion

        #region File Requests
        /// <summary>
        /// The caller owns the returned stream. A missing folder file makes the FileStream
        /// constructor throw, and an unknown source or ID width ends in FileNotFoundException.
        /// </summary>
        public static Stream GetFile(ulong AssetID, bool IncludeStructures, bool Decompress) 
        {
            CAssetInfo AssetInfo = CAssetManager.GetAssetInfo(AssetID);

            // An updated structure is saved into a fresh stream. Its recorded length is updated
            // and it is marked uncompressed, because the bytes come straight from Structure.Save.
            if (IncludeStructures && AssetInfo.UpdatedStructure == true)
            {
                CStructure Structure = CStructureManager.GetStructure(AssetID);
                
                MemoryStream Data = new MemoryStream();
                Structure.Save(Data);
                AssetInfo.Length = (int)Data.Length;
                AssetInfo.Compressed = false;

                Data.Position = 0;
                return Data;
            }

            // Saved files are checked before the pak or folder, so an edited asset hides the
            // stored version.
            if (AssetInfo.Source.Equals(CAssetManager.SavedFileSource))
            {
                MemoryStream Data = GetSavedFile(AssetID);
                
                // The saved bytes are decompressed only when both the caller asks for it and the
                // entry is marked compressed; otherwise the stored stream, or its copy, is
                // returned as is.
                if (Decompress && AssetInfo.Compressed)
                {
                    Compression.Compression Compressor = Compression.Compression.GetCompressor();
                    Data = Compressor.DecompressFile(Data);
                }

                return Data;
            }

            switch (CAssetManager.AssetSource)
            {
                case ESource.PAK:
                    return new MemoryStream(CAssetManager.GetPak(AssetInfo.Source).Pak.GetFile(AssetID, Decompress));
                case ESource.Folder:
                    // The name is the ID in uppercase hex padded to the chosen width plus the
                    // type; for example, ID 0x1A with Four gives "0000001A." followed by the type.
                    if (CAssetManager.AssetIDLength == EAssetIDLength.Four)
                        return new FileStream(CAssetManager.Folder + AssetID.ToString("X8") + "." + AssetInfo.Type, FileMode.Open);
                    else if (CAssetManager.AssetIDLength == EAssetIDLength.Eight)
                        return new FileStream(CAssetManager.Folder + AssetID.ToString("X16") + "." + AssetInfo.Type, FileMode.Open);
                    break;
            }

            throw new FileNotFoundException();
        }

        public static string GetFileType(ulong AssetID) 
        {
            // Any exception, including an unknown ID, makes this return "UNKN" instead of failing.
            try
            {
                return CAssetManager.GetAssetInfo(AssetID).Type;
            }
            catch
            {
                return "UNKN";
            }
        }
        #endregion

        #region Save Files
        public static void SaveFile(byte[] Data, ulong AssetID,string Type,bool Compressed) 
        {
            // Remove followed by Add replaces any earlier saved copy, because Add alone would
            // throw on a duplicate key.
            SavedFiles.Remove(AssetID);

            SavedFiles.Add(AssetID,new SavedFile(Data,AssetID,Type,Compressed));

            SetAssetInfo(AssetID, SavedFileSource, Compressed, Type, Data.Length);
        }

        public static void SaveFile(MemoryStream Data, ulong AssetID, string Type, bool Compressed)
        {
            SavedFiles.Remove(AssetID);

            SavedFiles.Add(AssetID, new SavedFile(Data, AssetID, Type, Compressed));

            SetAssetInfo(AssetID, SavedFileSource, Compressed, Type, (int)Data.Length);
        }

        private static MemoryStream GetSavedFile(ulong AssetID) 
        {
            SavedFile File;
            if (!SavedFiles.TryGetValue(AssetID, out File))
                throw new FileNotFoundException();

            // ToArray copies the whole buffer whatever the stream position. Without copying, every
            // caller shares one stream and its position.
            if (CopySavedFiles)
                return new MemoryStream(File.Data.ToArray());

            return File.Data;
        }
        #endregion

        /// <summary>
        /// Does nothing for a folder source. Several paks are each saved with Write(true) and then
        /// closed; a single pak is written with Write(false) instead, and then the list is cleared.
        /// </summary>
        public static void SaveAndClose() 
        {
            if (AssetSource == ESource.PAK)
            {
                if (Paks.Count > 1)
                {
                    CAssetManager.SaveAllPaks();
                    CAssetManager.Close();
                }
                else if (Paks.Count == 1)
                {
                    KeyValuePair<string, CPakData> PakData = Paks.First();
                    CPakData Pak = PakData.Value;
                    SetReaders();
                    Pak.Pak.Write(false);
                    CloseReaders();
                    Paks.Clear();
                    CAssetManager.Close();
                }
                else
                    CAssetManager.Close();
            }
        }

        /// <summary>
        /// Pak objects are closed only in PAK mode. All asset entries are cleared, and saved files
        /// are then either dropped or registered again, depending on KeepSavedFiles.
        /// </summary>
        public static void Close() 
        {
            if (CAssetManager.AssetSource == CAssetManager.ESource.PAK)
            {
                foreach (KeyValuePair<string, CPakData> Pak in Paks)
                {
                    Pak.Value.Pak.Close();
                }
                Paks.Clear();
            }

            AssetInfoList.Clear();
            // Back to the starting source, so a pak can be opened after a folder is closed.
            AssetSource = ESource.PAK;

            if(!KeepSavedFiles)
                SavedFiles.Clear();
            else 
            {
                foreach (KeyValuePair<ulong,SavedFile> SavedFile in SavedFiles) 
                {
                    SetAssetInfo(SavedFile.Value.AssetID, SavedFileSource, SavedFile.Value.Compressed, SavedFile.Value.Type, (int)SavedFile.Value.Data.Length);
                }
            }
        }

        /// <summary>
        /// PAK comes first, which makes it the default value of AssetSource.
        /// </summary>
        private enum ESource { PAK, Folder };
    }
}
