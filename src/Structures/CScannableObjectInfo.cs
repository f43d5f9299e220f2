/*
 * Records only the asset ID, with no type tag or loading.
 */
namespace Retro.Structures
{
    public class CScannableObjectInfo : CStructure
    {
        public CScannableObjectInfo(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
