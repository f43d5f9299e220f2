/*
 * Internal asset wrapper storing its ID, with its type tagged TXTR.
 */
using System;

namespace Retro.Structures
{
    class CTexture : CStructure
    {
        public CTexture(ulong AssetID)
        {
            this.AssetID = AssetID;
            this.Type = "TXTR";
        }
    }
}
