/*
 * Keeps just the asset ID; Open, Save and Close stay empty.
 */
namespace Retro.Structures
{
    public class CCollisionResponse : CStructure
    {
        public CCollisionResponse(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
