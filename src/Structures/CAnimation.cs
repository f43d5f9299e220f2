/*
 * Asset wrapper that stores only its ID; Type stays unset.
 */
namespace Retro.Structures
{
    public class CAnimation : CStructure
    {
        public CAnimation(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
