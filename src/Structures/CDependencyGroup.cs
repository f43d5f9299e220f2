/*
 * Asset wrapper recording only its ID, without a type tag.
 */
namespace Retro.Structures
{
    public class CDependencyGroup : CStructure
    {
        public CDependencyGroup(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
