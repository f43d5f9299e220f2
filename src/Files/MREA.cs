/*
 * Reads an area file into raw sections and writes it back. The constructor reads the whole asset,
 * and Read unpacks its plain or compressed blocks into one buffer, then cuts that buffer into
 * sections by the size table. OpenArea parses the script layer sections and the generated objects
 * section into a CArea. SaveArea rebuilds those sections from the area and renumbers the ones
 * after them. Write packs all sections into blocks again. Sections and SectionNumbers are the
 * shared state, so SaveArea must run before Write, and neither may run after Close.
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
    /// Area file, version 0x19. Every section is kept as bytes; only the script layer sections and
    /// the generated objects section are read into the area and rebuilt from it.
    /// </summary>
    public class MREA
    {
        #region Variables
        private const uint Magic = 0xDEADBEEF;
        /// <summary>
        /// This is the upper limit, in bytes, on the sections Write groups into one block.
        /// </summary>
        private const int MaxBlockSize = 0x20000;

        private uint Version;
        private float[] Transform;
        private int WorldModelCount;
        private int ScriptLayerCount;

        // Geometry, first script layer, generated objects, collision, unknown, lights,
        // visibility tree, path, unknown2, portal area.
        internal uint[] SectionNumbers = new uint[10];
        /// <summary>
        /// These are indices into SectionNumbers, not section numbers themselves.
        /// </summary>
        private const int FirstScriptLayer = 1;
        private const int GeneratedObjects = 2;

        internal List<byte[]> Sections;
        #endregion

        #region Constructors
        public MREA(ulong AssetID)
        {
            using (Stream File = CAssetManager.GetFile(AssetID, false, true))
                this.Read(Misc.ConvertStreamToMemoryStream(File));
        }
        #endregion

        #region Read
        private void Read(Stream Reader)
        {
            if (Reader.ReadUInt() != Magic)
                throw new WrongFileException("File is not an MREA");

            this.Version = Reader.ReadUInt();
            this.Transform = Reader.ReadVec(12);
            this.WorldModelCount = Reader.ReadInt();
            this.ScriptLayerCount = Reader.ReadInt();
            // The section count comes before the ten section numbers, the same order Write
            // produces.
            int SectionCount = Reader.ReadInt();
            for (int i = 0; i < this.SectionNumbers.Length; i++)
                this.SectionNumbers[i] = Reader.ReadUInt();
            int BlockCount = Reader.ReadInt();
            // Each header table ends padded to a 32-byte boundary.
            Reader.ReadPadding(32);

            int[] SectionSizes = new int[SectionCount];
            for (int i = 0; i < SectionCount; i++)
                SectionSizes[i] = Reader.ReadInt();
            Reader.ReadPadding(32);

            int[] UncompressedSizes = new int[BlockCount];
            int[] CompressedSizes = new int[BlockCount];
            for (int i = 0; i < BlockCount; i++)
            {
                Reader.ReadInt(); // Buffer size
                UncompressedSizes[i] = Reader.ReadInt();
                CompressedSizes[i] = Reader.ReadInt();
                // The buffer size and per-block section count are skipped; Write computes both
                // again.
                Reader.ReadInt(); // Section count
            }
            Reader.ReadPadding(32);

            // The blocks hold whole sections in order, so their data is simply joined.
            MemoryStream Data = new MemoryStream();
            for (int i = 0; i < BlockCount; i++)
            {
                // A compressed size of 0 marks a block stored as is, UncompressedSizes[i] bytes
                // long.
                if (CompressedSizes[i] == 0)
                {
                    Data.WriteBytes(Reader.ReadBytes(UncompressedSizes[i]));
                    continue;
                }

                // Compressed data fills the end of a slot rounded up to 32 bytes. For example, 100
                // compressed bytes take a 128-byte slot whose first 28 bytes are skipped. Position
                // is then set to the slot's end, whatever the decompressor consumed.
                int Slot = Misc.RoundUp(CompressedSizes[i], 32);
                long End = Reader.Position + Slot;
                Reader.Position += Slot - CompressedSizes[i];
                Data.WriteBytes(Compression.Compression.GetCompressor().DecompressFile(Reader, UncompressedSizes[i]).ToArray());
                Reader.Position = End;
            }

            Data.Position = 0;
            this.Sections = new List<byte[]>();
            foreach (int Size in SectionSizes)
                this.Sections.Add(Data.ReadBytes(Size));
        }

        public void OpenArea(CArea Area)
        {
            for (int i = 0; i < this.ScriptLayerCount; i++)
            {
                // Script layer sections are consecutive, starting at the section number stored for
                // the first script layer.
                MemoryStream Section = new MemoryStream(this.Sections[(int)this.SectionNumbers[FirstScriptLayer] + i]);
                Section.ReadType(); // SCLY
                Section.ReadAByte();
                // The layer index comes from the section header, not from i. Missing layers are
                // added as empty ones first, so index 3 on an area with one layer adds three
                // layers.
                int LayerIndex = Section.ReadInt();
                Section.ReadAByte();

                while (Area.Layers.Count <= LayerIndex)
                    Area.Layers.Add(new CScriptLayer());
                Area.Layers[LayerIndex].Instances.AddRange(CScriptObjectManager.ReadObjects(Section));
            }

            Area.GeneratedObjects = new CScriptLayer();
            byte[] Generated = this.Sections[(int)this.SectionNumbers[GeneratedObjects]];
            // An empty generated section still leaves an empty, non-null GeneratedObjects layer.
            if (Generated.Length == 0)
                return;

            MemoryStream GeneratedSection = new MemoryStream(Generated);
            GeneratedSection.ReadType(); // SCGN
            GeneratedSection.ReadAByte();
            GeneratedSection.ReadAByte();
            Area.GeneratedObjects.Instances.AddRange(CScriptObjectManager.ReadObjects(GeneratedSection));
        }
        #endregion

        #region Write
        /// <summary>
        /// Rebuilds one script layer section per layer of the area and the generated objects
        /// section; the sections after the script layers move when the layer count changes.
        /// </summary>
        public void SaveArea(CArea Area)
        {
            int First = (int)this.SectionNumbers[FirstScriptLayer];
            int OldEnd = First + this.ScriptLayerCount;
            // Example: with the first layer at section 1, two old layers and three new ones give
            // OldEnd 3 and Shift 1. Sections from 3 on move to 4, and any SectionNumbers entry of
            // 3 or more grows by one.
            int Shift = Area.Layers.Count - this.ScriptLayerCount;

            List<byte[]> LayerSections = new List<byte[]>();
            for (int i = 0; i < Area.Layers.Count; i++)
            {
                MemoryStream Section = new MemoryStream();
                Section.WriteType("SCLY");
                Section.WriteAByte(1);
                // Layers are numbered by their position in Area.Layers, so OpenArea reads the
                // result back in list order.
                Section.WriteInt(i);
                Section.WriteAByte(1);
                CScriptObjectManager.WriteObjects(Section, Area.Layers[i].Instances);
                Section.WritePadding(32, 0);
                LayerSections.Add(Section.ToArray());
            }

            this.Sections.RemoveRange(First, this.ScriptLayerCount);
            this.Sections.InsertRange(First, LayerSections);
            // The first script layer's own number stays the same, and entries equal to 0xFFFFFFFF
            // are left unchanged.
            for (int i = 0; i < this.SectionNumbers.Length; i++)
                if (i != FirstScriptLayer && this.SectionNumbers[i] >= OldEnd && this.SectionNumbers[i] != 0xFFFFFFFF)
                    this.SectionNumbers[i] = (uint)(this.SectionNumbers[i] + Shift);
            // This is updated so that a later SaveArea removes the right number of sections.
            this.ScriptLayerCount = Area.Layers.Count;

            MemoryStream GeneratedSection = new MemoryStream();
            GeneratedSection.WriteType("SCGN");
            GeneratedSection.WriteAByte(1);
            GeneratedSection.WriteAByte(1);
            CScriptObjectManager.WriteObjects(GeneratedSection, Area.GeneratedObjects != null ? Area.GeneratedObjects.Instances : new List<CScriptObject>());
            GeneratedSection.WritePadding(32, 0);
            // This uses the generated objects number after the shift above, so the rebuilt section
            // replaces the one that moved.
            this.Sections[(int)this.SectionNumbers[GeneratedObjects]] = GeneratedSection.ToArray();
        }

        /// <summary>
        /// Whole sections are grouped into blocks of at most 0x20000 bytes (a bigger section makes
        /// a block alone); with Compress a block is stored compressed when that makes it smaller.
        /// </summary>
        public void Write(Stream Writer, bool Compress)
        {
            List<List<byte[]>> Blocks = new List<List<byte[]>>();
            int BlockSize = 0;
            foreach (byte[] Section in this.Sections)
            {
                // A section that would push the current block past the limit starts a new block.
                // With sections of 0x18000, 0x10000 and 0x30000 bytes, each gets its own block,
                // and the last one exceeds the limit on its own.
                if (Blocks.Count == 0 || BlockSize + Section.Length > MaxBlockSize)
                {
                    Blocks.Add(new List<byte[]>());
                    BlockSize = 0;
                }
                Blocks[Blocks.Count - 1].Add(Section);
                BlockSize += Section.Length;
            }

            List<byte[]> BlockData = new List<byte[]>();
            List<int> UncompressedSizes = new List<int>();
            List<int> CompressedSizes = new List<int>();
            foreach (List<byte[]> Block in Blocks)
            {
                MemoryStream Uncompressed = new MemoryStream();
                foreach (byte[] Section in Block)
                    Uncompressed.WriteBytes(Section);
                byte[] Data = Uncompressed.ToArray();
                UncompressedSizes.Add(Data.Length);

                byte[] Compressed = null;
                if (Compress && Data.Length > 0)
                    Compressed = Compression.Compression.GetCompressor().CompressFile(new MemoryStream(Data)).ToArray();

                // Compression is kept only when the padded slot is smaller than the raw data.
                // Otherwise the block is stored raw with compressed size 0, which is how Read
                // tells the two apart.
                if (Compressed != null && Misc.RoundUp(Compressed.Length, 32) < Data.Length)
                {
                    CompressedSizes.Add(Compressed.Length);
                    // Compressed data sits at the end of its 32-byte aligned slot.
                    byte[] Slot = new byte[Misc.RoundUp(Compressed.Length, 32)];
                    Array.Copy(Compressed, 0, Slot, Slot.Length - Compressed.Length, Compressed.Length);
                    BlockData.Add(Slot);
                }
                else
                {
                    CompressedSizes.Add(0);
                    BlockData.Add(Data);
                }
            }

            // Built apart so the padding counts from the file's start.
            MemoryStream File = new MemoryStream();
            File.WriteUInt(Magic);
            File.WriteUInt(this.Version);
            File.WriteVec(this.Transform);
            File.WriteInt(this.WorldModelCount);
            File.WriteInt(this.ScriptLayerCount);
            File.WriteInt(this.Sections.Count);
            foreach (uint Number in this.SectionNumbers)
                File.WriteUInt(Number);
            File.WriteInt(Blocks.Count);
            File.WritePadding(32, 0);

            foreach (byte[] Section in this.Sections)
                File.WriteInt(Section.Length);
            File.WritePadding(32, 0);

            for (int i = 0; i < Blocks.Count; i++)
            {
                // The buffer size field is the larger of the raw size and the stored size.
                File.WriteInt(Math.Max(UncompressedSizes[i], BlockData[i].Length));
                File.WriteInt(UncompressedSizes[i]);
                File.WriteInt(CompressedSizes[i]);
                File.WriteInt(Blocks[i].Count);
            }
            File.WritePadding(32, 0);

            foreach (byte[] Data in BlockData)
                File.WriteBytes(Data);
            Writer.WriteBytes(File.ToArray());
        }

        public void Close()
        {
            // This releases the section bytes. SaveArea and Write both need them, so neither may
            // follow Close.
            this.Sections = null;
        }
        #endregion
    }
}
