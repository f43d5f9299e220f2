/*
 * Asset wrapper holding its ID and a group number, which nothing here sets.
 */
namespace Retro.Structures
{
    public class CAudioGroup : CStructure
    {
        public int GroupNumber;

        public CAudioGroup(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
