/*
 * Keeps the asset ID alone; Type stays null after construction.
 */
namespace Retro.Structures
{
    public class CMidi : CStructure
    {
        public CMidi(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
