/*
 * Stores the asset ID only; no loading logic of its own.
 */
namespace Retro.Structures
{
    public class CDecal : CStructure
    {
        public CDecal(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
