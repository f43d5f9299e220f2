/*
 * Holds just the asset ID, with no type tag, loading or saving.
 */
namespace Retro.Structures
{
    public class CAnimationCharacterSet : CStructure
    {
        public CAnimationCharacterSet(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
