/*
 * Parses a string table file into per-language string lists, optional string names and the
 * language IDs, and writes a string table back out in the same layout. Reading runs header,
 * language table, name table and string data in sequence from one stream, each part starting where
 * the previous one stopped. OpenStringTable copies the parsed data into a CStringTable.
 * SaveStringTable builds a file from a CStringTable for the game version reported by CGameManager:
 * it writes placeholder tables first, writes the data after them, then seeks back to fill in the
 * offsets and sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Retro.Managers;
using static Retro.Misc;
using Retro.Structures;

namespace Retro.Files
{
    public class STRG
    {
        /// <summary>
        /// Holds the first uint of the file; ReadHeader rejects the file unless it equals
        /// 0x87654321, the same value SaveHeader writes.
        /// </summary>
        private uint Magic;

        private EVersion Version;
        /// <summary>
        /// Read from the file as a raw int and cast; Prime is 0 and Echoes is 1, the values
        /// SaveHeader writes, and any other value is rejected.
        /// </summary>
        public enum EVersion
        {
            Prime,
            Echoes
        }

        /// <summary>
        /// Every language holds StringCount strings, so OpenStringTable can index each language's
        /// list by string position.
        /// </summary>
        private int LanguageCount;
        private int StringCount;
        private List<Language> Languages;

        #region Echoes Names
        
        /// <summary>
        /// Set only for Echoes files; for Prime, Names stays null and OpenStringTable does not read
        /// it.
        /// </summary>
        private int NameCount;
        private int NameTableSize;
        private List<Name> Names;

        private class Name
        {
            /// <summary>
            /// Offset is measured from the start of the name entry table, which begins right after
            /// NameCount and NameTableSize; StringIndex is a position in the string list.
            /// </summary>
            public int Offset;
            public int StringIndex;
            public string NameString;
        }

        #endregion

        class Language
        {
            public string LanguageID;
            /// <summary>
            /// Offset is measured from the start of the string data area. Size comes from the
            /// language table for Echoes and from the first int of the language block for Prime.
            /// </summary>
            public int Offset;
            public int Size;
            public List<STRGString> Strings;
        }

        private class STRGString
        {
            /// <summary>
            /// Measured from the start of this language's offset table, not from the start of the
            /// file.
            /// </summary>
            public int Offset;
            public string String;
        }

        /// <summary>
        /// The asset is fetched decompressed and without structure data, and the stream is disposed
        /// once parsing finishes.
        /// </summary>
        public STRG(ulong AssetID)
        {
            using (Stream Data = CAssetManager.GetFile(AssetID, false, true))
                ReadSTRG(Data);
        }

        /// <summary>
        /// Parsing starts at the stream's current position, and the caller keeps ownership of the
        /// stream.
        /// </summary>
        public STRG(Stream Reader)
        {
            ReadSTRG(Reader);
        }

        /// <summary>
        /// The order is required: none of these steps seeks to an absolute position first, so each
        /// one depends on where the previous step left the stream.
        /// </summary>
        private void ReadSTRG(Stream Reader)
        {
            ReadHeader(Reader);
            ReadLanguages(Reader);
            ReadNames(Reader);
            ReadStrings(Reader);
        }

        private void ReadHeader(Stream Reader)
        {
            Magic = Reader.ReadUInt();

            if (Magic != 0x87654321)
                throw new WrongFileException("File is not a STRG");

            Version = (EVersion)Reader.ReadInt();

            if (!Enum.IsDefined(typeof(EVersion), Version))
                throw new UnsupportedVersionException();

            LanguageCount = Reader.ReadInt();
            StringCount = Reader.ReadInt();
        }

        private void ReadLanguages(Stream Reader) 
        {
            Languages = new List<Language>();

            for (int i = 0; i < LanguageCount; i++) 
            {
                Language lang = new Language();

                // Each entry is an ID and an offset, plus a size for Echoes, which matches the
                // 8-byte and 12-byte placeholders that SaveStrings writes.
                lang.LanguageID = Reader.ReadType();
                lang.Offset = Reader.ReadInt();

                if (Version >= EVersion.Echoes)
                    lang.Size = Reader.ReadInt();

                Languages.Add(lang);
            }
        }

        private void ReadNames(Stream Reader) 
        {
            if (Version >= EVersion.Echoes)
            {
                NameCount = Reader.ReadInt();
                NameTableSize = Reader.ReadInt();

                Names = new List<Name>();
                // Name offsets are relative to this point, the start of the entry table, not to
                // the start of the file.
                long pos = Reader.Position;
                for (int i = 0; i < NameCount; i++)
                {
                    Name name = new Name();

                    name.Offset = Reader.ReadInt();
                    name.StringIndex = Reader.ReadInt();

                    Names.Add(name);
                }
                // The strings are read in a second pass because they sit after the full entry
                // table, so every entry must be read before seeking to any of them.
                foreach (Name name in Names)
                {
                    Reader.Position = pos + name.Offset;
                    name.NameString = Reader.ReadString();
                }

                // The stream seeks to the end of the name table by its recorded size, so
                // ReadStrings starts at the data area wherever the last name string ended.
                Reader.Position = pos + NameTableSize;
            }
        }

        private void ReadStrings(Stream Reader) 
        {
            // Language offsets are relative to this point, which is just after the name table for
            // Echoes or just after the language table for Prime.
            long basepos = Reader.Position;
          
            foreach (Language lang in Languages) 
            {
                Reader.Position = lang.Offset + basepos;
                
                if(Version == EVersion.Prime)
                    lang.Size = Reader.ReadInt();
                                
                // The offset table begins here: after the size int for Prime, and at the very
                // start of the block for Echoes. String offsets are relative to this point.
                long stringpos = Reader.Position;
                lang.Strings = new List<STRGString>(StringCount);

                long jump = Reader.Position;

                // jump tracks the next offset entry, so the loop can seek away to read a string
                // and then return to the table.
                for (int i = 0; i < StringCount; i++)
                {
                    Reader.Position = jump;
                    STRGString str = new STRGString();
                    str.Offset = Reader.ReadInt();
                    jump = Reader.Position;
                    Reader.Position = str.Offset + stringpos;
                    str.String = Reader.ReadString16();
                    lang.Strings.Add(str);
                }
            }
        }

        /// <summary>
        /// Adds the language IDs, then one CString per string index holding that string's text in
        /// each language, in language-table order. For Echoes, each name is then attached to the
        /// string that its StringIndex selects.
        /// </summary>
        public void OpenStringTable(CStringTable StringTable) 
        {
            foreach (Language lang in Languages)
                StringTable.Languages.Add(lang.LanguageID);

            for (int i = 0; i < StringCount; i++) 
            {
                CStringTable.CString cString = new CStringTable.CString();

                StringTable.Strings.Add(cString);

                foreach (Language lang in Languages)
                    cString.Strings.Add(lang.Strings[i].String);
            }

            if (Version == EVersion.Echoes) 
            {
                foreach (Name name in Names)
                    StringTable.Strings[name.StringIndex].Name = name.NameString;
            }
        }

        /// <summary>
        /// The version written comes from CGameManager, not from any parsed instance. The stream
        /// should start at position 0, because SaveStrings later seeks to the absolute offset 16 to
        /// fill in the language table.
        /// </summary>
        public static void SaveStringTable(Stream Writer, CStringTable StringTable) 
        {
            SaveHeader(Writer);
            SaveStrings(Writer, StringTable);
        }

        private static void SaveHeader(Stream Writer)
        {
            Writer.WriteUInt(0x87654321);

            switch (CGameManager.GetVersion())
            {
                case CGameManager.EGameVersion.Prime:
                    Writer.WriteInt(0);
                    break;
                case CGameManager.EGameVersion.Echoes:
                    Writer.WriteInt(1);
                    break;
                default:
                    throw new UnsupportedVersionException();
            }
        }

        

        /// <summary>
        /// The layout is: counts, a language table of zeroed placeholders, the name table (Echoes
        /// only), then one block per language. Each block holds a size int (Prime only), an offset
        /// table and the UTF-16 strings. The language table is filled in last, once every offset
        /// and size is known.
        /// </summary>
        private static void SaveStrings(Stream Writer,CStringTable StringTable)
        {
            Writer.WriteInt(StringTable.Languages.Count);
            Writer.WriteInt(StringTable.Strings.Count);

            // Each placeholder has room for an ID and an offset (8 bytes), plus a size for Echoes
            // (12 bytes).
            foreach (string lang in StringTable.Languages)
            {
                if (CGameManager.GetVersion() == CGameManager.EGameVersion.Prime)
                    Writer.WriteBytes(new byte[8]);
                else if (CGameManager.GetVersion() == CGameManager.EGameVersion.Echoes)
                    Writer.WriteBytes(new byte[12]);
            }

            SaveNames(Writer, StringTable);

            // This matches the base position that ReadStrings uses for language offsets.
            long stringtablepos = Writer.Position;

            List<Language> Languages = new List<Language>();

            foreach (string lang in StringTable.Languages)
            {
                Language language = new Language();

                Languages.Add(language);

                language.LanguageID = lang;
                language.Offset = (int)(Writer.Position - stringtablepos);

                long stlangpos = Writer.Position;

                // Reserves the Prime size int; it is filled in after the block length is known.
                if (CGameManager.GetVersion() == CGameManager.EGameVersion.Prime)
                    Writer.WriteBytes(new byte[4]);

                long jump = Writer.Position;

                List<int> Offsets = new List<int>();
                
                // Reserves one zeroed offset slot per string, so the strings start directly after
                // the offset table.
                foreach (CStringTable.CString str in StringTable.Strings)
                    Writer.WriteBytes(new byte[4]);

                foreach (CStringTable.CString str in StringTable.Strings)
                {
                    // The offsets are relative to the start of the offset table. For example, with
                    // 3 strings the table takes 12 bytes, so the first string's offset is 12.
                    Offsets.Add((int)(Writer.Position - jump));
                    Writer.WriteString16(str.Strings[StringTable.Languages.IndexOf(lang)]);
                }

                long lastpos = Writer.Position;
                // The size covers the offset table and the strings but not the Prime size int
                // itself, which matches how ReadStrings reads it.
                language.Size = (int)(lastpos - jump);
                // The stream seeks back to patch the size and offsets, then returns to lastpos so
                // the next language block follows this one.
                Writer.Position = stlangpos;

                if (CGameManager.GetVersion() == CGameManager.EGameVersion.Prime)
                    Writer.WriteInt(language.Size);

                foreach (int i in Offsets)
                    Writer.WriteInt(i);

                Writer.Position = lastpos;
            }

            // After the last block, the file is padded to a 32-byte boundary with 0xFF bytes. The
            // language table is then filled in, starting right after the 16-byte header of magic,
            // version and the two counts.
            Writer.WritePadding(32, 0xFF);
            
            Writer.Position = 16;

            foreach (Language lang in Languages)
            {
                Writer.WriteType(lang.LanguageID);
                Writer.WriteInt(lang.Offset);

                if (CGameManager.GetVersion() == CGameManager.EGameVersion.Echoes)
                    Writer.WriteInt(lang.Size);
            }
        }

        private class NameData 
        {
            public string Name;
            public int StringIndex;
            public int Offset;

            public NameData(string Name, int StringIndex) 
            {
                this.Name = Name;
                this.StringIndex = StringIndex;
                this.Offset = 0;
            }
        }

        /// <summary>
        /// Runs for Echoes only. It writes the count, a size slot, an entry table of offset and
        /// index pairs, and then the name strings. Only strings whose Name is not null get an
        /// entry, and each entry keeps the string's position in the table.
        /// </summary>
        private static void SaveNames(Stream Writer, CStringTable StringTable) 
        {
            if (CGameManager.GetVersion() == CGameManager.EGameVersion.Echoes)
            {
                List<NameData> Names = new List<NameData>();

                for (int i = 0; i < StringTable.Strings.Count; i++)
                    if (StringTable.Strings[i].Name != null)
                        Names.Add(new NameData(StringTable.Strings[i].Name, i));

                // The entries are written in name order, not in string order; StringIndex keeps
                // the link back to each string.
                Names = Names.OrderBy(x => x.Name).ToList();

                Writer.WriteInt(Names.Count);
                
                // sizepos records the size slot, which WriteLengthInt completes after the table;
                // ReadNames uses that size to skip past the name table.
                long sizepos = Writer.GetLengthStartInt();

                long jump = Writer.Position;

                foreach (NameData name in Names)
                    Writer.WriteBytes(new byte[8]);

                foreach (NameData name in Names) 
                {
                    // The offsets are relative to the start of the entry table, which matches the
                    // pos base that ReadNames uses.
                    name.Offset = (int)(Writer.Position - jump);
                    Writer.WriteString(name.Name);
                }

                long lastpos = Writer.Position;

                // Now that every name's offset is known, the stream seeks back to fill the 8-byte
                // placeholders, then returns to the end of the table.
                Writer.Position = jump;

                foreach (NameData name in Names)
                {
                    Writer.WriteInt(name.Offset);
                    Writer.WriteInt(name.StringIndex);
                }

                Writer.Position = lastpos;

                Writer.WriteLengthInt(sizepos);
            }
        }
    }
}
