/*
 * Stores the asset ID; all behaviour is inherited from the base.
 */
namespace Retro.Structures
{
    public class CElectricParticle : CStructure
    {
        public CElectricParticle(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
