/*
 * Records the asset ID; Type stays unset and nothing loads.
 */
namespace Retro.Structures
{
    public class CSkinBinding : CStructure
    {
        public CSkinBinding(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
