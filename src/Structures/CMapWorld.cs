/*
 * Records only the asset ID; loading and saving are empty base calls.
 */
namespace Retro.Structures
{
    public class CMapWorld : CStructure
    {
        public CMapWorld(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
