/*
 * Stores only the asset ID; Open, Save and Close do nothing.
 */
namespace Retro.Structures
{
    public class CParticle : CStructure
    {
        public CParticle(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
