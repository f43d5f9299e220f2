/*
 * Stores only its asset ID, leaving every other member to the base.
 */
namespace Retro.Structures
{
    public class CMapArea : CStructure
    {
        public CMapArea(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
