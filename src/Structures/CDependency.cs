/*
 * Names one asset by its ID and type tag. Equality and hashing use only the ID, so two
 * dependencies with the same ID but different types count as equal in Contains, Remove and hashed
 * sets.
 */
using System;

using Retro.Managers;

namespace Retro.Structures
{
    public class CDependency
    {
        public ulong AssetID;
        public string Type;

        /// <summary>
        /// Expects a hex ID, a dot, then the type; for example "0000ABCD.TXTR" gives AssetID 0xABCD
        /// and Type "TXTR". Text after a second dot is dropped, and a name with no dot throws on
        /// Tokens[1].
        /// </summary>
        public CDependency(string FileName)
        {
            string[] Tokens = FileName.Split('.');
            this.AssetID = UInt64.Parse(Tokens[0], System.Globalization.NumberStyles.HexNumber);
            this.Type = Tokens[1];
        }

        public CDependency(ulong AssetID, string Type)
        {
            this.AssetID = AssetID;
            this.Type = Type;
        }

        public CDependency() { }

        public override bool Equals(object obj)
        {
            CDependency other = obj as CDependency;
            if (other == null)
                return false;

            return this.AssetID == other.AssetID;
        }

        public override int GetHashCode()
        {
            // Taking the ID modulo Int32.MaxValue keeps the result within int range, so every
            // 64-bit ID folds to a non-negative hash.
            return (int)(this.AssetID % Int32.MaxValue);
        }

        public override string ToString()
        {
            // Pads the ID to 8 or 16 hex digits according to the global ID length; with four-byte
            // IDs, 0xABCD prints as "0000ABCD.TXTR".
            if (CAssetManager.AssetIDLength == CAssetManager.EAssetIDLength.Four)
                return this.AssetID.ToString("X8") + "." + this.Type;
            else
                return this.AssetID.ToString("X16") + "." + this.Type;
        }
    }
}
