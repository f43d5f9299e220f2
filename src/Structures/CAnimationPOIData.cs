/*
 * Stores only the asset ID and inherits the base's empty Open, Save and Close.
 */
namespace Retro.Structures
{
    public class CAnimationPOIData : CStructure
    {
        public CAnimationPOIData(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
