/*
 * Asset wrapper that stores only its ID and nothing else.
 */
namespace Retro.Structures
{
    public class CSkeleton : CStructure
    {
        public CSkeleton(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
