/*
 * Holds a string asset as a language list plus named entries, each holding one text per language
 * at the same index. The asset-ID constructor loads through STRG at once and ignores
 * UnsupportedVersionException. The parameterless one starts from the game's language list, or
 * "ENGL" alone when none is set. Reads pick the text for CGameManager.Language, falling back to
 * the first language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Retro.Files;
using Retro.Managers;

namespace Retro.Structures
{
    public class CStringTable : CStructure
    {
        public List<string> Languages;
        public List<CString> Strings;

        public CStringTable(ulong AssetID)
        {
            this.AssetID = AssetID;
            this.Type = "STRG";
            this.Languages = new List<string>();
            this.Strings = new List<CString>();

            try { this.Open(); }
            catch (Misc.UnsupportedVersionException) { }
        }

        public CStringTable()
        {
            this.Type = "STRG";
            // Copies the global list, so later changes to it do not reach this table.
            if (CGameManager.Languages != null)
                this.Languages = new List<string>(CGameManager.Languages);
            else
                Languages = new List<string>() { "ENGL" };
            Strings = new List<CString>();
        }

        public override void Open()
        {
            // Use the STRG class to open this file
            STRG STRG = new STRG(this.AssetID);
            // Fills Languages and Strings from the asset through STRG.
            STRG.OpenStringTable(this);

            // If we don't have languages set on the string table yet, set it
            if (CGameManager.Languages == null)
                CGameManager.SetLanguages(this.Languages.ToArray());
        }

        public override void Save(Stream Stream)
        {
            // Save the string table
            STRG.SaveStringTable(Stream, this);
        }

        /// <summary>
        /// After this, any call that reads Languages or Strings, such as GetString, throws
        /// NullReferenceException.
        /// </summary>
        public override void Close()
        {
            this.Languages = null;
            this.Strings = null;
        }

        public string GetString(int Index)
        {
            // With Languages holding "ENGL" then a second code, and that second code current,
            // LangNo is 1; a language not in the list falls back to index 0.
            int LangNo = this.Languages.IndexOf(CGameManager.Language);

            if (LangNo == -1)
                LangNo = 0;

            // An Index outside Strings, or an entry with fewer texts than LangNo needs, throws
            // ArgumentOutOfRangeException.
            return this.Strings[Index].Strings[LangNo];
        }

        public void AddString(string Name, string String)
        {
            CString NewString = new CString();
            NewString.Name = Name;
            // The same text is stored once per language, keeping each entry's count equal to
            // Languages.Count.
            foreach (string Language in this.Languages)
                NewString.Strings.Add(String);

            this.Strings.Add(NewString);
        }

        /// <summary>
        /// Overwrites the text for every language with one value; the entry must hold at least
        /// Languages.Count texts.
        /// </summary>
        public void SetString(int Index, string String)
        {
            for (int x = 0; x < this.Languages.Count; x++)
                this.Strings[Index].Strings[x] = String;
        }

        public void AddStringAt(string Name, string String, int Index)
        {
            CString NewString = new CString();
            NewString.Name = Name;
            foreach (string Language in this.Languages)
                NewString.Strings.Add(String);

            // Inserting shifts later entries up by one, so indexes stored before this call now
            // point at different strings; Index may range from 0 to Strings.Count.
            this.Strings.Insert(Index, NewString);
        }

        public class CString
        {
            public string Name;
            public List<string> Strings;

            public CString()
            {
                this.Strings = new List<string>();
            }
        }
    }
}
