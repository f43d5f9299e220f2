/*
 * Keeps the asset ID and nothing more; Close does nothing.
 */
namespace Retro.Structures
{
    public class CHintSystemManager : CStructure
    {
        public CHintSystemManager(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
