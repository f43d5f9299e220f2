/*
 * Internal asset wrapper that records only its ID.
 */
namespace Retro.Structures
{
    class CSwooshParticle : CStructure
    {
        public CSwooshParticle(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
