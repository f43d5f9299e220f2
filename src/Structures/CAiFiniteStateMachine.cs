/*
 * Asset wrapper that records its asset ID and tags its type as AFSM.
 */
namespace Retro.Structures
{
    public class CAiFiniteStateMachine : CStructure
    {
        public CAiFiniteStateMachine(ulong AssetID)
        {
            this.AssetID = AssetID;
            this.Type = "AFSM";
        }
    }
}
