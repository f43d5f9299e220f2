/*
 * Reads and rewrites a package archive in two layouts chosen by the header's first int. ONE has
 * 4-byte asset IDs and absolute offsets; TWO has 8-byte IDs, a hash, a section-length table and
 * offsets relative to the contents section. Reading fills the named entries (MainFiles), the full
 * ordered ID list (IDs) and a de-duplicated asset table whose indexes line up. GetFile seeks using
 * these tables, optionally through a reader kept open by SetReader. Writing recomputes offsets,
 * pulls each asset's bytes from CAssetManager in IDs order, writes a temporary file, swaps it in,
 * then clears the object and optionally re-reads it.
 */
using Retro.Compression;
using Retro.Managers;
using static Retro.Misc;
using System;
using System.Collections.Generic;
using System.IO;

namespace Retro.Files
{
    public class PAK
    {
        #region Versions
        /// <summary>
        /// Header's first int; ONE and TWO are the only values ReadHeader accepts.
        /// </summary>
        public enum VersionEnum
        {
            ONE = 196613,
            TWO = 2
        }
        #endregion

        #region Variables

        #region General
        /// <summary>
        /// Suffix of the temporary output file that WriteAll renames over the target.
        /// </summary>
        const string TEMP = "_TEMP";
        VersionEnum Version;
        int Unknown;

        string[] TypesAlwaysCompressed   = new string[] { "TXTR", "CMDL", "CSKR", "ANCS", "ANIM", "FONT" };
        string[] TypesSometimesCompressed = new string[] { "PART", "ELSC", "SWHC", "WPSC", "DPSC", "CRSC" };

       public class SectionLength
        {
            public string Type;
            public int    Length;
        }
        /// <summary>
        /// TWO only: the section table read after the header, indexed as main files, file list and
        /// contents by CalculateReadingOffset and WriteSectionLengths.
        /// </summary>
        SectionLength[]      SectionLengths;

        public class CMainFile
        {
            public string Type, Name;
            public ulong  ID;
        }
        public List<CMainFile> MainFiles;

        public class PakAsset
        {
            public bool   Compressed;
            public string Type;
            public ulong  ID;
            public int    Length, Offset;
        }
        /// <summary>
        /// One entry per distinct asset ID, where the first occurrence wins; Assets[i],
        /// AssetIndex[i] and OriginalFileOffsets[i] describe the same asset.
        /// </summary>
        public List<PakAsset> Assets;

        /// <summary>
        /// Every file-list ID in file order, duplicates included; this list, not Assets, decides
        /// what WriteFiles writes and in which order.
        /// </summary>
        public List<ulong> IDs;
        public List<ulong> AssetIndex;
        #endregion

        #region Write
        /// <summary>
        /// Start of the region that stored asset offsets count from: 0 for ONE, the contents
        /// section for TWO.
        /// </summary>
        int Offset;
        #endregion

        #region Extraction
        string PakPath;
        /// <summary>
        /// Copy of Offset taken after reading; GetFileBytes adds it to each stored offset.
        /// </summary>
        int    OriginalStartOffset;
        List<int> OriginalFileOffsets;
        /// <summary>
        /// Optional reader kept open between GetFile calls by SetReader and released by
        /// CloseReader.
        /// </summary>
        FileStream PakReader;
        byte[] Hash = new byte[0x10];
        #endregion

        #region Repacking
        /// <summary>
        /// Section sizes and starts computed by SetWritingOffsets (FileContentsLength by
        /// WriteFiles), then reused when the section table is written back.
        /// </summary>
        int MainFileLength, FileListLength, FileContentsLength;
        int MainFileOffset, FileListOffset, FileContentsOffset;
        #endregion

        #endregion

        #region Constructors
        /// <summary>
        /// Creates an archive with no path, version or asset tables; only MainFiles and AssetIndex
        /// exist.
        /// </summary>
        public PAK()
        {
            MainFiles  = new List<CMainFile>();
            AssetIndex = new List<ulong>();
        }

        public PAK(string Folder, string File)
        {
            PakPath = Misc.FixFolder(Folder) + File;
            ReadPak();
        }

        public PAK(string Path)
        {
            PakPath = Path;
            ReadPak();
        }

        /// <summary>
        /// MainFileOnly stops after the main file list, so Assets, AssetIndex, IDs and the offsets
        /// stay unset; only the header fields and MainFiles are filled.
        /// </summary>
        public PAK(string Path, ReadMode Mode)
        {
            PakPath = Path;

            switch (Mode)
            {
                case ReadMode.All:
                    ReadPak();
                    break;
                case ReadMode.MainFileOnly:
                    ReadPakMainFiles();
                    break;
            }
        }
        #endregion

        #region Enums
        public enum ReadMode
        {
            All,
            MainFileOnly
        }
        #endregion

        #region Methods
        #region Read
        #region System
        FileStream GetReader() => new FileStream(PakPath, FileMode.Open, FileAccess.Read);
        #endregion

        #region Reading Methods
        #region Main
        /// <summary>
        /// Order matters: each step consumes the stream where the previous one stopped, and the
        /// header sets the asset ID length before any ID is read. The stream closes on return, so
        /// extraction later opens its own.
        /// </summary>
        void ReadPak()
        {
            using (Stream Reader = GetReader())
            {
                ReadHeader(Reader);
                ReadVersionTwoSpecifics(Reader);

                ReadMainFiles(Reader);
                ReadUniqueFiles(Reader);

                CalculateReadingOffset();
            }
        }

        void ReadPakMainFiles()
        {
            using (Stream Reader = GetReader())
            {
                ReadHeader(Reader);
                ReadVersionTwoSpecifics(Reader);

                ReadMainFiles(Reader);
            }
        }
        #endregion

        /// <summary>
        /// Any failure reading the first int, such as a stream shorter than four bytes, becomes
        /// WrongFileException.
        /// </summary>
        void ReadHeader(Stream Reader)
        {
            try
            {
                Version = (VersionEnum)Reader.ReadInt();
            }
            catch
            {
                throw new WrongFileException();
            }
            
            // The ID width is stored on CAssetManager, not on this object, so it is shared with
            // every other user of that manager and follows the last header read.
            switch (Version)
            {
                case VersionEnum.TWO:
                    CAssetManager.AssetIDLength = CAssetManager.EAssetIDLength.Eight;
                    break;
                case VersionEnum.ONE:
                    CAssetManager.AssetIDLength = CAssetManager.EAssetIDLength.Four;
                    break;
                default:
                    throw new UnsupportedVersionException();
            }

            // Kept only so WriteHeader can write it back unchanged.
            Unknown = Reader.ReadInt();
        }

        /// <summary>
        /// Layout after the two header ints: a 16-byte hash, padding to 0x40, then a count and
        /// (type, length) pairs, then padding. With three sections the table ends at 0x40 + 4 + 24
        /// = 0x5C and pads to 0x80, where the main file section starts.
        /// </summary>
        void ReadVersionTwoSpecifics(Stream Reader)
        {
            if (Version != VersionEnum.TWO)
                return;

            Hash = Reader.ReadBytes(0x10);
            Reader.ReadPadding(0x40);

            SectionLengths = new SectionLength[Reader.ReadInt()];
            for (int x = 0; x < SectionLengths.Length; x++)
            {
                SectionLengths[x] = new SectionLength();

                SectionLengths[x].Type   = Reader.ReadType();
                SectionLengths[x].Length = Reader.ReadInt();
            }

            Reader.ReadPadding(0x40);
        }

        void ReadMainFiles(Stream Reader)
        {
            // The count comes first; a negative value makes the List constructor throw
            // ArgumentOutOfRangeException.
            int Count = Reader.ReadInt();
            MainFiles = new List<CMainFile>(Count);
            
            switch (Version)
            {
                // ONE entries: type, ID, then an int name length and that many characters.
                case VersionEnum.ONE:
                    for (int x = 0; x < Count; x++)
                    {
                        CMainFile MainFile = new CMainFile();

                        MainFile.Type = Reader.ReadType();
                        MainFile.ID   = Reader.ReadAssetID();

                        int NameLength = Reader.ReadInt();
                        MainFile.Name = Reader.ReadString(NameLength);


                        MainFiles.Add(MainFile);
                    }
                    break;
                // TWO entries put the name first, read without a length prefix, then type and ID;
                // the section ends padded to 0x40.
                case VersionEnum.TWO:
                    for (int x = 0; x < Count; x++)
                    {
                        CMainFile MainFile = new CMainFile();

                        MainFile.Name = Reader.ReadString();
                        MainFile.Type = Reader.ReadType();
                        MainFile.ID   = Reader.ReadAssetID();


                        MainFiles.Add(MainFile);
                    }
                    Reader.ReadPadding(0x40);
                    break;
            }
        }

        void ReadUniqueFiles(Stream Reader)
        {
            int Count = Reader.ReadInt();
            IDs = new List<ulong>(Count);

            Assets = new List<PakAsset>();
            AssetIndex = new List<ulong>();
            for (int x = 0; x < Count; x++)
            {
                PakAsset Asset = new PakAsset();

                // Only the value 1 marks an asset compressed; any other value reads as
                // uncompressed.
                int Compressed = Reader.ReadInt();
                if (Compressed == 1)
                    Asset.Compressed = true;
                else
                    Asset.Compressed = false;
                
                Asset.Type = Reader.ReadType();
                Asset.ID   = Reader.ReadAssetID();

                Asset.Length = Reader.ReadInt();
                Asset.Offset = Reader.ReadInt();

                // A repeated ID is kept in IDs but not added again to Assets. For IDs A, B, A the
                // file list has three entries and Assets two. Contains makes this quadratic in the
                // entry count.
                if (!AssetIndex.Contains(Asset.ID))
                {
                    Assets.Add(Asset);
                    AssetIndex.Add(Asset.ID);
                }
                IDs.Add(Asset.ID);
            }

            // Runs after Assets is complete, so the offsets share Assets' indexes.
            CalculateOriginalOffsets();
        }
        #endregion

        #region Offsets
        void CalculateOriginalOffsets()
        {
            OriginalFileOffsets = new List<int>();
            foreach(PakAsset Asset in Assets)
            {
                OriginalFileOffsets.Add(Asset.Offset);
            }
        }

        /// <summary>
        /// For TWO, stored offsets count from the contents section, which starts after 0x80 bytes
        /// of header and section table plus the main file and file list lengths. With lengths 0x40
        /// and 0x80 this gives 0x140.
        /// </summary>
        void CalculateReadingOffset()
        {
            switch (Version)
            {
                case VersionEnum.TWO:
                    Offset = (0x80 + SectionLengths[0].Length + SectionLengths[1].Length);
                    break;
                case VersionEnum.ONE:
                    Offset = 0;
                    break;
            }
            OriginalStartOffset = Offset;
        }
        #endregion
        #endregion

        #region Extraction
        /// <summary>
        /// Opens one read stream for repeated GetFile calls; call CloseReader when done.
        /// </summary>
        public void SetReader() => PakReader = GetReader();

        public void CloseReader()
        {
            if (PakReader != null)
            {
                PakReader.Dispose();
                PakReader = null;
            }
        }

        /// <summary>
        /// Always decompresses; otherwise it behaves like the two-argument overload.
        /// </summary>
        public byte[] GetFile(ulong ID)
        {
            if (PakReader != null)
                return GetFileBytes(ID, PakReader, true);

            using (Stream Reader = GetReader())
                return GetFileBytes(ID, Reader, true);
        }

        public byte[] GetFile(ulong ID, bool Decompress)
        {
            if (PakReader != null)
                return GetFileBytes(ID, PakReader, Decompress);

            using (Stream Reader = GetReader())
                return GetFileBytes(ID, Reader, Decompress);
        }

        /// <summary>
        /// The asset's position is its stored offset plus OriginalStartOffset, and exactly Length
        /// bytes are read. If Decompress is false or the asset is uncompressed, the bytes come back
        /// as stored.
        /// </summary>
        byte[] GetFileBytes(ulong ID, Stream Reader, bool Decompress)
        {
            int Index = AssetIndex.IndexOf(ID);

            if (Index == -1)
                throw new FileNotFoundException();

            Reader.Position = OriginalFileOffsets[Index] + OriginalStartOffset;
            byte[] Data     = Reader.ReadBytes(Assets[Index].Length);

            if (Assets[Index].Compressed)
            {
                if (Decompress)
                {
                    Compression.Compression Compressor = Compression.Compression.GetCompressor();
                    return Compressor.DecompressFile(new MemoryStream(Data)).ToArray();
                }
            }

            return Data;
        }
        #endregion

        #region Repacking
        /// <summary>
        /// Only edits the ID order used by WriteFiles; Assets and AssetIndex are untouched. An
        /// insertion ID of 0 appends; otherwise the new ID goes just before the first occurrence of
        /// that ID.
        /// </summary>
        public void InsertFileAt(ulong NewAssetID, ulong InsertionLocationAssetID)
        {
            if (InsertionLocationAssetID == 0)
            {
                IDs.Add(NewAssetID);
                return;
            }

            int Index = IDs.IndexOf(InsertionLocationAssetID);

            if (Index == -1)
                throw new FileNotFoundException();

            IDs.Insert(Index, NewAssetID);
        }

        public void Write(bool Reopen)
        {
            WriteAll(PakPath, Reopen);
        }

        public void Write(string Path, bool Reopen)
        {
            WriteAll(Path, Reopen);
        }
        
        void WriteAll(string Path, bool Reopen)
        {
            // Output goes to a temporary file beside Path and then replaces Path, which becomes
            // the archive's path.
            using (FileStream Writer = new FileStream(Path + TEMP, FileMode.Create))
            {
                // Offsets must be known before anything is written, since WriteFiles seeks
                // straight to the list and contents starts.
                SetWritingOffsets();

                WriteHeader(Writer);
                // Skipping to MainFileOffset leaves room for the TWO section table at 0x40, which
                // WriteSectionLengths fills last once FileContentsLength is known.
                Writer.Position = MainFileOffset;
                WriteMainFileInfo(Writer);
                WriteFiles(Writer);

                WriteSectionLengths(Writer);
            }

            // From here the object refers to the new file, so writing to another path also moves
            // the archive there.
            PakPath = Path;
            ReplaceOriginalPakWithTemp();
            // Close clears all tables; without Reopen the object has none left for GetFile or
            // another write.
            Close();

            if (Reopen)
                ReadPak();
        }

        void SetWritingOffsets()
        {
            // Starts at 4 for the count int. A TWO entry takes the name length plus one, 4 for the
            // type and 8 for the ID. Names of 5 and 10 characters give 4 + 18 + 23 = 45, rounded
            // up to 64. A ONE entry takes 12 plus the name length.
            MainFileLength = 4;
            for (int x = 0; x < MainFiles.Count; x++)
            {
                switch (Version)
                {
                    case VersionEnum.TWO:
                        MainFileLength += (MainFiles[x].Name.Length + 1) + 4 + 8;
                        break;
                    case VersionEnum.ONE:
                        MainFileLength += 0xC + MainFiles[x].Name.Length;
                        break;
                }
            }

            // Each list entry holds flag, type, ID, length and offset: 4+4+8+4+4 = 0x18 bytes with
            // TWO's 8-byte IDs, and 0x14 with ONE's 4-byte IDs. Every duplicate in IDs counts.
            FileListLength = 4;
            foreach (ulong ID in IDs)
            {
                switch (Version)
                {
                    case VersionEnum.TWO:
                        FileListLength += 0x18;
                        break;
                    case VersionEnum.ONE:
                        FileListLength += 0x14;
                        break;
                }
            }

            if (Version == VersionEnum.TWO)
            {
                MainFileLength = Misc.RoundUp(MainFileLength, 64);
                FileListLength = Misc.RoundUp(FileListLength, 64);
            }
            
            if (Version == VersionEnum.ONE)
            {
                // ONE: the main file section follows the 8-byte header directly, and contents
                // start at the next 32-byte boundary.
                MainFileOffset = 0;
                MainFileOffset += 8;

                FileListOffset = MainFileOffset;
                FileListOffset += MainFileLength;

                FileContentsOffset = FileListOffset;
                FileContentsOffset += FileListLength;
                FileContentsOffset = Misc.RoundUp(FileContentsOffset, 32);
            }
            else if (Version == VersionEnum.TWO)
            {
                // TWO: two 0x40 blocks (the header with hash, then the section table) come before
                // the main files. Both sections are already 64-aligned, so contents need no
                // further rounding.
                MainFileOffset = 0;
                MainFileOffset += 64;
                MainFileOffset += 64;

                FileListOffset = MainFileOffset;
                FileListOffset += MainFileLength;

                FileContentsOffset = FileListOffset;
                FileContentsOffset += FileListLength;
            }
        }

        /// <summary>
        /// For TWO, the 16-byte hash read earlier is written back unchanged and the header is
        /// padded to 0x40.
        /// </summary>
        void WriteHeader(FileStream Writer)
        {
            Writer.WriteInt((int)Version);
            Writer.WriteInt(Unknown);

            if (Version == VersionEnum.TWO)
            {
                Writer.WriteBytes(Hash);
                Writer.WritePadding(0x40);
            }
        }
        
        /// <summary>
        /// Runs last, seeking back to 0x40 to overwrite the section table with the lengths just
        /// produced; the type names are kept from reading.
        /// </summary>
        void WriteSectionLengths(FileStream Writer)
        {
            if (Version == VersionEnum.TWO)
            {
                SectionLengths[0].Length = MainFileLength;
                SectionLengths[1].Length = FileListLength;
                SectionLengths[2].Length = FileContentsLength;

                Writer.Position = 0x40;
                Writer.WriteInt(SectionLengths.Length);
                foreach (SectionLength Section in SectionLengths)
                {
                    Writer.WriteType(Section.Type);
                    Writer.WriteInt(Section.Length);
                }
                Writer.WritePadding(0x40);
            }
        }
        
        /// <summary>
        /// Field order per version mirrors ReadMainFiles; ONE writes the name length and then the
        /// name without a terminator.
        /// </summary>
        void WriteMainFileInfo(FileStream Writer)
        {
            Writer.WriteInt(MainFiles.Count);
            foreach (CMainFile MainFile in MainFiles)
            {
                switch (Version)
                {
                    case VersionEnum.TWO:
                        Writer.WriteString(MainFile.Name);
                        Writer.WriteType(MainFile.Type);
                        Writer.WriteAssetID(MainFile.ID);
                        break;
                    case VersionEnum.ONE:
                        Writer.WriteType(MainFile.Type);
                        Writer.WriteAssetID(MainFile.ID);
                        Writer.WriteInt(MainFile.Name.Length);
                        Writer.WriteStringNoNull(MainFile.Name);
                        break;
                }
            }
            if (Version == VersionEnum.TWO)
                Writer.WritePadding(0x40);
        }
        
        /// <summary>
        /// Two cursors advance together: the stream position walks the file list entries while
        /// FilePosition walks the contents. Each asset is written and padded first, so its padded
        /// length and start are known before its list entry is filled in.
        /// </summary>
        void WriteFiles(FileStream Writer)
        {
            Compression.Compression Compressor = Compression.Compression.GetCompressor();
            
            Writer.Position = FileListOffset;

            // Stored offsets are relative to the contents start for TWO and absolute for ONE,
            // matching CalculateReadingOffset.
            int Offset = 0;
            switch (Version)
            {
                case VersionEnum.TWO: Offset = FileContentsOffset; break;
                case VersionEnum.ONE: Offset = 0; break;
            }
            int FilePosition = FileContentsOffset;

            Writer.WriteInt(IDs.Count);

            foreach (ulong ID in IDs)
            {
                long Position = Writer.Position;
                Writer.Position = FilePosition;

                // Bytes and the compressed flag come from CAssetManager, not from this archive's
                // tables, so inserted IDs are written like existing ones.
                MemoryStream Data = CAssetManager.GetFile(ID, true, false) as MemoryStream;
                CAssetManager.CAssetInfo InfoObj = CAssetManager.GetAssetInfo(ID);
                
                bool Compressed = InfoObj.Compressed;
                
                Writer.WriteBytes(Data.ToArray());
                // Saved files' streams are left open here, so their owner can still use them.
                if (!InfoObj.Source.Equals(CAssetManager.SavedFileSource))
                    Data.Dispose();

                switch (Version)
                {
                    // Each asset is padded to a 0x20 boundary, with 0xFF bytes for TWO.
                    case VersionEnum.TWO: Writer.WritePadding(0x20, 0xFF); break;
                    case VersionEnum.ONE: Writer.WritePadding(0x20); break;
                }
                
                int OffsetPosition = (int)Writer.Position;
                Writer.Position = Position;
                
                if (Compressed)
                    Writer.WriteInt(1);
                else
                    Writer.WriteInt(0);

                Writer.WriteType(InfoObj.Type);
                Writer.WriteAssetID(ID);
                // Length includes the padding. For TWO with contents at 0x200 and a 0x30-byte
                // asset, the asset ends at 0x230 and is padded to 0x240; the entry gets length
                // 0x40 and offset 0, and the next asset starts at 0x240.
                Writer.WriteInt(OffsetPosition - FilePosition);
                Writer.WriteInt(FilePosition - Offset);

                FilePosition = OffsetPosition;
            }


            // The stream is back in the file list here, so this pads the end of the list; the
            // contents length comes from the stream's total length instead.
            switch (Version)
            {
                case VersionEnum.TWO: Writer.WritePadding(0x40); break;
                case VersionEnum.ONE: Writer.WritePadding(0x20); break;
            }
            FileContentsLength = (int)Writer.Length - FileContentsOffset;
        }
        
        /// <summary>
        /// The open reader is closed first so the old file can be deleted; the temporary file then
        /// takes its name.
        /// </summary>
        void ReplaceOriginalPakWithTemp()
        {
            CloseReader();

            File.Delete(PakPath);
            File.Move(PakPath + TEMP, PakPath);
        }
        #endregion

        #region Close
        /// <summary>
        /// Releases the shared reader and drops all tables; ReadPak must run again before the
        /// object is used further.
        /// </summary>
        public void Close()
        {
            CloseReader();

            SectionLengths  = null;
            MainFiles       = null;
            Assets          = null;
            IDs             = null;
            AssetIndex      = null;
        }
        #endregion
        #endregion
    }
}
