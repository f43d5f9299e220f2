/*
 * Asset wrapper with an ID and one numeric field; it can also be built without an ID.
 */
namespace Retro.Structures
{
    public class CCollision : CStructure
    {
        public uint Unknown1;

        public CCollision(ulong AssetID)
        {
            this.AssetID = AssetID; 
        }

        public CCollision() { }
    }
}
