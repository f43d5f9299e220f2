/*
 * Records the asset ID and inherits the empty base behaviour.
 */
namespace Retro.Structures
{
    public class CPathfinding : CStructure
    {
        public CPathfinding(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
