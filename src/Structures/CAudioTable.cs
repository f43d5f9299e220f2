/*
 * Records only the asset ID; everything else comes from the base class.
 */
namespace Retro.Structures
{
    public class CAudioTable : CStructure
    {
        public CAudioTable(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
