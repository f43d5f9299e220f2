/*
 * Asset wrapper that records its ID; no type tag is set.
 */
namespace Retro.Structures
{
    public class CMapUniverse : CStructure
    {
        public CMapUniverse(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
