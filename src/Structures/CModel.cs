/*
 * Asset wrapper storing only its ID, with no parsing of its own.
 */
namespace Retro.Structures
{
    public class CModel : CStructure
    {
        public CModel(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
