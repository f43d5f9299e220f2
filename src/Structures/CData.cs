/*
 * Generic asset wrapper that stores its ID and leaves Type unset.
 */
namespace Retro.Structures
{
    public class CData : CStructure
    {
        public CData(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
