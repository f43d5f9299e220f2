/*
 * Holds only the asset ID, with the base's empty Open and Save.
 */
namespace Retro.Structures
{
    public class CGuiFrame : CStructure
    {
        public CGuiFrame(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
