/*
 * Records just the asset ID; Type stays unset and nothing loads.
 */
namespace Retro.Structures
{
    public class CFont : CStructure
    {
        public CFont(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
